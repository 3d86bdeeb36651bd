using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace Tidekeeper;

/// <summary>
/// Fight atmosphere: the reel's clicks, the line fraying and breaking, and the
/// water splashing where the fish thrashes. The clips are synthesized here and
/// played from the mod's own audio sources on the player.
/// </summary>
internal static class Sounds
{
    static AudioSource _src;
    static Player _srcOwner;
    static AudioClip _click;
    static GameObject _splash;
    static bool _looked;

    static float _nextClick;
    static float _quietUntil;     // a fray or a snap gets the stage to itself
    static readonly FieldInfo FJump = AccessTools.Field(typeof(Fish), "m_jumpEffects");
    static readonly string[] SplashNames = { "fx_float_hitwater", "fx_footstep_swim",
                                             "sfx_footstep_swim", "fx_footstep_water" };

    internal static void Update()
    {
        // With fight sounds off there is nothing to play.
        var p = Player.m_localPlayer;
        // The local player is null outside a world.
        if (p == null || !Plugin.FightSounds.Value) return;
        var fight = Fight.Shown;
        bool reeling = Fight.Active && !fight.Hanging;

        // A new fight starts with the water boiling up where the fish is.
        if (reeling && fight != _was) Thrash(fight.Fish, 1f);
        // _was clears whenever reeling stops, so a fight that hangs and then resumes splashes
        // again.
        _was = reeling ? fight : null;

        // Clicks per second and pitch, by how hard the reel is working.
        float rate = 0f, pitch = 1f, vol = 0.5f;
        if (reeling)
        {
            if (fight.Reeling)
            {
                // Phase 0 or any unlisted phase falls to the default 10 clicks per second. A rate
                // of 0 stays silent.
                if (fight.Phase == 1)      { rate = 5f; pitch = 0.75f; vol = 0.55f; } // surge
                else if (fight.Phase == 2) { rate = 14f; pitch = 1.05f; }            // tired
                else if (fight.Phase == 4) { rate = 17f; pitch = 1.1f; }             // rush
                else if (fight.Phase == 3) { rate = 7f; pitch = 0.9f; }              // head shake
                else                       { rate = 10f; }
            }
            else if (fight.Phase == 1)     { rate = 24f; pitch = 1.45f; vol = 0.35f; } // surge: the line runs out
        }
        // Blocking with the float out and no fight yet: the reel still answers.
        else if (!Fight.Active && p.IsBlocking() && Reeling(p)) { rate = 9f; pitch = 1.1f; vol = 0.4f; }

        // _quietUntil is pushed forward by Fray() and Crack(), holding clicks back while a snap
        // plays.
        if (rate > 0f && Time.time >= _nextClick && Time.time >= _quietUntil)
        {
            // Example: rate 10 gives a 0.1 s gap jittered by ±15%, so 0.085-0.115 s.
            _nextClick = Time.time + 1f / rate * Random.Range(0.85f, 1.15f);
            var s = Source(p);
            if (s != null)
            {
                // Pitch belongs to the source, so the clicks keep their own source apart from the
                // snaps.
                s.pitch = pitch * Random.Range(0.94f, 1.06f);
                s.PlayOneShot(Click(), vol);
            }
        }
    }

    static Vector3 AtWater(Vector3 pos)
    {
        float w = CastTweaks.LiquidLevel(pos, 1f, LiquidType.Water);
        // The position is moved onto the water surface only when the surface is above 1.5 m below
        // it. Otherwise it is left where it is.
        if (w > pos.y - 1.5f) pos.y = w;
        return pos;
    }

    // The fish's own jump splash, or a stock swim splash where it has none.
    internal static void Thrash(Fish fish, float strength = 1f)
    {
        // Strength acts as a chance. At 1 the splash always plays; at 0.3 it plays on about 30% of
        // calls.
        if (fish == null || !Plugin.FightSounds.Value || Random.value > strength) return;
        // If the field isn't found, or the fish has no jump effects, the stock splash is used.
        var jump = FJump != null ? FJump.GetValue(fish) as EffectList : null;
        var pos = AtWater(fish.transform.position);
        if (jump != null && jump.HasEffects()) jump.Create(pos, Quaternion.identity);
        else Splash(pos);
    }

    static void Splash(Vector3 pos)
    {
        if (!_looked)
        {
            // The lookup runs once. Its result, found or not, is kept from then on.
            _looked = true;
            var zns = ZNetScene.instance;
            // Names differ between game versions: the first one found is kept.
            for (int i = 0; zns != null && i < SplashNames.Length && _splash == null; i++)
                _splash = zns.GetPrefab(SplashNames[i]);
            Plugin.Detail("[sound] water splash: " + (_splash != null ? _splash.name : "none found"));
        }
        if (_splash != null)
            Object.Instantiate(_splash, AtWater(pos), Quaternion.identity);
    }

    static bool Reeling(Player p)
    {
        var w = p.GetCurrentWeapon();
        return Baits.Rod(w) && Fight.FloatOut(p);
    }

    static AudioSource Source(Player p)
    {
        // A changed player means a new source on the new one. The old source is Unity-null once
        // its player is destroyed.
        if (_src != null && _srcOwner == p) return _src;
        var go = new GameObject("Tidekeeper_Reel");
        go.transform.SetParent(p.transform, false);
        go.transform.localPosition = Vector3.up * 1.2f;     // at the reel, not the feet
        _src = go.AddComponent<AudioSource>();
        _src.playOnAwake = false;
        _src.loop = false;
        _src.spatialBlend = 0f;                                  // heard as the player's own
        // A null group leaves the source on Unity's default output.
        _src.outputAudioMixerGroup = Mixer(p);
        _srcOwner = p;
        return _src;
    }

    // Valheim's own audio buses - a fresh AudioSource on the player plays out
    // Master unless routed onto its Sfx bus, which then wears the player's
    // Sfx volume setting.
    internal static AudioMixerGroup Mixer(Player p)
    {
        var zns = ZNetScene.instance;
        // The rod's swing sound gives the Sfx group. Failing that, any routed source on the player
        // is used.
        var go = zns != null ? zns.GetPrefab("sfx_fishingrod_swing") : null;
        var src = go != null ? go.GetComponentInChildren<AudioSource>(true) : null;
        if (src != null && src.outputAudioMixerGroup != null) return src.outputAudioMixerGroup;
        foreach (var s in p.GetComponentsInChildren<AudioSource>(true))
            if (s.outputAudioMixerGroup != null) return s.outputAudioMixerGroup;
        return null;
    }

    // A strand of the line snapping: two ticks for the first, three for the
    // second.
    internal static void Fray(int step)
    {
        var src = Ready();
        if (src == null) return;
        _quietUntil = Time.time + 0.7f;              // clicks duck under the snaps
        // Steps 0 and 1 both get the two-tick clip; step 2 and above get three ticks.
        src.PlayOneShot(step >= 2 ? FrayClip(ref _fray2, "Tidekeeper_Fray2", 3, 1.0f)
                                  : FrayClip(ref _fray1, "Tidekeeper_Fray1", 2, 0.8f), 1f);
    }

    // The full break, with the reel's clicks held back for a second.
    internal static void Crack()
    {
        var src = Ready();
        if (src == null) return;
        _quietUntil = Time.time + 1.0f;
        src.PlayOneShot(CrackClip(), 1f);
    }

    static AudioSource Ready()
    {
        var p = Player.m_localPlayer;
        if (p == null || !Plugin.FightSounds.Value) return null;
        // Kept apart from the click source, so click pitch jitter never bends a snap.
        if (_snapSrc != null && _snapOwner == p) return _snapSrc;
        var go = new GameObject("Tidekeeper_LineSnaps");
        go.transform.SetParent(p.transform, false);
        _snapSrc = go.AddComponent<AudioSource>();
        _snapSrc.playOnAwake = false;
        _snapSrc.spatialBlend = 0f;
        _snapSrc.pitch = 1f;                          // the reel clicks own the pitch changes
        _snapSrc.outputAudioMixerGroup = Mixer(p);
        _snapOwner = p;
        return _snapSrc;
    }

    // Rope strands parting, each a short decaying burst of noise, then the
    // end of the line whipping back on the last tick. Built once, then cached.
    static AudioClip FrayClip(ref AudioClip c, string name, int ticks, float gain)
    {
        if (c != null) return c;
        const int rate = 44100;
        int samples = 14111;                      // just under .32 s
        var d = new float[samples];
        // Seeded by tick count, so each clip is identical on every build and the two- and
        // three-tick clips differ.
        var rnd = new System.Random(ticks * 13);
        // Jittered spacing between the strands.
        float[] start = new float[ticks];
        // Example: tick 1 starts at 0.049-0.079 s and tick 2 at 0.094-0.154 s, leaving at least
        // 0.16 s for the whip to decay.
        for (int t = 0; t < ticks; t++) start[t] = 0.004f + t * (0.045f + 0.03f * (float)rnd.NextDouble());
        for (int i = 0; i < samples; i++)
        {
            float tt = (float)i / rate;
            float env = 0f;
            for (int t = 0; t < ticks; t++)
            {
                var u = tt - start[t];
                if (u < 0f) continue;
                // Noise is drawn only for started ticks, so the random sequence depends on this
                // order.
                env += (float)(rnd.NextDouble() * 2 - 1) * Mathf.Exp(-u / 0.004f);   // a rope parting
            }
            var u2 = tt - start[ticks - 1];
            if (u2 >= 0f)                         // the end of the line whipping, on the last
                env += (Mathf.Sin(Mathf.PI * 2f * 760f * u2) * 0.55f + Mathf.Sin(Mathf.PI * 2f * 1520f * u2) * 0.2f) * Mathf.Exp(-u2 / 0.11f);
            // Overlapping bursts and the whip can sum past ±1, hence the clamp. Gain is 0.8 for
            // two ticks and 1.0 for three.
            d[i] = Mathf.Clamp(env * gain, -1f, 1f);
        }
        c = AudioClip.Create(name, samples, 1, rate, false);
        c.SetData(d, 0);
        return c;
    }

    // A noise burst over a low thump, with a falling tone ringing out behind.
    static AudioClip CrackClip()
    {
        if (_crack != null) return _crack;
        const int rate = 44100;
        // 26460 samples.
        int samples = rate * 6 / 10;              // .6 s
        var d = new float[samples];
        var rnd = new System.Random(3);
        float phase = 0f;
        for (int i = 0; i < samples; i++)
        {
            float t = (float)i / rate;
            float air = (float)(rnd.NextDouble() * 2 - 1) * Mathf.Exp(-t / 0.006f);      // the crack
            float body = Mathf.Sin(Mathf.PI * 2f * 90f * t) * Mathf.Exp(-t / 0.05f) * 0.6f;  // the thump
            // The tone falls from 1080 Hz toward 180 Hz, about 262 Hz at 0.6 s. Phase is summed
            // per sample so the sweep has no jumps.
            float freq = 900f * Mathf.Exp(-t * 4) + 180f;
            phase += 2f * Mathf.PI * freq / rate;
            float tone = Mathf.Sin(phase) * Mathf.Exp(-t / 0.18f) * 0.35f;
            // Clamped first, then scaled to 0.95 for a little headroom.
            d[i] = Mathf.Clamp(air + body + tone, -1f, 1f) * 0.95f;
        }
        _crack = AudioClip.Create("Tidekeeper_Crack", samples, 1, rate, false);
        _crack.SetData(d, 0);
        return _crack;
    }

    static AudioSource _snapSrc;
    static Player _snapOwner;
    static FightState _was;
    static AudioClip _fray1, _fray2, _crack;

    // A finger flicking the reel: a noise burst for the crack, then the reel
    // housing ringing at two pitches. Built once, then cached.
    static AudioClip Click()
    {
        if (_click != null) return _click;
        const int rate = 44100;
        int samples = 1322;                       // 30 ms
        var d = new float[samples];
        var rnd = new System.Random(7);
        for (int i = 0; i < samples; i++)
        {
            float t = (float)i / rate;
            float crack = (float)(rnd.NextDouble() * 2 - 1) * Mathf.Exp(-t / 0.0025f);
            float ring = Mathf.Sin(Mathf.PI * 2 * 3100 * t) * Mathf.Exp(-t / 0.006f) * 0.5f
                       + Mathf.Sin(Mathf.PI * 2 * 1700 * t) * Mathf.Exp(-t / 0.009f) * 0.35f;
            // Not clamped: the worst case is (0.6 + 0.5 + 0.35) × 0.7 ≈ 1.02.
            d[i] = (crack * 0.6f + ring) * 0.7f;
        }
        _click = AudioClip.Create("Tidekeeper_Click", samples, 1, rate, false);
        _click.SetData(d, 0);
        return _click;
    }
}
