/*
 * Recolours every renderer under an object by swapping each material for a tinted copy. The copies
 * are registered with an OwnedMaterials component added to that object. The colour is chosen by
 * keywords in the material's lower-cased name, from one set for chains and another for everything
 * else.
 */
using UnityEngine;

namespace ShackleCannon;

internal static class Palette
{
    internal static Color Hex(string value)
    {
        // The leading # is added here, so callers pass bare hex digits.
        ColorUtility.TryParseHtmlString("#" + value, out var color);
        return color;
    }

    internal static void Paint(GameObject root, bool chain)
    {
        var owner = root.AddComponent<OwnedMaterials>();
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] == null) continue;
                var original = materials[i];
                string name = original.name.ToLowerInvariant();
                // Keywords are tested in order and the first match wins. A name with none of them
                // gets the last colour of its set.
                Color target = Hex(chain
                    ? (name.Contains("vine") ? "c7e4f3" : name.Contains("spike") ? "ffcd15" : "66023c")
                    : (name.Contains("grip") ? "72221c" : name.Contains("metal") ? "ffffff" : name.Contains("rope") ? "af004f" : "ff5d4b"));
                // Tinting a copy leaves the shared original, and any other renderer using it,
                // unchanged.
                var material = new Material(original);
                owner.Materials.Add(material);
                // Only the first of these colour properties the shader has is set, and the
                // material's existing alpha is kept.
                foreach (string property in new[] { "_Tint", "_BaseColor", "_Color" })
                    if (material.HasProperty(property))
                    {
                        target.a = material.GetColor(property).a;
                        material.SetColor(property, target);
                        break;
                    }
                materials[i] = material;
            }
            // sharedMaterials returns an array copy, so it must be assigned back for the new
            // materials to apply.
            renderer.sharedMaterials = materials;
        }
    }
}
