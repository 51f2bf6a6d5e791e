using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ShackleCannon;

/// <summary>
/// Rewrites one field load, one constant or one call in a copy of the instructions. Each throws
/// unless its target occurs exactly once, so a changed game build refuses the patch.
/// </summary>
internal static class ScopedRewrite
{
    /// <summary>
    /// After the load of VineShooter.maxLength, and after the angle-limit constant that follows the
    /// aim's dot product, pushes argument 0 and calls the helper, so helper(value, arg0) replaces it.
    /// </summary>
    internal static List<CodeInstruction> Target(IEnumerable<CodeInstruction> instructions, MethodInfo range, MethodInfo angle)
    {
        var copy = Copy(instructions);
        var maxLength = AccessTools.Field(typeof(VineShooter), "maxLength");
        var dot = AccessTools.Method(typeof(Vector3), "Dot");
        After(copy, i => i > 0 && copy[i].opcode == OpCodes.Ldc_R4 && copy[i - 1].Calls(dot), angle);
        After(copy, i => copy[i].LoadsField(maxLength), range);
        return copy;
    }

    /// <summary>Only the climbing speed is rewritten; the sliding speed stays.</summary>
    internal static List<CodeInstruction> Speed(IEnumerable<CodeInstruction> instructions, MethodInfo speed)
    {
        var copy = Copy(instructions);
        var climbSpeed = AccessTools.Field(typeof(CharacterVineClimbing), "climbSpeed");
        After(copy, i => copy[i].LoadsField(climbSpeed), speed);
        return copy;
    }

    /// <summary>The call of Character.UseStamina becomes a call of cost, which takes the same stack.</summary>
    internal static List<CodeInstruction> Stamina(IEnumerable<CodeInstruction> instructions, MethodInfo cost)
    {
        var copy = Copy(instructions);
        var useStamina = AccessTools.Method(typeof(Character), "UseStamina");
        int index = Single(copy, i => copy[i].Calls(useStamina), cost);
        copy[index].opcode = OpCodes.Call;
        copy[index].operand = cost;
        return copy;
    }

    private static List<CodeInstruction> Copy(IEnumerable<CodeInstruction> instructions) => instructions.Select(i => new CodeInstruction(i)).ToList();

    private static void After(List<CodeInstruction> copy, Func<int, bool> target, MethodInfo helper) =>
        copy.InsertRange(Single(copy, target, helper) + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, helper) });

    private static int Single(List<CodeInstruction> copy, Func<int, bool> target, MethodInfo helper)
    {
        var found = Enumerable.Range(0, copy.Count).Where(target).ToArray();
        if (found.Length != 1) throw new InvalidOperationException($"Unexpected IL for {helper.Name}: {found.Length} targets; patch refused.");
        return found[0];
    }
}
