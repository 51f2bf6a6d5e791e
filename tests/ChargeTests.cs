/*
 * Charges a held launcher frame by frame through Host and Engine and checks the charge feedback:
 * the rumble sound's volume and pitch rise and camera shakes grow stronger. One frame of releasing
 * the button, pausing time or losing the holder silences the rumble and adds no shake, and
 * restoring it resumes the rumble. The ChargeSound and Shake settings switch the two kinds of
 * feedback off independently. The rumble ends once the cast finishes.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShackleCannon.Tests;

public class ChargeTests
{
    [Fact]
    public void Charge_RampsRumbleAndShake_StopsOnReleasePauseOtherHolderAndSettings()
    {
        Item item = Host.Hold(Host.Start());
        item.GetComponent<VineShooter>().aimPoint = new(100f, 1f, 0f);
        var shakes = GamefeelHandler.instance.shakes;
        item.isUsingPrimary = true;
        Engine.Step();
        // The rumble is looked up only after the first charging frame, and Single requires exactly
        // one AudioSource under the item.
        AudioSource rumble = item.GetComponentsInChildren<AudioSource>().Single();
        (float volume, float pitch) start = (rumble.volume, rumble.pitch);
        for (int frame = 0; frame < 20; frame++) Engine.Step();
        Assert.True(rumble.isPlaying);
        Assert.True(rumble.volume > start.volume && rumble.pitch > start.pitch);
        // Twenty more frames must add four or five shakes, and the last shake's amount must exceed
        // the first.
        Assert.InRange(shakes.Count, 4, 5);
        Assert.True(shakes[^1].amount > shakes[0].amount);

        // Stops applies a change, checks that one step silences the rumble and adds no shake, then
        // undoes the change and checks that one step brings the rumble back. The three calls run
        // in turn on the same item, so each starts from a playing rumble.
        void Stops(System.Action change, System.Action undo)
        {
            change();
            int count = shakes.Count;
            Engine.Step();
            Assert.False(rumble.isPlaying);
            Assert.Equal(count, shakes.Count);
            undo();
            Engine.Step();
            Assert.True(rumble.isPlaying);
        }
        Stops(() => item.isUsingPrimary = false, () => item.isUsingPrimary = true);
        Stops(() => Time.timeScale = 0f, () => Time.timeScale = 1f);
        Stops(() => item.holderCharacter = null, () => item.holderCharacter = Character.localCharacter);

        // With the charge sound off, the rumble stays silent over six frames while shakes still
        // accrue. With only shake off, the rumble plays and the shake count stays still.
        Plugin.ChargeSound.Value = false;
        int shaken = shakes.Count;
        for (int frame = 0; frame < 6; frame++) Engine.Step();
        Assert.False(rumble.isPlaying);
        Assert.True(shakes.Count > shaken);
        Plugin.ChargeSound.Value = true;
        Plugin.Shake.Value = false;
        shaken = shakes.Count;
        for (int frame = 0; frame < 6; frame++) Engine.Step();
        Assert.True(rumble.isPlaying);
        Assert.Equal(shaken, shakes.Count);

        // The loop steps until finishedCast, at most 100 frames, and one further step is taken
        // before the rumble is checked as stopped.
        for (int frame = 0; frame < 100 && !item.finishedCast; frame++) Engine.Step();
        Engine.Step();
        Assert.False(rumble.isPlaying);
    }
}
