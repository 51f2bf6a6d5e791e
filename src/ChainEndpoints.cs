/*
 * Records the measured shape of long climbable vines and widens the climbing limits near their
 * ends. Configure resolves four private fields by reflection and must run before Register or
 * Bound, which read them. Register samples the vine's 50 collider children into a ChainPath and
 * keys paths longer than 40 units to the vine object in a weak table. The two transpilers route
 * each 0.01 and 0.99 constant in the patched climbing code through Bound. Bound walks climbing,
 * character, data and held vine, and rescales those constants only for a registered vine.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ShackleCannon;

internal static class ChainEndpoints
{
    private sealed class State { internal ChainPath Path; }

    /// <summary>
    /// The weak table does not keep a vine alive, so entries for destroyed vines need no removal.
    /// </summary>
    private static readonly ConditionalWeakTable<object, State> states = new();
    private static FieldInfo character, data, heldVine, colliderRoot;

    internal static void Configure(Assembly game)
    {
        character = AccessTools.Field(game.GetType("CharacterVineClimbing"), "character");
        data = AccessTools.Field(game.GetType("Character"), "data");
        heldVine = AccessTools.Field(game.GetType("CharacterData"), "heldVine");
        colliderRoot = AccessTools.Field(game.GetType("JungleVine"), "colliderRoot");
        if (character == null || data == null || heldVine == null || colliderRoot == null)
            throw new MissingFieldException("Chain endpoint fields missing.");
    }

    internal static ChainPath Register(object chain)
    {
        // Any earlier entry is dropped first, so a vine that now fails the checks ends up
        // unregistered and the Add below never meets a duplicate key.
        states.Remove(chain);
        var root = colliderRoot.GetValue(chain) as Transform;
        // A missing root or any child count other than 50 yields null and no entry.
        if (root == null || root.childCount != 50)
            return null;
        var points = new PathPoint[50];
        for (int i = 0; i < 50; i++)
        {
            var p = root.GetChild(i).position;
            points[i] = new(p.x, p.y, p.z);
        }
        // The ChainPath constructor throws if the sampled points give a zero or non-finite length.
        var path = new ChainPath(points);
        // Paths of 40 units or less are returned but not registered, so Bound and PositionPrefix
        // treat them as ordinary vines.
        if (path.Length > 40f)
            states.Add(chain, new State { Path = path });
        return path;
    }

    /// <summary>
    /// Receives the constant the IL just loaded and the patched method's argument 0. A null at any
    /// link of the reflected chain returns the constant unchanged.
    /// </summary>
    private static float Bound(float original, object climbing)
    {
        var c = character.GetValue(climbing);
        var d = c == null ? null : data.GetValue(c);
        var vine = d == null ? null : heldVine.GetValue(d);
        return vine != null && states.TryGetValue(vine, out var s) ? ChainPolicy.EndpointBound(original, s.Path.Length) : original;
    }

    /// <summary>
    /// This target must contain exactly two loads each of 0.01 and 0.99, and the grab target below
    /// exactly one of each; Rewrite throws on any other count.
    /// </summary>
    internal static IEnumerable<CodeInstruction> FixedTranspiler(IEnumerable<CodeInstruction> instructions) =>
        EndpointRewrite.Rewrite(instructions, AccessTools.Method(typeof(ChainEndpoints), nameof(Bound)), 2);

    internal static IEnumerable<CodeInstruction> GrabTranspiler(IEnumerable<CodeInstruction> instructions) =>
        EndpointRewrite.Rewrite(instructions, AccessTools.Method(typeof(ChainEndpoints), nameof(Bound)), 1);

    /// <summary>
    /// For a registered vine, a request to clamp one step from each end (both 1) becomes no
    /// clamping (both 0); every other combination passes through.
    /// </summary>
    internal static void PositionPrefix(object __instance, ref int clampFromBottom, ref int clampFromTop)
    {
        if (clampFromBottom == 1 && clampFromTop == 1 && states.TryGetValue(__instance, out _))
        {
            clampFromBottom = 0;
            clampFromTop = 0;
        }
    }
}
