using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using ShackleCannon.Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The engine stand-in is one world per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShackleCannon.Tests;

/// <summary>Starts the plugin in a fresh world as the host does, and plays the player's part.</summary>
internal static class Host
{
    internal static Item Vanilla => ItemDatabase.Instance.itemLookup[70];

    /// <summary>Returns the registered item, or null when registration was refused.</summary>
    internal static Item Start(string config = "", Action afterGameLoad = null)
    {
        Engine.Reset();
        new Harmony(Plugin.Id).UnpatchAll(Plugin.Id);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText($"BepInEx/config/{Plugin.Id}.cfg", config);
        Program.Boot(afterGameLoad);
        return ItemDatabase.Instance.itemLookup.Values.FirstOrDefault(i => i.name == "ShackleCannon");
    }

    internal static Item Hold(Item prefab)
    {
        var item = ItemDatabase.Add(prefab, Vector3.zero).GetComponent<Item>();
        item.holderCharacter = Character.localCharacter;
        return item;
    }

    /// <summary>Holds the use button until the cast finishes; returns the chain it built, if any.</summary>
    internal static JungleVine Fire(Item prefab, Vector3 target)
    {
        var before = Object.FindObjectsOfType<JungleVine>();
        var item = Hold(prefab);
        item.GetComponent<VineShooter>().aimPoint = target;
        item.isUsingPrimary = true;
        for (int frame = 0; frame < 500 && !item.finishedCast; frame++) Engine.Step();
        return Object.FindObjectsOfType<JungleVine>().Except(before).SingleOrDefault();
    }
}
