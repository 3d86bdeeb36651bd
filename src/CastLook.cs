using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
    // Rod parts on the cast itself: the line tier tints the fishing line,
    // the hook tier gives the float (or the flying cast) a metal look.
    // Only the look changes.
    [HarmonyPatch]
    internal static class CastLook
    {
        /// <summary>
        /// Null if the field is not found. Line then falls back to GetComponent.
        /// </summary>
        private static readonly FieldInfo FRenderer = AccessTools.Field(typeof(LineConnect), "m_lineRenderer");
        /// <summary>
        /// Keys of kind plus renderer name, so each renderer is logged only once.
        /// </summary>
        private static readonly HashSet<string> Told = new HashSet<string>();
        private static readonly Dictionary<string, Material> Plain = new Dictionary<string, Material>();
        /// <summary>
        /// Materials made here. FloatMetal returns these as they are, so a tier is never applied
        /// twice.
        /// </summary>
        private static readonly HashSet<Material> Ours = new HashSet<Material>();

        [HarmonyPatch(typeof(FishingFloat), "Setup")]
        [HarmonyPostfix]
        private static void Dress(FishingFloat __instance, ItemDrop.ItemData item)
        {
            if (__instance != null) Dress(__instance.gameObject, item, "float");
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        [HarmonyPostfix]
        private static void DressFlying(Projectile __instance, ItemDrop.ItemData item)
        {
            if (__instance != null) Dress(__instance.gameObject, item, "flying");
        }

        private static void Dress(GameObject go, ItemDrop.ItemData item, string what)
        {
            // Leaves the cast untouched when rod parts are off or the item takes no parts.
            if (!Plugin.RodParts.Value || item == null || !Parts.Takes(item)) return;
            try
            {
                int line = Parts.TierOn(item, Parts.Slot.Line);
                int hook = Parts.TierOn(item, Parts.Slot.Hook);
                if (line > 0)
                    foreach (var lc in go.GetComponentsInChildren<LineConnect>(true)) Line(lc, line);
                if (hook > 0)
                    foreach (var r in go.GetComponentsInChildren<Renderer>(true))
                    {
                        // Line, trail and particle renderers keep their look. The particle type is
                        // matched by name.
                        if (r is LineRenderer || r is TrailRenderer
                            || r.GetType().Name == "ParticleSystemRenderer") continue;
                        // sharedMaterials hands back a copy of the array, so the edited array must
                        // be assigned back.
                        var mats = r.sharedMaterials;
                        for (int i = 0; i < mats.Length; i++)
                            if (mats[i] != null) mats[i] = FloatMetal(mats[i], hook);
                        r.sharedMaterials = mats;
                        if (Told.Add(what + r.name))
                            Plugin.Detail("[rodlook] cast " + what + ": " + r.GetType().Name + " " + r.name
                                + ", texture " + (mats.Length > 0 && mats[0] != null && mats[0].mainTexture != null));
                    }
                Plugin.Detail("[rodlook] cast " + what + ": line tier " + line + ", float tier " + hook);
            }
            catch (Exception e) { Plugin.Detail("[rodlook] cast look: " + e.Message); }
        }

        // Textured materials go through RodLook.Metal; a plain material gets
        // a tinted twin, cached per original and tier.
        private static Material FloatMetal(Material src, int tier)
        {
            if (Ours.Contains(src)) return src;
            if (src.mainTexture != null)
            {
                var look = RodLook.Metal(src, tier, 4);
                Ours.Add(look);
                return look;
            }
            // Instance ID plus tier, for example "1234_2". The same original at another tier gets
            // its own twin.
            string key = src.GetInstanceID() + "_" + tier;
            Material twin = null;
            // A cached twin that Unity has destroyed compares equal to null and is made again.
            if (Plain.TryGetValue(key, out twin) && twin != null) return twin;
            var l = RodLook.LookOf(RodLook.MetalIndex(tier), 4);
            twin = new Material(src) { name = "TK " + src.name + " " + tier };
            Color c = src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            // The metal's brightness follows the material's own luminance.
            float lum = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
            // Capped at 1.2 so bright materials do not blow out.
            float floor = Mathf.Min(1.2f, l.Floor + lum * l.Span);
            // The blend goes at least 60% of the way toward the metal colour.
            Color m = Color.Lerp(c, l.Color * floor, Mathf.Max(0.6f, l.Tint));
            m.a = c.a;
            if (twin.HasProperty("_Color")) twin.SetColor("_Color", m);
            if (twin.HasProperty("_Glossiness")) twin.SetFloat("_Glossiness", l.Gloss);
            if (twin.HasProperty("_Metallic")) twin.SetFloat("_Metallic", l.Shine);
            Plain[key] = twin;
            Ours.Add(twin);
            return twin;
        }

        // Tints the fishing line's renderer; width and slack stay as they are.
        private static void Line(LineConnect lc, int tier)
        {
            LineRenderer lr = lc != null && FRenderer != null ? FRenderer.GetValue(lc) as LineRenderer : null;
            if (lr == null) lr = lc != null ? lc.GetComponent<LineRenderer>() : null;
            if (lr == null) return;
            var l = RodLook.LookOf(RodLook.MetalIndex(tier), 1);
            Color c = l.Color;
            // The line is thin, so a glowing tier brightens it.
            if (l.Glow > 0f) c *= 1f + l.Glow;
            // Multiplying a Color scales alpha too, so alpha is reset after the glow.
            c.a = 1f;
            // A tinted twin of the shared material, cached per original and tier like the float's, so
            // a cast makes no new material and the shared material stays as it was.
            Material src = lr.sharedMaterial;
            string key = src.GetInstanceID() + "_line_" + tier;
            if (!Plain.TryGetValue(key, out Material m) || m == null) Plain[key] = m = new Material(src) { name = "TK " + src.name + " line " + tier };
            lr.sharedMaterial = m;
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            if (l.Glow > 0f && m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", l.Color * l.Glow);
            }
            // Vertex colours are set as well, for shaders that use them instead of _Color.
            lr.startColor = c;
            lr.endColor = c;
            // With detailed logging on, the line's shader and its properties
            // are logged.
            if (Plugin.DetailedLog.Value) Plugin.Detail("[rodlook] cast line shader " + m.shader.name
                + ": color " + m.HasProperty("_Color") + ", tint " + m.HasProperty("_TintColor")
                + ", emission " + m.HasProperty("_EmissionColor"));
        }
    }
}
