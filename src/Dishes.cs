/*
 * Builds cooked fish dishes at runtime by cloning existing food prefabs, giving each clone its own
 * shared item data and a status effect, and adding them to the scene's prefab lists and to each
 * ObjectDB along with cauldron recipes. The recipes start disabled. Locks compares the player's
 * journal against each dish and switches a recipe on once one of its fish is caught, announcing
 * newly opened dishes. Some bonuses are plain SE_Stats values. Others are applied by Harmony
 * postfixes on attack stamina and ship sail force, and by the polled Wisp method, all of which
 * test whether the dish's effect is active. The Dish entries in All are shared state: BuildAll
 * fills Prefab, Effect fills Effect and Register fills RecipeObj, and the other methods read them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityObject = UnityEngine.Object;

namespace Tidekeeper
{
    // Cooked fish dishes, each with its own buff.
    //
    // Each fish has a recipe at the cooking station. The recipe appears once your catch is in your
    // log, so the fish you land decides which dishes you are learning.
    [HarmonyPatch]
    internal static class Dishes
    {
        /// <summary>
        /// The first seven fields are fixed configuration; Prefab, Effect and RecipeObj stay null
        /// until the dish is built and registered, and the buff checks treat a null Effect as the
        /// buff being absent.
        /// </summary>
        internal class Dish
        {
            public string Id, Title, Biome, Base, Bonus;
            /// <summary>
            /// Journal keys of the fish that open this dish; catching any one of them is enough.
            /// </summary>
            public string[] Fish;
            /// <summary>
            /// Each entry is an item prefab name and a count joined by a colon, so "Raspberry:3"
            /// becomes a requirement of three Raspberry in Register.
            /// </summary>
            public string[] Recipe;
            public GameObject Prefab;
            public Recipe RecipeObj;
            public SE_Stats Effect;
        }

        /// <summary>
        /// Order matters: Locks builds a signature string with one character per entry, so
        /// character i always describes All[i].
        /// </summary>
        internal static readonly Dish[] All =
        {
            new Dish
            {
                Id = "TK_PerchSkewer", Title = "Perch Skewer", Biome = "Meadows", Base = "FishCooked", Fish = new[] { "Fish1" },
                Recipe = new[] { "Fish1:1", "Raspberry:3", "Honey:1" },
                Bonus = "Stamina comes back 50% faster.",
            },
            new Dish
            {
                Id = "TK_TrollfishStew", Title = "Trollfish Mushroom Stew", Biome = "Black Forest", Base = "CarrotSoup", Fish = new[] { "Fish5" },
                Recipe = new[] { "Fish5:1", "Mushroom:2", "Carrot:1" },
                Bonus = "Mining and chopping use 20% less stamina.",
            },
            new Dish
            {
                Id = "TK_SmokedHerring", Title = "Smoked Herring", Biome = "Swamp", Base = "TurnipStew", Fish = new[] { "Fish6" },
                Recipe = new[] { "Fish6:1", "Turnip:2", "Thistle:1" },
                Bonus = "Resistant to poison.",
            },
            new Dish
            {
                Id = "TK_TetraBroth", Title = "Tetra Broth", Biome = "Mountains", Base = "OnionSoup", Fish = new[] { "Fish4_cave" },
                Recipe = new[] { "Fish4_cave:1", "Carrot:2", "FreezeGland:1" },
                Bonus = "Resistant to frost: the cold won't freeze you.",
            },
            new Dish
            {
                Id = "TK_GrouperFlatbread", Title = "Grouper Flatbread", Biome = "Plains", Base = "FishWraps", Fish = new[] { "Fish7" },
                Recipe = new[] { "Fish7:1", "BarleyFlour:2", "Cloudberry:1" },
                Bonus = "Running and jumping use 25% less stamina.",
            },
            new Dish
            {
                Id = "TK_SailorsChowder", Title = "Sailor's Chowder", Biome = "Ocean", Base = "SerpentStew", Fish = new[] { "Fish3" },
                Recipe = new[] { "Fish3:1", "Chitin:1", "Carrot:2" },
                Bonus = "At the helm, your ship sails 33% faster. Fishing skill grows 25% faster.",
            },
            new Dish
            {
                Id = "TK_AnglerFillet", Title = "Angler Fillet", Biome = "Mistlands", Base = "FishAndBread", Fish = new[] { "Fish9" },
                Recipe = new[] { "Fish9:1", "MushroomMagecap:1", "MushroomJotunPuffs:2" },
                Bonus = "Your wisp clears the mist 50% farther.",
            },
            new Dish
            {
                Id = "TK_EmberMagmafish", Title = "Ember-grilled Magmafish", Biome = "Ashlands", Base = "FierySvinstew", Fish = new[] { "Fish11" },
                Recipe = new[] { "Fish11:1", "Vineberry:2", "Fiddleheadfern:1" },
                Bonus = "Resistant to fire.",
            },
            new Dish
            {
                Id = "TK_PikeRoast", Title = "Pike Herb Roast", Biome = "Meadows", Base = "FishCooked", Fish = new[] { "Fish2" },
                Recipe = new[] { "Fish2:1", "Dandelion:2", "Mushroom:1" },
                Bonus = "Health comes back twice as fast.",
            },
            new Dish
            {
                Id = "TK_CoralCodPot", Title = "Coral Cod Pot", Biome = "Ocean", Base = "SerpentStew", Fish = new[] { "Fish8" },
                Recipe = new[] { "Fish8:1", "SerpentMeat:1", "Turnip:1" },
                Bonus = "Swimming uses 50% less stamina, and you swim 50% faster.",
            },
            new Dish
            {
                Id = "TK_PufferGlaze", Title = "Puffer Sap Glaze", Biome = "Mistlands", Base = "MisthareSupreme", Fish = new[] { "Fish12" },
                Recipe = new[] { "Fish12:1", "Sap:1", "RoyalJelly:1" },
                Bonus = "Falls hurt 50% less, and you jump 60% higher.",
            },
        };

        // the dish a fish goes into
        internal static Dish ForFish(string fish)
        {
            // Linear scan; the first dish whose Fish list contains the name wins.
            foreach (Dish d in All)
                if (Array.IndexOf(d.Fish, fish) >= 0) return d;
            // A fish that goes into no dish gives null.
            return null;
        }

        private static Dish Find(string id)
        {
            // Used by the buff patches on every call, scanning the whole table by Id.
            foreach (Dish d in All) if (d.Id == id) return d;
            return null;
        }

        // the buffs

        internal const float HelmBonus = 0.33f;
        /// <summary>
        /// Multiplies attack stamina, so a swing costing 10 costs 8.
        /// </summary>
        internal const float MineStamina = 0.8f;
        /// <summary>
        /// Scales the wisp's first-seen range, so a base of 10 becomes 15.
        /// </summary>
        internal const float WispRange = 1.5f;

        /// <summary>
        /// Private fields of Attack read by reflection; if either lookup fails, MineStaminaCut
        /// leaves the cost unchanged.
        /// </summary>
        private static readonly FieldInfo FAttackChar = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo FAttackWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        /// <summary>
        /// First-seen forcefield range per Demister instance id, so repeated raises don't compound
        /// and the range can be put back.
        /// </summary>
        private static readonly Dictionary<int, float> WispBase = new Dictionary<int, float>();

        // makes each dish that is not made yet from a copy of its base food; skipped if neither the base
        // nor cooked fish is found
        private static void BuildAll(Func<string, GameObject> find)
        {
            // Called from both SceneAwake and Register with different prefab sources; dishes
            // already built are skipped, so the first source that finds a base wins.
            foreach (Dish d in All)
            {
                if (d.Prefab != null) continue;
                // Falls back to plain cooked fish when the named base prefab is missing.
                GameObject b = find(d.Base) ?? find("FishCooked");    // every dish is made from a cooked main course
                if (b == null) continue;
                // Clones parented to this inactive holder are inactive in the hierarchy, so the
                // templates don't run in the world; DontDestroyOnLoad keeps them across scene
                // loads.
                if (_holder == null) { _holder = new GameObject("Tidekeeper_Dishes"); _holder.SetActive(false); UnityObject.DontDestroyOnLoad(_holder); }
                GameObject go = UnityObject.Instantiate(b, _holder.transform, false);
                go.name = d.Id;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                // Without this, a dropped dish would spawn as the base food it was copied from.
                drop.m_itemData.m_dropPrefab = go;
                // each dish gets its own shared data, or they would all end up dropping the base's name
                ItemDrop.ItemData.SharedData food = drop.m_itemData.m_shared;
                // MemberwiseClone is shallow, so reference fields such as the icon array are still
                // shared with the base; only the fields reassigned below differ.
                ItemDrop.ItemData.SharedData own = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(food, null);
                drop.m_itemData.m_shared = own;
                own.m_name = d.Title;
                own.m_description = "A " + d.Biome + " dish of fish. " + d.Bonus;
                // Effect also stores the new status effect on the dish.
                own.m_consumeStatusEffect = Effect(d, own);
                d.Prefab = go;
                Plugin.Detail("[dishes] " + d.Id + " made from " + b.name + ": health " + own.m_food + ", stamina "
                    + own.m_foodStamina + ", " + own.m_foodBurnTime + " s");
            }
        }

        private static SE_Stats Effect(Dish d, ItemDrop.ItemData.SharedData food)
        {
            SE_Stats s = ScriptableObject.CreateInstance<SE_Stats>();
            s.name = "SE_" + d.Id;
            s.m_name = d.Title;
            s.m_tooltip = d.Bonus;
            s.m_icon = food.m_icons != null && food.m_icons.Length > 0 ? food.m_icons[0] : null;
            // Lasts as long as the copied food; a burn time of zero or less gives 1200 seconds.
            s.m_ttl = food.m_foodBurnTime > 0f ? food.m_foodBurnTime : 1200f;
            s.m_mods = new List<HitData.DamageModPair>();
            // Only some bonuses are stat values here; the mining, helm and wisp bonuses have no
            // entry and are applied by the patches and Wisp, which check whether this effect is
            // active.
            switch (d.Id)
            {
                case "TK_PerchSkewer": s.m_staminaRegenMultiplier = 1.5f; break;
                case "TK_PikeRoast": s.m_healthRegenMultiplier = 2f; break;
                case "TK_SmokedHerring": s.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Poison, m_modifier = HitData.DamageModifier.Resistant }); break;
                case "TK_TetraBroth": s.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }); break;
                // A modifier of -0.25 removes a quarter of the drain, so 10 stamina becomes 7.5.
                case "TK_GrouperFlatbread": s.m_runStaminaDrainModifier = -0.25f; s.m_jumpStaminaUseModifier = -0.25f; break;
                case "TK_SailorsChowder": s.m_raiseSkill = Skills.SkillType.Fishing; s.m_raiseSkillModifier = 0.25f; break;
                case "TK_CoralCodPot": s.m_swimStaminaUseModifier = -0.5f; s.m_swimSpeedModifier = 0.5f; break;
                // Only the vertical component is raised, by 0.6.
                case "TK_PufferGlaze": s.m_fallDamageModifier = -0.5f; s.m_jumpModifier = new Vector3(0f, 0.6f, 0f); break;
                case "TK_EmberMagmafish": s.m_mods.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }); break;
            }
            d.Effect = s;
            return s;
        }

        private static bool Has(Character c, Dish d)
        {
            // Matches on the name hash of "SE_" plus the dish Id, so it is false for a dish whose
            // effect was never built.
            return c != null && d != null && d.Effect != null && c.GetSEMan() != null
                && c.GetSEMan().HaveStatusEffect(d.Effect.NameHash());
        }

        // 20% off mining and chopping

        [HarmonyPostfix, HarmonyPatch(typeof(Attack), "GetAttackStamina")]
        private static void MineStaminaCut(Attack __instance, ref float __result)
        {
            // Costs of zero or less, and failed reflection lookups, are left alone.
            if (__result <= 0f || FAttackChar == null || FAttackWeapon == null) return;
            Character c = FAttackChar.GetValue(__instance) as Character;
            if (!(c is Player)) return;
            ItemDrop.ItemData w = FAttackWeapon.GetValue(__instance) as ItemDrop.ItemData;
            if (w == null) return;
            Skills.SkillType sk = w.m_shared.m_skillType;
            // Only weapons using the pickaxe or woodcutting skill are affected.
            if (sk != Skills.SkillType.Pickaxes && sk != Skills.SkillType.WoodCutting) return;
            // A 20 stamina chop becomes 16.
            if (Has(c, Find("TK_TrollfishStew"))) __result *= MineStamina;
        }

        // a third more sail force at the helm

        [HarmonyPostfix, HarmonyPatch(typeof(Ship), "GetSailForce")]
        private static void HelmSpeed(Ship __instance, ref Vector3 __result)
        {
            Player p = Player.m_localPlayer;
            // Only the ship the local player is steering is sped up; other ships' forces pass
            // through unchanged.
            if (p == null || p.GetControlledShip() != __instance || !Has(p, Find("TK_SailorsChowder"))) return;
            // Sail force is multiplied by 1.33.
            __result *= 1f + HelmBonus;
            // Logs at most once every ten seconds while detailed logging is on.
            if (Plugin.DetailedLog.Value && Time.time - _lastHelmLog > 10f)
            {
                _lastHelmLog = Time.time;
                Plugin.Detail("[dishes] Sailor's Chowder: sail force +" + (int)Math.Round(HelmBonus * 100.0) + "%");
            }
        }
        private static float _lastHelmLog;

        // The wisp's reach is its forcefield's range: raised while the Angler Fillet is on, and put
        // back to the range first seen when it ends.

        private static float _nextWisp;

        internal static void Wisp()
        {
            // Runs at most twice a second however often it is called.
            if (Time.time < _nextWisp) return;
            // The throttle is set before the player check, so calls without a player are throttled
            // too.
            _nextWisp = Time.time + 0.5f;
            Player p = Player.m_localPlayer;
            if (p == null) return;

            // With the dishes setting off, this is false and every wisp goes back to its base
            // range.
            bool fillet = Plugin.Dishes.Value && Has(p, Find("TK_AnglerFillet"));
            foreach (Demister d in p.GetComponentsInChildren<Demister>())
            {
                if (d == null || d.m_forceField == null) continue;
                int id = d.GetInstanceID();
                // The range seen on the first visit to each Demister becomes its base.
                if (!WispBase.TryGetValue(id, out float baseRange)) { baseRange = d.m_forceField.endRange; WispBase[id] = baseRange; }
                float want = fillet ? baseRange * WispRange : baseRange;
                // The tolerance skips rewriting and logging when the range already matches, e.g. a
                // base of 10 stays at 15 for the whole time the fillet is on.
                if (Mathf.Abs(d.m_forceField.endRange - want) > 0.01f)
                {
                    d.m_forceField.endRange = want;
                    Plugin.Detail("[dishes] wisp range " + want);
                }
            }
        }

        // the log-open recipes

        internal static bool Open(Dish d, Dictionary<string, Journal.Entry> log)
        {
            // True when any of the dish's fish has a journal entry marked caught; fish missing
            // from the log count as not caught.
            foreach (string f in d.Fish)
                if (log.TryGetValue(f, out Journal.Entry e) && e.Caught) return true;
            return false;
        }

        /// <summary>
        /// With now false, the journal is read at most every three seconds.
        /// </summary>
        internal static void Locks(bool now)
        {
            Player p = Player.m_localPlayer;
            if (p == null || !Plugin.Dishes.Value) return;
            if (!now && Time.time < _nextCheck) return;
            _nextCheck = Time.time + 3f;

            Dictionary<string, Journal.Entry> log = Journal.All(p);
            string sig = "";
            // One character per dish, '1' only when its recipe exists and is open, e.g.
            // "10000000000" when only the Perch Skewer is open.
            foreach (Dish d in All) sig += d.RecipeObj != null && Open(d, log) ? "1" : "0";
            // An unchanged signature means nothing to write.
            if (sig == _opened) return;

            for (int i = 0; i < All.Length; i++)
            {
                Dish d = All[i];
                if (d.RecipeObj == null) continue;
                bool open = sig[i] == '1';
                // While _opened is null, the first pass sets the flags silently; after that, a
                // recipe going from disabled to open gets a log line and a centre message.
                if (open && !d.RecipeObj.m_enabled && _opened != null)
                {
                    Plugin.Log.LogInfo("[dishes] your log opened the " + d.Title);
                    p.Message(MessageHud.MessageType.Center, "New dish: " + d.Title);
                }
                // Recipes are also switched off if their fish no longer shows as caught.
                d.RecipeObj.m_enabled = open;
            }
            Plugin.Detail("[dishes] open: " + sig);
            _opened = sig;
        }

        private static GameObject _holder;
        /// <summary>
        /// Last signature applied; null forces the next Locks call to rewrite every flag without
        /// announcing.
        /// </summary>
        private static string _opened;
        private static float _nextCheck;

        // the foods are made when the scene comes up and added to its prefabs; they are then
        // handed to ObjectDB as well
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void SceneAwake(ZNetScene __instance)
        {
            // With the setting off, no dishes are built or added.
            if (!Plugin.Dishes.Value) return;
            // the base foods are looked up among the scene's own prefabs
            BuildAll(n => __instance.m_prefabs.Find(g => g != null && g.name == n));
            // The scene's private name-hash dictionary is updated too, so the dishes resolve by
            // hash; if the field is missing, only the list is updated.
            FieldInfo fn = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            Dictionary<int, GameObject> named = fn != null ? fn.GetValue(__instance) as Dictionary<int, GameObject> : null;
            foreach (Dish d in All)
            {
                if (d.Prefab == null) continue;
                // The Contains check keeps a repeated Awake from adding the same prefab twice.
                if (!__instance.m_prefabs.Contains(d.Prefab)) __instance.m_prefabs.Add(d.Prefab);
                if (named != null) named[d.Prefab.name.GetStableHashCode()] = d.Prefab;
            }
            // Also registers with the current ObjectDB, which Register skips if it is null or
            // still empty.
            Register(ObjectDB.instance);
        }

        // its own database and recipes, and the copy the world is built from
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPriority(Priority.Low), HarmonyPostfix]
        private static void DbAwake(ObjectDB __instance) { Register(__instance); }
        /// <summary>
        /// A copied database is registered again, so it gets the dish items and recipes as well.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static void DbCopy(ObjectDB __instance) { Register(__instance); }

        private static void Register(ObjectDB db)
        {
            // Needs a filled item list and a live ZNetScene for the cauldron lookup, so an
            // ObjectDB that wakes before the scene is skipped here.
            if (!Plugin.Dishes.Value || db == null || db.m_items == null || db.m_items.Count == 0 || ZNetScene.instance == null) return;
            // Builds only the dishes still missing, from this database's own items.
            BuildAll(n => db.m_items.Find(g => g != null && g.name == n));
            bool added = false;
            foreach (Dish d in All)
            {
                if (d.Prefab == null) continue;
                if (!db.m_items.Contains(d.Prefab)) { db.m_items.Add(d.Prefab); added = true; }
                if (d.Effect != null && !db.m_StatusEffects.Contains(d.Effect)) db.m_StatusEffects.Add(d.Effect);
            }
            // The lookup registers are rebuilt only when items were added, because the new items
            // are not found by name until they are.
            if (added)
            {
                // fast lookups, or none of them are found
                MethodInfo upd = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
                if (upd != null) upd.Invoke(db, null);
            }
            // Every dish recipe is tied to the cauldron's crafting station.
            GameObject p = ZNetScene.instance.GetPrefab("piece_cauldron");
            CraftingStation bench = p == null ? null : p.GetComponent<CraftingStation>();
            if (bench == null) { Plugin.Log.LogWarning("Dishes: no cauldron found, the dishes have no recipe."); return; }
            foreach (Dish d in All)
            {
                if (d.Prefab == null) continue;
                // the recipe is hidden until its fish is caught
                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                bool complete = true;
                foreach (string r in d.Recipe)
                {
                    string[] w = r.Split(':');
                    GameObject item = db.GetItemPrefab(w[0]);
                    // A missing ingredient logs a warning and leaves this dish without a recipe in
                    // this database.
                    if (item == null) { Plugin.Log.LogWarning("Dishes: no item '" + w[0] + "' for the " + d.Title + "."); complete = false; continue; }
                    reqs.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = int.Parse(w[1]) });
                }
                if (!complete) continue;
                ItemDrop drop = d.Prefab.GetComponent<ItemDrop>();
                // An existing recipe for this dish is reused, so registering the same database
                // twice doesn't add a duplicate.
                Recipe recipe = db.m_recipes.Find(r => r != null && r.m_item == drop);
                if (recipe == null)
                {
                    recipe = ScriptableObject.CreateInstance<Recipe>();
                    recipe.name = "Recipe_" + d.Id;
                    db.m_recipes.Add(recipe);
                }
                recipe.m_item = drop;
                recipe.m_amount = 1;
                // Re-registering closes every recipe again until Locks reopens it from the
                // journal.
                recipe.m_enabled = false;    // switched on by the journal check
                recipe.m_craftingStation = bench;
                recipe.m_minStationLevel = 1;
                recipe.m_resources = reqs.ToArray();
                d.RecipeObj = recipe;
            }
            // Clearing the signature makes the next Locks call rewrite every flag, and it does so
            // without announcements.
            _opened = null;    // the recipes were put back off
        }
    }
}
