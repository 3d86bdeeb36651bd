using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper
{
	// The line, reel, grip and hook you fit on a rod, one item per slot and metal tier. On a rod
	// they sit in its customData under Key, as "Slot:tier" pairs joined by '|'.
	[HarmonyPatch]
	internal static class Parts
	{
		internal enum Slot { Line, Reel, Grip, Hook }

		internal const string Key = "dalvolin.Tidekeeper.parts";
		/// <summary>
		/// Parts come in five tiers, 3 to 7. Every per-metal array below is indexed by tier -
		/// FirstTier, which gives 0 to 4.
		/// </summary>
		internal const int FirstTier = 3, LastTier = 7;

		internal static readonly Slot[] Slots = { Slot.Line, Slot.Reel, Slot.Grip, Slot.Hook };
		// The metal of each tier, from the forge tier up.
		private static readonly string[] Metal = { "Bronze", "Iron", "Silver", "BlackMetal", "Eitr" };
		/// <summary>
		/// Same order and length as Metal. PartName reads a part's title from here.
		/// </summary>
		private static readonly string[] MetalTitle = { "Bronze", "Iron", "Silver", "Black Metal", "Eitr" };
		/// <summary>
		/// Same order as Metal. This colour tints both the model and the icon of every part of that
		/// tier.
		/// </summary>
		internal static readonly Color[] MetalColor =
		{
			new Color(0.90f, 0.58f, 0.30f),
			new Color(0.26f, 0.26f, 0.28f),
			new Color(0.86f, 0.88f, 0.92f),
			new Color(0.32f, 0.62f, 0.36f),
			new Color(0.45f, 0.70f, 1f)
		};
		// The item each part's model is copied from; only the metal's tint tells the tiers apart.
		private static readonly Dictionary<Slot, string> Look = new Dictionary<Slot, string>
		{
			{ Slot.Line, "LinenThread" }, { Slot.Reel, "Chain" }, { Slot.Grip, "FineWood" }, { Slot.Hook, "BronzeNails" }
		};
		private static readonly Dictionary<Slot, string> Title = new Dictionary<Slot, string>
		{
			{ Slot.Line, "Fishing Line" },
			{ Slot.Reel, "Reel" },
			{ Slot.Grip, "Rod Grip" },
			{ Slot.Hook, "Fish Hook" }
		};

		// How much metal each part takes, and its second material per tier ("item:amount").
		private static readonly Dictionary<Slot, int> MetalAmount = new Dictionary<Slot, int>
		{
			{ Slot.Line, 2 }, { Slot.Reel, 4 }, { Slot.Grip, 1 }, { Slot.Hook, 1 }
		};
		/// <summary>
		/// Indexed by tier - FirstTier like Metal. Each entry is split at ':' and its amount goes
		/// through int.Parse, so every entry needs exactly one ':' followed by a whole number.
		/// </summary>
		private static readonly Dictionary<Slot, string[]> Second = new Dictionary<Slot, string[]>
		{
			{ Slot.Line, new[] { "LeatherScraps:4", "Entrails:4", "WolfHairBundle:2", "LinenThread:4", "JuteBlue:3" } },
			{ Slot.Reel, new[] { "Resin:4", "Guck:2", "FreezeGland:2", "Tar:2", "Sap:2" } },
			{ Slot.Grip, new[] { "FineWood:4", "ElderBark:4", "WolfPelt:1", "LoxPelt:1", "YggdrasilWood:4" } },
			{ Slot.Hook, new[] { "BoneFragments:2", "WitheredBone:2", "Obsidian:2", "Needle:2", "Mandible:1" } }
		};

		/// <summary>
		/// Keyed by prefab name, and it lives for the whole session. It is full at Slots.Length *
		/// Metal.Length = 20 entries.
		/// </summary>
		private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();
		private static GameObject _holder;

		// Each part recipe and the tier its metal needs, so the forge opens them one tier at a time.
		private static readonly List<KeyValuePair<Recipe, int>> PartRecipes = new List<KeyValuePair<Recipe, int>>();
		/// <summary>
		/// -1 means nothing has been applied yet. OpenTo never returns below 2, so the next Locks
		/// call always writes the recipes.
		/// </summary>
		private static int _lockedTo = -1;
		private static float _nextCheck;

		// How far a tier is above the second.
		private static int Above(int tier) { return Mathf.Max(0, tier - 2); }
		/// <summary>
		/// Tiers 2 and below give 1. Tier 5: 1 + 0.12 * 3 = 1.36.
		/// </summary>
		internal static float FishNeed(int fishTier) { return 1f + 0.12f * Above(fishTier); }
		internal static float FishSurge(int fishTier) { return 1f + 0.10f * Above(fishTier); }
		internal static float FishWary(int fishTier) { return 0.08f * Above(fishTier); }

		/// <summary>
		/// The formula itself gives 1 at tier 2. Tier 3: (0.8 + 0.6) / 1.2 ≈ 1.17, shown as "17%".
		/// Tier 7: 2.2 / 1.2 ≈ 1.83.
		/// </summary>
		internal static float LineStrength(int tier) { return tier >= FirstTier ? (0.80f + 0.20f * tier) / 1.20f : 1f; }
		/// <summary>
		/// Tier 3 reels in 1.12 times as fast, tier 7 reels in 1.60 times as fast.
		/// </summary>
		internal static float ReelBonus(int tier)    { return tier >= FirstTier ? FishNeed(tier) : 1f; }
		/// <summary>
		/// Tier 3: 1 / 1.10 ≈ 0.91, shown as "9% weaker". Tier 7: 1 / 1.5 ≈ 0.67, shown as "33%
		/// weaker".
		/// </summary>
		internal static float GripBonus(int tier)    { return tier >= FirstTier ? 1f / FishSurge(tier) : 1f; }
		/// <summary>
		/// Tier 3 adds 0.08 s and tier 7 adds 0.40 s.
		/// </summary>
		internal static float HookExtra(int tier)    { return tier >= FirstTier ? FishWary(tier) : 0f; }

		// What a part does, for its description.
		internal static string Effect(Slot s, int tier)
		{
			switch (s)
			{
				case Slot.Line:  return "Holds fish of the " + TierPlaces(tier) + ", line " + Pct(LineStrength(tier) - 1f) + " stronger";
				case Slot.Reel:  return "Reels in " + Pct(ReelBonus(tier) - 1f) + " faster";
				case Slot.Grip:  return "Surges " + Pct(1f - GripBonus(tier)) + " weaker";
				// The only slot left here is Hook.
				default:         return "+" + HookExtra(tier).ToString("0.00", CultureInfo.InvariantCulture) + " s to set the hook";
			}
		}
		/// <summary>
		/// Rounds to the nearest whole percent, so 0.1667 becomes "17%".
		/// </summary>
		private static string Pct(float f) { return Mathf.RoundToInt(f * 100f) + "%"; }

		// Where the fish a rod of that tier holds live.
		internal static string TierPlaces(int tier)
		{
			switch (tier)
			{
				case 1: return "meadows";
				case 2: return "meadows and the black forest";
				case 3: return "swamp and the caves";
				case 4: return "plains";
				case 5: return "ocean";
				case 6: return "mistlands";
				// Every tier not listed above lands here, including 7.
				default: return "ashlands and the deep north";
			}
		}

		// Parts go on any fishing rod but the primitive one.
		internal static bool Takes(ItemDrop.ItemData rod) { return rod != null && Baits.Rod(rod) && !Rod.IsPrimitive(rod); }

		// Slot -> tier, what is on the rod right now. Tolerant of a corrupted entry.
		internal static Dictionary<Slot, int> On(ItemDrop.ItemData rod)
		{
			var d = new Dictionary<Slot, int>();
			string s;
			// A rod that is null, has no data, or has an empty entry gives an empty dictionary.
			if (rod == null || rod.m_customData == null || !rod.m_customData.TryGetValue(Key, out s) || string.IsNullOrEmpty(s)) return d;
			foreach (var pair in s.Split('|'))
			{
				var kv = pair.Split(':');
				// A pair without exactly one ':' is skipped.
				if (kv.Length != 2) continue;
				int t;
				if (!int.TryParse(kv[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out t)) continue;
				// An unknown slot name makes Enum.Parse throw, and that entry is dropped. The tier
				// is not range-checked here.
				try { d[(Slot)Enum.Parse(typeof(Slot), kv[0])] = t; }
				catch (Exception) { }
			}
			return d;
		}
		/// <summary>
		/// Gives 0 for a rod that cannot take parts or has nothing in that slot.
		/// </summary>
		internal static int TierOn(ItemDrop.ItemData rod, Slot s) { int t; return Takes(rod) && On(rod).TryGetValue(s, out t) ? t : 0; }

		// Fit one at a stand (tier 0 takes it off).
		internal static void Set(ItemDrop.ItemData rod, Slot s, int tier)
		{
			// rod must not be null, because m_customData is written on it below.
			var d = On(rod);
			if (tier <= 0) d.Remove(s); else d[s] = tier;
			var b = new StringBuilder();
			foreach (var slot in Slots)
			{
				int t;
				if (!d.TryGetValue(slot, out t)) continue;
				if (b.Length > 0) b.Append('|');
				b.Append(slot).Append(':').Append(t.ToString(CultureInfo.InvariantCulture));
			}
			if (rod.m_customData == null) rod.m_customData = new Dictionary<string, string>();
			// When no parts are left, the key is removed instead of being stored empty.
			if (b.Length == 0) rod.m_customData.Remove(Key); else rod.m_customData[Key] = b.ToString();
		}

		// The prefab name for a part, and the reverse from an item.
		internal static string PrefabName(Slot s, int tier) { return "TK_Part_" + s + "_" + tier; }
		/// <summary>
		/// When this returns false, s and tier may still hold partly parsed values, so don't read
		/// them.
		/// </summary>
		internal static bool IsPart(ItemDrop.ItemData it, out Slot s, out int tier)
		{
			s = Slot.Line; tier = 0;
			if (it == null || it.m_dropPrefab == null) return false;
			var name = Utils.GetPrefabName(it.m_dropPrefab.name);
			if (!name.StartsWith("TK_Part_")) return false;
			var kv = name.Split('_');
			// "TK_Part_Reel_5" splits into exactly four pieces. This only works because no Slot
			// name contains '_'.
			if (kv.Length != 4 || !int.TryParse(kv[3], out tier)) return false;
			try { s = (Slot)Enum.Parse(typeof(Slot), kv[2]); } catch (Exception) { return false; }
			return tier >= FirstTier && tier <= LastTier;
		}
		/// <summary>
		/// tier must be between 3 and 7, or the array index fails.
		/// </summary>
		internal static string PartName(Slot s, int tier) { return MetalTitle[tier - FirstTier] + " " + Title[s]; }
		// What the slots on a rod are called.
		internal static string SlotName(Slot s) { return s == Slot.Grip ? "Grip" : s.ToString(); }

		/// <summary>
		/// Gives null until BuildAll has made that part.
		/// </summary>
		internal static GameObject Prefab(Slot s, int tier)
		{
			GameObject g;
			return Made.TryGetValue(PrefabName(s, tier), out g) ? g : null;
		}

		// One pass over the 20 parts, finding each base item by name through the given lookup
		// (the scene's prefabs or the item db).
		private static void BuildAll(Func<string, GameObject> find)
		{
			// Only while some are still missing.
			if (Made.Count == Slots.Length * Metal.Length) return;
			// The holder is inactive, so clones parented to it stay inactive too.
			// DontDestroyOnLoad keeps them alive across scene loads, which matches Made being
			// static.
			if (_holder == null) { _holder = new GameObject("Tidekeeper_PartPrefabs"); _holder.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(_holder); }
			foreach (var s in Slots)
			{
				var baseP = find(Look[s]);
				// The whole slot is skipped. Made then stays short of full, so a later pass tries
				// that slot again.
				if (baseP == null) { Plugin.Log.LogWarning("Rod parts: no '" + Look[s] + "' to make the " + Title[s] + " from."); continue; }
				for (int t = FirstTier; t <= LastTier; t++)
				{
					var name = PrefabName(s, t);
					if (Made.ContainsKey(name)) continue; // an earlier pass made it already
					var p = UnityEngine.Object.Instantiate(baseP, _holder.transform, false);
					p.name = name;
					var drop = p.GetComponent<ItemDrop>();
					// The dropped or saved item has to point at the clone, so that IsPart and
					// spawning read the part's name.
					drop.m_itemData.m_dropPrefab = p;
					var shared = drop.m_itemData.m_shared;
					// MemberwiseClone is protected, so it is reached through reflection. The
					// shallow copy stops the edits below from renaming the base item itself.
					// Arrays are still shared with the base item, which is why m_icons gets a new
					// array instead of being changed in place.
					var clone = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(shared, null);
					drop.m_itemData.m_shared = clone;
					clone.m_name = PartName(s, t);
					clone.m_description = "A part for a fishing rod (not the primitive one). Fit it at a Rod Stand. " + Effect(s, t) + ".";
					clone.m_itemType = ItemDrop.ItemData.ItemType.Material;
					clone.m_maxStackSize = 10;
					clone.m_weight = 0.5f;
					clone.m_value = 0;
					clone.m_teleportable = true;
					clone.m_maxQuality = 1;
					Tint(p, MetalColor[t - FirstTier]);
					clone.m_icons = new[] { PartIcons.Make(s, MetalColor[t - FirstTier], name + "_icon") };
					Made[name] = p;
				}
			}
			Plugin.Detail("[parts] " + Made.Count + " rod parts made");
		}

		// Each part is its base item's model repainted in its metal: every material gets its own
		// copy, coloured by the metal times the original's greyscale, so it keeps its shading.
		private static void Tint(GameObject p, Color metal)
		{
			// true includes inactive children, so hidden renderers are tinted too.
			foreach (var r in p.GetComponentsInChildren<Renderer>(true))
			{
				// sharedMaterials hands back an array. Changes only take effect once it is
				// assigned back. Each material is copied so the base item keeps its own colours.
				var mats = r.sharedMaterials;
				for (int i = 0; i < mats.Length; i++)
				{
					if (mats[i] == null) continue;
					var m = new Material(mats[i]);
					if (m.HasProperty("_Color")) m.color = InMetal(m.color, metal);
					mats[i] = m;
				}
				r.sharedMaterials = mats;
			}
		}
		private static Color InMetal(Color c, Color metal)
		{
			// Grey 0.5 gives shade 0.8, so Bronze red becomes 0.9 * 0.8 = 0.72. Grey 1 gives shade
			// 1.25, and the result is clamped to 1. Alpha is kept.
			float shade = 0.35f + 0.90f * c.grayscale;
			return new Color(Mathf.Clamp01(metal.r * shade), Mathf.Clamp01(metal.g * shade), Mathf.Clamp01(metal.b * shade), c.a);
		}

		// Register the parts with the scene so they can be spawned and saved.
		[HarmonyPostfix]
		[HarmonyPatch(typeof(ZNetScene), "Awake")]
		private static void SceneAwake(ZNetScene __instance)
		{
			if (!Plugin.RodParts.Value) return;
			BuildAll(n => __instance.m_prefabs.Find(g => g != null && g.name == n));
			// m_namedPrefabs is private. It maps stable name hashes to prefabs, so the parts must
			// go in there as well to be found by name or hash. If the field is missing, only
			// m_prefabs gets them.
			var field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
			var named = field != null ? field.GetValue(__instance) as Dictionary<int, GameObject> : null;
			foreach (var g in Made.Values)
			{
				if (!__instance.m_prefabs.Contains(g)) __instance.m_prefabs.Add(g);
				if (named != null) named[g.name.GetStableHashCode()] = g;
			}
			Register(ObjectDB.instance);
		}

		// Their place in the item db, and their recipes with the rest.
		[HarmonyPatch(typeof(ObjectDB), "Awake")]
		[HarmonyPostfix]
		[HarmonyPriority(Priority.Low)]
		private static void DbAwake(ObjectDB __instance) { Register(__instance); }

		/// <summary>
		/// A copied db would lack the parts and their recipes, so they are registered again.
		/// </summary>
		[HarmonyPostfix]
		[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
		private static void DbCopy(ObjectDB __instance) { Register(__instance); }

		private static void Register(ObjectDB db)
		{
			// ZNetScene must exist, because AddRecipe finds the forge through it.
			if (!Plugin.RodParts.Value || db == null || db.m_items == null || db.m_items.Count == 0 || ZNetScene.instance == null) return;
			BuildAll(n => db.m_items.Find(g => g != null && g.name == n));
			bool added = false;
			foreach (var g in Made.Values)
			{
				if (!db.m_items.Contains(g)) { db.m_items.Add(g); added = true; }
			}
			if (added)
			{
				// Runs only when items were actually added. It is private, so it is reached
				// through reflection.
				var ur = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
				if (ur != null) ur.Invoke(db, null);
			}
			// Rebuilt on every call. AddRecipe reuses existing recipes, so repeat calls do not
			// create duplicates.
			PartRecipes.Clear();
			foreach (var s in Slots)
				for (int t = FirstTier; t <= LastTier; t++)
				{
					var prefab = Prefab(s, t);
					if (prefab == null) continue;
					var r = AddRecipe(db, prefab.GetComponent<ItemDrop>(), s, t);
					if (r != null) PartRecipes.Add(new KeyValuePair<Recipe, int>(r, t));
				}
			// New or reused recipes come back disabled. Without this reset, Locks would see an
			// unchanged tier and leave them all shut.
			_lockedTo = -1; // re-lock on the next check
		}

		private static Recipe AddRecipe(ObjectDB db, ItemDrop drop, Slot s, int tier)
		{
			// Only tier 7 (Eitr) is made at the black forge.
			bool blackForge = tier == LastTier;
			var wp = ZNetScene.instance.GetPrefab(blackForge ? "blackforge" : "forge");
			var station = wp != null ? wp.GetComponent<CraftingStation>() : null;
			if (station == null) return null;
			var items = new List<Piece.Requirement>();
			var mats = new[] { new[] { Metal[tier - FirstTier], MetalAmount[s].ToString() }, Second[s][tier - FirstTier].Split(':') };
			foreach (var it in mats)
			{
				var cost = db.GetItemPrefab(it[0]);
				// A missing material is skipped, so the recipe simply asks for less.
				if (cost == null) { Plugin.Log.LogWarning("Rod parts: no item '" + it[0] + "' for the " + PartName(s, tier) + "."); continue; }
				items.Add(new Piece.Requirement { m_resItem = cost.GetComponent<ItemDrop>(), m_amount = int.Parse(it[1]), m_recover = true });
			}
			// Reuse the recipe already made for this part, if any.
			var rec = db.m_recipes.Find(r => r != null && r.m_item == drop);
			if (rec == null) { rec = ScriptableObject.CreateInstance<Recipe>(); rec.name = "Recipe_" + drop.name; db.m_recipes.Add(rec); }
			rec.m_item = drop;
			rec.m_amount = 1;
			// Stays shut until Locks opens it.
			rec.m_enabled = false;
			rec.m_craftingStation = station;
			rec.m_repairStation = station;
			// Forge level = tier - 2, so tier 3 needs level 1 and tier 6 needs level 4. The black
			// forge needs level 1.
			rec.m_minStationLevel = blackForge ? 1 : tier - (FirstTier - 1);
			rec.m_resources = items.ToArray();
			return rec;
		}

		// The highest part tier the log opens: the lowest tier that still has a fish you have
		// not caught, so every fish below it is in the log.
		internal static int OpenTo(Player p)
		{
			// 2 means no part is open.
			if (p == null || ZNetScene.instance == null) return FirstTier - 1;
			var log = Journal.All(p);
			int locked = LastTier;
			foreach (var g in ZNetScene.instance.m_prefabs)
			{
				var fish = g != null ? g.GetComponent<Fish>() : null;
				int t = fish != null ? Rod.KnownTier(fish) : 0;
				Journal.Entry e;
				// The expression reads as t <= 0 || (found && Caught). Fish without a known tier
				// are ignored.
				if (t <= 0 || log.TryGetValue(g.name, out e) && e.Caught) continue;
				// This is the same as t < locked, so locked ends up at the lowest uncaught tier.
				// Example: every fish of tiers 1 and 2 caught and one tier-4 fish left gives 4,
				// which opens tiers 3 and 4.
				if (t + 1 <= locked) locked = t;
			}
			return Mathf.Max(FirstTier - 1, locked);
		}

		internal static void Locks(bool now)
		{
			Player p = Player.m_localPlayer;
			if (p == null || PartRecipes.Count == 0) return;
			// Checks at most once every 3 s unless now is true.
			if (!now && Time.time < _nextCheck) return;
			_nextCheck = Time.time + 3f;
			int to = OpenTo(p);
			// Recipes are rewritten only when the open tier changes.
			if (to == _lockedTo) return;
			foreach (var kv in PartRecipes) if (kv.Key != null) kv.Key.m_enabled = kv.Value <= to;
			// Reported only when the log opens more parts after the first check, not on the first
			// check itself.
			if (_lockedTo >= 0 && to > _lockedTo) Plugin.Log.LogInfo("[parts] your log opened the rod parts up to tier " + to);
			Plugin.Detail("[parts] rod parts open up to tier " + to + (to < FirstTier ? " (none yet: catch every fish of the meadows and the black forest)" : ""));
			_lockedTo = to;
		}

		// Name the fitted parts on the rod's tooltip, and where it reaches.
		[HarmonyPostfix]
		[HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
		private static void Tooltip(ItemDrop.ItemData item, ref string __result)
		{
			if (!Plugin.RodParts.Value || !Takes(item)) return;
			var d = On(item);
			var b = new StringBuilder(__result);
			b.Append("\n\n<color=orange>Rod parts</color>");
			if (d.Count == 0) b.Append("\nNone yet. Fit them at a Rod Stand.");
			foreach (var s in Slots)
			{
				int t;
				if (!d.TryGetValue(s, out t)) continue;
				b.Append("\n" + SlotName(s) + ": <color=yellow>" + PartName(s, t) + "</color>");
			}
			// How far the rod reaches, whatever parts it has.
			b.Append("\nHolds fish of the " + TierPlaces(Rod.Tier(item)));
			__result = b.ToString();
		}
	}
}
