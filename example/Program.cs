using System;
using BepInEx.Bootstrap;
using PEAKLib.Items;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ShackleCannon.Example;

/// <summary>
/// The start: does the host's part and no more. It loads the stand-in game, has the loader load
/// PEAKLib's plugin and then this plugin, runs frames, presses the keys named on the command line
/// and quits. The log is its output.
/// </summary>
public static class Program
{
    /// <summary>Runs frames until the item is registered, or gives up after 300, then 10 more.</summary>
    public static void Boot(Action afterGameLoad = null)
    {
        Game.Load();
        afterGameLoad?.Invoke();
        Chainloader.Load(typeof(ItemsPlugin), typeof(Plugin));
        int items = ItemDatabase.Instance.itemLookup.Count;
        for (int frame = 0; frame < 300 && ItemDatabase.Instance.itemLookup.Count == items; frame++) Engine.Step();
        for (int frame = 0; frame < 10; frame++) Engine.Step();
    }

    public static void Main(string[] args)
    {
        Boot();
        foreach (string key in args)
        {
            Engine.Step((KeyCode)Enum.Parse(typeof(KeyCode), key, true));
            Engine.Step();
        }
        Character character = Character.localCharacter;
        Console.WriteLine($"Local character: center {character.Center}, facing {character.transform.forward}");
        foreach (Item item in Object.FindObjectsOfType<Item>())
            Console.WriteLine($"Spawned {item.UIData.itemName} (ID {item.itemID}) at {item.transform.position}; range {item.GetComponent<VineShooter>()?.maxLength}");
    }
}
