/*
 * Harmony postfixes on ZNetScene.Awake act on every fish prefab. MoreBites raises each base hook
 * chance to a floor when the fight option is on, and Dump logs fish and fishing-rod stats when
 * detailed logging is on. DumpWater logs shader properties of the nearest water volume when
 * called. Static flags limit each to one run per process. Both postfixes patch the same method, so
 * the hookChance that Dump logs may be either the original value or the raised one, depending on
 * which runs first.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
    /// <summary>
    /// The class-level attribute lets the method-level attributes below name their target methods.
    /// </summary>
    [HarmonyPatch]
    internal static class FishList
    {
        // lowest hook chance a fish gets, depending on whether it takes the basic bait
        internal const float BiteChanceCommon = 0.25f;   // the basic fishing bait
        /// <summary>
        /// Applies when none of the fish's bait entries is the basic bait.
        /// </summary>
        internal const float BiteChanceSpecial = 0.15f;  // anything else
        /// <summary>
        /// Each flag makes its dump or change happen only once per process.
        /// </summary>
        private static bool _dumpDone;
        private static bool _biteDone;
        private static bool _waterDone;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void MoreBites(ZNetScene __instance)
        {
            // The flag is set only after the option check passes, so a later Awake with the option
            // enabled can still apply the change.
            if (_biteDone || !Plugin.Fight.Value) { return; }
            _biteDone = true;
            foreach (var pf in __instance.m_prefabs)
            {
                var f = pf != null ? pf.GetComponent<Fish>() : null;
                if (f == null) { continue; }
                // the plain bait bites more readily than the rare ones
                bool basic = false;
                if (f.m_baits != null)
                    foreach (var bs in f.m_baits)
                        if (bs.m_bait != null && bs.m_bait.name == "FishingBait") { basic = true; }
                // Max never lowers a chance. Example: a basic-bait fish at 0.1 becomes 0.25, and
                // one already at 0.4 stays at 0.4.
                float chance = Mathf.Max(f.m_baseHookChance, basic ? BiteChanceCommon : BiteChanceSpecial);
                // Logged before the assignment so the line shows the old value next to the new
                // one.
                Plugin.Detail("[bite] " + pf.name + (basic ? " (basic bait)" : " (special bait)") + ": heads for the float " + f.m_baseHookChance + " -> " + chance + " per new waypoint (every " + f.m_wpDurationMin + "-" + f.m_wpDurationMax + " s, swim range " + f.m_swimRange + " m)");
                f.m_baseHookChance = chance;
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void Dump(ZNetScene __instance)
        {
            // As in MoreBites, the flag is set only when the option allows the dump.
            if (_dumpDone || !Plugin.DetailedLog.Value) { return; }
            _dumpDone = true;
            int count = 0;
            foreach (var go in __instance.m_prefabs)
            {
                if (go == null) continue;
                var fish = go.GetComponent<Fish>();
                if (fish == null) continue;
                count++;
                var sb = new StringBuilder();
                // One line per fish prefab, with bait entries appended as name=chance and "?" for
                // a missing bait prefab.
                sb.Append("[fish] " + go.name + " '" + fish.m_name + "' depth " + fish.m_minDepth + "-" + fish.m_maxDepth + " speed " + fish.m_speed + " hookForce " + fish.m_hookForce + " stamina " + fish.m_staminaUse + "/" + fish.m_escapeStaminaUse + " surge " + fish.m_escapeMin + "-" + fish.m_escapeMax + "s (+" + fish.m_escapeMaxPerLevel + "/lvl) every " + fish.m_escapeWaitMin + "-" + fish.m_escapeWaitMax + "s hookChance " + fish.m_baseHookChance + " baits:");
                if (fish.m_baits != null)
                    foreach (var b in fish.m_baits)
                        sb.Append(" " + (b.m_bait != null ? b.m_bait.name : "?") + "=" + b.m_chance);
                var item = go.GetComponent<ItemDrop>();
                if (item != null)
                    sb.Append(" weight " + item.m_itemData.m_shared.m_weight + " maxQuality " + item.m_itemData.m_shared.m_maxQuality);
                // Extra drops are listed only when the drop table has entries.
                if (fish.m_extraDrops != null && !fish.m_extraDrops.IsEmpty())
                {
                    sb.Append(" extra:");
                    foreach (var d in fish.m_extraDrops.m_drops)
                        sb.Append(" " + (d.m_item != null ? d.m_item.name : "?") + "(" + d.m_stackMin + "-" + d.m_stackMax + ", w" + d.m_weight + ")");
                    sb.Append(" chance " + fish.m_extraDrops.m_dropChance);
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
            Plugin.Log.LogInfo("[fish] " + count + " fish prefabs");
            // The rod is looked up by prefab name, and its line is skipped when the prefab or its
            // ItemDrop is missing.
            var rodPrefab = __instance.GetPrefab("FishingRod");
            var rod = rodPrefab != null ? rodPrefab.GetComponent<ItemDrop>() : null;
            if (rod != null)
            {
                var a = rod.m_itemData.m_shared.m_attack;
                Plugin.Log.LogInfo("[rod] attack " + a.m_attackType + " bowDraw " + a.m_bowDraw + " drawMin " + a.m_drawDurationMin + " s, drawStamina " + a.m_drawStaminaDrain + ", velocity " + a.m_projectileVelMin + "-" + a.m_projectileVel + ", accuracy " + a.m_projectileAccuracyMin + "-" + a.m_projectileAccuracy + ", ammo " + rod.m_itemData.m_shared.m_ammoType);
            }
        }

        // logs the shader properties of the water volume nearest to the given point, once
        internal static void DumpWater(Vector3 near)
        {
            // The point passed on the first qualifying call decides which water volume is logged.
            if (_waterDone || !Plugin.DetailedLog.Value) { return; }
            _waterDone = true;
            WaterVolume nearest = null;
            float best = float.MaxValue;
            // A linear search over all loaded volumes; with strict <, the first of two equally
            // distant volumes wins.
            foreach (var wv in Object.FindObjectsOfType<WaterVolume>())
            {
                float d = Vector3.Distance(wv.transform.position, near);
                if (d < best) { best = d; nearest = wv; }
            }
            if (nearest == null)
            {
                Plugin.Log.LogInfo("[water] no WaterVolume found");
                return;
            }
            // Passing true includes renderers on inactive children.
            foreach (var r in nearest.GetComponentsInChildren<Renderer>(true))
            {
                var m = r.sharedMaterial;
                if (m == null || m.shader == null) { continue; }
                var sb = new StringBuilder("[water] " + r.name + " shader " + m.shader.name + ":");
                int n = m.shader.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    string pname = m.shader.GetPropertyName(i);
                    var pt = m.shader.GetPropertyType(i);
                    // Floats and ranges print with up to three decimals and colours use ToString,
                    // while other property types print only their type name.
                    string val = pt == UnityEngine.Rendering.ShaderPropertyType.Float || pt == UnityEngine.Rendering.ShaderPropertyType.Range
                        ? m.GetFloat(pname).ToString("0.###")
                        : pt == UnityEngine.Rendering.ShaderPropertyType.Color ? m.GetColor(pname).ToString()
                        : pt.ToString();
                    sb.Append(" " + pname + "=" + val);
                }
                Plugin.Log.LogInfo(sb.ToString());
            }
        }
    }
}
