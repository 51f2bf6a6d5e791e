// Stand-in for the game's items, chain launcher, vines and loot tables (Assembly-CSharp): plain
// vanilla behaviour, with the IL that the plugin's transpilers expect.
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public class Item : MonoBehaviour
{
    [Serializable]
    public class ItemUIData { public string itemName; public bool canDrop = true; }

    [Flags]
    public enum ItemTags { None = 0, Backpackable = 1 }

    public ItemUIData UIData = new();
    public ushort itemID;
    public float usingTimePrimary = 1f, castProgress;
    public ItemTags itemTags;
    public Character holderCharacter;
    public bool isUsingPrimary, finishedCast;

    /// <summary>The cast rises while the use button is held, finishes once at 1, and resets on release.</summary>
    private void Update()
    {
        if (!isUsingPrimary)
        {
            castProgress = 0f;
            finishedCast = false;
            return;
        }
        if (finishedCast) return;
        castProgress += Time.deltaTime / usingTimePrimary;
        if (castProgress < 1f) return;
        castProgress = 1f;
        finishedCast = true;
        GetComponent<VineShooter>()?.OnPrimaryFinishedCast();
    }
}

public sealed class ItemDatabase : Object
{
    public static ItemDatabase Instance;
    public readonly Dictionary<ushort, Item> itemLookup = new();

    public static GameObject Add(Item item, Vector3 position) => PhotonNetwork.Instantiate(item.name, position, Quaternion.identity);
}

public sealed class VineShooter : MonoBehaviour
{
    public GameObject vinePrefab;
    public float maxLength = 60f;
    /// <summary>Stands in for the point the camera ray hits.</summary>
    public Vector3 aimPoint;

    /// <summary>In range, and not aimed more steeply down than the dot-product limit.</summary>
    public bool WillAttach(Vector3 from, Vector3 to)
    {
        Vector3 aim = to - from;
        return aim.magnitude <= maxLength && Vector3.Dot(aim.normalized, Vector3.up) >= -0.7f;
    }

    public void OnPrimaryFinishedCast()
    {
        Character holder = GetComponent<Item>().holderCharacter;
        Vector3 from = holder != null ? holder.Center : transform.position, to = aimPoint;
        if (!WillAttach(from, to)) return;
        Vector3 mid = Vector3.Lerp(from, to, 0.5f) + Vector3.down * (Vector3.Distance(from, to) * 0.1f);
        PhotonNetwork.Instantiate(vinePrefab.name, from, Quaternion.identity).GetComponent<PhotonView>().RPC("ForceBuildVine_RPC", RpcTarget.All, from, to, mid);
    }
}

public sealed class JungleVine : MonoBehaviourPun
{
    public Transform colliderRoot;

    /// <summary>Lays the collider points on the quadratic Bezier and stretches the mesh from end to end.</summary>
    [PunRPC]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, Vector3 mid)
    {
        for (int i = 0; i < colliderRoot.childCount; i++)
        {
            float t = i / (colliderRoot.childCount - 1f);
            colliderRoot.GetChild(i).position = Vector3.Lerp(Vector3.Lerp(from, mid, t), Vector3.Lerp(mid, to, t), t);
        }
        Transform mesh = transform.Find("Mesh");
        mesh.position = from;
        mesh.rotation = Quaternion.LookRotation(to - from);
        mesh.localScale = new Vector3(0.1706f, 0.1706f, 0.1706f * Vector3.Distance(from, to) / 40f);
    }

    public Vector3 GetPosition(float percent, int clampFromBottom = 1, int clampFromTop = 1)
    {
        int first = clampFromBottom, last = colliderRoot.childCount - 1 - clampFromTop;
        float index = first + (last - first) * Mathf.Clamp01(percent);
        int i = Math.Min((int)index, last - 1);
        return Vector3.Lerp(colliderRoot.GetChild(i).position, colliderRoot.GetChild(i + 1).position, index - i);
    }
}

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary, Mythic }

[Flags]
public enum SpawnPool { None = 0, CampfireGifts_ItemOnly = 1, CampfireRewards = 2, Luggage = 4 }

public sealed class LootData : MonoBehaviour
{
    public static readonly Dictionary<SpawnPool, Dictionary<Item, Rarity>> SpawnPools = new();
    public Rarity Rarity;
    public SpawnPool spawnLocations;
    public List<Rarity> rarityOverrides = new();
    public bool banInSolo, excludeBasedOnCustomRunSetting, excludeFromCustomRunSelection;
    public Item useOtherItemForSpawningValidity;

    public static void PopulateLootData()
    {
        SpawnPools.Clear();
        foreach (Item item in ItemDatabase.Instance.itemLookup.Values)
        {
            LootData loot = item.GetComponent<LootData>();
            if (loot == null) continue;
            foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
                if (pool != SpawnPool.None && loot.spawnLocations.HasFlag(pool))
                {
                    if (!SpawnPools.TryGetValue(pool, out var entries)) SpawnPools[pool] = entries = new();
                    entries[item] = loot.Rarity;
                }
        }
    }
}

public sealed class Dynamite : MonoBehaviour
{
    public GameObject explosionPrefab;
}

public sealed class ExplosionEffect : MonoBehaviour
{
    public GameObject explosionOrb;

    private void Awake() => Instantiate(explosionOrb, transform.position, transform.rotation);
}

/// <summary>Area damage: takes stamina from the local character within its radius.</summary>
public sealed class AOE : MonoBehaviour
{
    public float radius = 6f, damage = 0.5f;

    private void Awake()
    {
        Character character = Character.localCharacter;
        if (character != null && Vector3.Distance(character.Center, transform.position) <= radius) character.data.stamina -= damage;
    }
}

public sealed class SFX_Instance : Object
{
    public AudioClip clip;
}

public sealed class SFX_PlayOneShot : MonoBehaviour
{
    public Action beforePlayAction, afterPlayAction;
    public SFX_Instance[] sfxs;

    private void Awake()
    {
        beforePlayAction?.Invoke();
        foreach (SFX_Instance sfx in sfxs)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.clip = sfx.clip;
            source.Play();
        }
        afterPlayAction?.Invoke();
    }
}

public sealed class DestroyAfterTime : MonoBehaviour
{
    public float time;

    private void Update()
    {
        if ((time -= Time.deltaTime) <= 0f) Destroy(gameObject);
    }
}
