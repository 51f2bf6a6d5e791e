/*
 * Inserts a helper call after each float constant 0.01 or 0.99 in a method's IL. Instructions are
 * copied first. If either constant does not appear exactly expectedEach times, it throws rather
 * than patch code it does not match.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;

namespace ShackleCannon;

internal static class EndpointRewrite
{
    internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> source, MethodInfo helper, int expectedEach)
    {
        var copy = source.Select(i => new CodeInstruction(i)).ToList();
        if (copy.Count(i => Is(i, 0.01f)) != expectedEach || copy.Count(i => Is(i, 0.99f)) != expectedEach)
            throw new System.InvalidOperationException("Unexpected climbing-bound IL; patch refused.");
        var result = new List<CodeInstruction>();
        foreach (var instruction in copy)
        {
            result.Add(instruction);
            if (Is(instruction, 0.01f) || Is(instruction, 0.99f))
            {
                // The constant is already on the stack. Argument 0 is pushed, and the helper
                // consumes both and leaves the replacement float, so stack depth matches the
                // unpatched code.
                result.Add(new(OpCodes.Ldarg_0));
                result.Add(new(OpCodes.Call, helper));
            }
        }
        return result;
    }

    /// <summary>
    /// Exact comparison: only literals with the same single-precision value match.
    /// </summary>
    internal static bool Is(CodeInstruction i, float f) => i.opcode == OpCodes.Ldc_R4 && i.operand is float value && value == f;
}
