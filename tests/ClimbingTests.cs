/*
 * Checks the launcher's changes to vine climbing on the local character's CharacterVineClimbing.
 * Reach and angle limits widen only for this launcher's VineShooter, and only while the Range and
 * Angles settings allow. Grab bounds widen only on its chains longer than 40 units. Climbing on
 * its chains is faster and costs no stamina, following the Speed and FreeStamina settings. Each IL
 * rewrite throws when the instructions it targets are absent. Host.Fire returns the chain a shot
 * builds, and Host.Vanilla is the unchanged launcher used for comparison.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShackleCannon.Tests;

public class ClimbingTests
{
    [Fact]
    public void Targeting_WidensRangeAndAngleForThisLauncherOnly()
    {
        VineShooter shackle = Host.Start().GetComponent<VineShooter>(), vanilla = Host.Vanilla.GetComponent<VineShooter>();
        // far lies 1500 units out along x, and steep points ten units down for every unit forward.
        Vector3 far = new(1500f, 0f, 0f), steep = new(0f, -10f, 1f);
        Assert.True(shackle.WillAttach(Vector3.zero, far));
        Assert.True(shackle.WillAttach(Vector3.zero, steep));
        Assert.False(vanilla.WillAttach(Vector3.zero, far));
        Assert.False(vanilla.WillAttach(Vector3.zero, steep));
        // At a 1000-unit range the 1500-unit target is out of reach, and with Angles off the steep
        // target fails as it does for the vanilla launcher.
        Plugin.Range.Value = 1000f;
        Plugin.Angles.Value = false;
        Assert.False(shackle.WillAttach(Vector3.zero, far));
        Assert.False(shackle.WillAttach(Vector3.zero, steep));
    }

    /// <summary>
    /// Read afresh on every use, so each helper acts on the local character's current component.
    /// </summary>
    private static CharacterVineClimbing Climbing => Character.localCharacter.GetComponent<CharacterVineClimbing>();

    /// <summary>The grab's start, then the lowest and highest percent reached.</summary>
    private static (float grab, float low, float high) Bounds(JungleVine vine)
    {
        // Grabbing at 0 records where a grab from the bottom lands. One sliding step records how
        // low the slide lets the percent go. Then percent is set to 1 and one step is taken with
        // upward input, which records where the top clamp holds.
        Climbing.GrabVineRpc(vine, 0f);
        float grab = Climbing.percent;
        Climbing.sliding = true;
        Engine.Step();
        float low = Climbing.percent;
        Climbing.sliding = false;
        Climbing.input = 1f;
        Climbing.percent = 1f;
        Engine.Step();
        return (grab, low, Climbing.percent);
    }

    [Fact]
    public void Bounds_WidenOnlyOnShackleChainsOver40Units()
    {
        Item item = Host.Start();
        JungleVine chain = Host.Fire(item, new(100f, 1f, 0f));
        var (grab, low, high) = Bounds(chain);
        // On a 100-unit shackle chain the bottom bound is 0.005, half the vanilla 0.01. Sliding
        // stops there, and the top is 1 minus it, 0.995.
        Assert.Equal(0.005f, grab, 3);
        Assert.Equal(grab, low);
        Assert.Equal(1f - low, high, 5);
        // The first and fiftieth collider children must match GetPosition at 0 and 1, so the
        // widened range still maps onto the chain's ends.
        Assert.True(Vector3.Distance(chain.colliderRoot.GetChild(49).position, chain.GetPosition(1f)) < 0.001f);
        Assert.True(Vector3.Distance(chain.colliderRoot.GetChild(0).position, chain.GetPosition(0f)) < 0.001f);
        // A vanilla chain, and a shackle chain of only 30 units, both keep the bounds 0.01 and
        // 0.99.
        Assert.Equal((0.01f, 0.01f, 0.99f), Bounds(Host.Fire(Host.Vanilla, new(50f, 1f, 0f))));
        Assert.Equal((0.01f, 0.01f, 0.99f), Bounds(Host.Fire(item, new(30f, 1f, 0f))));
    }

    /// <summary>The change of percent in one step, and the stamina it cost.</summary>
    private static (float moved, float stamina) Step(JungleVine vine, bool sliding)
    {
        // Grabbing at 0.5 keeps one step away from either bound. Stamina is read after the grab,
        // so the grab's own cost is not counted in the step's cost.
        Climbing.GrabVineRpc(vine, 0.5f);
        Climbing.sliding = sliding;
        Climbing.input = 1f;
        float percent = Climbing.percent, stamina = Character.localCharacter.data.stamina;
        Engine.Step();
        return (Math.Abs(Climbing.percent - percent), stamina - Character.localCharacter.data.stamina);
    }

    [Fact]
    public void Climbing_IsFasterAndFreeOnShackleChains_GrabStillCosts()
    {
        Item item = Host.Start();
        JungleVine chain = Host.Fire(item, new(100f, 1f, 0f)), vine = Host.Fire(Host.Vanilla, new(50f, 1f, 0f));
        Character.localCharacter.data.stamina = 1f;
        Climbing.GrabVineRpc(chain, 0.5f);
        // The grab still charges grabCost on a shackle chain; only the climbing steps are free.
        Assert.Equal(1f - Climbing.grabCost, Character.localCharacter.data.stamina, 5);
        var (shackleClimb, shackleCost) = Step(chain, false);
        var (vanillaClimb, vanillaCost) = Step(vine, false);
        // At the default speed, a climbing step moves twice as far as on a vanilla vine, while a
        // sliding step moves the same distance on both.
        Assert.Equal(2f * vanillaClimb, shackleClimb, 5);
        Assert.Equal(Step(vine, true).moved, Step(chain, true).moved, 5);
        Assert.Equal(0f, shackleCost);
        Assert.True(vanillaCost > 0f);
        Plugin.Speed.Value = 3f;
        Plugin.FreeStamina.Value = false;
        // With Speed at 3 the step is three times the vanilla one, and with FreeStamina off it
        // costs what a vanilla step costs.
        var (climb, cost) = Step(chain, false);
        Assert.Equal(3f * vanillaClimb, climb, 5);
        Assert.Equal(vanillaCost, cost, 5);
    }

    [Fact]
    public void Rewrites_RefuseBodiesWithoutTheirTargets()
    {
        // Mathf.Abs only fills the helper arguments. One body holds just a ret, and another holds
        // two climbSpeed loads and nothing else. Each rewrite must throw InvalidOperationException
        // for these bodies.
        var helper = AccessTools.Method(typeof(Mathf), nameof(Mathf.Abs));
        var climbSpeed = new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(CharacterVineClimbing), "climbSpeed"));
        var body = new List<CodeInstruction> { new(OpCodes.Ret) };
        Assert.Throws<InvalidOperationException>(() => ScopedRewrite.Target(body, helper, helper));
        Assert.Throws<InvalidOperationException>(() => ScopedRewrite.Speed(body, helper));
        Assert.Throws<InvalidOperationException>(() => ScopedRewrite.Speed(new[] { climbSpeed, climbSpeed }, helper));
        Assert.Throws<InvalidOperationException>(() => ScopedRewrite.Stamina(body, helper));
        Assert.Throws<InvalidOperationException>(() => EndpointRewrite.Rewrite(body, helper, 1));
    }
}
