/*
 * Plays one-shot activation feedback: a camera shake if enabled, then a short generated tone. The
 * clip is built on first use and cached in a static field. It plays on a temporary object
 * destroyed after one second.
 */
using UnityEngine;

namespace ShackleCannon;

internal static class Feedback
{
    private static AudioClip clip;

    internal static void Play()
    {
        if (Plugin.Shake.Value && GamefeelHandler.instance != null && GamefeelHandler.instance.setting != null)
            GamefeelHandler.instance.AddPerlinShake(0.25f, 0.22f, 18f);
        if (!Plugin.Sound.Value) return;

        if (clip == null)
        {
            // 7350 samples at 22050 Hz is one third of a second. The sound is a 330 Hz tone with a
            // quieter 790 Hz partial. It has an 8 ms quarter-sine attack and an exponential decay
            // at rate 16 per second.
            var samples = new float[7350];
            for (int i = 0; i < samples.Length; i++)
            {
                float t = i / 22050f;
                float env = Mathf.Sin(Mathf.PI * Mathf.Min(1f, t / 0.008f) / 2f) * Mathf.Exp(-t * 16f);
                samples[i] = 0.22f * env * (Mathf.Sin(2f * Mathf.PI * 330f * t) + 0.4f * Mathf.Sin(2f * Mathf.PI * 790f * t));
            }
            clip = AudioClip.Create("ShackleActivation", samples.Length, 1, 22050, false);
            clip.SetData(samples, 0);
        }

        var go = new GameObject("ShackleActivationAudio");
        var audio = go.AddComponent<AudioSource>();
        audio.spatialBlend = 0f;
        audio.playOnAwake = false;
        audio.clip = clip;
        audio.volume = 0.45f;
        audio.Play();
        // One second outlasts the third-of-a-second clip, so playback finishes before the object
        // is removed.
        Object.Destroy(go, 1f);
    }
}
