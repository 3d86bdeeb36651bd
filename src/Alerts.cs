using HarmonyLib;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace Tidekeeper
{
    // Audible cues so you need not watch the bobber. A soft plip plays when a fish nibbles the right
    // bait, and a dull low tone when it is the wrong one. Bubbles rise from the float when fish in range
    // take what it carries, and a chord plays for the journal. Sounds go through the game's mixer,
    // scaled by your Alert Volume.
    [HarmonyPatch]
    internal static class Alerts
    {
        /// <summary>
        /// Private game members are found by name. AccessTools.Field gives null when the m_baits field
        /// is missing, and Takes then answers false.
        /// </summary>
        private static readonly FieldInfo FNview = AccessTools.Field(typeof(FishingFloat), "m_nview");
        private static readonly FieldInfo FRange = AccessTools.Field(typeof(FishingFloat), "m_range");
        private static readonly FieldInfo FBaits = AccessTools.Field(typeof(Fish), "m_baits");
        private static readonly System.Func<FishingFloat, string> GetBait = AccessTools.MethodDelegate<System.Func<FishingFloat, string>>(AccessTools.Method(typeof(FishingFloat), "GetBait"));

        private static AudioClip _plip, _dull, _bubble;
        private static AudioSource _src;
        private static Player _srcOwner;

        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.RPC_Nibble))]
        [HarmonyPostfix]
        private static void Nibble(FishingFloat __instance, ZDOID fishID, bool correctBait)
        {
            if (!Plugin.Alerts.Value) return;
            var nv = Fight.Get<ZNetView>(FNview, __instance);
            var local = Player.m_localPlayer;
            // The nibble RPC reaches every client that has the float, so a sound plays only where
            // the float's view is owned and the local player cast it.
            if (nv == null || !nv.IsOwner() || local == null || Fight.GetOwner.Invoke(__instance) != local) return;
            // Only a right-bait nibble teaches the journal that bait, and only when the fish's
            // instance is found in the scene.
            if (correctBait && ZNetScene.instance != null)
            {
                var created = ZNetScene.instance.FindInstance(fishID);
                var fish = created != null ? created.GetComponent<Fish>() : null;
                if (fish != null) Journal.BaitKnown(local, fish);
            }
            if (correctBait) Play(local, Plip(), 0.45f);
            else Play(local, Dull(), 0.42f);
        }

        // The float just landed. Fish within ten metres are noted in the journal. Those within the
        // float's range that take the bait on offer are counted, and up to three bubbles rise from the
        // float to say so.
        internal static void Landed(FishingFloat ff, Player p)
        {
            if (!Plugin.Alerts.Value || p == null || p != Player.m_localPlayer) return;
            string bait = GetBait(ff), list = Baits.Carried(ff);
            float range = Fight.Get<float>(FRange, ff);
            int near = 0, take = 0;
            foreach (var f in Object.FindObjectsByType<Fish>(FindObjectsSortMode.None))
            {
                if (f == null) continue;
                float d = Vector3.Distance(f.transform.position, ff.transform.position);
                // The ten-metre journal radius does not depend on the float's range, so a fish can
                // be noted without being counted, or counted without being noted.
                if (d <= Journal.SeenRange) Journal.Seen(p, f);
                if (d > range) continue;
                near++;
                // An empty published list means none was written, so the float's own single bait
                // is tested instead.
                if (string.IsNullOrEmpty(list) ? Takes(f, bait) : Baits.Wants(f, list)) take++;
            }
            // Capped at three, so five takers still give three bubbles. The coroutine runs on the
            // float and ends with it.
            if (take > 0) ff.StartCoroutine(Bubbles(ff, Mathf.Min(take, 3)));
            Plugin.Detail("[alert] float landed: " + near + " fish within " + range.ToString("0")
                + " m, " + take + " take " + (string.IsNullOrEmpty(list) ? bait : "your baits (" + list + ")"));
        }

        private static IEnumerator Bubbles(FishingFloat ff, int n)
        {
            yield return new WaitForSeconds(0.6f);
            // The float is checked on every pass because it can be gone after any wait.
            for (int i = 0; i < n && ff != null; i++)
            {
                var s = BubbleSource(ff);
                s.pitch = Random.Range(0.9f, 1.15f);
                s.PlayOneShot(Bubble(), 0.9f * Plugin.AlertVolume.Value);
                yield return new WaitForSeconds(Random.Range(0.35f, 0.6f));
            }
        }

        // The float's own audio source when it is free and already routed to a mixer. Otherwise a
        // positional source is made on the float.
        private static AudioSource BubbleSource(FishingFloat ff)
        {
            var own = ff.GetComponent<AudioSource>();
            // A source with a clip set is taken as busy. One with no mixer group would skip the
            // game's volume settings.
            if (own != null && own.clip == null && own.outputAudioMixerGroup != null) return own;
            var go = new GameObject("Tidekeeper_Bubbles");
            // Parented to the float, so it moves and is removed with it.
            go.transform.SetParent(ff.transform, false);
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            // Full volume within 8 m, fading linearly to silence at 60 m.
            s.minDistance = 8f;
            s.maxDistance = 60f;
            s.dopplerLevel = 0f;
            s.outputAudioMixerGroup = Sounds.Mixer(Player.m_localPlayer);
            return s;
        }

        // A bubble: a short rising pitch sweep with a quick fall.
        private static AudioClip Bubble()
        {
            if (_bubble != null) return _bubble;
            const int rate = 44100;
            // 0.12 s at 44100 Hz is 5292 mono samples.
            int n = (int)(rate * 0.12f);
            var d = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float freq = 380f + 900f * (t / 0.12f);
                // The phase is summed step by step because the pitch moves. Taking sin(2πft) with
                // this f would end near 2180 Hz rather than 1280 Hz.
                phase += 2f * Mathf.PI * freq / rate;
                // Rises over 5 ms, then decays with a 40 ms time constant. At 0.12 s it is down to
                // about e^-3, near 5%.
                float env = Mathf.Clamp01(t / 0.005f) * Mathf.Exp(-t / 0.04f);
                d[i] = Mathf.Sin(phase) * env * 0.6f;
            }
            _bubble = AudioClip.Create("Tidekeeper_Bubble", n, 1, rate, false);
            _bubble.SetData(d, 0);
            return _bubble;
        }

        // Do the fish take what this float carries?
        private static bool Takes(Fish f, string bait)
        {
            var bl = FBaits != null ? FBaits.GetValue(f) as IList : null;
            if (bl == null || string.IsNullOrEmpty(bait)) return false;
            // Matched on the bait prefab's name against the float's bait name.
            foreach (var o in bl) if (o is Fish.BaitSetting bs && bs.m_bait != null && bs.m_bait.name == bait) return true;
            return false;
        }

        private static void Play(Player p, AudioClip c, float vol)
        {
            // Made again when the local player object changes, since the source hangs on the
            // player. A destroyed source also reads as null.
            if (_src == null || _srcOwner != p)
            {
                var go = new GameObject("Tidekeeper_Alert");
                go.transform.SetParent(p.transform, false);
                _src = go.AddComponent<AudioSource>();
                _src.playOnAwake = false;
                _src.spatialBlend = 0f; // two-dimensional: the same in every direction, nothing to localise
                _src.outputAudioMixerGroup = Sounds.Mixer(p);
                _srcOwner = p;
            }
            _src.PlayOneShot(c, vol * Plugin.AlertVolume.Value);
        }

        // A high glass plip with an instant rise and a quick fall: a fish taking your bait.
        private static AudioClip Plip()
        {
            if (_plip != null) return _plip;
            const int rate = 44100;
            // 0.14 s is 6174 samples. Pitch falls from 820 Hz to 440 Hz over the first 80 ms, then
            // holds.
            int n = (int)(rate * 0.14f);
            var d = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float freq = 820f - 380f * Mathf.Clamp01(t / 0.08f);
                phase += 2f * Mathf.PI * freq / rate;
                float env = Mathf.Clamp01(t / 0.003f) * Mathf.Exp(-t / 0.035f);
                d[i] = Mathf.Sin(phase) * env * 0.6f;
            }
            _plip = AudioClip.Create("Tidekeeper_Plip", n, 1, rate, false);
            _plip.SetData(d, 0);
            return _plip;
        }

        private static AudioClip _first, _record;

        // A rising four-note chord for a first journal entry, and a two-note one for a new record.
        internal static void Fanfare(bool first)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Each chord is built once, on first use, and kept.
            if (first && _first == null) _first = Chord("Tidekeeper_First", new[] { 523f, 659f, 784f, 1047f });
            if (!first && _record == null) _record = Chord("Tidekeeper_Record", new[] { 587f, 880f });
            Play(p, first ? _first : _record, 0.8f);
        }

        // Notes struck 0.11 s apart, each a decaying sine with a soft octave above it, and a short tail.
        private static AudioClip Chord(string name, float[] notes)
        {
            // Room for every note's start plus a 0.7 s tail. Four notes give 1.14 s (50274
            // samples), and two give 0.92 s (40572).
            int n = (int)(44100 * (0.11f * notes.Length + 0.7f));
            var d = new float[n];
            const float gap = 0.11f;
            for (int i = 0; i < n; i++)
            {
                float t = i / 44100f, v = 0f;
                for (int k = 0; k < notes.Length; k++)
                {
                    // Note k starts at k × 0.11 s and adds nothing before that.
                    float u = t - k * gap;
                    if (u < 0f) continue;
                    float env = Mathf.Clamp01(u / 0.005f) * Mathf.Exp(-u / 0.35f);
                    v += (Mathf.Sin(2f * Mathf.PI * notes[k] * u) * 0.5f + Mathf.Sin(2f * Mathf.PI * notes[k] * 2f * u) * 0.12f) * env;
                }
                // Overlapping notes can sum past full scale. Four at peak give up to 4 × 0.62 ×
                // 0.45 ≈ 1.12, hence the clamp.
                d[i] = Mathf.Clamp(v * 0.45f, -1f, 1f);
            }
            var clip = AudioClip.Create(name, n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        // A low, dull double tone: the fish nibbled the wrong bait.
        private static AudioClip Dull()
        {
            if (_dull != null) return _dull;
            // 392 Hz and the octave below, 196 Hz, decaying over 70 ms and 100 ms, in a 0.25 s
            // clip.
            _dull = Tone("Tidekeeper_Dull", 0.25f, new[] { 392f, 196f }, new[] { 0.35f, 0.2f }, new[] { 0.07f, 0.1f });
            return _dull;
        }

        // Decaying sine tones: a fast attack and a quick fall, so it reads as played, not looped.
        private static AudioClip Tone(string name, float seconds, float[] freq, float[] amp, float[] decay)
        {
            const int rate = 44100;
            int n = (int)(rate * seconds);
            var d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)rate;
                float env = Mathf.Clamp01(t / 0.004f);
                float v = 0f;
                // amp and decay are indexed by freq's length, so all three arrays must be at least
                // that long.
                for (int k = 0; k < freq.Length; k++) v += Mathf.Sin(2f * Mathf.PI * freq[k] * t) * amp[k] * Mathf.Exp(-t / decay[k]);
                d[i] = v * env;
            }
            var clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(d, 0);
            return clip;
        }
    }
}
