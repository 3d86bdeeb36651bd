/*
 * Adds a cheap "primitive" fishing rod by cloning the game's FishingRod prefab, and answers rod
 * and fish tier questions for the rest of the program. Harmony postfixes on ZNetScene.Awake,
 * ObjectDB.Awake and ObjectDB.CopyOtherDB all go through Build. Build makes the prefab on its
 * first successful call and caches it in _prefab, so later hooks reuse the same object. Register
 * then adds that prefab to an item database and creates or refreshes its Workbench recipe.
 * Strength, Tier, Takes, FishTier and KnownTier give line strength, rod tier, bait checks and fish
 * tiers to other code. SceneAwake and Register do nothing when the PrimitiveRod option is off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
    /// <summary>
    /// The wooden start for fishing. The primitive rod is a cheap craft with worse numbers: it casts short,
    /// wears out fast and only takes plain bait. Its line strength and tier are fixed low values.
    /// </summary>
    [HarmonyPatch]
    internal static class Rod
    {
        /// <summary>
        /// IsPrimitive compares prefab names against this value, and its stable hash keys the
        /// scene's named-prefab table, so both depend on it staying the same.
        /// </summary>
        internal const string PrefabName = "TK_PrimitiveRod";
        private const string Title = "Primitive Fishing Rod";

        /// <summary>Line strength of the primitive rod.</summary>
        internal const float PrimitiveStrength = 0.75f;
        internal const int PrimitiveTier = 1;
        /// <summary>The lowest tier of a non-primitive rod when the parts option is on.</summary>
        internal const int HaldorTier = 2;
        /// <summary>The tier of every non-primitive rod when the parts option is off.</summary>
        internal const int HaldorTierNoParts = 7;
        /// <summary>The primitive rod casts short.</summary>
        private const float CastScale = 0.75f;

        private static GameObject _prefab;
        private static GameObject _holder;
        /// <summary>
        /// Maps bait prefab names to tiers; KnownTier takes the lowest tier among a fish's baits,
        /// and bait names missing here are ignored. No entry has tier 0, which KnownTier relies on
        /// as its "unknown" value.
        /// </summary>
        private static readonly Dictionary<string, int> BaitTier = new Dictionary<string, int>
        {
            { "FishingBait", 1 },
            { "FishingBaitForest", 2 },
            { "FishingBaitSwamp", 3 },
            { "FishingBaitCave", 3 },
            { "FishingBaitPlains", 4 },
            { "FishingBaitOcean", 5 },
            { "FishingBaitMistlands", 6 },
            { "FishingBaitAshlands", 7 },
            { "FishingBaitDeepNorth", 7 }
        };

        /// <summary>Fish.m_baits, read through AccessTools.</summary>
        private static readonly FieldInfo FFishBaits = AccessTools.Field(typeof(Fish), "m_baits");
        /// <summary>
        /// Multiplied per channel in Worn after desaturation, so blue drops most and the result
        /// leans brown.
        /// </summary>
        private static readonly Color WornTint = new Color(0.6f, 0.5f, 0.4f);

        internal static bool IsPrimitive(ItemDrop.ItemData w)
        {
            // A null item or an item without a drop prefab is never primitive.
            return w != null && w.m_dropPrefab != null && Utils.GetPrefabName(w.m_dropPrefab.name) == PrefabName;
        }

        internal static float Strength(ItemDrop.ItemData w)
        {
            // The primitive check comes first, so the primitive rod keeps 0.75 whether or not the
            // parts option is on.
            if (IsPrimitive(w))
            {
                return PrimitiveStrength;
            }
            if (!Plugin.RodParts.Value)
            {
                return 1f;
            }
            // With parts on, line strength follows the tier of the part in the Line slot.
            return Parts.LineStrength(Parts.TierOn(w, Parts.Slot.Line));
        }

        /// <summary>The top tier for any non-primitive rod when parts are off; otherwise at least the lowest
        /// non-primitive tier.</summary>
        internal static int Tier(ItemDrop.ItemData w)
        {
            if (IsPrimitive(w))
            {
                return PrimitiveTier;
            }
            if (!Plugin.RodParts.Value)
            {
                return HaldorTierNoParts;
            }
            // Example: a Line tier of 0 or 1 gives Max(2, 1) = 2; a Line tier of 5 gives 5.
            return Mathf.Max(HaldorTier, Parts.TierOn(w, Parts.Slot.Line));
        }

        /// <summary>Whether this bait works at this rod. The primitive rod only runs on plain bait.</summary>
        internal static bool Takes(ItemDrop.ItemData rod, string bait)
        {
            // Non-primitive rods accept any bait name; the primitive rod accepts only exactly
            // "FishingBait".
            return !IsPrimitive(rod) || bait == "FishingBait";
        }

        /// <summary>A fish's shelf from the baits it takes. If the baits cannot be read, assume a middling fish.</summary>
        internal static int FishTier(Fish f)
        {
            int known = KnownTier(f);
            // A result of 0 means no readable bait matched the table, so 3 stands in as the middle
            // tier.
            return known != 0 ? known : 3;
        }

        /// <summary>The fish's own shelf, or 0 when its baits cannot be read.</summary>
        internal static int KnownTier(Fish f)
        {
            // If the reflected field is missing or its value is not an IList, baits stays null and
            // the method returns 0.
            IList baits = f != null && FFishBaits != null ? FFishBaits.GetValue(f) as IList : null;
            int best = 0;
            if (baits != null)
            {
                foreach (object o in baits)
                {
                    Fish.BaitSetting b = o as Fish.BaitSetting;
                    int t;
                    if (b != null && b.m_bait != null && BaitTier.TryGetValue(b.m_bait.name, out t))
                    {
                        // The best == 0 test lets the first match through. Example: a fish taking
                        // FishingBaitPlains (4) and FishingBaitSwamp (3) gets 3.
                        if (best == 0 || t < best)
                        {
                            best = t;
                        }
                    }
                }
            }
            return best;
        }

        /// <summary>Add the rod's prefab to the scene once.</summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        private static void SceneAwake(ZNetScene __instance)
        {
            if (!Plugin.PrimitiveRod.Value)
            {
                return;
            }
            // Once _prefab exists, Build returns it and ignores this lookup.
            GameObject rod = Build(__instance.m_prefabs.Find(g => g != null && g.name == "FishingRod"));
            if (rod == null)
            {
                Plugin.Log.LogWarning("Could not make the Primitive Fishing Rod: no fishing rod found.");
                return;
            }
            // The Contains check keeps repeated Awake calls from adding the rod twice.
            if (!__instance.m_prefabs.Contains(rod))
            {
                __instance.m_prefabs.Add(rod);
            }
            FieldInfo f = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            Dictionary<int, GameObject> named = f != null ? f.GetValue(__instance) as Dictionary<int, GameObject> : null;
            if (named != null)
            {
                // The indexer overwrites any earlier entry instead of throwing on a duplicate key,
                // so hash lookups find the rod.
                named[PrefabName.GetStableHashCode()] = rod;
            }
            // ObjectDB.instance may still be null at this point; Register returns early in that
            // case.
            Register(ObjectDB.instance);
        }

        /// <summary>
        /// Low priority makes this postfix run after normal-priority postfixes on the same method.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        [HarmonyPriority(Priority.Low)]
        [HarmonyPostfix]
        private static void DbAwake(ObjectDB __instance)
        {
            Register(__instance);
        }

        /// <summary>
        /// A database filled by copying gets the rod and recipe added again here.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        [HarmonyPostfix]
        private static void DbCopy(ObjectDB __instance)
        {
            Register(__instance);
        }

        /// <summary>Build the primitive rod's prefab, a worn copy of the vanilla rod.</summary>
        private static GameObject Build(GameObject src)
        {
            // The first successful build wins; a different src passed later has no effect.
            if (_prefab != null)
            {
                return _prefab;
            }
            if (src == null)
            {
                return null;
            }
            if (_holder == null)
            {
                // The holder is inactive so the cloned child does not run as a live object.
                // DontDestroyOnLoad keeps the cached _prefab valid across scene loads.
                _holder = new GameObject("Tidekeeper_RodPrefabs");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject p = UnityEngine.Object.Instantiate(src, _holder.transform, false);
            p.name = PrefabName;
            ItemDrop drop = p.GetComponent<ItemDrop>();
            // Points the item's drop prefab at the clone, so IsPrimitive recognizes dropped and
            // crafted copies.
            drop.m_itemData.m_dropPrefab = p;
            ItemDrop.ItemData.SharedData vanilla = drop.m_itemData.m_shared;
            // The prefab's own shared data, so the vanilla rod is left alone.
            ItemDrop.ItemData.SharedData s = (ItemDrop.ItemData.SharedData)typeof(object)
                .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(vanilla, null);
            drop.m_itemData.m_shared = s;
            s.m_name = Title;
            s.m_description = "A bent stick, a twisted leather line and a bone hook glued with resin. "
                + "It only takes the basic bait, casts short and wears out fast. Good enough for perch.";
            s.m_maxQuality = 1;
            // Example: a vanilla max of 100 gives 50; anything that would fall below 10 is raised
            // to 10.
            s.m_maxDurability = Mathf.Max(10f, vanilla.m_maxDurability * 0.5f);
            s.m_durabilityPerLevel = 0f;
            s.m_value = 0;
            s.m_skillType = Skills.SkillType.Fishing;
            // MemberwiseClone is shallow, so m_attack still refers to the vanilla object; cloning
            // it keeps the velocity changes off the vanilla rod.
            Attack attack = vanilla.m_attack.Clone();
            // Example: a velocity of 40 becomes 30.
            attack.m_projectileVel *= CastScale;
            attack.m_projectileVelMin *= CastScale;
            if (Plugin.Cast.Value)
            {
                // The minimum draw duration is changed only when the Cast option is on.
                attack.m_drawDurationMin = 2.5f;
            }
            s.m_attack = attack;
            // This runs after the max is set, so a fresh rod starts at full durability.
            drop.m_itemData.m_durability = s.m_maxDurability;
            Weather(p);
            // Only the first vanilla icon is weathered; if that fails, the copied vanilla icons
            // stay.
            Sprite icon = vanilla.m_icons != null && vanilla.m_icons.Length > 0 ? WornIcon(vanilla.m_icons[0]) : null;
            if (icon != null)
            {
                s.m_icons = new[] { icon };
            }
            _prefab = p;
            Plugin.Detail("[rod] primitive rod made from " + src.name
                + ": velocity " + attack.m_projectileVelMin.ToString("0.0") + "-" + attack.m_projectileVel.ToString("0.0")
                + ", durability " + s.m_maxDurability.ToString("0")
                + ", line strength " + PrimitiveStrength + ", tier " + PrimitiveTier);
            return p;
        }

        /// <summary>Make the wood read as old: bleached, dull, a little darker.</summary>
        private static void Weather(GameObject p)
        {
            int changed = 0;
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null)
                    {
                        continue;
                    }
                    // Each material is copied before editing, so the vanilla rod's shared
                    // materials keep their look.
                    Material m = new Material(mats[i]);
                    m.name = mats[i].name + " (worn)";
                    if (m.HasProperty("_Color"))
                    {
                        m.color = Worn(m.color);
                    }
                    if (m.HasProperty("_Glossiness"))
                    {
                        m.SetFloat("_Glossiness", m.GetFloat("_Glossiness") * 0.25f);
                    }
                    if (m.HasProperty("_Metallic"))
                    {
                        m.SetFloat("_Metallic", m.GetFloat("_Metallic") * 0.3f);
                    }
                    mats[i] = m;
                    changed++;
                }
                r.sharedMaterials = mats;
            }
            Plugin.Detail("[rod] primitive rod: " + changed + " material(s) weathered");
        }

        private static Color Worn(Color c)
        {
            float g = c.grayscale;
            // Example: (1, 0.5, 0) has a grayscale of about 0.59; the 45% blend gives about (0.82,
            // 0.54, 0.27), and the tint gives about (0.49, 0.27, 0.11), with alpha kept.
            Color toned = Color.Lerp(c, new Color(g, g, g, c.a), 0.45f);
            return new Color(toned.r * WornTint.r, toned.g * WornTint.g, toned.b * WornTint.b, c.a);
        }

        /// <summary>Bleach the vanilla rod's icon the same way, so the primitive rod is told apart in inventory.</summary>
        private static Sprite WornIcon(Sprite src)
        {
            if (src == null || src.texture == null)
            {
                return null;
            }
            try
            {
                Texture2D source = src.texture;
                Rect r = src.textureRect;
                // The texture is blitted to a temporary render texture so its pixels can be read
                // with ReadPixels, which needs an active render target. The previous active target
                // is restored afterwards.
                RenderTexture tmp = RenderTexture.GetTemporary(source.width, source.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                RenderTexture prev = RenderTexture.active;
                Graphics.Blit(source, tmp);
                RenderTexture.active = tmp;
                int w = (int)r.width;
                int h = (int)r.height;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Only the sprite's own rectangle is read, so this also works when the sprite sits
                // in a larger atlas.
                tex.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);
                Color[] pix = tex.GetPixels();
                // The fixed seed picks the same darkened pixels on every run.
                System.Random rnd = new System.Random(7);
                for (int i = 0; i < pix.Length; i++)
                {
                    // Fully or almost fully transparent pixels are left as they are.
                    if (pix[i].a <= 0.01f)
                    {
                        continue;
                    }
                    Color nc = Worn(pix[i]);
                    // A few pixels darkened, so the icon reads as worn.
                    if (rnd.NextDouble() < 0.06)
                    {
                        nc *= 0.7f;
                    }
                    // Multiplying by 0.7 also scales alpha, so the original alpha is put back
                    // here.
                    nc.a = pix[i].a;
                    pix[i] = nc;
                }
                tex.SetPixels(pix);
                tex.Apply();
                Sprite icon = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
                icon.name = "TK_PrimitiveRodIcon";
                return icon;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not make the Primitive Fishing Rod icon (it keeps the game's): " + e.Message);
                return null;
            }
        }

        /// <summary>Put the rod in the item database and its recipe on the workbench.</summary>
        private static void Register(ObjectDB db)
        {
            // An empty item list has no FishingRod to clone, so registration waits for a later
            // call.
            if (!Plugin.PrimitiveRod.Value || db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }
            GameObject rod = Build(db.m_items.Find(g => g != null && g.name == "FishingRod"));
            if (rod == null)
            {
                return;
            }
            if (!db.m_items.Contains(rod))
            {
                db.m_items.Add(rod);
                // UpdateRegisters is called through reflection only when the rod was newly added,
                // so the database's lookups include it.
                MethodInfo up = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                if (up != null)
                {
                    up.Invoke(db, null);
                }
            }
            // The recipe is refreshed on every Register call, even when the item was already
            // present.
            AddRecipe(db, rod.GetComponent<ItemDrop>());
        }

        /// <summary>The primitive rod's recipe on the Workbench: a stick-and-cord rod, cheap.</summary>
        private static void AddRecipe(ObjectDB db, ItemDrop drop)
        {
            // Without a scene or workbench prefab, this call adds no recipe; a later Register call
            // can add it.
            GameObject stationPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            CraftingStation station = stationPrefab != null ? stationPrefab.GetComponent<CraftingStation>() : null;
            if (station == null)
            {
                return;
            }
            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // Ingredients missing from the database are skipped, so the recipe can end up with
            // fewer requirements.
            foreach (string[] e in new[] { new[] { "Wood", "4" }, new[] { "Resin", "2" }, new[] { "LeatherScraps", "2" } })
            {
                GameObject g = db.GetItemPrefab(e[0]);
                if (g != null)
                {
                    reqs.Add(new Piece.Requirement { m_resItem = g.GetComponent<ItemDrop>(), m_amount = int.Parse(e[1]), m_recover = true });
                }
            }
            // An existing recipe for this item is reused and overwritten, so repeated calls do not
            // add duplicate recipes.
            Recipe recipe = db.m_recipes.Find(r => r != null && r.m_item == drop);
            if (recipe == null)
            {
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_TK_PrimitiveRod";
                db.m_recipes.Add(recipe);
            }
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = reqs.ToArray();
        }
    }
}
