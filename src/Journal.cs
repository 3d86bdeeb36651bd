/*
 * Keeps a per-species fishing log for each player, cached in memory for one player at a time and
 * stored as one text string in the player's custom data. All parses that string the first time a
 * player asks and Get adds missing species. The event methods (Seen, BaitKnown, Escaped, Landed
 * and the Fish.Pickup postfix) change flags and counters and then call Save, which rewrites the
 * whole string. Measure rolls a landed fish's length and weight into the FightState that Landed
 * then records, and Weight formats a weight for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Tidekeeper {
  /// Your fishing log lives on the character, in custom data under its own key, so the log follows the character to other worlds.
  [HarmonyPatch]
  internal static class Journal {
    private const    string                                  Key        = "dalvolin.Tidekeeper.journal";
    /// <summary>
    /// Stored as "cm|kg". Its presence on a fish item also tells PickedUp that the fish was already
    /// counted after a fight.
    /// </summary>
    internal const   string                                  SizeKey    = "dalvolin.Tidekeeper.size"; // on the item
    internal const   float                                   SeenRange  = 10f;

    /// <summary>
    /// Saved as "flags|Kept|Released|Escaped|BestCm|BestKg", with Seen, Bait and Caught packed into
    /// the flags.
    /// </summary>
    internal class Entry {
      public bool Seen, Bait, Caught;
      public int  Kept, Released, Escaped;
      public float BestCm, BestKg;
    }

    // length and weight ranges per species: shortest cm, longest cm, kg at the longest length
    private static readonly Dictionary<string, float[]> Sizes = new() {
      { "Fish1", new[] { 15f,  45f, 1.2f } }, { "Fish2",    new[] { 40f, 120f,  12f } }, { "Fish3",  new[] { 80f, 220f, 180f } },
      { "Fish4_cave", new[] { 5f, 18f, 0.15f } }, { "Fish5", new[] { 40f, 110f,  14f } }, { "Fish6",  new[] { 25f,  70f,   3f } },
      { "Fish7", new[] { 50f, 150f,  45f } }, { "Fish8", new[] { 40f, 110f,  15f } }, { "Fish9", new[] { 40f, 120f,  25f } },
      { "Fish10",   new[] { 50f, 140f,  30f } }, { "Fish11", new[] { 20f,  70f,   5f } }, { "Fish12", new[] { 10f,  45f, 2.5f } }
    };

    /// <summary>
    /// The cache holds only one player's log. Asking for another player reloads from that player's
    /// custom data and drops the old cache.
    /// </summary>
    private static Player                  _for;
    private static Dictionary<string, Entry> _data;

    internal static string Id(Fish f) => f ? Utils.GetPrefabName(f.gameObject.name) : "";

    internal static Dictionary<string, Entry> All(Player p) {
      // A missing player gets an empty dictionary that is not cached, so changes to it are never
      // saved.
      if (!p) return new Dictionary<string, Entry>();
      if (_for == p && _data != null) return _data;
      _for  = p;
      _data = new Dictionary<string, Entry>();
      // The stored log is removed once and the setting is turned off, so later loads keep the log.
      if (Plugin.ResetLog.Value && p.m_customData != null) {
        p.m_customData.Remove(Key);
        Plugin.ResetLog.Value = false; // once, then back off
        Plugin.Log.LogInfo("[log] your fishing log was wiped (ResetLog)");
      }

      // The stored string has the form "id=flags|kept|released|escaped|cm|kg", with entries joined
      // by ';'.
      if (p.m_customData != null && p.m_customData.TryGetValue(Key, out string raw) && !string.IsNullOrEmpty(raw))
        foreach (string part in raw.Split(';')) {
          string[] kv = part.Split('=');
          if (kv.Length != 2) continue;
          string[] f = kv[1].Split('|');
          // Parts without exactly one '=' or with fewer than six fields are skipped. Fields after
          // the sixth are ignored.
          if (f.Length < 6) continue;
          try {
            int flags = int.Parse(f[0], CultureInfo.InvariantCulture);
            // If an id appears twice, the later entry replaces the earlier one. Flags 5 means seen
            // and caught, but not bait.
            _data[kv[0]] = new Entry {
              Seen  = (flags & 1) != 0, Bait = (flags & 2) != 0, Caught = (flags & 4) != 0,
              Kept  = int.Parse(f[1], CultureInfo.InvariantCulture), Released = int.Parse(f[2], CultureInfo.InvariantCulture),
              Escaped = int.Parse(f[3], CultureInfo.InvariantCulture),
              BestCm  = float.Parse(f[4], CultureInfo.InvariantCulture), BestKg = float.Parse(f[5], CultureInfo.InvariantCulture)
            };
          } catch (Exception) { /* broken entry, ignored */ }
        }
      return _data;
    }

    private static Entry Get(Player p, string id) {
      var all = All(p);
      // A new entry joins the cache at once but reaches custom data only on the next Save.
      if (!all.TryGetValue(id, out Entry e)) { e = new Entry(); all[id] = e; }
      return e;
    }

    private static void Save(Player p) {
      // Writes nothing unless p is the cached player.
      if (!p || _data == null || _for != p) return;
      var sb = new StringBuilder();
      foreach (KeyValuePair<string, Entry> kv in _data) {
        Entry  e  = kv.Value;
        int flags = (e.Seen ? 1 : 0) | (e.Bait ? 2 : 0) | (e.Caught ? 4 : 0);
        if (sb.Length > 0) sb.Append(';');
        sb.Append(kv.Key).Append('=').Append(flags.ToString(CultureInfo.InvariantCulture))
          .Append('|').Append(e.Kept.ToString(CultureInfo.InvariantCulture)).Append('|').Append(e.Released.ToString(CultureInfo.InvariantCulture))
          .Append('|').Append(e.Escaped.ToString(CultureInfo.InvariantCulture))
          .Append('|').Append(e.BestCm.ToString("0.0", CultureInfo.InvariantCulture)).Append('|').Append(e.BestKg.ToString("0.00", CultureInfo.InvariantCulture));
      }
      if (p.m_customData == null) p.m_customData = new Dictionary<string, string>();
      p.m_customData[Key] = sb.ToString();
      Parts.Locks(true);
      Dishes.Locks(true);
    }

    internal static void Seen(Player p, Fish f) {
      if (!p || !f) return;
      Entry e = Get(p, Id(f));
      // Only the first sighting is saved, so calling this again for the same species writes
      // nothing.
      if (e.Seen) return;
      e.Seen = true;
      Save(p);
      Plugin.Detail("[log] seen for the first time: " + Id(f));
    }

    internal static void BaitKnown(Player p, Fish f) {
      if (!p || !f) return;
      Entry e = Get(p, Id(f));
      // Returns only when both flags are already set.
      if (e.Bait && e.Seen) return;
      e.Seen = e.Bait = true;
      Save(p);
      Plugin.Detail("[log] now you know what " + Id(f) + " likes");
    }

    internal static void Escaped(Player p, Fish f) {
      if (!p || !f) return;
      Entry e = Get(p, Id(f));
      e.Seen = true;
      e.Escaped++;
      Save(p);
    }

    /// Size and weight at the moment of landing. A better catch quality shifts the size window towards the big end.
    internal static void Measure(Player p, FightState st) {
      // Species without a listed range use 30 to 90 cm and 8 kg.
      if (!Sizes.TryGetValue(Id(st.Fish), out float[] sz)) sz = new[] { 30f, 90f, 8f };
      float r   = Random.value;
      // Quality 1 gives a window of t from 0 to 0.6 and quality 5 gives 0.4 to 1.0. For Fish2,
      // quality 5 therefore lands between 72 and 120 cm.
      float q   = Mathf.Clamp01((st.Quality - 1) / 4f);
      // Quality 3 gives q = 0.5 and a window of 0.2 to 0.8, so Fish1 lands between 21 and 39 cm.
      // Qualities above 5 clamp to the quality 5 window.
      float t   = Mathf.Clamp01(Mathf.Lerp(0.4f * q, 0.6f + 0.4f * q, r));
      st.LenCm  = Mathf.Lerp(sz[0], sz[1], t);
      // Weight grows with the cube of length. A 60 cm Fish2 gives 12 × 0.5³ = 1.5 kg, and the
      // random factor spreads that to 1.35–1.65 kg.
      st.Kg     = sz[2] * Mathf.Pow(st.LenCm / sz[1], 3f) * Random.Range(0.9f, 1.1f);

      // Without a player, neither flag can be set. Measure only compares with the log and does not
      // change it.
      Entry e       = p ? Get(p, Id(st.Fish)) : null;
      st.FirstCatch = e != null && !e.Caught;
      // A catch is a record if it beats either the best length or the best weight.
      st.NewRecord  = e != null && e.Caught && (st.LenCm > e.BestCm || st.Kg > e.BestKg);
      Plugin.Detail("[log] " + Id(st.Fish) + " level " + st.Quality + ": " + st.LenCm.ToString("0.0") + " cm, " + st.Kg.ToString("0.00") + " kg" + (st.FirstCatch ? ", first one!" : st.NewRecord ? ", new record!" : ""));

      if (st.FirstCatch || st.NewRecord) {
        Alerts.Fanfare(st.FirstCatch); // first one, or a new record
        if (p && p.m_skillLevelupEffects && st.Fish)
          p.m_skillLevelupEffects.Create(st.Fish.transform.position, Quaternion.identity, null, 1f, -1);
        st.BannerAt = Time.time;
      }
    }

    /// Landed - a kept one and a released one both go into the log.
    internal static void Landed(Player p, FightState st, bool kept) {
      if (!p || !st.Fish) return;
      Entry e = Get(p, Id(st.Fish));
      // Bests are tracked separately, so the best length and the best weight may come from
      // different catches.
      e.Seen = e.Bait = e.Caught = true;
      if (kept) e.Kept++; else e.Released++;
      if (st.LenCm > e.BestCm) e.BestCm = st.LenCm;
      if (st.Kg    > e.BestKg) e.BestKg = st.Kg;
      Save(p);
      // The size is written only for kept fish. A released fish leaves no item mark.
      if (kept) { // the size rides along on the item
        var drop = st.Fish.GetComponent<ItemDrop>();
        if (drop) {
          drop.m_itemData.m_customData ??= new Dictionary<string, string>();
          drop.m_itemData.m_customData[SizeKey] = st.LenCm.ToString("0.0", CultureInfo.InvariantCulture) + "|" + st.Kg.ToString("0.00", CultureInfo.InvariantCulture);
        }
      }
    }

    /// Someone picked a fish up by hand.
    [HarmonyPostfix, HarmonyPatch(typeof(Fish), nameof(Fish.Pickup))]
    private static void PickedUp(Fish __instance, Humanoid character, bool __result) {
      // Only successful pickups by the local player count.
      if (!(character is Player p) || !__result || p != Player.m_localPlayer || !__instance) return;
      Entry e     = Get(p, Id(__instance));
      var   drop  = __instance.GetComponent<ItemDrop>();
      bool  fresh = drop && drop.m_itemData.m_customData != null && drop.m_itemData.m_customData.ContainsKey(SizeKey);
      // Read before Caught is set below, so the log message can say whether this was the first
      // one.
      bool  first = !e.Caught;
      e.Seen = e.Caught = true;
      if (!fresh) e.Kept++; // one already measured after a fight is not counted twice
      Save(p);
      Plugin.Detail("[log] picked up by hand: " + Id(__instance) + (first ? ", first one" : "") + (fresh ? " (already measured)" : ""));
    }

    /// Kilograms under one are shown in grams.
    internal static string Weight(float kg) => kg < 1f ? (kg * 1000f).ToString("0") + " g" : kg.ToString("0.0") + " kg";
  }
}
