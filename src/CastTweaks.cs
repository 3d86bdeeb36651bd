/*
 * Makes fishing-rod casts more predictable and logs them in detail, by Harmony patches on the
 * fishing float, the projectile, ObjectDB and Attack. While the local player draws the rod,
 * Drawing calls Predict, which builds the launch in Launch, reads flight settings in FlightOf and
 * steps the flight in Fly; the result goes into the shared Last* fields. When the throw spawns,
 * Thrown and Cast compare that prediction with the real velocity and the float's position. On each
 * float, FloatInfo holds the pull speeds from Awake, so EmptyLine can switch the line to a slow
 * glide and back, and it marks the landing once.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace Tidekeeper
{
    /// <summary>
    /// What the cast is worth.
    ///
    /// As the line leaves the rod, the marker stops where the float will land. The trajectory is
    /// integrated the way Projectile.FixedUpdate does it - SphereCast along the way, with the ray mask,
    /// gravity, drag, water line and lifetime read by name through reflection - and the cast is logged
    /// from the throw to the landing.
    /// </summary>
    [HarmonyPatch]
    internal static class CastTweaks
    {
        /// <summary>The seconds one throw draws.</summary>
        internal const float DrawSeconds = 2.5f;

        /// <summary>The line's pull speed while nothing is hooked.</summary>
        private const float GlideSpeed = 1.2f;

        /// <summary>The line's pull speed at full skill while nothing is hooked.</summary>
        private const float GlideSpeedMax = 2f;

        /// <summary>Any liquid.</summary>
        private const LiquidType AnyLiquid = LiquidType.All;

        /// <summary>Seconds after the nibble the hook may still connect, before the fish and the hook
        /// part change it.</summary>
        private const float HookWindow = 1f;

        /// <summary>
        /// Reflection handles, resolved once when the class is first used and reused by every call,
        /// so a renamed game member makes its handle null.
        /// </summary>
        private static readonly FieldInfo FPullSpeed = AccessTools.Field(typeof(FishingFloat), "m_pullLineSpeed");
        private static readonly FieldInfo FPullSpeedMax = AccessTools.Field(typeof(FishingFloat), "m_pullLineSpeedMaxSkill");
        private static readonly FieldInfo FNview = AccessTools.Field(typeof(FishingFloat), "m_nview");
        private static readonly FieldInfo FBody = AccessTools.Field(typeof(FishingFloat), "m_body");
        private static readonly Func<FishingFloat, string> GetBait = AccessTools.MethodDelegate<Func<FishingFloat, string>>(AccessTools.Method(typeof(FishingFloat), "GetBait"));

        private static readonly FieldInfo FVel = AccessTools.Field(typeof(Attack), "m_projectileVel");
        private static readonly FieldInfo FVelMin = AccessTools.Field(typeof(Attack), "m_projectileVelMin");
        private static readonly FieldInfo FVelCurve = AccessTools.Field(typeof(Attack), "m_drawVelocityCurve");
        private static readonly FieldInfo FLaunchAngle = AccessTools.Field(typeof(Attack), "m_launchAngle");
        private static readonly FieldInfo FHeight = AccessTools.Field(typeof(Attack), "m_attackHeight");
        private static readonly FieldInfo FRange = AccessTools.Field(typeof(Attack), "m_attackRange");
        private static readonly FieldInfo FOffset = AccessTools.Field(typeof(Attack), "m_attackOffset");
        private static readonly FieldInfo FProjectile = AccessTools.Field(typeof(Attack), "m_attackProjectile");
        private static readonly FieldInfo FJoint = AccessTools.Field(typeof(Attack), "m_attackOriginJoint");
        private static readonly FieldInfo FBowDraw = AccessTools.Field(typeof(Attack), "m_bowDraw");
        private static readonly FieldInfo FRandomVel = AccessTools.Field(typeof(Attack), "m_randomVelocity");
        private static readonly FieldInfo FUseFacing = AccessTools.Field(typeof(Attack), "m_useCharacterFacing");
        private static readonly FieldInfo FUseFacingY = AccessTools.Field(typeof(Attack), "m_useCharacterFacingYAim");
        private static readonly FieldInfo PGravity = AccessTools.Field(typeof(Projectile), "m_gravity");
        private static readonly FieldInfo PDrag = AccessTools.Field(typeof(Projectile), "m_drag");
        private static readonly FieldInfo PRayRadius = AccessTools.Field(typeof(Projectile), "m_rayRadius");
        private static readonly FieldInfo PCanHitWater = AccessTools.Field(typeof(Projectile), "m_canHitWater");
        private static readonly FieldInfo PTtl = AccessTools.Field(typeof(Projectile), "m_ttl");
        private static readonly FieldInfo PSpawnOnTtl = AccessTools.Field(typeof(Projectile), "m_spawnOnTtl");
        private static readonly FieldInfo PMask = AccessTools.Field(typeof(Projectile), "s_rayMaskSolids");
        private static readonly Func<Humanoid, Vector3, Vector3> AimDir = AccessTools.MethodDelegate<Func<Humanoid, Vector3, Vector3>>(AccessTools.Method(typeof(Humanoid), "GetAimDir"));
        private static readonly Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData> FindAmmo = AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData, ItemDrop.ItemData>>(AccessTools.Method(typeof(Attack), "FindAmmo"));
        /// <summary>
        /// Shared with other classes. EmptyLine asks it for water only, while Fly asks for any
        /// liquid.
        /// </summary>
        internal static readonly Func<Vector3, float, LiquidType, float> LiquidLevel = AccessTools.MethodDelegate<Func<Vector3, float, LiquidType, float>>(AccessTools.Method(typeof(Floating), "GetLiquidLevel"));

        /// <summary>
        /// The draw percentage from the last Drawing call. Thrown and Cast read it after the draw
        /// has ended, so it keeps the value from the final drawing frame.
        /// </summary>
        internal static float LastPct;
        /// <summary>Horizontal distance to the landing the marker showed, or 0 when there was none.</summary>
        internal static float LastPredicted;
        /// <summary>
        /// The predicted landing point and whether there was one. Drawing sets both together, and
        /// Thrown and Cast read them once the throw has happened.
        /// </summary>
        internal static Vector3 LastLanding;
        internal static bool LastHit;
        /// <summary>
        /// Cache for Origin: the joint transform found, the visual it was found under and the joint
        /// name. All three are replaced together.
        /// </summary>
        private static Transform _origin;
        private static GameObject _originOf;
        private static string _originJoint;
        /// <summary>
        /// The real throw's start position, and where Fly says that real throw ends. Thrown sets
        /// these and Cast reads them.
        /// </summary>
        private static Vector3 _thrownAt;
        private static Vector3 _ourLanding;
        /// <summary>
        /// One hit buffer for every sweep in Fly. A sweep reports at most 32 hits, and the next
        /// sweep overwrites them.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// The last flight description FlightOf logged, so the same projectile is logged only once
        /// and not on every predicted frame.
        /// </summary>
        private static string _flightLogged = "";
        private static readonly FieldInfo FNibbler = AccessTools.Field(typeof(FishingFloat), "m_nibbler");
        private static readonly FieldInfo FNibbleTime = AccessTools.Field(typeof(FishingFloat), "m_nibbleTime");

        /// <summary>The flight parameters of the projectile a throw spawns.</summary>
        internal struct Flight
        {
            /// <summary>
            /// Copied straight from the Projectile component. All of them stay zero or false when
            /// there is no projectile.
            /// </summary>
            public float Gravity, Drag, Radius, Ttl;
            public bool Water, SpawnOnTtl;
            /// <summary>s_rayMaskSolids: what the projectile's own raycast can hit.</summary>
            public int Mask;
        }

        /// <summary>
        /// Starts at -10 so Cast's "within 10 s of the throw" test fails until a rod throw has
        /// really been seen: at Time.time 3 the gap is 13.
        /// </summary>
        private static float _thrownTime = -10f;
        /// <summary>Keeps the float's own pull speeds, as they were when it woke.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(FishingFloat), "Awake")]
        private static void Remember(FishingFloat __instance)
        {
            // The speeds are read here, before EmptyLine can overwrite the fields with glide
            // values, so the float's own values can be restored later. CastAt is the start time
            // for the landing checks.
            FloatInfo fi = __instance.gameObject.AddComponent<FloatInfo>();
            fi.PullSpeed = Fight.Get<float>(FPullSpeed, __instance);
            fi.PullSpeedMax = Fight.Get<float>(FPullSpeedMax, __instance);
            fi.CastAt = Time.time;
        }

        /// <summary>The float's own pull speed, whatever the line is set to right now.</summary>
        internal static float PullSpeed(FishingFloat ff)
        {
            FloatInfo fi = ff.GetComponent<FloatInfo>();
            // A float without FloatInfo falls back to the current field value.
            return fi != null ? fi.PullSpeed : Fight.Get<float>(FPullSpeed, ff);
        }
        internal static float PullSpeedMax(FishingFloat ff)
        {
            FloatInfo fi = ff.GetComponent<FloatInfo>();
            return fi != null ? fi.PullSpeedMax : Fight.Get<float>(FPullSpeedMax, ff);
        }

        /// <summary>While nothing is hooked the line pulls at GlideSpeed, otherwise at the float's own
        /// speed; once the float has landed, where and when is logged.</summary>
        internal static bool EmptyLine(FishingFloat ff)
        {
            // Gives true from both returns, so the return value never changes anything. The work
            // is done through side effects.
            FloatInfo fi = ff.GetComponent<FloatInfo>();
            if (fi == null) return true;

            // Glide only while the option is on and no catch is attached. Turning the option off
            // or hooking a fish restores the saved speeds on the next call.
            bool glide = Plugin.Cast.Value && Fight.GetCatch.Invoke(ff) == null;
            // The fields are written only when the state flips, so the float's own speeds are not
            // overwritten on every call.
            if (glide != fi.Gliding)
            {
                fi.Gliding = glide;
                FPullSpeed.SetValue(ff, glide ? GlideSpeed : fi.PullSpeed);
                FPullSpeedMax.SetValue(ff, glide ? GlideSpeedMax : fi.PullSpeedMax);
            }

            // Checks for landing only after 0.15 s, and only until the first landing. Landed then
            // stays true, so the log and Alerts.Landed happen once per float.
            if (!fi.Landed && Time.time - fi.CastAt > 0.15f)
            {
                Rigidbody rb = Fight.Get<Rigidbody>(FBody, ff);
                ZNetView zn = Fight.Get<ZNetView>(FNview, ff);
                Character owner = Fight.GetOwner.Invoke(ff);
                float liquid = LiquidLevel(ff.transform.position, 1f, LiquidType.Water);
                // At the water line, or slowed to a stop half a second after the cast.
                bool landed = ff.transform.position.y <= liquid + 0.15f
                    || (!rb.isKinematic
                        && rb.linearVelocity.magnitude < 0.5f && Time.time - fi.CastAt > 0.5f);
                // Only the owner of the float's net view reports the landing, so it is logged once
                // and not on every client.
                if (rb != null && owner != null && zn != null && zn.IsOwner() && landed)
                {
                    fi.Landed = true;
                    // The distance is measured flat from the owner's current position, not from
                    // where the throw started.
                    Vector3 origin = owner.transform.position;
                    Plugin.Detail("[cast] float landed " + Flat(origin, ff.transform.position).ToString("0.0") + " m away"
                        + " (predicted " + fi.Predicted.ToString("0.0") + " m), "
                        + (Time.time - fi.CastAt).ToString("0.0") + " s after the cast");
                    FishList.DumpWater(ff.transform.position);
                    Alerts.Landed(ff, owner as Player);
                }
            }
            return true;
        }

        /// <summary>Sets the fishing rod's minimum draw time.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static void SlowDraw(ObjectDB __instance)
        {
            // Runs when ObjectDB wakes, so the option must already be on then. Turning it on later
            // has no effect until the next ObjectDB Awake.
            if (!Plugin.Cast.Value) return;
            GameObject prefab = __instance.GetItemPrefab("FishingRod");
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) return;
            Attack attack = drop.m_itemData.m_shared.m_attack;
            Plugin.Detail("[cast] rod draw " + attack.m_drawDurationMin + " s -> " + DrawSeconds + " s"
                + " (bowDraw " + attack.m_bowDraw + ")");
            // Changes the attack object on the rod prefab's shared item data, which is where the
            // draw time for this rod is read.
            attack.m_drawDurationMin = DrawSeconds;
        }

        /// <summary>Whether the local player is drawing the rod; if so, the draw percentage, and the
        /// predicted landing is refreshed.</summary>
        internal static bool Drawing(out float pct)
        {
            // Gives false when there is no local player, the option is off, the player is not
            // drawing, or the current weapon is not a rod. In those cases pct stays 0 and the
            // Last* fields keep their old values.
            pct = 0f;
            Player p = Player.m_localPlayer;
            if (p == null || !Plugin.Cast.Value || !p.IsDrawingBow()) return false;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            if (!Tidekeeper.Baits.Rod(weapon)) return false;
            pct = p.GetAttackDrawPercentage();
            LastPct = pct;
            LastHit = Predict(p, weapon.m_shared.m_attack, pct, out LastLanding);
            // When nothing is predicted this is 0, which is the "none" value given in its summary.
            LastPredicted = LastHit ? Flat(p.transform.position, LastLanding) : 0f;
            return true;
        }

        /// <summary>
        /// Horizontal distance, ignoring height. For example, from (0,5,0) to (3,0,4) it is 5.
        /// </summary>
        internal static float Flat(Vector3 a, Vector3 b)
        {
            return new Vector2(a.x - b.x, a.z - b.z).magnitude;
        }

        /// <summary>Where the throw starts, the velocity it leaves with, and the flight of the
        /// projectile it spawns (the ammo's, when it has one). False when there is no projectile.</summary>
        internal static bool Launch(Player p, Attack a, float pct, out Vector3 pos, out Vector3 v, out Flight f)
        {
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // When ammo with its own projectile is found, that projectile replaces the rod's. The
            // ammo's speeds are added to the rod's, and its curve replaces the rod's curve.
            ItemDrop.ItemData ammo = weapon != null && FindAmmo != null ? FindAmmo(p, weapon) : null;
            GameObject proj = Fight.Get<GameObject>(FProjectile, a);
            float vel = Fight.Get<float>(FVel, a);
            float velMin = Fight.Get<float>(FVelMin, a);
            AnimationCurve curve = Fight.Get<AnimationCurve>(FVelCurve, a);
            Attack ammoAttack = ammo != null ? ammo.m_shared.m_attack : null;
            GameObject ammoProj = ammoAttack != null ? Fight.Get<GameObject>(FProjectile, ammoAttack) : null;
            if (ammoProj != null)
            {
                proj = ammoProj;
                vel += Fight.Get<float>(FVel, ammoAttack);
                velMin += Fight.Get<float>(FVelMin, ammoAttack);
                curve = Fight.Get<AnimationCurve>(FVelCurve, ammoAttack);
            }
            f = FlightOf(proj);
            Transform t = p.transform;
            // The start is the joint position (see Origin) moved along the player's up, forward
            // and right by the attack's height, range and offset.
            pos = Origin(p, Fight.Get<string>(FJoint, a)).position + t.up * Fight.Get<float>(FHeight, a) +
                  t.forward * Fight.Get<float>(FRange, a) + t.right * Fight.Get<float>(FOffset, a);
            Vector3 dir = AimDir(p, pos);
            // With character facing, the aim is the player's forward direction. It takes the aim's
            // vertical part only when the Y-aim flag is also set.
            if (Fight.Get<bool>(FUseFacing, a))
            {
                Vector3 local = Vector3.forward;
                if (Fight.Get<bool>(FUseFacingY, a)) local.y = dir.y;
                dir = t.TransformDirection(local);
            }
            float angle = Fight.Get<float>(FLaunchAngle, a);
            if (angle != 0f)
                dir = Quaternion.AngleAxis(angle, Vector3.Cross(Vector3.up, dir)) * dir;
            float speed = vel;
            if (Fight.Get<bool>(FBowDraw, a))
                speed = Mathf.Lerp(velMin, vel, curve != null ? curve.Evaluate(pct) : pct);
            // Random velocity is replaced here by the midpoint between the minimum and the drawn
            // speed. From the example above, (2 + 6) / 2 gives 4.
            if (Fight.Get<bool>(FRandomVel, a)) speed = (velMin + speed) * 0.5f;
            v = dir * speed;
            // A null projectile still fills pos, v and f, but gives false so callers skip the
            // flight.
            return proj != null;
        }

        /// <summary>Steps the flight the way Projectile.FixedUpdate does, from (prev, pos) with velocity v,
        /// until it hits something, drops below the water line or outlives its lifetime. False when it
        /// lands nowhere.</summary>
        internal static bool Fly(Player owner, Vector3 prev, Vector3 pos, Vector3 v, Flight f, out Vector3 landing)
        {
            landing = Vector3.zero;
            // Without a fixed step yet, the default one.
            float step = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
            float ttl = f.Ttl;
            bool first = true;
            // At most 1500 steps, which at the default 0.02 s step is 30 s of flight. A flight
            // still going after that gives false.
            for (int frame = 0; frame < 1500; frame++)
            {
                if (!first)
                    prev = pos;
                // Gravity first, then drag against the direction of motion, in proportion to speed
                // squared. At 10 m/s with Drag 0.05 and a 0.02 s step, the speed drops by 100 ×
                // 0.05 × 0.02 = 0.1, to 9.9.
                v += Vector3.down * (f.Gravity * step);
                float drag = v.sqrMagnitude * f.Drag * step;
                v += -v.normalized * drag;
                pos += v * step;
                // Water is tested before the solid sweep, so a step that crosses both the water
                // line and a collider lands at the water point.
                if (f.Water && pos.y < LiquidLevel(pos, 1f, AnyLiquid))
                {
                    landing = pos;
                    return true;
                }
                Vector3 moved = pos - prev;
                float d = moved.magnitude;
                // When a step barely moves, the sweep is skipped, which also avoids dividing by a
                // zero length.
                if (d > 0.0001f)
                {
                    // The first sweep runs from prev, which is the body centre when called from
                    // Predict, so it covers the gap to the launch point. Later sweeps start half a
                    // step back to overlap the previous one.
                    Vector3 from = first ? prev : prev - moved * 0.5f;
                    Vector3 dir = moved / d;
                    // A zero radius uses a ray 1.5 times the step length. Otherwise a sphere
                    // sweeps exactly the step length.
                    int n = f.Radius == 0f
                        ? Physics.RaycastNonAlloc(from, dir, Hits, d * 1.5f, f.Mask)
                        : Physics.SphereCastNonAlloc(from, f.Radius, dir, Hits, d, f.Mask);
                    float best = float.MaxValue;
                    bool any = false;
                    for (int i = 0; i < n; i++)
                    {
                        Collider c = Hits[i].collider;
                        if (c == null || c.isTrigger) continue;
                        // Triggers and the owner's own colliders are skipped, and the nearest
                        // remaining hit wins.
                        if (owner != null && c.transform.IsChildOf(owner.transform)) continue;
                        float hitDist = Hits[i].distance;
                        if (hitDist >= best) continue;
                        best = hitDist;
                        // A hit at distance 0 (the sweep starts inside it) has no point, so the landing is
                        // where the sweep begins.
                        landing = hitDist == 0f ? from : Hits[i].point;
                        any = true;
                    }
                    if (any)
                        return true;
                }
                first = false;
                // A zero or negative lifetime never runs out. When a positive one reaches zero,
                // the landing is the current position, but it counts only if the projectile spawns
                // something when its time runs out.
                if (ttl > 0f)
                {
                    ttl -= step;
                    if (ttl <= 0f)
                    {
                        landing = pos;
                        return f.SpawnOnTtl;
                    }
                }
            }
            return false;
        }

        /// <summary>The flight parameters, read off the projectile the throw will actually spawn.</summary>
        private static Flight FlightOf(GameObject proj)
        {
            Flight f = new Flight();
            // A missing prefab or Projectile component leaves the flight as all zeros: no gravity,
            // no drag, a plain ray and no lifetime.
            Projectile pj = proj != null ? proj.GetComponent<Projectile>() : null;
            if (pj != null)
            {
                f.Gravity = Fight.Get<float>(PGravity, pj);
                f.Drag = Fight.Get<float>(PDrag, pj);
                f.Radius = Fight.Get<float>(PRayRadius, pj);
                f.Ttl = Fight.Get<float>(PTtl, pj);
                f.Water = Fight.Get<bool>(PCanHitWater, pj);
                f.SpawnOnTtl = Fight.Get<bool>(PSpawnOnTtl, pj);
            }
            // The mask is a static field, read without an instance.
            f.Mask = PMask != null ? (int)PMask.GetValue(null) : 0;
            // No mask set yet: the game's own mask, recomputed.
            if (f.Mask == 0)
                f.Mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid", "terrain", "character", "character_net",
                    "character_ghost", "hitbox", "character_noenv", "vehicle");
            string key = (proj != null ? proj.name : "none") + " g " + f.Gravity + " drag " + f.Drag + " ray "
                + f.Radius + " ttl " + f.Ttl + " water " + f.Water;
            if (key != _flightLogged)
            {
                _flightLogged = key;
                Plugin.Detail("[cast] the float's projectile: " + key
                    + " spawnOnTtl " + f.SpawnOnTtl + " mask " + f.Mask);
            }
            return f;
        }

        /// <summary>Where a throw at this draw percentage would land, or false when it lands nowhere.</summary>
        internal static bool Predict(Player p, Attack a, float pct, out Vector3 landing)
        {
            landing = Vector3.zero;
            if (a == null) return false;
            Vector3 pos, v;
            Flight f;
            if (!Launch(p, a, pct, out pos, out v, out f)) return false;
            Vector3 prev = p.GetCenterPoint();
            prev.y = pos.y;
            return Fly(p, prev, pos, v, f, out landing);
        }

        /// <summary>The joint the rod's throw starts from, cached per visual; the player's own transform
        /// when there is no joint or it cannot be found.</summary>
        private static Transform Origin(Player p, string joint)
        {
            if (string.IsNullOrEmpty(joint)) return p.transform;
            GameObject visual = p.GetVisual();
            if (visual == null) return p.transform;
            if (_origin == null || _originOf != visual || _originJoint != joint)
            {
                _origin = Utils.FindChild(visual.transform, joint, Utils.IterativeSearchType.DepthFirst);
                _originOf = visual;
                _originJoint = joint;
            }
            return _origin != null ? _origin : p.transform;
        }

        /// <summary>Lets a hook still connect somewhat later after the nibble than the game's 0.5 s, by
        /// how much depending on the fish and the rod's hook part.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FishingFloat), "TryToHook")]
        private static void LongerHookWindow(FishingFloat __instance)
        {
            // Only with the fight option on and a nibbler present. Without a nibble there is
            // nothing to extend.
            if (!Plugin.Fight.Value || FNibbler.GetValue(__instance) == null) return;
            float ago = Time.time - Fight.Get<float>(FNibbleTime, __instance);
            Humanoid owner = Fight.GetOwner.Invoke(__instance) as Humanoid;
            Fish fish = FNibbler.GetValue(__instance) as Fish;
            // The window shrinks with the fish's wariness and grows with the tier of the hook part
            // on the owner's current weapon.
            float allow = HookWindow - Parts.FishWary(Rod.FishTier(fish))
                + Parts.HookExtra(Parts.TierOn(owner != null ? owner.GetCurrentWeapon() : null, Parts.Slot.Hook));
            // Only late nibbles inside the widened window are rewritten. Moving the nibble time
            // back to 0.4 s ago puts it under the 0.5 s the game checks. For example, if allow is
            // 0.8 and the nibble was 0.6 s ago, it now reads as 0.4 s.
            if (ago >= 0.5f && ago < allow)
            {
                FNibbleTime.SetValue(__instance, Time.time - 0.4f);
                Plugin.Detail("[cast] hooked " + ago.ToString("0.00") + " s after the nibble"
                    + " (the game alone allows 0.5 s)");
            }
        }

        /// <summary>The throw's real velocity, against the one Launch computes for it.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static void Thrown(Projectile __instance, Character owner, Vector3 velocity,
            ItemDrop.ItemData item)
        {
            Player p = owner as Player;
            // Only the local player's rod throws.
            if (p == null || p != Player.m_localPlayer || !Tidekeeper.Baits.Rod(item)) return;
            _thrownAt = __instance.transform.position;
            _thrownTime = Time.time;
            Vector3 ourPos, ourV;
            Flight ourFlight;
            // Launch is used here only for its flight settings and for its own position and
            // velocity in the log. The flight is then run from the real position with the real
            // velocity, which keeps errors in the launch apart from errors in the flight model.
            bool launched = Launch(p, item.m_shared.m_attack, LastPct, out ourPos, out ourV, out ourFlight);
            Vector3 from = p.GetCenterPoint();
            from.y = _thrownAt.y;
            // When Launch fails, Fly is not called and _ourLanding keeps its earlier value.
            bool realHit = launched && Fly(p, from, _thrownAt, velocity, ourFlight, out _ourLanding);
            Plugin.Detail("[cast] thrown: real " + velocity.magnitude.ToString("0.0") + " m/s at"
                + " " + Pitch(velocity).ToString("0") + " deg from " + _thrownAt.ToString("F2")
                + "; ours " + ourV.magnitude.ToString("0.0") + " m/s at " + Pitch(ourV).ToString("0")
                + " deg from " + ourPos.ToString("F2")
                + " (" + (ourPos - _thrownAt).magnitude.ToString("0.00") + " m off, aim off " + Vector3.Angle(ourV, velocity).ToString("0.0") + " deg)"
                + "; marker said " + (LastHit
                    ? Flat(p.transform.position, LastLanding).ToString("0.0") + " m"
                    : "none")
                + "; flight from the real throw lands " + (realHit
                    ? Flat(p.transform.position, _ourLanding).ToString("0.0") + " m"
                    : "none"));
        }

        /// <summary>
        /// Angle above the horizontal in degrees. For example, (0,1,1) gives 45, and a downward
        /// velocity gives a negative angle.
        /// </summary>
        private static float Pitch(Vector3 v)
        {
            return Mathf.Atan2(v.y, new Vector2(v.x, v.z).magnitude) * Mathf.Rad2Deg;
        }

        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
        [HarmonyPostfix]
        private static void Cast(FishingFloat __instance, Character owner, Vector3 velocity, ItemDrop.ItemData ammo)
        {
            // Only the local player's floats. The cast to Player below relies on this check.
            if (owner != Player.m_localPlayer) return;
            FloatInfo fi = __instance.GetComponent<FloatInfo>();
            // A float cast without a marker stores -1, so the landing log can tell "no prediction"
            // from a distance.
            if (fi != null) fi.Predicted = LastHit ? LastPredicted : -1f;
            Player p = (Player)owner;
            Vector3 floatPos = __instance.transform.position;
            Plugin.Detail("[cast] float born at " + floatPos.ToString("F2") + ", "
                + Flat(p.transform.position, floatPos).ToString("0.0") + " m away"
                + (Time.time - _thrownTime < 10f
                    ? ", " + (Time.time - _thrownTime).ToString("0.00")
                      + " s after the throw; our flight of that throw ended "
                      + Flat(floatPos, _ourLanding).ToString("0.00") + " m from it"
                    : "")
                + "; the marker was " + (LastHit ? Flat(floatPos, LastLanding).ToString("0.00") + " m from it" : "not shown"));
            Plugin.Detail("[cast] speed " + velocity.magnitude.ToString("0.0") + " m/s,"
                + " draw " + (LastPct * 100f).ToString("0") + "%,"
                + " predicted landing " + (LastHit ? LastPredicted.ToString("0.0") + " m" : "none")
                + ", bait " + (ammo != null ? ammo.m_dropPrefab.name : "?")
                + ", baits in the bag " + Baits(p));
        }

        /// <summary>The baits in the bag before the bait is returned.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(FishingFloat), "ReturnBait")]
        private static void BeforeReturn(FishingFloat __instance, out string __state)
        {
            Player p = Fight.GetOwner.Invoke(__instance) as Player;
            __state = p != null ? Baits(p) : "";
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(FishingFloat), "ReturnBait")]
        private static void AfterReturn(FishingFloat __instance, string __state)
        {
            Player p = Fight.GetOwner.Invoke(__instance) as Player;
            // Only the local player's returns are logged, although the prefix records the bag for
            // any player owner.
            if (p == null || p != Player.m_localPlayer) return;
            Plugin.Detail("[cast] bait returned (" + GetBait.Invoke(__instance) + "): bag " + __state + " -> " + Baits(p));
        }

        [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
        [HarmonyPostfix]
        private static void Nibble(FishingFloat __instance, ZDOID fishID, bool correctBait)
        {
            ZNetView nview = Fight.Get<ZNetView>(FNview, __instance);
            // Only the float's owner logs, so a nibble is reported once. The fish name is "?" when
            // its instance cannot be found.
            if (nview == null || !nview.IsOwner()) return;
            GameObject fish = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(fishID) : null;
            Plugin.Detail("[cast] nibble by " + (fish != null ? fish.name : "?")
                + (correctBait ? " (can be hooked)" : " (wrong bait)"));
        }

        private static string Baits(Player p)
        {
            string s = "";
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                // Counts only items whose prefab name starts with "FishingBait", one entry per
                // stack, such as "FishingBait x3". It gives "none" when there are no such items.
                if (item.m_dropPrefab != null && item.m_dropPrefab.name.StartsWith("FishingBait"))
                    s += (s.Length > 0 ? ", " : "") + item.m_dropPrefab.name + " x" + item.m_stack;
            }
            return s.Length > 0 ? s : "none";
        }
    }
}
