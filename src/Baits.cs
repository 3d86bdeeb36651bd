using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Tidekeeper
{
    // Automatic bait. With Auto Bait on, the local player's rod casts with any bait it takes from the
    // pouch or the bag, and nothing is equipped or used up on the cast. The baits on offer are written
    // onto the float so every client tests the same list. One of the hooked fish's own baits is used up
    // only when a fish is hooked. The Primitive Fishing Rod takes basic Fishing Bait only, and a popup
    // says so.
    [HarmonyPatch]
    internal static class Baits
    {
        // The names of the baits on offer, kept on the float's ZDO.
        private static readonly int BaitsKey = "dalvolin.Tidekeeper.baits".GetStableHashCode();

        private static readonly FieldInfo FNview = AccessTools.Field(typeof(FishingFloat), "m_nview");
        private static readonly FieldInfo FFishBaits = AccessTools.Field(typeof(Fish), "m_baits");
        private static readonly FieldInfo FCharacter = AccessTools.Field(typeof(Attack), "m_character");
        private static readonly FieldInfo FWeapon = AccessTools.Field(typeof(Attack), "m_weapon");
        private static readonly FieldInfo FElements = AccessTools.Field(typeof(HotkeyBar), "m_elements");
        private static float _nextNotFor, _nextHaveLog;

        internal static bool IsBait(ItemDrop.ItemData it)
        {
            // Ordinal prefix test on the prefab name. An item with no prefab is never bait.
            return it != null && it.m_dropPrefab != null && it.m_dropPrefab.name.StartsWith("FishingBait", System.StringComparison.Ordinal);
        }

        // A rod is anything that uses the Fishing skill, a FishingRod prefab, or a weapon whose ammo
        // type names fishing bait.
        internal static bool Rod(ItemDrop.ItemData w)
        {
            if (w == null || w.m_shared == null) return false;
            if (w.m_shared.m_skillType == Skills.SkillType.Fishing) return true;
            if (w.m_dropPrefab != null && w.m_dropPrefab.name.StartsWith("FishingRod", System.StringComparison.Ordinal)) return true;
            // A weapon (not the bait itself) whose ammo type contains "fishingbait" in any case is a rod.
            return w.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Ammo && !string.IsNullOrEmpty(w.m_shared.m_ammoType) && w.m_shared.m_ammoType.IndexOf("fishingbait", System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Only the local player's rod, and only with Auto Bait on.
        private static bool Mine(Humanoid h, ItemDrop.ItemData w)
        {
            // Auto Bait changes nothing for other characters or for weapons that are not rods.
            return Plugin.AutoBait.Value && h != null && h == Player.m_localPlayer && Rod(w);
        }

        // Every bait the player carries that the rod in hand takes: the pouch and the bag both.
        internal static List<ItemDrop.ItemData> All(Player p)
        {
            var r = new List<ItemDrop.ItemData>();
            var pouch = Pouch.InBag(p);
            var rod = p.GetCurrentWeapon();
            // Pouch first, then bag, so all[0] is a pouch bait when there is one. A bait kind held
            // in both places appears once per stack, and Names drops the repeats.
            if (pouch != null) foreach (var it in pouch.GetAllItems()) if (IsBait(it) && Tidekeeper.Rod.Takes(rod, it.m_dropPrefab.name)) r.Add(it);
            foreach (var it in p.GetInventory().GetAllItems()) if (IsBait(it) && Tidekeeper.Rod.Takes(rod, it.m_dropPrefab.name)) r.Add(it);
            return r;
        }

        // The one bait you said to use, or nothing at all if you never said. Never a bait you do
        // not carry.
        internal static string Marked(Player p)
        {
            // All keeps only baits the rod in hand takes, so a marked bait this rod cannot use
            // counts as no mark.
            var name = Pouch.Mark(Pouch.Find(p));
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var it in All(p)) if (it.m_dropPrefab.name == name) return name;
            return null;
        }

        private static bool Any(Player p)
        {
            var pouch = Pouch.InBag(p);
            // Unlike All, this ignores the rod. It tells "no bait at all" apart from "no bait this
            // rod takes".
            if (pouch != null) foreach (var it in pouch.GetAllItems()) if (IsBait(it)) return true;
            foreach (var it in p.GetInventory().GetAllItems()) if (IsBait(it)) return true;
            return false;
        }

        internal static void NotForThisRod(Player p)
        {
            if (p == null || Time.time < _nextNotFor) return;
            // The popup shows at most once every 3 s.
            _nextNotFor = Time.time + 3f;
            p.Message(MessageHud.MessageType.Center, "The Primitive Fishing Rod only takes basic Fishing Bait", 0, null);
        }

        // The marked bait alone, else every distinct bait the rod takes, comma-separated.
        private static string Names(Player p)
        {
            var pin = Marked(p);
            if (pin != null) return pin;
            var n = new List<string>();
            foreach (var it in All(p)) { var nm = it.m_dropPrefab.name; if (!n.Contains(nm)) n.Add(nm); }
            // Comma-joined with no spaces, which OnList relies on. No baits gives "", which every
            // reader takes as no list.
            return string.Join(",", n.ToArray());
        }
        // With CDEV.EquipmentSlots loaded, its ammo box over a rod's hotbar slot is hidden, since the
        // rod needs no equipped bait.
        private static System.Func<HotkeyBar, int, ItemDrop.ItemData> _cdevItemAt;

        internal static void PatchCdev(Harmony h)
        {
            var bar = AccessTools.TypeByName("CDEV.EquipmentSlots.HotbarAmmo");
            var upd = bar != null ? AccessTools.Method(bar, "Update", new[] { typeof(HotkeyBar), typeof(Player) }) : null;
            var at = bar != null ? AccessTools.Method(bar, "ItemAt") : null;
            // Patched only when the type and both methods are found, so the game runs without CDEV
            // too.
            if (upd == null || at == null) return;
            _cdevItemAt = (System.Func<HotkeyBar, int, ItemDrop.ItemData>)System.Delegate.CreateDelegate(
                typeof(System.Func<HotkeyBar, int, ItemDrop.ItemData>), at);
            // As a postfix, this hides the box after CDEV's own update has run.
            h.Patch(upd, postfix: new HarmonyMethod(typeof(Baits), nameof(HideRodBox)));
            Plugin.Detail("[bait] CDEV.EquipmentSlots found: no bait icon above the fishing rod");
        }

        private static FieldInfo _fGo;

        private static void HideRodBox(HotkeyBar bar)
        {
            if (!Plugin.AutoBait.Value || bar == null || _cdevItemAt == null || FElements == null) return;
            var list = FElements.GetValue(bar) as System.Collections.IList;
            if (list == null) return;
            for (int i = 0; i < list.Count; i++)
            {
                var el = list[i];
                if (el == null) continue;
                // The field is looked up from the first element's type and reused for the rest.
                if (_fGo == null) _fGo = AccessTools.Field(el.GetType(), "m_go");
                var go = _fGo != null ? _fGo.GetValue(el) as GameObject : null;
                if (go == null) continue;
                if (!Rod(_cdevItemAt(bar, i))) continue;
                var box = go.transform.Find("CDEV_Ammo");
                if (box != null && box.gameObject.activeSelf) box.gameObject.SetActive(false);
            }
        }

        // A rod has ammo whenever a bait it takes is carried.
        [HarmonyPatch(typeof(Attack), nameof(Attack.HaveAmmo))]
        [HarmonyPrefix]
        private static bool Have(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (weapon != null && Time.time >= _nextHaveLog && !string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && weapon.m_shared.m_ammoType.IndexOf("bait", System.StringComparison.OrdinalIgnoreCase) >= 0)
                Plugin.Detail("[bait] weapon " + (weapon.m_dropPrefab != null ? weapon.m_dropPrefab.name : "?")
                    + ": skill " + weapon.m_shared.m_skillType + ", ammo " + weapon.m_shared.m_ammoType
                    + ", counts as rod " + Rod(weapon));
            // A second's throttle on the readout only.
            if (Rod(weapon) && Time.time >= _nextHaveLog)
            {
                _nextHaveLog = Time.time + 1f;
                var player = character as Player;
                var pouch = player != null ? Pouch.Find(player) : null;
                var inv = pouch != null ? Pouch.Of(pouch) : null;
                Plugin.Detail("[bait] cast check: automatic " + Plugin.AutoBait.Value
                    + ", local player " + (character == Player.m_localPlayer)
                    + ", pouch " + (pouch != null ? (inv != null ? inv.GetAllItems().Count + " stack(s)" : "unreadable") : "none")
                    + ", baits seen " + (player != null ? All(player).Count : -1)
                    + ", worn " + (character.GetAmmoItem() != null ? character.GetAmmoItem().m_shared.m_name : "none"));
            }
            // Other characters and other weapons go through the game's own check.
            if (!Mine(character, weapon)) return true;
            __result = All((Player)character).Count > 0;
            // The popup shows only when the Primitive rod finds nothing it takes while some other
            // bait is carried.
            if (!__result && Tidekeeper.Rod.IsPrimitive(weapon) && Any((Player)character)) NotForThisRod((Player)character);
            return false;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.EquipAmmoItem))]
        [HarmonyPrefix]
        private static bool NoEquip(Humanoid character, ItemDrop.ItemData weapon, ref bool __result)
        {
            if (!Mine(character, weapon)) return true;
            // Reports success without equipping anything, so the worn ammo slot is left as it was.
            __result = true;
            return false;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.FindAmmo))]
        [HarmonyPostfix]
        private static void AnyBait(Humanoid character, ItemDrop.ItemData weapon, ref ItemDrop.ItemData __result)
        {
            // Only fills a gap: a bait the game found is kept.
            if (!Mine(character, weapon) || __result != null) return;
            var all = All((Player)character);
            if (all.Count > 0) __result = all[0];
        }

        // The cast uses nothing up. The worn bait, if carried, else the first bait found, is only
        // named as the ammo. This prefix runs after the others.
        [HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool NothingUsed(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            // Priority.Last runs this after other UseAmmo prefixes. Returning false skips the
            // original, so no stack is reduced.
            var h = Fight.Get<Humanoid>(FCharacter, __instance);
            if (!Mine(h, Fight.Get<ItemDrop.ItemData>(FWeapon, __instance))) return true;
            var p = (Player)h;
            var worn = p.GetAmmoItem();
            var all = All(p);
            // ContainsItem is asked of the bag only, so a worn bait held in the pouch falls
            // through to all[0].
            ammoItem = worn != null && IsBait(worn) && p.GetInventory().ContainsItem(worn) ? worn
                       : all.Count > 0 ? all[0] : null;
            __result = ammoItem != null;
            Plugin.Detail("[bait] cast, nothing used up; baits you have: " + Names(p));
            var pinned = Pouch.Mark(Pouch.Find(p));
            // A marked bait the rod cannot take gets the popup before the worn one is checked.
            if (!string.IsNullOrEmpty(pinned) && !Tidekeeper.Rod.Takes(p.GetCurrentWeapon(), pinned)) NotForThisRod(p);
            else if (worn != null && IsBait(worn) && !Tidekeeper.Rod.Takes(p.GetCurrentWeapon(), worn.m_dropPrefab.name)) NotForThisRod(p);
            return false;
        }

        // Publish what this float will offer when the fish ask: the marked bait, else the names of the
        // baits carried. The list goes on the float's ZDO so every client tests the same baits. It is
        // written when the float is set up and refreshed once a second while the local player owns it.
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.Setup))]
        [HarmonyPostfix]
        private static void Carried(FishingFloat __instance, Character owner)
        {
            Publish(__instance, owner as Player);
        }

        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.FixedUpdate))]
        [HarmonyPrefix]
        private static void Refresh(FishingFloat __instance)
        {
            if (Time.time < _nextPublish) return;
            // One timer is shared by every float, so there is at most one publish a second across
            // them all. Only the local player's floats restart it.
            if (!(Fight.GetOwner.Invoke(__instance) is Player p) || p != Player.m_localPlayer) return;
            _nextPublish = Time.time + 1f;
            Publish(__instance, p);
        }

        private static float _nextPublish;

        private static void Publish(FishingFloat ff, Player p)
        {
            if (p == null || p != Player.m_localPlayer || !Plugin.AutoBait.Value) return;
            var nv = Fight.Get<ZNetView>(FNview, ff);
            // Only the owner of the float's view writes its ZDO.
            if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
            var v = Names(p);
            // Written only when it differs, so an unchanged list is not set again every second.
            if (nv.GetZDO().GetString(BaitsKey, "") != v) nv.GetZDO().Set(BaitsKey, v);
        }

        internal static string Carried(FishingFloat ff)
        {
            var nv = Fight.Get<ZNetView>(FNview, ff);
            // This runs on every client, owner or not. An invalid view gives "", read as no list.
            if (nv == null || !nv.IsValid()) return "";
            return nv.GetZDO().GetString(BaitsKey, "");
        }

        private static bool OnList(string list, string name)
        {
            // Commas on both ends make only whole names match. A bare substring search would find
            // "FishingBait" inside a list holding only "FishingBaitX".
            return !string.IsNullOrEmpty(list) && ("," + list + ",").IndexOf("," + name + ",", System.StringComparison.Ordinal) >= 0;
        }

        // Whether the fish would take any bait on the list.
        internal static bool Wants(Fish f, string list)
        {
            var bl = FFishBaits != null ? FFishBaits.GetValue(f) as System.Collections.IList : null;
            if (bl == null) return false;
            foreach (var o in bl)
            {
                var bs = o as Fish.BaitSetting;
                if (bs != null && bs.m_bait != null && OnList(list, bs.m_bait.name)) return true;
            }
            return false;
        }

        // A float carrying a list gets a bite when the fish takes any bait on it, each at that bait's
        // own chance. Without a list the game decides.
        [HarmonyPatch(typeof(Fish), nameof(Fish.TestBate))]
        [HarmonyPrefix]
        private static bool Test(Fish __instance, FishingFloat ff, ref bool __result)
        {
            var list = Carried(ff);
            // An empty list, including a float published with no bait carried, leaves the test to
            // the game.
            if (string.IsNullOrEmpty(list)) return true;
            var bl = FFishBaits != null ? FFishBaits.GetValue(__instance) as System.Collections.IList : null;
            __result = false;
            // Each listed bait the fish takes gets its own roll, and the first hit wins. Two at
            // 0.5 give a bite 1 − 0.5 × 0.5 = 75% of the time.
            if (bl != null) foreach (var o in bl) { if (o is Fish.BaitSetting bs && bs.m_bait != null && OnList(list, bs.m_bait.name) && Random.value < bs.m_chance) { __result = true; break; } }
            return false;
        }

        // A float carrying a list gives no bait back: none was taken on the cast.
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.ReturnBait))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool NoReturn(FishingFloat __instance)
        {
            // Returning false skips the game's return. Priority.First puts this among the first
            // prefixes.
            return string.IsNullOrEmpty(Carried(__instance));
        }

        // When a fish is hooked from a float carrying a list, one of that fish's own baits on the
        // list is used up, from the pouch first, then the bag.
        [HarmonyPatch(typeof(FishingFloat), nameof(FishingFloat.SetCatch))]
        [HarmonyPostfix]
        private static void Hooked(FishingFloat __instance, Fish fish)
        {
            if (fish == null) return;
            var list = Carried(__instance);
            if (string.IsNullOrEmpty(list)) return; // not our float: the game's own handling stands
            // Only the client whose local player cast the float uses up bait, from that player's
            // own inventory.
            if (!(Fight.GetOwner.Invoke(__instance) is Player p) || p != Player.m_localPlayer) return;
            var bl = FFishBaits != null ? FFishBaits.GetValue(fish) as System.Collections.IList : null;
            if (bl == null) return;
            var pouch = Pouch.InBag(p);
            // The fish's own bait order decides which of the float's offered baits is used up. For
            // each bait, the pouch is searched before the bag.
            foreach (var o in bl)
            {
                if (!(o is Fish.BaitSetting bs) || bs.m_bait == null || !OnList(list, bs.m_bait.name)) continue;
                foreach (Inventory inv in new[] { pouch, p.GetInventory() })
                {
                    if (inv == null) continue;
                    foreach (var it in inv.GetAllItems())
                        if (it.m_dropPrefab != null && it.m_dropPrefab.name == bs.m_bait.name)
                        {
                            // One only, then return at once, so the loop does not go on over a
                            // list that RemoveItem may have changed.
                            inv.RemoveItem(it, 1);
                            Plugin.Detail("[bait] hooked " + fish.name + ": used one " + bs.m_bait.name
                                + (inv == pouch ? " from the pouch" : " from the bag"));
                            return;
                        }
                }
            }
            // Nothing is removed here, and the catch stands.
            Plugin.Detail("[bait] hooked " + fish.name + " but none of its bait was found to use up");
        }
    }
}
