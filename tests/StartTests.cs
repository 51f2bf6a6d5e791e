/*
 * Starts the plugin through Host and checks start-up. Config values are read and clamped, missing
 * keys are written back, and seven methods are patched. The single Chain Launcher is copied into a
 * Shackle Cannon with a hashed ID, a new name and colours, a doubled use time, a registered
 * network chain prefab and mythic campfire loot entries, while the vanilla item keeps its own
 * values. Registration is refused when two launchers exist. The spawn key works only for a living
 * master client in a room.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ShackleCannon.Tests;

public class StartTests
{
    [Fact]
    public void Start_ReadsAndClampsSettings_WritesMissingKeys_InstallsPatches()
    {
        // MaxRange 50000 is clamped to 10000 and ClimbSpeedMultiplier 0.5 is raised to 1.
        // ImpactExplosion and SpawnKey are absent from the text, so they take defaults and are
        // written into the file.
        Host.Start("[General]\nMaxRange = 50000\nRemoveAngleLimit = false\n\n[Climbing]\nClimbSpeedMultiplier = 0.5\n");
        Assert.Equal(10000f, Plugin.Range.Value);
        Assert.False(Plugin.Angles.Value);
        Assert.Equal(1f, Plugin.Speed.Value);
        Assert.True(Plugin.Impact.Value);
        string file = File.ReadAllText($"BepInEx/config/{Plugin.Id}.cfg");
        Assert.Contains("ImpactExplosion = True", file);
        Assert.Contains("SpawnKey = ", file);
        // The count covers every method Harmony has patched in the process, so it must be exactly
        // seven.
        Assert.Equal(7, Harmony.GetAllPatchedMethods().Count());
    }

    /// <summary>
    /// Collects the property's colour from every material on every renderer, inactive ones
    /// included, as six lowercase hex digits. For example, a channel of 1 rounds to 255 and gives
    /// ff, and a channel of 0 gives 00.
    /// </summary>
    private static string[] Colours(Component root, string property) =>
        root.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Select(m => m.GetColor(property))
            .Select(c => $"{(int)Math.Round(c.r * 255):x2}{(int)Math.Round(c.g * 255):x2}{(int)Math.Round(c.b * 255):x2}").ToArray();

    [Fact]
    public void Registration_CopiesTheOneChainLauncher_AndLeavesItAlone()
    {
        Item item = Host.Start(), vanilla = Host.Vanilla;
        using var md5 = MD5.Create();
        // The ID is the first two bytes of the MD5 of the UTF-8 text Plugin.Id, Plugin.Id again,
        // then :ShackleCannon, read by BitConverter as a UInt16.
        Assert.Equal(BitConverter.ToUInt16(md5.ComputeHash(Encoding.UTF8.GetBytes(Plugin.Id + Plugin.Id + ":ShackleCannon")), 0), item.itemID);
        Assert.Same(item, ItemDatabase.Instance.itemLookup[item.itemID]);
        Assert.Equal("Shackle Cannon", item.UIData.itemName);
        Assert.Equal(vanilla.usingTimePrimary * 2f, item.usingTimePrimary);
        Assert.Equal(Item.ItemTags.Backpackable, item.itemTags);
        var shooter = item.GetComponent<VineShooter>();
        Assert.Equal(2000f, shooter.maxLength);
        Assert.Equal(new[] { "72221c", "ffffff", "af004f" }, Colours(item, "_BaseColor"));
        Assert.Equal(new[] { "c7e4f3", "ffcd15" }, Colours(shooter.vinePrefab.transform, "_Tint"));
        Assert.Same(shooter.vinePrefab, PhotonNetwork.Prefabs["ShackleChain"]);
        Assert.Equal(Rarity.Mythic, LootData.SpawnPools[SpawnPool.CampfireRewards][item]);
        Assert.Equal(Rarity.Mythic, LootData.SpawnPools[SpawnPool.CampfireGifts_ItemOnly][item]);

        Assert.Equal("Chain Launcher", vanilla.UIData.itemName);
        Assert.Equal(Item.ItemTags.None, vanilla.itemTags);
        // Every vanilla colour, on the item and on its chain, must still read 336699, and the
        // vanilla item gets no campfire loot entry.
        Assert.All(Colours(vanilla, "_BaseColor").Concat(Colours(vanilla.GetComponent<VineShooter>().vinePrefab.transform, "_Tint")), c => Assert.Equal("336699", c));
        Assert.False(LootData.SpawnPools[SpawnPool.CampfireRewards].ContainsKey(vanilla));
    }

    [Fact]
    public void Registration_IsRefusedWithTwoChainLaunchers()
    {
        // A clone of the vanilla launcher is registered under ID 80 after the game loads, so two
        // launchers exist. Start then returns null and the lookup stays at four entries.
        Item item = Host.Start(afterGameLoad: () => ItemDatabase.Instance.itemLookup[80] = Object.Instantiate(Host.Vanilla.gameObject, Host.Vanilla.transform.parent).GetComponent<Item>());
        Assert.Null(item);
        Assert.Equal(4, ItemDatabase.Instance.itemLookup.Count);
    }

    [Fact]
    public void SpawnKey_SpawnsAheadOfTheLivingHostInARoom()
    {
        // Each block is tried in turn with F8 pressed: a dead character, then not being master
        // client, then being out of a room. Each condition is restored before the next, and
        // nothing spawns until all three hold.
        Host.Start("[Testing]\nSpawnKey = F8\n");
        var character = Character.localCharacter;
        character.data.dead = true;
        Engine.Step(KeyCode.F8);
        character.data.dead = false;
        PhotonNetwork.IsMasterClient = false;
        Engine.Step(KeyCode.F8);
        PhotonNetwork.IsMasterClient = true;
        PhotonNetwork.InRoom = false;
        Engine.Step(KeyCode.F8);
        PhotonNetwork.InRoom = true;
        Assert.Empty(Object.FindObjectsOfType<Item>());

        Engine.Step(KeyCode.F8);
        var spawned = Assert.Single(Object.FindObjectsOfType<Item>());
        Assert.Equal("Shackle Cannon", spawned.UIData.itemName);
        // The spawned item sits exactly 1.5 units along the character's forward from its Center.
        Assert.Equal(character.Center + character.transform.forward * 1.5f, spawned.transform.position);
    }
}
