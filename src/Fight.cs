/*
 * Takes over the per-physics-tick handling of a hooked fish with a fight simulation, from a
 * Harmony prefix on FishingFloat.FixedUpdate that acts only on the float's network owner. Each
 * fight's state sits in a FightState component on the float: Begin fills it when a new fish is
 * caught, Step advances tension, progress, line length and wear every tick and ends in one of
 * Snap, Lose, StartHang or Move, and Hang then animates the lifted fish until Keys calls Keep or
 * LetGo, or time runs out. Endings go through End, except Keep, which repeats End's line and state
 * cleanup itself; these restore rigidbody kinematic flags, the rod line's look and Shown. The
 * static Shown holds the local player's fight and gates the input and control prefixes further
 * down. Private game fields and methods are reached through reflection handles built once when the
 * type loads.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper;

/// <summary>
/// A timed fight while a fish is hooked.
///
/// Holding block reels in. The fish drifts, and from time to time surges, shakes its head or
/// rushes at you; tension, catch progress and the line's length follow what you do. Fish that
/// take the basic bait give up surging after a few surges. Reeling under strain wears the line
/// until it snaps, and a line that stays slack lets the fish go. A fish that snags on the way
/// in is pulled straight through. Once brought close the fish hangs from the rod tip, to be
/// kept with Use or let go with Hide, and it thrashes off the hook if left hanging too long.
/// Any attack cancels the fight.
/// </summary>
[HarmonyPatch]
internal static class Fight
{
    /// <summary>
    /// Starting fight line in metres for a fish that takes basic bait (8 for others), plus 1.5 per
    /// quality level above 1: a quality 3 fish on other bait starts at 8 + 2 * 1.5 = 11 m, or at
    /// its own flat distance if that is farther.
    /// </summary>
    private const float StartLineCommon = 6f;
    private const float StartLine = 8f;
    private const float StartLinePerLevel = 1.5f;
    /// <summary>
    /// Line length that LineFor eases down to as progress reaches 1.
    /// </summary>
    internal const float HangDistance = 2f;
    /// <summary>
    /// A lifted fish is let go on its own after this many seconds; its swing grows from ThrashAfter
    /// to this.
    /// </summary>
    internal const float HangSeconds = 15f;
    internal const float ThrashAfter = 8f;
    /// <summary>
    /// Length of the lift animation in Hang; Keys ignores Use and Hide until it has passed.
    /// </summary>
    private const float LiftSeconds = 0.7f;
    private const float BreakSeconds = 0.9f;
    /// <summary>
    /// Seconds of counted slack before Lose; during a rush SlackTime grows 1.5 times as fast.
    /// </summary>
    private const float SlackSeconds = 4f;
    /// <summary>
    /// Tension below which the line counts as slack.
    /// </summary>
    private const float SlackTension = 0.08f;
    /// <summary>
    /// During a surge, with the player not reeling, tension below this is eased back up toward it
    /// at 0.4 per second.
    /// </summary>
    private const float SurgeHold = 0.3f;
    /// <summary>
    /// Tension a fight starts at; while tired, reeling below it raises tension at a fixed 0.6 per
    /// second.
    /// </summary>
    private const float TiredFloor = 0.25f;
    /// <summary>
    /// Seconds into a surge before reeling through it starts to wear the line.
    /// </summary>
    private const float SurgeReaction = 0.5f;
    /// <summary>
    /// Seconds the tired phase lasts after a surge ends.
    /// </summary>
    private const float TiredSeconds = 3f;
    private const float ReelSpeed = 1.5f;
    private const float TiredReelBoost = 2f;
    /// <summary>
    /// Tension at or above which reeling moves catch progress ("driving").
    /// </summary>
    internal const float GreenFrom = 0.15f;
    /// <summary>
    /// Tension from which reeling wears the line and shakes the camera, ramping to full at 1.
    /// </summary>
    internal const float RedFrom = 0.75f;
    /// <summary>
    /// A basic-bait fish gets no further surges once it has surged this many times.
    /// </summary>
    private const int CommonSurges = 3;
    private const float DriftCalm = 0.5f;
    private const float DriftTired = 0.15f;
    /// <summary>
    /// Least gap in seconds between two strain shakes.
    /// </summary>
    private const float ShakeEvery = 0.2f;
    private const float RushSpeed = 2.2f;
    private const float PayoutSpeed = 1.6f;
    /// <summary>
    /// The line is never kept more than this many metres shorter than the fish's flat distance.
    /// </summary>
    private const float LineAhead = 1f;
    /// <summary>
    /// Tension gained per second while reeling, by phase (calm, surge, tired), before the
    /// driftScale factor.
    /// </summary>
    private const float GainCalmReel = 0.3f;
    private const float GainSurgeReel = 0.9f;
    private const float GainTiredReel = 0.12f;
    /// <summary>
    /// Tension lost per second when not reeling, by phase; all are raised by up to 30% with skill,
    /// and the surge loss is divided by driftScale.
    /// </summary>
    private const float LossCalmFree = 0.7f;
    private const float LossSurgeFree = 0.3f;
    private const float LossTiredFree = 0.8f;
    /// <summary>
    /// Multiplier on every shake strength passed to Shake.
    /// </summary>
    private const float ShakeBoost = 1.6f;
    /// <summary>
    /// Base seconds of steady driving to fill progress from 0 to 1, before quality, tier, reel,
    /// skill and over-tier factors.
    /// </summary>
    private const float CatchSeconds = 10f;
    private const float CatchSecondsCommon = 7f;
    /// <summary>
    /// Each tier the fish has above the rod's tier adds this to the divisor over: two tiers above
    /// gives 1 + 2 * 0.6 = 2.2.
    /// </summary>
    private const float OverPerTier = 0.6f;
    /// <summary>
    /// Wear per second while reeling through a surge, before tier, grip and Difficulty; the line
    /// breaks at wear 10.
    /// </summary>
    private const float WearSurge = 3.3f;
    /// <summary>
    /// Wear per second across the red zone, from WearRedMin at RedFrom to WearRedMax just below
    /// full tension.
    /// </summary>
    private const float WearRedMin = 1.2f;
    private const float WearRedMax = 4.5f;
    /// <summary>
    /// Wear per second while reeling at full tension.
    /// </summary>
    private const float WearTop = 6.5f;
    /// <summary>
    /// Seconds after the hook during which the line does not wear.
    /// </summary>
    private const float WearGrace = 1.5f;

    /// <summary>
    /// The local player's fight, set each tick by Step and Hang and cleared by End and Keep;
    /// Active, HangingNow, Keys and the prefixes below read it.
    /// </summary>
    internal static FightState? Shown;

    /// <summary>
    /// Reflection handles to private fields of FishingFloat and Fish, read through Get and written
    /// with SetValue.
    /// </summary>
    private static readonly FieldInfo FNview = AccessTools.Field(typeof(FishingFloat), "m_nview");
    private static readonly FieldInfo FBody = AccessTools.Field(typeof(FishingFloat), "m_body");
    private static readonly FieldInfo FMoveForce = AccessTools.Field(typeof(FishingFloat), "m_moveForce");
    private static readonly FieldInfo FMaxDistance = AccessTools.Field(typeof(FishingFloat), "m_maxDistance");
    private static readonly FieldInfo FSkillHookedMul =
        AccessTools.Field(typeof(FishingFloat), "m_fishingSkillImproveHookedMultiplier");
    private static readonly FieldInfo FMaxSlack = AccessTools.Field(typeof(FishingFloat), "m_maxLineSlack");
    internal static readonly FieldInfo FLineLength = AccessTools.Field(typeof(FishingFloat), "m_lineLength");
    private static readonly FieldInfo FRodLine = AccessTools.Field(typeof(FishingFloat), "m_rodLine");
    private static readonly FieldInfo FNibbleFx = AccessTools.Field(typeof(FishingFloat), "m_nibbleEffect");
    private static readonly FieldInfo FBreakFx = AccessTools.Field(typeof(FishingFloat), "m_lineBreakEffect");
    private static readonly FieldInfo FNextEscape = AccessTools.Field(typeof(Fish), "m_nextEscape");
    private static readonly FieldInfo FEscapeTime = AccessTools.Field(typeof(Fish), "m_escapeTime");
    /// <summary>
    /// A static field of Fish, so it is read with a null target; the escape timings below are set
    /// against it.
    /// </summary>
    private static readonly FieldInfo FFishTime = AccessTools.Field(typeof(Fish), "s_time");
    private static readonly FieldInfo FFishBody = AccessTools.Field(typeof(Fish), "m_body");
    private static readonly FieldInfo FFishNview = AccessTools.Field(typeof(Fish), "m_nview");

    /// <summary>
    /// Casts or unboxes a reflected field value; for a value-type T the field value must not be
    /// null.
    /// </summary>
    internal static T Get<T>(FieldInfo f, object o) => (T)f.GetValue(o);

    /// <summary>
    /// The Fish check uses Unity's overloaded equality, so a destroyed fish also makes this false.
    /// </summary>
    internal static bool Active => Shown != null && Shown.Fish != null;
    internal static bool HangingNow => Active && Shown!.Hanging;

    /// <summary>
    /// Delegates bound once to the game's private methods; where nameof is used, the field's name
    /// matches the game method's name.
    /// </summary>
    internal static readonly Func<FishingFloat, Character> GetOwner =
        AccessTools.MethodDelegate<Func<FishingFloat, Character>>(
            AccessTools.Method(typeof(FishingFloat), nameof(GetOwner)));

    internal static readonly Func<FishingFloat, Character, Transform> GetRodTop =
        AccessTools.MethodDelegate<Func<FishingFloat, Character, Transform>>(
            AccessTools.Method(typeof(FishingFloat), "GetRodTop"), null, true);

    internal static readonly Func<FishingFloat, Fish> GetCatch =
        AccessTools.MethodDelegate<Func<FishingFloat, Fish>>(
            AccessTools.Method(typeof(FishingFloat), nameof(GetCatch)));

    private static readonly Action<FishingFloat, Fish> SetCatch =
        AccessTools.MethodDelegate<Action<FishingFloat, Fish>>(
            AccessTools.Method(typeof(FishingFloat), nameof(SetCatch)));

    internal static readonly Action<FishingFloat, string, bool> Message =
        AccessTools.MethodDelegate<Action<FishingFloat, string, bool>>(
            AccessTools.Method(typeof(FishingFloat), nameof(Message)));

    /// <summary>
    /// Bound as a static method taking the fish and catcher; its string is passed straight to
    /// Message when a fish is kept.
    /// </summary>
    private static readonly Func<Fish, Character, string> Catch =
        AccessTools.MethodDelegate<Func<Fish, Character, string>>(
            AccessTools.Method(typeof(FishingFloat), "Catch"));

    private static readonly Func<Fish, bool> IsEscaping =
        AccessTools.MethodDelegate<Func<Fish, bool>>(AccessTools.Method(typeof(Fish), "IsEscaping"));

    private static readonly Func<Fish, Vector3, float> PointDepth =
        AccessTools.MethodDelegate<Func<Fish, Vector3, float>>(AccessTools.Method(typeof(Fish), "GetPointDepth"));

    private static readonly Action<Fish, FishingFloat?> OnHooked =
        AccessTools.MethodDelegate<Action<Fish, FishingFloat?>>(AccessTools.Method(typeof(Fish), "OnHooked"));

    /// <summary>
    /// Returning false skips the game's FixedUpdate for this tick; returning true leaves the tick
    /// to the game.
    /// </summary>
    [HarmonyPatch(typeof(FishingFloat), "FixedUpdate")]
    [HarmonyPrefix]
    private static bool Update(FishingFloat __instance)
    {
        // Only the float's network owner runs the fight; other peers keep the game's handling.
        ZNetView nv = Get<ZNetView>(FNview, __instance);
        if (nv == null || !nv.IsValid() || !nv.IsOwner())
        {
            return true;
        }

        Fish? fish = GetCatch(__instance);
        FightState? st = __instance.GetComponent<FightState>();
        // With no catch, or with the fight turned off, any leftover state is torn down and
        // CastTweaks.EmptyLine decides whether the game's update runs.
        if (fish == null || !Plugin.Fight.Value)
        {
            if (st != null)
            {
                End(st, fish);
            }
            return CastTweaks.EmptyLine(__instance);
        }

        Character owner = GetOwner(__instance);
        if (owner == null)
        {
            return true;
        }
        Transform rodTop = GetRodTop(__instance, owner)!;
        if (rodTop == null)
        {
            return true;
        }

        float dt = Time.fixedDeltaTime;
        // An attack or bow draw ends the fight and hands the float back to the game for this tick.
        if (owner.InAttack() || owner.IsDrawingBow())
        {
            if (st != null)
            {
                Plugin.Detail("[fight] cancelled by an attack");
                End(st, fish);
            }
            return true;
        }
        try
        {
            // A fresh state is made when there is none or the float has hooked a different fish
            // than the stored one.
            if (st == null || st.Fish != fish)
            {
                st = Begin(__instance, fish, owner, rodTop);
            }
            if (st.Hanging)
            {
                Hang(__instance, nv, st, fish, owner, rodTop);
            }
            else
            {
                Step(__instance, nv, st, fish, owner, rodTop, dt);
            }
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[fight] error, the game's own fishing takes over: {e}");
            if (st != null)
            {
                End(st, fish);
            }
            return true;
        }
    }

    /// <summary>
    /// Horizontal distance from the owner to a point, ignoring height.
    /// </summary>
    private static float Flat(Character owner, Vector3 p)
    {
        Vector3 o = owner.transform.position;
        return new Vector2(p.x - o.x, p.z - o.z).magnitude;
    }

    private static FightState Begin(FishingFloat ff, Fish fish, Character owner, Transform rodTop)
    {
        // An existing component is reused, so every field that carries over between fights is
        // reset below.
        FightState st = ff.GetComponent<FightState>()
            ?? ff.gameObject.AddComponent<FightState>();
        // A reused state lets go of the last fish it was freeing, and its line wear goes with it.
        StopFreeing(st, st.Fish, Flat(owner, fish.transform.position));
        st.Wear = st.SnagTime = 0f;
        st.WearStep = 0;
        st.Fish = fish;
        ItemDrop id = fish.GetComponent<ItemDrop>();
        // Quality is never below 1, and a fish without an ItemDrop counts as quality 1.
        st.Quality = id != null ? Mathf.Max(1, id.m_itemData.m_quality) : 1;
        st.Common = TakesBasicBait(fish);
        ItemDrop.ItemData? weapon = owner is Humanoid h ? h.GetCurrentWeapon() : null;
        st.Tier = Rod.FishTier(fish);
        st.RodTier = Rod.Tier(weapon);
        st.RodStrength = Rod.Strength(weapon);
        st.Reel = Parts.ReelBonus(Parts.TierOn(weapon, Parts.Slot.Reel));
        st.Grip = Parts.GripBonus(Parts.TierOn(weapon, Parts.Slot.Grip));
        float flat = Flat(owner, fish.transform.position);
        float start = (st.Common ? StartLineCommon : StartLine) + (st.Quality - 1) * StartLinePerLevel;
        // The line never starts shorter than the fish already is, so the first Move does not yank
        // it inward.
        st.Line = st.StartLine = Mathf.Max(flat, start);
        st.Progress = 0f;
        st.Tension = TiredFloor;
        st.OverTime = st.SlackTime = 0f;
        st.Phase = 0;
        st.Surges = 0;
        st.WasSurging = false;
        st.TiredUntil = 0f;
        st.Hanging = false;
        st.LoggedFirstReel = false;
        st.Act = 0;
        st.ActUntil = 0f;
        // The first special move comes 2.5 to 4 seconds after the hook.
        st.NextAct = Time.time + UnityEngine.Random.Range(2.5f, 4f);
        st.Started = Time.time;
        // The hook spot is the release point until Move records deeper water farther out.
        st.LastWater = fish.transform.position;
        Plugin.Detail($"[fight] hooked {fish.name} level {st.Quality}{(st.Common ? " (common)" : "")}, " +
            $"tier {st.Tier} on a rod for tier {st.RodTier} (line {st.RodStrength}, reel {st.Reel}, grip {st.Grip})" +
            $"{(st.Tier > st.RodTier ? ": too strong for this rod" : "")} at {flat:0.0} m, fight line starts at " +
            $"{st.Line:0.0} m, skill {owner.GetSkillFactor(Skills.SkillType.Fishing):0.00}");
        return st;
    }

    private static void End(FightState st, Fish? fish)
    {
        // A null fish argument falls back to the stored one, so the body can still be restored.
        fish ??= st.Fish;
        if (fish != null)
        {
            Rigidbody body = Get<Rigidbody>(FFishBody, fish);
            // Both kinematic flags are put back as they were before the hang or the freeing that
            // changed them.
            if (st.Hanging && body != null)
            {
                body.isKinematic = st.WasKinematic;
            }
            if (st.Freeing && body != null)
            {
                body.isKinematic = st.FreeWasKinematic;
            }
            Calm(fish);
        }
        LineBack(st);
        if (Shown == st)
        {
            Shown = null;
        }
        // Unity destroys the component at the end of the frame, so code later in this tick can
        // still read it.
        UnityEngine.Object.Destroy(st);
    }

    /// <summary>
    /// Unhooks the fish, ends any escape now and holds off the next one for 5 seconds on Fish's own
    /// clock; failures are only logged.
    /// </summary>
    private static void Calm(Fish fish)
    {
        if (fish == null)
        {
            return;
        }
        try
        {
            OnHooked(fish, null);
            FEscapeTime.SetValue(fish, 0f);
            FNextEscape.SetValue(fish, Get<float>(FFishTime, null) + 5f);
            ZNetView nv = Get<ZNetView>(FFishNview, fish);
            if (nv != null && nv.IsValid() && nv.IsOwner())
            {
                // Only the fish's network owner writes its escape flag to the ZDO.
                nv.GetZDO().Set(ZDOVars.s_escape, 0);
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[fight] could not calm the fish: {e.Message}");
        }
    }

    /// <summary>
    /// True when any bait setting names the "FishingBait" prefab; a null bait list gives false.
    /// </summary>
    private static bool TakesBasicBait(Fish fish)
    {
        if (fish.m_baits == null)
        {
            return false;
        }
        foreach (Fish.BaitSetting bait in fish.m_baits)
        {
            if (bait.m_bait != null && bait.m_bait.name == "FishingBait")
            {
                return true;
            }
        }
        return false;
    }

    private static void Step(FishingFloat ff, ZNetView nv, FightState st, Fish fish,
        Character owner, Transform rodTop, float dt)
    {
        float skill = owner.GetSkillFactor(Skills.SkillType.Fishing);
        // A surge is the game's own escape state on the fish; the edges below count surges and
        // start the tired window.
        bool surging = IsEscaping(fish);
        if (surging && !st.WasSurging)
        {
            st.Surges++;
            EffectList fx = Get<EffectList>(FNibbleFx, ff);
            if (fx != null)
            {
                fx.Create(ff.transform.position, Quaternion.identity, ff.transform);
            }
            st.SurgeStartedAt = Time.time;
            Plugin.Detail($"[fight] surge {st.Surges} (tension {Pct(st.Tension)}, line {st.Line:0.0} m)");
        }
        if (!surging && st.WasSurging)
        {
            // A surge ending gives TiredSeconds of tired phase.
            st.TiredUntil = Time.time + TiredSeconds;
            if (st.Common && st.Surges >= CommonSurges)
            {
                // A basic-bait fish that has surged CommonSurges times has its next escape pushed
                // to float.MaxValue, so the game never starts another.
                FNextEscape.SetValue(fish, float.MaxValue);
            }
            Plugin.Detail($"[fight] tired for {TiredSeconds} s");
        }
        st.WasSurging = surging;
        // Phase codes: 0 calm, 1 surge, 2 tired, 3 head shake, 4 rush, as PhaseName spells out.
        st.Phase = surging ? 1 : (Time.time < st.TiredUntil ? 2 : 0);
        // A separate edge flag, so the big surge shake and thrash sound play once per surge.
        if (surging && !st.WasSurgingShake)
        {
            Shake(owner, 1.2f);
            Sounds.Thrash(fish);
        }
        st.WasSurgingShake = surging;
        if (surging)
        {
            // A surge cancels any head shake or rush in progress.
            st.ActUntil = 0f;
        }
        // New moves only start from calm; tired and surge phases wait.
        if (st.Phase == 0 && Time.time >= st.NextAct)
        {
            // From time to time the fish does something other than drift: surges, shakes its head
            // or rushes at you. Reeling into a head shake jolts the tension up harder.
            float pick = UnityEngine.Random.value;
            bool moreSurges = !st.Common || st.Surges < CommonSurges;
            float length;
            // A surge is made by setting the fish's next escape to now so the game starts it; 3
            // seconds is only for scheduling the next move. Without more surges, picks below 0.65
            // all become head shakes.
            if (moreSurges && pick < 0.30f)
            {
                FNextEscape.SetValue(fish, Get<float>(FFishTime, null));
                length = 3f;
                Plugin.Detail("[fight] move: surge");
            }
            else
            {
                // Otherwise picks below 0.65 give a head shake and the rest a rush, each 35% when
                // surges are still allowed.
                st.Act = pick < 0.65f ? 3 : 4;
                length = st.Act == 3 ? UnityEngine.Random.Range(1.2f, 2.2f)
                    : UnityEngine.Random.Range(1.5f, 2.5f);
                st.ActUntil = Time.time + length;
                // NextJolt is set to now so the first head-shake jolt lands on this tick.
                st.NextJolt = Time.time;
                Shake(owner, st.Act == 3 ? 0.8f : 0.5f);
                Sounds.Thrash(fish);
                EffectList fx = Get<EffectList>(FNibbleFx, ff);
                if (fx != null)
                {
                    fx.Create(ff.transform.position, Quaternion.identity, ff.transform);
                }
                Plugin.Detail($"[fight] move: {(st.Act == 3 ? "head shake" : "rush at you")} for {length:0.0} s (tension {Pct(st.Tension)})");
            }
            // The next move waits for this one to finish plus a 1.5 to 3.5 second gap.
            st.NextAct = Time.time + length + UnityEngine.Random.Range(1.5f, 3.5f);
        }
        // While a move lasts and no surge is on, the phase takes the move's code.
        if (!surging && Time.time < st.ActUntil)
        {
            st.Phase = st.Act;
        }
        // Holding block is what reels in.
        bool reeling = owner.IsBlocking();
        if (reeling != st.Reeling)
        {
            Plugin.Detail($"[fight] {(reeling ? "reeling" : "let go")} ({PhaseName(st.Phase)}, tension {Pct(st.Tension)})");
            if (reeling && !st.LoggedFirstReel)
            {
                st.LoggedFirstReel = true;
                st.FirstReelAt = Time.time;
                Plugin.Detail($"[fight] first reel: player speed {owner.GetVelocity().magnitude:0.0} m/s, " +
                    $"on ground {owner.IsOnGround()}, in attack {owner.InAttack()}, swimming {owner.IsSwimming()}");
            }
        }
        st.Reeling = reeling;
        // Fish strength factor: quality 2 on other bait with skill 0 gives 1.25; quality 1 on
        // basic bait with skill 1 gives 0.8 * 0.7 = 0.56.
        float driftScale = (1f + 0.25f * (st.Quality - 1)) * (st.Common ? 0.8f : 1f)
            * Mathf.Lerp(1f, 0.7f, skill);
        float rate;
        if (st.Phase == 3)
        {
            // Head shake: reeling barely raises tension and letting go drops it 0.4 per second,
            // but jolts every 0.18 to 0.3 seconds add 0.06 to 0.16, times 1.6 when reeling and 0.6
            // when not.
            rate = reeling ? 0.1f * driftScale : -0.4f;
            if (Time.time >= st.NextJolt)
            {
                st.NextJolt = Time.time + UnityEngine.Random.Range(0.18f, 0.3f);
                st.Tension += UnityEngine.Random.Range(0.06f, 0.16f) * (reeling ? 1.6f : 0.6f) * driftScale;
                Shake(owner, 0.45f);
                Sounds.Thrash(fish, 0.4f);
            }
        }
        else if (st.Phase == 4)
        {
            // Rush: tension rises slowly when reeling and falls 0.9 per second when not, as the
            // fish swims toward the player.
            rate = reeling ? 0.35f * driftScale : -0.9f;
        }
        else if (reeling && st.Phase == 2 && st.Tension < TiredFloor)
        {
            // A tired fish below TiredFloor is brought back up at a fixed rate so reeling reaches
            // the driving range quickly.
            rate = 0.6f;
        }
        else if (reeling)
        {
            rate = (st.Phase == 1 ? GainSurgeReel : st.Phase == 2 ? GainTiredReel : GainCalmReel) * driftScale;
        }
        else
        {
            // Letting go drops tension; at skill 0.5 in calm that is 0.7 * 1.15 = 0.805 per
            // second. Stronger fish lose tension more slowly in a surge, as the loss is divided by
            // driftScale.
            rate = -(st.Phase == 1 ? LossSurgeFree / driftScale : st.Phase == 2 ? LossTiredFree : LossCalmFree)
                * (1f + 0.3f * skill);
        }
        st.Tension = Mathf.Clamp01(st.Tension + rate * dt);
        if (st.Phase == 1 && !reeling && st.Tension < SurgeHold)
        {
            st.Tension = Mathf.MoveTowards(st.Tension, SurgeHold, 0.4f * dt);
        }
        if (st.Phase == 1)
        {
            // Updated on every surge tick, so it holds the time of the last surge tick.
            st.SurgeEndedAt = Time.time;
        }
        if (st.Tension >= 1f)
        {
            // Time spent at full tension builds up and drains at twice the rate once below; it is
            // logged and cleared by freeing and hanging.
            st.OverTime += dt;
        }
        else
        {
            st.OverTime = Mathf.Max(0f, st.OverTime - dt * 2f);
        }
        // Slack is not counted during a surge or for 1.5 seconds after one.
        bool running = st.Phase != 1 && Time.time - st.SurgeEndedAt > 1.5f;
        // Slack counts when not reeling, or at any time during a rush, while tension is below
        // SlackTension.
        if (running && (!reeling || st.Phase == 4) && st.Tension < SlackTension)
        {
            st.SlackTime += dt * (st.Phase == 4 ? 1.5f : 1f);
        }
        else
        {
            st.SlackTime = 0f;
        }
        float flat = Flat(owner, fish.transform.position);
        bool driving = st.Tension >= GreenFrom;
        float baseTime = st.Common ? CatchSecondsCommon : CatchSeconds;
        // Seconds of driving the fish needs, scaled by quality and Parts.FishNeed for its tier.
        float fishNeed = baseTime * (1f + 0.25f * (st.Quality - 1)) * Parts.FishNeed(st.Tier);
        float over = 1f + OverPerTier * Mathf.Max(0, st.Tier - st.RodTier);
        // Progress per second at phase 0; with skill 0, a reel bonus of 1, a tier factor of 1,
        // quality 1 and no over-tier, fishNeed is 10 and a full catch takes 10 seconds.
        float release = (1f + 0.3f * skill) * st.Reel / fishNeed / over;
        if (reeling && driving && st.Phase != 1)
        {
            // Driving is faster while tired or rushing, half speed in a head shake, and does
            // nothing during a surge.
            st.Progress += release * (st.Phase == 2 ? 1.8f :
                st.Phase == 4 ? 1.6f : st.Phase == 3 ? 0.5f : 1f) * dt;
        }
        if (!reeling)
        {
            if (st.Phase == 4)
            {
                // Letting a rushing fish swim in gains 40% of the reeling rate.
                st.Progress += release * 0.4f * dt;
            }
            else
            {
                // Otherwise letting go loses progress, most in a surge, where tier surge strength
                // and grip scale the loss; stronger and over-tier fish take back more.
                st.Progress -= (st.Phase == 1 ? 0.07f * Parts.FishSurge(st.Tier) * st.Grip :
                    st.Phase == 2 ? 0.005f : 0.02f) * driftScale * over * dt;
            }
        }
        // Progress may go to -0.6, which LineFor turns into extra line beyond StartLine.
        st.Progress = Mathf.Clamp(st.Progress, -0.6f, 1f);
        st.Line = LineFor(st);
        float target = st.Line;
        // Pull speed for Move: 3 per metre that the fish is beyond the line, kept between 1.5 and
        // 12.
        float speed = Mathf.Clamp((flat - st.Line) * 3f, 1.5f, 12f);
        if (reeling && (st.Phase == 1 || st.Tension >= RedFrom) && Time.time > st.NextShake)
        {
            st.NextShake = Time.time + ShakeEvery;
            float p = Mathf.InverseLerp(RedFrom, 1f, st.Tension);
            Shake(owner, 0.5f + 0.7f * p + (st.Phase == 1 ? 0.3f : 0f));
        }
        // The line can't sit more than LineAhead inside the fish's distance, so a fish that stays
        // out keeps the line long and can take it past the float's max distance; target keeps the
        // progress-based value for the snag test.
        st.Line = Mathf.Max(st.Line, flat - LineAhead);
        // Snagged means driving hard outside surges and rushes, the fish more than 1.5 m beyond
        // where the line wants it and not coming in at 0.3 m/s or more.
        bool tight = reeling && driving && st.Phase != 1 && st.Phase != 4 && flat > target + 1.5f
            && flat > st.LastFlat - 0.3f * dt;
        st.LastFlat = flat;
        // Snag time builds while snagged, drains at twice the rate otherwise, and starts freeing
        // past 1.2 seconds.
        st.SnagTime = tight ? st.SnagTime + dt : Mathf.Max(0f, st.SnagTime - dt * 2f);
        if (!st.Freeing && st.SnagTime > 1.2f)
        {
            StartFreeing(st, fish, flat, target);
        }
        if (st.Freeing)
        {
            // While being pulled through, tension is capped at 0.6 and the full-tension timer is
            // cleared.
            st.Tension = Mathf.Min(st.Tension, 0.6f);
            st.OverTime = 0f;
            // Freeing stops when the fish reaches the line, after the first 1.5 seconds if the way
            // is clear, or at the 4 second limit.
            if (flat <= target + 0.3f || (Time.time > st.FreeUntil - 2.5f && WayClear(fish, owner))
                || Time.time > st.FreeUntil)
            {
                StopFreeing(st, fish, flat);
            }
        }
        if (reeling)
        {
            // The game's hooked skill multiplier feeds a timer that grants one fishing skill raise
            // per filled second while reeling.
            st.SkillTimer += dt * Get<float>(FSkillHookedMul, ff);
            if (st.SkillTimer > 1f)
            {
                st.SkillTimer = 0f;
                owner.RaiseSkill(Skills.SkillType.Fishing, 1f);
            }
        }
        if (owner == Player.m_localPlayer)
        {
            // Only the local player's fight is published to Shown.
            Shown = st;
        }
        if (Plugin.DetailedLog.Value && Time.time > st.NextLog)
        {
            st.NextLog = Time.time + 1f;
            Plugin.Log.LogInfo($"[fight] {PhaseName(st.Phase)} reeling={reeling} catch {Pct(st.Progress)} " +
                $"tension {Pct(st.Tension)} line {st.Line:0.0} m, fish {flat:0.0} m, top {st.OverTime:0.0} s, " +
                $"slack {st.SlackTime:0.0} s, wear {st.Wear:0.0}/10");
        }
        float drainPerSec = 0f;
        // Wear picks the first matching case: none in the grace period, full rate at full tension,
        // the surge rate once the reaction window has passed, then the red-zone ramp.
        if (Time.time - st.Started < WearGrace)
        {
            drainPerSec = 0f;
        }
        else if (reeling && st.Tension >= 1f)
        {
            drainPerSec = WearTop;
        }
        else if (reeling && st.Phase == 1 && Time.time - st.SurgeStartedAt > SurgeReaction)
        {
            drainPerSec = WearSurge * Parts.FishSurge(st.Tier) * st.Grip;
        }
        else if (reeling && st.Tension >= RedFrom)
        {
            // Example: tension 0.875 is halfway across the red zone, giving 1.2 + 3.3 * 0.5 = 2.85
            // wear per second before Difficulty.
            drainPerSec = WearRedMin + (WearRedMax - WearRedMin) * Mathf.InverseLerp(RedFrom, 1f, st.Tension);
        }
        if (drainPerSec > 0f)
        {
            st.Wear += drainPerSec * Difficulty(st, owner, skill) * dt;
            // Fray steps at wear 5 and 7; WearStep only rises, so each sound plays once per fight.
            int step = st.Wear >= 7f ? 2 : st.Wear >= 5f ? 1 : 0;
            if (step > st.WearStep)
            {
                st.WearStep = step;
                Sounds.Fray(step);
                Plugin.Detail($"[fight] the line is {(step == 1 ? "fraying" : "about to go")} (wear {st.Wear:0.0}/10)");
            }
        }
        LineColor(ff, st);
        // The line breaks at wear 10, the "/10" in the log.
        if (st.Wear >= 10f)
        {
            Snap(ff, nv, st, fish, "worn through");
        }
        else if (st.Line > Get<float>(FMaxDistance, ff))
        {
            Snap(ff, nv, st, fish, "no line left");
        }
        else if (st.SlackTime > SlackSeconds)
        {
            Lose(ff, st, fish, "slack line");
        }
        else if (st.Progress >= 1f && flat <= 3.5f)
        {
            StartHang(st, fish, owner);
        }
        else
        {
            Move(ff, st, fish, owner, rodTop, speed);
        }
    }

    internal static void Shake(Character owner, float strength)
    {
        // Only the local player's camera shakes.
        if (owner != Player.m_localPlayer || GameCamera.instance == null)
        {
            return;
        }
        strength *= ShakeBoost;
        GameCamera.instance.AddShake(owner.transform.position, 10f, strength, false);
        Tremble.Kick(strength);
        ShakeUntil = Time.time + 0.25f;
    }

    /// <summary>
    /// Time until which the last shake counts as recent; set only by Shake.
    /// </summary>
    internal static float ShakeUntil;

    /// <summary>
    /// Maps progress to line length: below 0 it grows 12 m per unit beyond StartLine, so -0.6 adds
    /// 7.2 m; from 0 to 1 it eases quadratically to HangDistance, so StartLine 8 at progress 0.5
    /// gives 2 + 6 * 0.25 = 3.5 m.
    /// </summary>
    private static float LineFor(FightState st)
    {
        float p = st.Progress;
        if (p < 0f)
        {
            return st.StartLine - p * 12f;
        }
        float t = 1f - p;
        return HangDistance + (st.StartLine - HangDistance) * t * t;
    }

    private static string PhaseName(int p) =>
        p == 1 ? "SURGE" : p == 2 ? "tired" : p == 3 ? "HEAD SHAKE" : p == 4 ? "RUSH" : "calm";

    private static string Pct(float t) => $"{Mathf.RoundToInt(t * 100f)}%";

    /// <summary>
    /// Keeps the fish at the line's length from the player: a fish closer than that is drawn out
    /// along the line to water deep enough for it, a fish farther out is pulled in, and a snagged
    /// fish is moved straight toward the player. The float follows the fish and the rod line's
    /// slack follows the tension.
    /// </summary>
    private static void Move(FishingFloat ff, FightState st, Fish fish, Character owner,
        Transform rodTop, float reel)
    {
        Vector3 o = owner.transform.position;
        Vector3 p = fish.transform.position;
        Vector3 d = new Vector3(p.x - o.x, 0f, p.z - o.z);
        float flat = d.magnitude;
        // The release spot only records points at least 3 m out and deeper than 0.2 m.
        if (flat >= 3f && PointDepth(fish, p) > 0.2f)
        {
            st.LastWater = p;
        }
        Rigidbody body = Get<Rigidbody>(FFishBody, fish);
        if (body != null && flat > 0.01f)
        {
            Vector3 dir = d / flat;
            if (flat < st.Line - 0.7f)
            {
                float shallow = Mathf.Max(0.3f, fish.m_minDepth * 0.8f);
                for (float r = st.Line; r > flat + 0.4f; r -= 0.5f)
                {
                    Vector3 probe = new Vector3(o.x + dir.x * r, p.y, o.z + dir.z * r);
                    if (PointDepth(fish, probe) >= shallow)
                    {
                        Utils.Pull(body, probe, 0.5f, 3f, 0.6f, 1f, true);
                        break;
                    }
                }
            }
            if (st.Freeing)
            {
                // A snagged fish is kinematic, so it is moved straight toward the owner at least
                // 2.5 m/s and eased down to 0.3 m below the water surface.
                Vector3 pulled = p - dir * Mathf.Max(reel, 2.5f) * Time.fixedDeltaTime;
                float level = CastTweaks.LiquidLevel(pulled, 1f, LiquidType.Water);
                pulled.y = Mathf.MoveTowards(p.y, Mathf.Min(p.y, level - 0.3f), 1.5f * Time.fixedDeltaTime);
                body.MovePosition(pulled);
            }
            else if (flat > st.Line + 0.2f)
            {
                Vector3 goal = new Vector3(o.x + dir.x * st.Line, p.y, o.z + dir.z * st.Line);
                // A fish beyond the line is pulled toward the point at the line's length on its
                // bearing, harder the farther out it is.
                Utils.Pull(body, goal, 0.2f, reel * 1.4f + 1f, 0.6f, 1f, true);
            }
        }
        Rigidbody floatBody = Get<Rigidbody>(FBody, ff);
        Utils.Pull(floatBody, fish.transform.position, 0.2f, Get<float>(FMoveForce, ff), 1f, 0.3f);
        float stretch = Vector3.Distance(rodTop.position, ff.transform.position);
        // The float's line length follows the real rod-tip distance, never under 0.5 m.
        FLineLength.SetValue(ff, Mathf.Max(stretch, 0.5f));
        // No slack while reeling; otherwise slack falls with tension and is gone from tension
        // 0.625 on.
        float slack = st.Reeling ? 0f : 1f - Mathf.Clamp01(st.Tension * 1.6f);
        LineConnect? rodLine = Get<LineConnect>(FRodLine, ff);
        if (rodLine != null)
        {
            rodLine.SetSlack(slack * Get<float>(FMaxSlack, ff));
        }
    }

    private static readonly Color Yellow = new Color(1f, 0.85f, 0.2f);
    private static readonly Color Red = new Color(0.95f, 0.15f, 0.1f);
    private static readonly string[] TintProps = { "_Color", "_TintColor", "_BaseColor", "_MainColor" };

    /// <summary>
    /// How fast the line wears: what the fish asks of the line over what the rod's line and the
    /// player's skill can take.
    /// </summary>
    internal static float Difficulty(FightState st, Character owner, float skill)
    {
        float need = 0.75f * (1f + 0.2f * (Mathf.Max(1, st.Tier) - 1))
            * (1f + 0.3f * (st.Quality - 1));
        float line = st.RodStrength * (1f + 0.5f * skill);
        return need / line;
    }

    /// <summary>
    /// The same strength Begin stores in RodStrength, for a character's current weapon.
    /// </summary>
    internal static float LineStrength(Character owner)
    {
        ItemDrop.ItemData? weapon = owner is Humanoid h ? h.GetCurrentWeapon() : null;
        return Rod.Strength(weapon);
    }

    private static readonly FieldInfo FLineRenderer = AccessTools.Field(typeof(LineConnect), "m_lineRenderer");

    /// <summary>
    /// Tints and thickens the rod line as it wears. The material is instanced first, because
    /// sharedMaterial is the authored asset and tinting it would colour every line.
    /// </summary>
    private static void LineColor(FishingFloat ff, FightState st)
    {
        LineConnect? line = Get<LineConnect>(FRodLine, ff);
        LineRenderer? r = line != null ? Get<LineRenderer>(FLineRenderer, line) : null;
        if (r == null)
        {
            return;
        }
        // The line's own colours are saved once per state so LineBack and zero wear can restore
        // them.
        if (!st.LineColorSaved)
        {
            st.LineColorSaved = true;
            st.LineColorA = r.startColor;
            st.LineColorB = r.endColor;
            Material? shared = r.sharedMaterial;
            Plugin.Detail($"[line] rod line {r.name}: shader {(shared != null && shared.shader != null ? shared.shader.name : "none")}, " +
                $"colours {r.startColor} -> {r.endColor}, tint props:{Props(shared)}");
        }
        // The wear as a fraction of the 10 at which the line breaks.
        float wornColour = Mathf.Clamp01(st.Wear / 10f);
        // Tint first: toward yellow over the first three tenths of the wear, then toward red
        // until seven tenths.
        Color a = wornColour < 0.3f ? Color.Lerp(st.LineColorA, Yellow, wornColour / 0.3f)
            : Color.Lerp(Yellow, Red, Mathf.Clamp01((wornColour - 0.3f) / 0.4f));
        Color b = a;
        // Then the glow, ramped in over the first three tenths of the wear and flickering from
        // seven tenths on.
        float pulse = Mathf.Clamp01(wornColour / 0.3f)
            * (wornColour >= 0.7f ? 0.9f + 0.6f * Mathf.Abs(Mathf.Sin(Time.time * 7f)) : 0.9f);
        if (wornColour <= 0f)
        {
            a = st.LineColorA;
            b = st.LineColorB;
            pulse = 0f;
        }
        if (!st.LineWidthSaved)
        {
            st.LineWidthSaved = true;
            st.LineWidth = r.widthMultiplier;
        }
        // Width grows up to 2.2 times the saved width at wear 7 and stays there.
        r.widthMultiplier = st.LineWidth * (1f + 1.2f * Mathf.Clamp01(wornColour / 0.7f));
        r.startColor = a;
        r.endColor = b;
        // With no wear and nothing tinted yet, no material is instanced.
        if (wornColour <= 0f && !st.LineTinted)
        {
            return;
        }
        if (!st.LineTinted)
        {
            // The authored material is kept before r.material instances a copy, so LineBack can
            // put it back.
            st.LineMaterial = r.sharedMaterial;
        }
        // Reading material gives this renderer its own instance to tint.
        Material m = r.material;
        if (m == null)
        {
            return;
        }
        st.LineTinted = true;
        bool propTinted = false;
        foreach (string prop in TintProps)
        {
            if (m.HasProperty(prop))
            {
                m.SetColor(prop, a);
                propTinted = true;
            }
        }
        // Emission glows with the tint scaled by pulse, where the shader supports it.
        if (m.HasProperty("_EmissionColor"))
        {
            m.EnableKeyword("_EMISSION");
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
            m.SetColor("_EmissionColor", a * pulse);
        }
        // If the shader has none of the tint properties, it is swapped once for Sprites/Default so
        // the vertex colours show.
        if (!propTinted && !st.LineShaderSwapped)
        {
            Shader? plain = Shader.Find("Sprites/Default");
            if (plain != null)
            {
                m.shader = plain;
                st.LineShaderSwapped = true;
                Plugin.Detail("[line] no tint on the rod line's shader: drawn with Sprites/Default");
            }
        }
    }

    /// <summary>
    /// Puts the rod line's width, colours and material back as they were before the fight, and
    /// destroys the material the fight instanced, whether or not the float outlives the fight.
    /// </summary>
    private static void LineBack(FightState st)
    {
        // Works on the float the state sits on.
        LineConnect? line = Get<LineConnect>(FRodLine, st.GetComponent<FishingFloat>());
        LineRenderer? r = line != null ? Get<LineRenderer>(FLineRenderer, line) : null;
        if (r == null)
        {
            return;
        }
        if (st.LineWidthSaved)
        {
            r.widthMultiplier = st.LineWidth;
        }
        if (st.LineColorSaved)
        {
            r.startColor = st.LineColorA;
            r.endColor = st.LineColorB;
        }
        // Only a material the fight instanced is destroyed; the saved authored one goes back on.
        if (st.LineTinted && r.sharedMaterial != st.LineMaterial)
        {
            UnityEngine.Object.Destroy(r.sharedMaterial);
            r.sharedMaterial = st.LineMaterial;
        }
    }

    /// <summary>
    /// Lists the tint properties a material has, for the log.
    /// </summary>
    private static string Props(Material? m)
    {
        if (m == null)
        {
            return " none";
        }
        string s = "";
        foreach (string prop in TintProps)
        {
            if (m.HasProperty(prop))
            {
                s += $" {prop}={m.GetColor(prop)}";
            }
        }
        return s.Length > 0 ? s : " none";
    }

    /// <summary>
    /// Makes a snagged fish kinematic so it can be moved straight in past whatever holds it, for
    /// up to four seconds.
    /// </summary>
    private static void StartFreeing(FightState st, Fish fish, float flat, float target)
    {
        Rigidbody body = Get<Rigidbody>(FFishBody, fish);
        st.Freeing = true;
        st.FreeUntil = Time.time + 4f;
        if (body != null)
        {
            // The body's prior kinematic flag is saved for StopFreeing or End to restore.
            st.FreeWasKinematic = body.isKinematic;
            body.linearVelocity = Vector3.zero;
            body.isKinematic = true;
        }
        Plugin.Detail($"[fight] snagged at {flat:0.0} m (the bar wants it at {target:0.0} m): pulling it through");
    }

    private static void StopFreeing(FightState st, Fish fish, float flat)
    {
        // A no-op when not freeing, so Begin and StartHang can call it unconditionally.
        if (!st.Freeing)
        {
            return;
        }
        st.Freeing = false;
        st.SnagTime = 0f;
        // The fish may be null, as when Begin passes a new state's empty Fish.
        if (fish != null)
        {
            Rigidbody body = Get<Rigidbody>(FFishBody, fish);
            if (body != null)
            {
                body.isKinematic = st.FreeWasKinematic;
            }
        }
        Plugin.Detail($"[fight] free again at {flat:0.0} m");
    }

    private static readonly int SolidMask = LayerMask.GetMask(
        "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

    /// <summary>
    /// True once nothing solid is around the fish and the way back toward the player is clear.
    /// </summary>
    private static bool WayClear(Fish fish, Character owner)
    {
        Vector3 from = fish.transform.position;
        Vector3 back = owner.transform.position - from;
        back.y = 0f;
        // A fish on top of the owner counts as clear.
        if (back.sqrMagnitude < 0.01f)
        {
            return true;
        }
        back.Normalize();
        // Any non-trigger solid within 0.35 m that is not part of the fish blocks the way.
        foreach (Collider hit in Physics.OverlapSphere(from, 0.35f, SolidMask))
        {
            if (!hit.isTrigger && !hit.transform.IsChildOf(fish.transform))
            {
                return false;
            }
        }
        // Then a 0.25 m sphere cast 2 m flat toward the owner must hit nothing solid.
        return !Physics.SphereCast(from, 0.25f, back, out _, 2f, SolidMask);
    }

    /// <summary>
    /// Lifts the fish out of the water to hang from the rod tip.
    /// </summary>
    private static void StartHang(FightState st, Fish fish, Character owner)
    {
        // Freeing ends first, so the kinematic flag saved below is the body's own and not the
        // freeing one.
        StopFreeing(st, fish, Flat(owner, fish.transform.position));
        st.Hanging = true;
        st.HangStart = Time.time;
        st.HangFrom = fish.transform.position;
        st.HangRot = fish.transform.rotation;
        // Tension is held at 0.5 for the hang.
        st.Tension = 0.5f;
        st.OverTime = st.SlackTime = 0f;
        Rigidbody body = Get<Rigidbody>(FFishBody, fish);
        if (body != null)
        {
            st.WasKinematic = body.isKinematic;
            body.linearVelocity = Vector3.zero;
            body.isKinematic = true;
        }
        if (owner == Player.m_localPlayer)
        {
            Shown = st;
            // The local catch is measured by Journal as it is lifted.
            Journal.Measure(Player.m_localPlayer, st);
        }
        Plugin.Detail($"[hang] {fish.name} is lifted from {Flat(owner, st.HangFrom):0.0} m after " +
            $"{Time.time - st.Started:0.0} s, {st.Surges} surge(s); release spot {st.LastWater:F1}");
    }

    private static void Hang(FishingFloat ff, ZNetView nv, FightState st, Fish fish,
        Character owner, Transform rodTop)
    {
        float t = Time.time - st.HangStart;
        // Past HangSeconds the fish thrashes off.
        if (t > HangSeconds)
        {
            LetGo(ff, nv, st, fish, owner, released: false);
            return;
        }
        if (owner == Player.m_localPlayer)
        {
            Shown = st;
        }
        // Thrash is 0 until ThrashAfter and reaches 1 at HangSeconds; at 11.5 seconds it is 0.5.
        float thrash = Mathf.Clamp01((t - ThrashAfter) / (HangSeconds - ThrashAfter));

        // It keeps swinging from the tip; it is drawn rather than simulated so it can be kept or let go.
        Vector3 right = owner.transform.right;
        // Sway speed and width rise with thrash.
        float swing = Mathf.Sin(t * (1.6f + 2.4f * thrash)) * (0.05f + 0.1f * thrash);
        Vector3 anchor = rodTop.position + Vector3.down * 0.7f + right * swing;
        Quaternion spin = Quaternion.LookRotation(Vector3.up, -owner.transform.forward)
            * Quaternion.AngleAxis(
                Mathf.Sin(t * (4f + 6f * thrash)) * (6f + 18f * thrash), Vector3.forward);
        float k = Mathf.Clamp01(t / LiftSeconds);
        // Smoothstep of the lift time over LiftSeconds.
        k = k * k * (3f - 2f * k);
        // The lift arcs up to 0.4 m above the straight path at its midpoint.
        Vector3 goal = Vector3.Lerp(st.HangFrom, anchor, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.4f;
        Quaternion goalRot = Quaternion.Slerp(st.HangRot, spin, k);

        // Rotation then only goes 35% of the way each tick, which smooths the twitching.
        goalRot = Quaternion.Slerp(fish.transform.rotation, goalRot, 0.35f);
        Rigidbody body = Get<Rigidbody>(FFishBody, fish);
        if (body != null)
        {
            body.MovePosition(goal);
            body.MoveRotation(goalRot);
        }
        else
        {
            fish.transform.position = goal;
            fish.transform.rotation = goalRot;
        }
        FLineLength.SetValue(ff, Mathf.Max(0.5f, Vector3.Distance(rodTop.position, goal)));
        // The float sits 0.25 m ahead of the fish along its facing.
        ff.transform.position = goal + goalRot * (Vector3.forward * 0.25f);
        Rigidbody floatBody = Get<Rigidbody>(FBody, ff);
        if (floatBody != null)
        {
            floatBody.linearVelocity = Vector3.zero;
        }
        LineConnect? rodLine = Get<LineConnect>(FRodLine, ff);
        if (rodLine != null)
        {
            // No slack while the fish hangs.
            rodLine.SetSlack(0f);
        }
    }

    /// <summary>For the whole hang the fish holds still at the tip of the rod.</summary>
    [HarmonyPatch(typeof(Fish), "CustomFixedUpdate")]
    [HarmonyPrefix]
    private static bool HangingFishHoldsStill(Fish __instance)
    {
        // Only the fight in Shown is matched, which holds the local player's fight alone.
        return !(Shown != null && Shown.Hanging && Shown.Fish == __instance);
    }

    internal static void Keys()
    {
        // Does nothing outside a hang or during the lift.
        if (!HangingNow || Time.time - Shown!.HangStart < LiftSeconds)
        {
            return;
        }
        bool keep = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
        bool release = ZInput.GetButtonDown("Hide") || ZInput.GetButtonDown("JoyHide");
        if (!keep && !release)
        {
            return;
        }
        FightState st = Shown!;
        FishingFloat? ff = st.GetComponent<FishingFloat>();
        ZNetView? nv = ff != null ? Get<ZNetView>(FNview, ff) : null;
        Character? owner = ff != null ? GetOwner(ff) : null;
        if (ff == null || nv == null || owner == null)
        {
            return;
        }
        if (keep)
        {
            // Interact is blocked for 0.3 seconds so the same press does not also trigger the
            // game's Use.
            _noUseUntil = Time.time + 0.3f;
            Keep(ff, nv, st, st.Fish, owner);
        }
        else
        {
            // Hiding hand items is blocked for 0.3 seconds for the same reason.
            _noHideUntil = Time.time + 0.3f;
            LetGo(ff, nv, st, st.Fish, owner, released: true);
        }
    }

    private static float _noUseUntil;
    private static float _noHideUntil;

    [HarmonyPatch(typeof(Player), "Interact")]
    [HarmonyPrefix]
    private static bool NoInteractWhileHanging(Player __instance)
    {
        // Other players pass; the local player can't interact while a fish hangs or just after
        // keeping one.
        return __instance != Player.m_localPlayer || (!HangingNow && Time.time >= _noUseUntil);
    }

    [HarmonyPatch(typeof(Humanoid), "HideHandItems")]
    [HarmonyPrefix]
    private static bool NoHideWhileHanging(Humanoid __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || (!HangingNow && Time.time >= _noHideUntil))
        {
            return true;
        }
        // The hide is skipped and reported as not done.
        __result = false;
        return false;
    }

    /// <summary>
    /// While a fish is on, the local player cannot jump, run or dodge, and walking fades out over
    /// the first half second of the fight; while the fish hangs, attacks are held back too.
    /// </summary>
    [HarmonyPatch(typeof(Player), "SetControls")]
    [HarmonyPrefix]
    private static void StandStill(Player __instance, ref Vector3 movedir, ref bool attack,
        ref bool attackHold, ref bool jump, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (__instance != Player.m_localPlayer || !Active)
        {
            return;
        }
        // Walking fades from full to none over the first 0.5 seconds of the fight: 0.25 seconds in
        // it is halved.
        movedir *= Mathf.Clamp01(1f - (Time.time - Shown!.Started) / 0.5f);
        jump = run = autoRun = dodge = false;
        if (Shown!.Hanging)
        {
            attack = attackHold = false;
        }
    }

    /// <summary>
    /// Bound to the game's static float lookup for a character.
    /// </summary>
    private static readonly Func<Character, FishingFloat> FloatOf =
        AccessTools.MethodDelegate<Func<Character, FishingFloat>>(
            AccessTools.Method(typeof(FishingFloat), "FindFloat", new[] { typeof(Character) }));

    /// <summary>True while the character has a float out.</summary>
    internal static bool FloatOut(Character c) => FloatOf(c) != null;

    /// <summary>
    /// Caps the skipped-jump log at 5 lines.
    /// </summary>
    private static int _jumpsLogged;

    /// <summary>The local player is not forced to jump while fishing with a float out.</summary>
    [HarmonyPatch(typeof(Character), "ForceJump")]
    [HarmonyPrefix]
    private static bool NoForcedJump(Character __instance, Vector3 vel)
    {
        if (__instance is not Player player || player != Player.m_localPlayer || !Plugin.Fight.Value)
        {
            return true;
        }
        ItemDrop.ItemData? weapon = player.GetCurrentWeapon();
        // Only a rod, as Baits.Rod judges it, with a float out blocks the jump.
        if (!Baits.Rod(weapon) || FloatOf(player) == null)
        {
            return true;
        }
        if (_jumpsLogged < 5)
        {
            _jumpsLogged++;
            Plugin.Detail($"[jump] skipped a forced jump {vel:F1} while fishing");
        }
        return false;
    }

    private static void Keep(FishingFloat ff, ZNetView nv, FightState st, Fish fish, Character owner)
    {
        Plugin.Detail($"[hang] kept {fish.name} level {st.Quality} after {Time.time - st.Started:0.0} s");
        Rigidbody body = Get<Rigidbody>(FFishBody, fish);
        if (body != null)
        {
            // The body gets back its pre-hang kinematic flag before Catch takes the fish.
            body.isKinematic = st.WasKinematic;
        }
        if (owner == Player.m_localPlayer)
        {
            Journal.Landed(Player.m_localPlayer, st, true);
        }
        string name = Catch(fish, owner);
        Message(ff, name, true);
        // The catch is cleared before the float's network object is destroyed.
        SetCatch(ff, null);
        LineBack(st);
        if (Shown == st)
        {
            Shown = null;
        }
        // Keep does its own cleanup rather than calling End, so Calm does not run on a fish that
        // has just been caught.
        UnityEngine.Object.Destroy(st);
        nv.Destroy();
    }

    private static void LetGo(FishingFloat ff, ZNetView nv, FightState st, Fish fish,
        Character owner, bool released)
    {
        Plugin.Detail($"[hang] {fish.name}: {(released ? "you let it go" : "it thrashed off the hook")}, " +
            $"back to the water at {st.LastWater:F1}");
        Rigidbody body = Get<Rigidbody>(FFishBody, fish);
        if (body != null)
        {
            body.isKinematic = st.WasKinematic;
            // The fish goes back to the last deep water recorded by Move.
            body.position = st.LastWater;
            body.linearVelocity = Vector3.zero;
        }
        fish.transform.position = st.LastWater;
        Message(ff, released ? "You let the fish go" : "The fish thrashed off the hook!", true);
        if (released)
        {
            // Letting a fish go gives 2 skill; thrashing off gives none.
            owner.RaiseSkill(Skills.SkillType.Fishing, 2f);
        }
        if (owner == Player.m_localPlayer)
        {
            if (released)
            {
                Journal.Landed(Player.m_localPlayer, st, false);
            }
            else
            {
                Journal.Escaped(Player.m_localPlayer, fish);
            }
        }
        SetCatch(ff, null);
        // Hanging is cleared because the body is already restored, so End skips its hang restore.
        st.Hanging = false;
        End(st, fish);
        nv.Destroy();
    }

    private static void Snap(FishingFloat ff, ZNetView nv, FightState st, Fish fish, string why)
    {
        Plugin.Detail($"[fight] line snapped ({why}) after {Time.time - st.Started:0.0} s");
        Message(ff, "$msg_fishing_linebroke", true);
        // The float's position and break effect are read before the float is destroyed, and the
        // effect is created afterwards at that spot with no parent.
        Vector3 where = ff.transform.position;
        if (Shown == st)
        {
            Sounds.Crack();
            Journal.Escaped(Player.m_localPlayer, fish);
        }
        EffectList? sfx = Get<EffectList>(FBreakFx, ff);
        End(st, fish);
        nv.Destroy();
        if (sfx != null)
        {
            sfx.Create(where, Quaternion.identity, null);
        }
    }

    /// <summary>The fish got away without breaking anything.</summary>
    private static void Lose(FishingFloat ff, FightState st, Fish fish, string why)
    {
        Plugin.Detail($"[fight] the fish got away ({why}) after {Time.time - st.Started:0.0} s");
        if (Shown == st)
        {
            Journal.Escaped(Player.m_localPlayer, fish);
        }
        // The float stays out; with its catch cleared, later ticks take the empty-line path in
        // Update.
        SetCatch(ff, null);
        Message(ff, "$msg_fishing_lost", true);
        End(st, fish);
    }
}
