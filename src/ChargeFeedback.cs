/*
 * Gives the local holder of an item shake and sound while its cast is under way. Each frame,
 * Update checks FeedbackPolicy.IsCharging and a running time scale. It then scales shake strength,
 * volume and pitch by the clamped cast progress. When the check fails, Stop halts the sound and
 * resets the pulse timer, so the next charge pulses at once.
 */
using Photon.Pun;
using UnityEngine;

namespace ShackleCannon;

/// <summary>Loops a synthesized rumble while local shackle charge is held, with a gentle shake pulsed on a timer.</summary>
public sealed class ChargeFeedback : MonoBehaviour
{
    private Item item;
    private AudioSource audio;
    /// <summary>
    /// Static, so one generated clip is shared by every instance.
    /// </summary>
    private static AudioClip rumble;
    private float nextPulse;

    private void Awake() => item = GetComponent<Item>();

    private void Update()
    {
        // A time scale of 0 counts as not charging, so the sound stops while the game is paused.
        if (item == null || !FeedbackPolicy.IsCharging(Character.localCharacter != null && item.holderCharacter == Character.localCharacter, item.isUsingPrimary, item.finishedCast, item.castProgress) || Time.timeScale == 0)
        {
            Stop();
            return;
        }
        float progress = Mathf.Clamp01(item.castProgress);
        if (Plugin.Shake.Value && Plugin.ChargeShake.Value && GamefeelHandler.instance != null && GamefeelHandler.instance.setting != null && Time.time >= nextPulse)
        {
            // As progress goes from 0 to 1, the first argument runs from 0.06 to 0.34 and the
            // third from 12 to 22.
            GamefeelHandler.instance.AddPerlinShake(FeedbackPolicy.ChargeAmount(progress), 0.11f, Mathf.Lerp(12f, 22f, progress));
            // Spaces pulses at least 0.1 s apart regardless of frame rate.
            nextPulse = Time.time + 0.1f;
        }
        if (!Plugin.ChargeSound.Value)
        {
            // Turning the sound option off mid-charge silences it but keeps the source for reuse.
            if (audio != null) audio.Stop();
            return;
        }
        if (audio == null)
        {
            if (rumble == null)
            {
                // Half a second of mono audio at 22050 Hz: a 60 Hz sine plus weaker 120 and 240 Hz
                // sines. Each makes a whole number of cycles in 0.5 s, so the looped clip joins
                // without a jump.
                var samples = new float[11025];
                for (int i = 0; i < samples.Length; i++)
                {
                    float t = i / 22050f;
                    samples[i] = 0.25f * Mathf.Sin(2f * Mathf.PI * 60f * t) + 0.08f * Mathf.Sin(2f * Mathf.PI * 120f * t) + 0.035f * Mathf.Sin(2f * Mathf.PI * 240f * t);
                }
                rumble = AudioClip.Create("ShackleChargeRumble", samples.Length, 1, 22050, false);
                rumble.SetData(samples, 0);
            }
            // The source sits on a child object, so it is destroyed along with this item.
            var child = new GameObject("ShackleChargeAudio");
            child.transform.SetParent(transform, false);
            audio = child.AddComponent<AudioSource>();
            audio.playOnAwake = false;
            audio.loop = true;
            // A spatial blend of 0 plays it as 2D sound, independent of listener position.
            audio.spatialBlend = 0f;
            audio.clip = rumble;
        }
        audio.volume = Mathf.Lerp(0.1f, 0.4f, progress);
        audio.pitch = Mathf.Lerp(0.8f, 1.5f, progress);
        if (!audio.isPlaying) audio.Play();
    }

    private void Stop()
    {
        if (audio != null && audio.isPlaying) audio.Stop();
        nextPulse = 0f;
    }

    /// <summary>
    /// Disabling or destroying the item also silences a running loop.
    /// </summary>
    private void OnDisable() => Stop();
    private void OnDestroy() => Stop();
}
