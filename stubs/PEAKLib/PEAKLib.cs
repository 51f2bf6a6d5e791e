// Stand-in for the PEAKLib modding library: mod definitions, network prefab registration and item
// registration once the game's item database has loaded.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using Photon.Pun;
using PEAKLib.Core;
using UnityEngine;

namespace PEAKLib.Core
{
    public sealed class ModDefinition
    {
        private static readonly Dictionary<string, ModDefinition> mods = new();

        public string Id { get; }

        private ModDefinition(string id) { Id = id; }

        public static ModDefinition GetOrCreate(PluginInfo info) =>
            mods.TryGetValue(info.Metadata.GUID, out var mod) ? mod : mods[info.Metadata.GUID] = new(info.Metadata.GUID);
    }

    public static class NetworkPrefabManager
    {
        public static void RegisterNetworkPrefab(ModDefinition mod, GameObject prefab) => PhotonNetwork.Prefabs[prefab.name] = prefab;
    }
}

namespace PEAKLib.Items
{
    public sealed class ItemContent
    {
        private readonly Item item;

        public ItemContent(Item item) { this.item = item; }

        public void Register(ModDefinition mod) => ItemRegistrar.Register(item, mod);
    }

    internal static class ItemRegistrar
    {
        private static ItemDatabase ItemDatabaseLoaded;

        internal static void Track(ItemDatabase database) => ItemDatabaseLoaded = database;

        /// <summary>The id is the first two bytes of MD5 over the mod id twice and the item name.</summary>
        internal static void Register(Item item, ModDefinition mod)
        {
            using var md5 = MD5.Create();
            ushort id = BitConverter.ToUInt16(md5.ComputeHash(Encoding.UTF8.GetBytes(mod.Id + mod.Id + ":" + item.name)), 0);
            if (ItemDatabaseLoaded.itemLookup.ContainsKey(id)) throw new InvalidOperationException($"Item id {id} of {item.name} is already taken.");
            item.itemID = id;
            ItemDatabaseLoaded.itemLookup.Add(id, item);
            PhotonNetwork.Prefabs[item.name] = item.gameObject;
        }
    }

    /// <summary>PEAKLib's own plugin: it notes the game's item database once that has loaded.</summary>
    [BepInPlugin("com.github.PEAKModding.PEAKLib.Items", "PEAKLib.Items", "1.6.2")]
    public sealed class ItemsPlugin : BaseUnityPlugin
    {
        private void Awake() => ItemRegistrar.Track(null);
        private void Update() => ItemRegistrar.Track(ItemDatabase.Instance);
    }
}
