/*
 * Builds a cosmetic-only copy of the game's dynamite explosion for use as an impact visual.
 * Prepare finds the single explosion prefab among database items and copies it under staging. It
 * removes every component type not in Allowed, clears sound callbacks, and copies each referenced
 * explosion orb prefab the same way. The result is kept as template. Play spawns the template at a
 * point and destroys it after 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ShackleCannon;

internal static class ImpactEffect
{
    private static GameObject template;

    internal static void Prepare(ItemDatabase database, Transform staging)
    {
        // Distinct collapses items that share a prefab. Zero or several distinct prefabs abort
        // preparation.
        var prefabs = database.itemLookup.Values.Select(i => i.GetComponent<Dynamite>()).Where(d => d != null && d.explosionPrefab != null).Select(d => d.explosionPrefab).Distinct().ToArray();
        if (prefabs.Length != 1) throw new InvalidOperationException("Expected one dynamite explosion prefab; found " + prefabs.Length);

        // cache maps originals to copies so a shared orb prefab is copied once. visiting holds
        // prefabs still being copied in the current recursion. stripped collects removed type
        // names for the report.
        var cache = new Dictionary<GameObject, GameObject>();
        var visiting = new HashSet<GameObject>();
        var stripped = new HashSet<string>();

        GameObject Copy(GameObject original)
        {
            if (visiting.Contains(original)) throw new InvalidOperationException("Cyclic explosion prefab references.");
            if (cache.TryGetValue(original, out var existing)) return existing;
            // Caps the graph at 16 distinct prefabs.
            if (cache.Count >= 16) throw new InvalidOperationException("Unexpected explosion prefab graph size.");
            visiting.Add(original);
            var copy = UnityEngine.Object.Instantiate(original, staging);
            copy.name = "ShackleCosmetic_" + original.name;
            cache.Add(original, copy);
            // MonoBehaviours are removed first, then any other disallowed component.
            // DestroyImmediate makes each removal take effect before the recheck below.
            foreach (var behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour != null && !Allowed.Contains(behaviour.GetType())) { stripped.Add(behaviour.GetType().FullName); UnityEngine.Object.DestroyImmediate(behaviour); }
            foreach (var component in copy.GetComponentsInChildren<Component>(true))
                if (component != null && !Allowed.Contains(component.GetType())) { stripped.Add(component.GetType().FullName); UnityEngine.Object.DestroyImmediate(component); }
            // Anything still present and disallowed, for example a component that could not be
            // removed, aborts preparation.
            if (copy.GetComponentsInChildren<Component>(true).Any(component => component != null && !Allowed.Contains(component.GetType())))
                throw new InvalidOperationException("Could not strip all non-cosmetic components.");
            foreach (var sfx in copy.GetComponentsInChildren<SFX_PlayOneShot>(true))
            {
                // Callbacks carried over from the original are cleared, and a null sound list
                // becomes an empty one.
                sfx.beforePlayAction = null;
                sfx.afterPlayAction = null;
                sfx.sfxs = sfx.sfxs ?? Array.Empty<SFX_Instance>();
            }
            foreach (var effect in copy.GetComponentsInChildren<ExplosionEffect>(true))
            {
                if (effect.explosionOrb == null) throw new InvalidOperationException("Missing explosion orb prefab.");
                // The orb reference is pointed at a sanitized copy made through the same cache and
                // cycle check.
                effect.explosionOrb = Copy(effect.explosionOrb);
            }
            // A copy that lacks self-removal gets it, with a 10 s lifetime.
            if (copy.GetComponent<DestroyAfterTime>() == null) copy.AddComponent<DestroyAfterTime>().time = 10f;
            visiting.Remove(original);
            return copy;
        }

        template = Copy(prefabs[0]);
        Plugin.ReportVisual("Prepared cosmetic dynamite impact: " + prefabs[0].name + "; sanitized prefabs=" + cache.Count + "; removed=" + string.Join(", ", stripped.OrderBy(s => s)), false);
    }

    private static readonly HashSet<Type> Allowed = new()
    {
        typeof(Transform), typeof(ParticleSystem), typeof(ParticleSystemRenderer), typeof(MeshFilter), typeof(MeshRenderer), typeof(SkinnedMeshRenderer), typeof(Animator), typeof(Animation), typeof(AudioSource), typeof(Light), typeof(ExplosionEffect), typeof(SFX_PlayOneShot), typeof(DestroyAfterTime)
    };

    internal static void Play(Vector3 position)
    {
        if (!Plugin.Impact.Value || template == null) return;
        // Nothing spawns when the shake handler or its setting is missing, or when that setting is
        // OFF.
        if (GamefeelHandler.instance == null || GamefeelHandler.instance.setting == null || GamefeelHandler.instance.setting.Value == Zorro.Settings.OffOnMode.OFF) return;
        var instance = UnityEngine.Object.Instantiate(template, position, Quaternion.identity);
        // Instantiate copies the template's active state, so the instance is activated explicitly.
        instance.SetActive(true);
        UnityEngine.Object.Destroy(instance, 10f);
    }
}
