/*
 * Makes two short chimes, a rising pair on join and a falling pair on leave, and plays them
 * through a single AudioSource. Both the source and each clip are built on first use and kept for
 * later plays. Nothing plays, and nothing is built, while the JoinSounds option is off.
 */
using UnityEngine;

namespace LateJoin
{
    // A short chime when someone joins the room (two rising tones) and a
    // falling two-tone note when someone leaves, unless the option is off.
    // Played on an object of ours.
    internal static class Sounds
    {
        private const int Rate = 44100;

        private static AudioSource source;
        private static AudioClip join;
        private static AudioClip leave;

        internal static void Joined()
        {
            Play(ref join, new[] { 523.25f, 783.99f }, 0.17f, 0.30f);
        }

        internal static void Left()
        {
            Play(ref leave, new[] { 587.33f, 392.00f }, 0.21f, 0.26f);
        }

        private static void Play(ref AudioClip clip, float[] notes, float noteSeconds, float volume)
        {
            if (!Plugin.JoinSounds.Value) return;

            if (source == null)
            {
                // The source lives on a hidden object that survives scene loads; it plays in 2D
                // and keeps sounding while the listener is paused.
                var ours = new GameObject("LateJoin.Sound");

                Object.DontDestroyOnLoad(ours);

                ours.hideFlags = HideFlags.HideAndDontSave;

                source = ours.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f;
                source.ignoreListenerPause = true;
            }

            // Each clip is built once from the first call's arguments and reused after that.
            if (clip == null) clip = Make(notes, noteSeconds, volume);

            source.PlayOneShot(clip, 1f);
        }

        // Sine notes with a second harmonic, a fast attack and an exponential
        // decay, set end to end; each note rings on into the next.
        private static AudioClip Make(float[] notes, float noteSeconds, float volume)
        {
            // With the join chime's 0.17 s notes at 44100 Hz, each note step is 7497 samples and
            // the tail is 12348. Two notes give 7497 + 7497 + 12348 = 27342 samples, about 0.62 s.
            // The last note's span ends exactly at the array's end.
            int noteSamples = Mathf.RoundToInt(noteSeconds * Rate);
            int fade = Mathf.RoundToInt(0.28f * Rate);
            int total = noteSamples * (notes.Length - 1) + noteSamples + fade;
            var data = new float[total];

            for (int n = 0; n < notes.Length; n++)
            {
                int start = n * noteSamples;

                for (int i = 0; i < noteSamples + fade; i++)
                {
                    if (start + i >= data.Length) break;

                    // The attack reaches full level after 0.012 s. The decay factor exp(-9t) is
                    // about 0.22 by t = 0.17 s, and the second harmonic sits at 0.18 of the
                    // fundamental.
                    float t = (float)i / Rate;
                    float attack = Mathf.Clamp01(t / 0.012f);
                    float decay = Mathf.Exp(-t * 9f);
                    float tone = Mathf.Sin(2f * Mathf.PI * notes[n] * t) + 0.18f * Mathf.Sin(4f * Mathf.PI * notes[n] * t);

                    // Adding rather than assigning lets the previous note's tail overlap the next
                    // note.
                    data[start + i] += tone * attack * decay * volume;
                }
            }

            var clip = AudioClip.Create("LateJoin.Chime", data.Length, 1, Rate, false);

            clip.SetData(data, 0);

            clip.hideFlags = HideFlags.HideAndDontSave;

            return clip;
        }
    }
}
