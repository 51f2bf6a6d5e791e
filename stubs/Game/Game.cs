// Stand-in for the game's start (Assembly-CSharp): builds the content the game ships and one local
// character in a room as master client.
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class Game
{
    public static void Load()
    {
        var prefabs = new GameObject("GamePrefabs");
        prefabs.SetActive(false);
        var vine = new Shader("W/Vine", "_Tint", "_Hang", "_LengthScale");
        var lit = new Shader("W/Lit", "_BaseColor");
        var database = new ItemDatabase { name = "ItemDatabase" };
        Launcher(database, 70, "ChainShooter", "Chain Launcher", Vine(prefabs, "ChainVine", "Chain.001", Paint(vine, "_Tint", "M_ChainVine"), Paint(vine, "_Tint", "M_ChainSpike")), lit);
        Launcher(database, 71, "RopeShooter", "Rope Launcher", Vine(prefabs, "RopeVine", "Rope.001", Paint(vine, "_Tint", "M_RopeVine")), lit);
        var orb = Part(prefabs.transform, "ExplosionOrb", typeof(ParticleSystem), typeof(AOE));
        var explosion = Part(prefabs.transform, "Explosion", typeof(ExplosionEffect), typeof(SFX_PlayOneShot), typeof(ParticleSystem), typeof(AOE));
        explosion.GetComponent<ExplosionEffect>().explosionOrb = orb;
        explosion.GetComponent<SFX_PlayOneShot>().sfxs = new[] { new SFX_Instance { name = "SFX_Explosion", clip = AudioClip.Create("Explosion", 11025, 1, 22050, false) } };
        Add(database, Part(prefabs.transform, "Dynamite", typeof(Item), typeof(Dynamite)), 72, "Dynamite").GetComponent<Dynamite>().explosionPrefab = explosion;

        LocalizedText.mainTable = new();
        GamefeelHandler.instance = new GameObject("GamefeelHandler").AddComponent<GamefeelHandler>();
        var body = new GameObject("Character");
        body.transform.rotation = Quaternion.LookRotation(Vector3.right);
        Character.localCharacter = body.AddComponent<Character>();
        body.AddComponent<CharacterVineClimbing>();
        PhotonNetwork.InRoom = PhotonNetwork.IsMasterClient = true;
        ItemDatabase.Instance = database;
        LootData.PopulateLootData();
    }

    private static GameObject Part(Transform parent, string name, params Type[] components)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        foreach (var type in components) part.AddComponent(type);
        return part;
    }

    private static Material Paint(Shader shader, string property, string name)
    {
        var material = new Material(shader) { name = name };
        material.SetColor(property, new Color(0.2f, 0.4f, 0.6f));
        return material;
    }

    private static Item Add(ItemDatabase database, GameObject prefab, ushort id, string itemName)
    {
        var item = prefab.GetComponent<Item>();
        item.itemID = id;
        item.UIData.itemName = itemName;
        database.itemLookup[id] = item;
        PhotonNetwork.Prefabs[prefab.name] = prefab;
        return item;
    }

    private static void Launcher(ItemDatabase database, ushort id, string name, string itemName, GameObject vinePrefab, Shader lit)
    {
        var launcher = Part(vinePrefab.transform.parent, name, typeof(Item), typeof(VineShooter), typeof(LootData));
        Part(launcher.transform, "Body", typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterials = new[] { "Grip", "Metal", "Rope" }.Select(m => Paint(lit, "_BaseColor", $"M_{name}{m}")).ToArray();
        launcher.GetComponent<VineShooter>().vinePrefab = vinePrefab;
        launcher.GetComponent<LootData>().spawnLocations = SpawnPool.Luggage;
        Add(database, launcher, id, itemName);
    }

    /// <summary>A network vine: a "Mesh" of chain links at the vanilla thickness and 50 collider points.</summary>
    private static GameObject Vine(GameObject prefabs, string name, string meshName, params Material[] materials)
    {
        var vine = Part(prefabs.transform, name, typeof(PhotonView), typeof(JungleVine));
        var mesh = Part(vine.transform, "Mesh", typeof(MeshFilter), typeof(MeshRenderer));
        mesh.transform.localScale = new(0.1706f, 0.1706f, 0.1706f);
        mesh.GetComponent<MeshRenderer>().sharedMaterials = materials;
        // A square tube whose length at the vanilla scale is 40 units.
        var links = new Mesh { name = meshName, vertices = new Vector3[8], triangles = new int[24] };
        for (int i = 0; i < 8; i++) links.vertices[i] = new((i + 1) % 4 < 2 ? -0.5f : 0.5f, i % 4 < 2 ? -0.5f : 0.5f, i < 4 ? 0f : 40f / 0.1706f);
        for (int side = 0; side < 4; side++)
        {
            int a = side, b = (side + 1) % 4;
            new[] { a, b, b + 4, a, b + 4, a + 4 }.CopyTo(links.triangles, side * 6);
        }
        mesh.GetComponent<MeshFilter>().sharedMesh = links;
        var colliders = Part(vine.transform, "Colliders");
        for (int i = 0; i < 50; i++) Part(colliders.transform, "Collider" + i);
        vine.GetComponent<JungleVine>().colliderRoot = colliders.transform;
        PhotonNetwork.Prefabs[name] = vine;
        return vine;
    }
}
