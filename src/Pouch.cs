/*
 * Adds a one-slot pouch item that holds fishing baits in a five-by-two pocket grid and shows that
 * grid in the engine's own container panel. The item is a clone of the leather scraps prefab, with
 * its own copy of the shared data. It is registered with the scene and the object database, along
 * with a workbench recipe, each time either one wakes or is copied. Each pouch's pockets are an
 * Inventory kept in a cache keyed by the item and written back to the item's custom data as base64
 * whenever they change. Right-clicking a pouch in the bag sets the open-pouch fields, and the
 * container-update patch then draws that pouch until a real container opens or the pouch leaves
 * the bag.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper;

/// <summary>
/// The Bait Pouch.
///
/// One item with ten pockets, one to a kind of bait plus one for anything else, and right-clicking it
/// opens them like a small chest. The engine's own chest screen serves the pockets, and only baits go
/// in them: dropping anything else into the pouch is refused.
/// </summary>
[HarmonyPatch]
internal static class Pouch
{
    /// <summary>
    /// The name given to the cloned prefab; Is matches items against it, and its stable hash is the
    /// key added to the scene's named-prefab table.
    /// </summary>
    internal const string PrefabName = "TK_BaitPouch";

    /// <summary>
    /// A bait's index here picks its pocket through CellOf. Nine kinds plus the catch-all pocket
    /// fill the ten cells of the W by H grid.
    /// </summary>
    internal static readonly string[] Kinds =
    {
        "FishingBait", "FishingBaitForest", "FishingBaitSwamp", "FishingBaitCave", "FishingBaitPlains",
        "FishingBaitOcean", "FishingBaitMistlands", "FishingBaitAshlands", "FishingBaitDeepNorth"
    };

    /// <summary>
    /// W * H must stay at least Kinds.Length + 1, or the catch-all pocket at index Kinds.Length
    /// falls outside the grid.
    /// </summary>
    private const int W = 5, H = 2;
    /// <summary>
    /// Custom-data key under which Save stores the pouch inventory as base64 and Of reads it back.
    /// </summary>
    private const string DataKey = "dalvolin.Tidekeeper.baits";
    /// <summary>
    /// Custom-data key holding the prefab name of the marked bait; it is absent when no bait is
    /// marked.
    /// </summary>
    private const string MarkKey = "dalvolin.Tidekeeper.mark";
    private const string Title = "Bait Pouch";

    /// <summary>
    /// Built once by Build and Icon and reused on every later scene or database wake.
    /// </summary>
    private static GameObject _prefab;
    private static GameObject _holder;
    private static Sprite _icon;

    /// <summary>
    /// Loaded pocket inventories, keyed by the ItemData reference itself, so a different ItemData
    /// instance for a pouch loads its own copy from custom data.
    /// </summary>
    private static readonly Dictionary<ItemDrop.ItemData, Inventory> _inv = new Dictionary<ItemDrop.ItemData, Inventory>();

    internal static bool Is(ItemDrop.ItemData item)
    {
        // A pouch is recognised by its drop prefab's name, which Build points back at the pouch
        // prefab.
        return item != null && item.m_dropPrefab != null && Utils.GetPrefabName(item.m_dropPrefab.name) == PrefabName;
    }

    internal static ItemDrop.ItemData Find(Player p)
    {
        if (p == null) return null;
        // Returns the first pouch in inventory order; any other pouches in the bag are not looked
        // at.
        foreach (var i in p.GetInventory().GetAllItems()) if (Is(i)) return i;
        return null;
    }

    internal static Inventory InBag(Player p) { return Of(Find(p)); }

    /// <summary>Each bait has its own pocket; anything unknown goes in the last one.</summary>
    private static Vector2i CellOf(ItemDrop.ItemData bait)
    {
        // Worked example: "FishingBaitOcean" is index 5, giving (5 % 5, 5 / 5) = (0, 1); an
        // unknown or null bait becomes index 9, giving (4, 1).
        int idx = bait != null && bait.m_dropPrefab != null ? Array.IndexOf(Kinds, bait.m_dropPrefab.name) : -1;
        if (idx < 0) idx = Kinds.Length;
        return new Vector2i(idx % W, idx / W);
    }

    internal static Inventory Of(ItemDrop.ItemData bag)
    {
        if (bag == null) return null;
        Inventory inv;
        // A cached inventory is returned as is, so the custom data is read only on the first
        // request.
        if (_inv.TryGetValue(bag, out inv)) return inv;

        inv = new Inventory(Title, null, W, H);

        string data;
        if (bag.m_customData != null && bag.m_customData.TryGetValue(DataKey, out data) && !string.IsNullOrEmpty(data))
        {
            // If the stored data cannot be read, null is returned before caching or hooking Save,
            // so the unreadable data on the item is never overwritten by an empty grid.
            try { inv.Load(new ZPackage(data)); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not read a Bait Pouch (left as it was): " + ex.Message);
                return null;
            }
        }

        // Every change to the pockets is written straight back to the item, so the contents travel
        // with it when it is moved, dropped or saved.
        inv.m_onChanged = delegate { Save(bag, inv); };
        _inv[bag] = inv;
        // Forget runs after the new entry is stored and keeps it, so past 16 entries the table
        // shrinks to this pouch and the open one.
        if (_inv.Count > 16) Forget(bag);
        return inv;
    }

    /// <summary>
    /// Keeps the table of loaded pouches small: everything but the given pouch and the open one is
    /// dropped, and is reloaded from its own item when next needed.
    /// </summary>
    private static void Forget(ItemDrop.ItemData keep)
    {
        var drop = new List<ItemDrop.ItemData>();
        // Keys are gathered first because removing from a Dictionary while enumerating its keys
        // throws.
        foreach (var k in _inv.Keys) if (k != keep && k != _openBag) drop.Add(k);
        foreach (var k in drop) _inv.Remove(k);
    }

    private static void Save(ItemDrop.ItemData bag, Inventory inv)
    {
        // Items without custom data get a new dictionary here, so Save works on a freshly crafted
        // pouch.
        if (bag.m_customData == null) bag.m_customData = new Dictionary<string, string>();
        var zp = new ZPackage();
        inv.Save(zp);
        bag.m_customData[DataKey] = zp.GetBase64();
    }

    // ---------- the item ----------

    /// <summary>Item and recipe from the scene's own leather scraps, once its prefab list is built.</summary>
    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPostfix]
    private static void SceneAwake(ZNetScene __instance)
    {
        // Build returns the cached prefab after the first call, so the scraps lookup matters only
        // the first time.
        var pouch = Build(__instance.m_prefabs.Find(g => g != null && g.name == "LeatherScraps"));
        if (pouch == null) { Plugin.Log.LogWarning("Could not make the Bait Pouch: no leather scraps found."); return; }
        // The Contains check keeps repeated wakes from adding the pouch twice.
        if (!__instance.m_prefabs.Contains(pouch)) __instance.m_prefabs.Add(pouch);

        // The named-prefab table is private and read by reflection; if it cannot be read, the name
        // entry is skipped and the prefab list entry remains.
        var field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
        var named = field != null ? field.GetValue(__instance) as Dictionary<int, GameObject> : null;
        if (named != null) named[PrefabName.GetStableHashCode()] = pouch;

        // ObjectDB.instance may not exist yet; Register returns early on null.
        Register(ObjectDB.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
    private static void DbAwake(ObjectDB __instance) { Register(__instance); }

    /// <summary>The item and recipe are added again when the database is copied at world load.</summary>
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
    private static void DbCopy(ObjectDB __instance) { Register(__instance); }

    private static GameObject Build(GameObject src)
    {
        if (_prefab != null) return _prefab;
        if (src == null) return null;

        // The holder is inactive, so the cloned child stays inactive and never acts in the world;
        // DontDestroyOnLoad keeps it across scene loads.
        if (_holder == null)
        {
            _holder = new GameObject("Tidekeeper_Prefabs");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
        }

        var go = UnityEngine.Object.Instantiate(src, _holder.transform, false);
        go.name = PrefabName;

        var drop = go.GetComponent<ItemDrop>();
        // Pointing the drop prefab at the clone makes Is recognise pouch items and makes a dropped
        // pouch spawn as a pouch.
        drop.m_itemData.m_dropPrefab = go;

        // the shared data belongs to the scraps; changing it would change the scraps
        var orig = drop.m_itemData.m_shared;
        // MemberwiseClone is protected and is called through reflection; the copy is shallow,
        // which is why m_icons below gets a new array rather than changes to the shared one.
        var own = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(orig, null);
        drop.m_itemData.m_shared = own;
        own.m_name = Title;
        own.m_description = "A small leather pouch with a pocket for every kind of fishing bait. Right-click it "
            + "to open it. While it is in your bag, a fish that likes any bait in it (or in your bag) will bite, "
            + "and only that bait is used up when you hook it.";
        own.m_itemType = ItemDrop.ItemData.ItemType.Material;
        // A stack size of one keeps each pouch a separate item with its own custom data and
        // pockets.
        own.m_maxStackSize = 1;
        own.m_weight = 0.5f;
        own.m_teleportable = true;
        own.m_value = 0;
        own.m_icons = new[] { Icon() };

        _prefab = go;
        Plugin.Detail("[pouch] item made from " + src.name);
        return go;
    }

    private static void Register(ObjectDB db)
    {
        // An empty item list means the database is not filled yet; a later wake or copy registers
        // the pouch.
        if (db == null || db.m_items == null || db.m_items.Count == 0) return;
        var pouch = Build(db.m_items.Find(g => g != null && g.name == "LeatherScraps"));
        if (pouch == null) return;

        // UpdateRegisters, reached by reflection, runs only when the pouch is newly added,
        // presumably so the database's item lookups include it.
        if (!db.m_items.Contains(pouch))
        {
            db.m_items.Add(pouch);
            var m = AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            if (m != null) m.Invoke(db, null);
        }
        // The recipe is checked on every call, so a copied database gets it too.
        AddRecipe(db, pouch.GetComponent<ItemDrop>());
    }

    /// <summary>Its own recipe at the workbench.</summary>
    private static void AddRecipe(ObjectDB db, ItemDrop drop)
    {
        // Without a scene holding the workbench, no recipe is made on this call.
        var benchPrefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
        var bench = benchPrefab != null ? benchPrefab.GetComponent<CraftingStation>() : null;
        if (bench == null) return;

        var resources = new List<Piece.Requirement>();
        // An ingredient missing from the database is skipped, so the recipe may end up asking for
        // fewer items.
        foreach (var need in new[] { new[] { "LeatherScraps", "4" }, new[] { "DeerHide", "2" } })
        {
            var p = db.GetItemPrefab(need[0]);
            if (p == null) continue;
            resources.Add(new Piece.Requirement { m_resItem = p.GetComponent<ItemDrop>(), m_amount = int.Parse(need[1]), m_recover = true });
        }

        // An existing recipe for the pouch is reused and refreshed instead of a second one being
        // added.
        var recipe = db.m_recipes.Find(r => r != null && r.m_item == drop);
        if (recipe == null)
        {
            recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_TK_BaitPouch";
            db.m_recipes.Add(recipe);
        }
        recipe.m_item = drop;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = bench;
        recipe.m_minStationLevel = 1;
        recipe.m_resources = resources.ToArray();
    }

    private static Sprite Icon()
    {
        // The 64-pixel icon is drawn only once; later calls reuse the cached sprite.
        if (_icon != null) return _icon;

        const int S = 64;
        var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
        var shade = new Color(0.28f, 0.17f, 0.09f);
        var skin = new Color(0.52f, 0.34f, 0.18f);
        var lit = new Color(0.68f, 0.47f, 0.26f);
        var tie = new Color(0.82f, 0.70f, 0.45f);
        var brass = new Color(0.78f, 0.80f, 0.84f);

        // Each later shape overwrites the earlier ones, in this order: body, mouth, collar,
        // drawstring, clasp. SetPixel's origin is bottom-left, so larger py is higher up.
        for (int y = 0; y < S; y++)
        for (int x = 0; x < S; x++)
        {
            Color c = Color.clear;
            float px = x + 0.5f, py = y + 0.5f;

            // the body: a wide, low oval with a darker rim
            float dx = (px - 32f) / 22f, dy = (py - 24f) / 18f;
            float oval = dx * dx + dy * dy;
            if (oval < 1f)
            {
                // Example: pixel (31, 23) samples (31.5, 23.5), so oval is about 0.001, inside the
                // rim, and px is not under 28, so it is skin; only the upper-left part of the body
                // is lit.
                c = oval > 0.82f ? shade : (px < 28f && py > 28f ? lit : skin);
            }
            // the mouth: a short stout tube at the top, darker at its edges
            if (px > 24f && px < 40f && py > 38f && py < 48f)
            {
                c = (py > 45f || px < 26f || px > 38f) ? shade : lit;
            }
            // the collar
            if (px > 21f && px < 43f && py > 47f && py < 52f) c = shade;
            // the drawstring across the mouth
            if (px > 23f && px < 41f && py > 39.5f && py < 42.5f) c = tie;
            // the clasp on the right of the mouth
            float hx = 47f, hy = 33f;
            float circ = Vector2.Distance(new Vector2(px, py), new Vector2(hx, hy));
            if (px > 45.5f && px < 48f && py > 33f && py < 41f) c = brass;           // the post
            // Only the lower half of a ring 3.2 to 5.2 pixels around (47, 33) is drawn, hanging
            // below the post.
            if (py < 33f && circ > 3.2f && circ < 5.2f && px > 42f) c = brass;       // the ring
            tex.SetPixel(x, y, c);
        }
        tex.Apply();
        _icon = Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f));
        _icon.name = "TK_BaitPouchIcon";
        return _icon;
    }

    // ---------- the chest ----------

    private static readonly FieldInfo GridF = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
    /// <summary>
    /// These reflection handles may be null if a member is not found; each user checks before
    /// calling and otherwise falls back to the engine's behaviour.
    /// </summary>
    private static readonly FieldInfo CurrentF = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly FieldInfo DragF = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly MethodInfo CloseM = AccessTools.Method(typeof(InventoryGui), "CloseContainer");
    private static readonly MethodInfo GetElementM = AccessTools.Method(typeof(InventoryGrid), "GetElement");
    private static readonly FieldInfo WidthF = AccessTools.Field(typeof(InventoryGrid), "m_width");

    private static InventoryGrid ChestGrid(InventoryGui gui)
    {
        return GridF != null ? GridF.GetValue(gui) as InventoryGrid : null;
    }

    /// <summary>
    /// Set only by Open and cleared only by Close; while set, the patches below treat the container
    /// panel as this pouch, and Forget keeps it cached.
    /// </summary>
    private static ItemDrop.ItemData _openBag;
    private static Inventory _openInv;

    private static void Open(InventoryGui gui, ItemDrop.ItemData bag)
    {
        var inv = Of(bag);
        // A pouch whose data cannot be read does not open.
        if (inv == null) return;

        // A real container is closed first, because ShowOpen gives up the pouch whenever a
        // container is current.
        if (CurrentF != null && CurrentF.GetValue(gui) != null && CloseM != null) CloseM.Invoke(gui, null);

        _openBag = bag;
        _openInv = inv;
        Plugin.Detail("[pouch] opened, " + inv.GetAllItems().Count + " kind(s) of bait");
    }

    private static void Close()
    {
        if (_openBag == null) return;
        // The pockets are saved before the fields are cleared; with no pouch open this does
        // nothing.
        if (_openInv != null) Save(_openBag, _openInv);
        _openBag = null;
        _openInv = null;
    }

    /// <summary>The engine's own update of the second screen, with the pouch's pockets in it.</summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer"), HarmonyPrefix]
    private static bool ShowOpen(InventoryGui __instance, Player player)
    {
        // With no pouch open, the engine's own container update runs unchanged.
        if (_openBag == null) return true;

        // The pouch closes once a real container is open or the exact pouch item is no longer in
        // the player's inventory.
        if (player == null || CurrentF == null || CurrentF.GetValue(__instance) != null ||
            !player.GetInventory().ContainsItem(_openBag))
        {
            Close();
            return true;
        }

        var grid = ChestGrid(__instance);
        if (grid == null) { Close(); return true; }

        __instance.m_container.gameObject.SetActive(true);
        // Returning false below skips the engine's update, so this call is what keeps the panel
        // shown and filled each frame.
        grid.UpdateInventory(_openInv, null, DragF != null ? DragF.GetValue(__instance) as ItemDrop.ItemData : null);

        if (__instance.m_containerName != null) __instance.m_containerName.text = Title;
        if (__instance.m_containerWeight != null)
        {
            // The weight label shows the total bait count instead: stacks of 20 and 5 show "25".
            int n = 0;
            foreach (var i in _openInv.GetAllItems()) n += i.m_stack;
            __instance.m_containerWeight.text = n.ToString();
        }
        return false;
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide"), HarmonyPostfix]
    private static void Hidden() { Close(); }

    /// <summary>Take All takes everything out of the open pouch.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnTakeAll"), HarmonyPrefix]
    private static bool TakeAll()
    {
        // Items are moved from a copy of the list, because moving changes the pouch inventory
        // during the loop.
        if (_openBag == null) return true;
        Player p = Player.m_localPlayer;
        if (p != null && _openInv != null)
            foreach (var item in new List<ItemDrop.ItemData>(_openInv.GetAllItems()))
                p.GetInventory().MoveItemToThis(_openInv, item);
        return false;
    }

    /// <summary>Stack All moves only baits from your bag, each into its own pocket.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnStackAll"), HarmonyPrefix]
    private static bool StackAll()
    {
        // With a pouch open, the engine's Stack All is always skipped, even when nothing can be
        // moved.
        if (_openBag == null) return true;
        Player p = Player.m_localPlayer;
        if (p == null || _openInv == null) return false;

        foreach (var item in new List<ItemDrop.ItemData>(p.GetInventory().GetAllItems()))
        {
            if (!Baits.IsBait(item)) continue;
            var cell = CellOf(item);
            // Each bait is moved into its own pocket from CellOf; items that are not baits stay in
            // the bag.
            _openInv.MoveItemToThis(p.GetInventory(), item, item.m_stack, cell.x, cell.y);
        }
        return false;
    }

    // ---------- the marked bait ----------
    //
    // Right-clicking a bait in the pouch marks it as the one to use; the mark is kept on the pouch item.

    internal static string Mark(ItemDrop.ItemData bag)
    {
        string v;
        return bag != null && bag.m_customData != null && bag.m_customData.TryGetValue(MarkKey, out v) ? v : null;
    }

    private static void SetMark(ItemDrop.ItemData bag, string name)
    {
        if (bag.m_customData == null) bag.m_customData = new Dictionary<string, string>();
        // A null or empty name removes the mark, and the log then reports that every bait counts.
        if (string.IsNullOrEmpty(name)) bag.m_customData.Remove(MarkKey);
        else bag.m_customData[MarkKey] = name;

        Plugin.Detail("[pouch] marked bait: " + (string.IsNullOrEmpty(name) ? "none (every bait counts)" : name));
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateInventory"), HarmonyPostfix]
    private static void ShowMark(InventoryGrid __instance, Inventory inventory)
    {
        // Only the open pouch's grid gets the mark and greying, and this runs after each redraw of
        // that grid.
        if (_openInv == null || inventory != _openInv || GetElementM == null) return;

        string mark = Mark(_openBag);
        Player p = Player.m_localPlayer;
        var weapon = p != null ? p.GetCurrentWeapon() : null;
        // W when the width field cannot be read.
        int width = WidthF != null ? (int)WidthF.GetValue(__instance) : W;

        foreach (var item in _openInv.GetAllItems())
        {
            if (item.m_dropPrefab == null) continue;
            // Elements are looked up by grid position and row width, with width falling back to W
            // when the field cannot be read.
            var el = GetElementM.Invoke(__instance, new object[] { item.m_gridPos.x, item.m_gridPos.y, width }) as InventoryElement;
            if (el == null) continue;

            // the marked bait shows the equipped tick
            if (el.m_equiped != null && item.m_dropPrefab.name == mark) el.m_equiped.enabled = true;

            // and grey out what the rod will not put out at all
            if (el.m_icon != null) el.m_icon.color = Rod.Takes(weapon, item.m_dropPrefab.name) ? Color.white : new Color(1, 1, 1, 0.3f);
        }
    }

    /// <summary>Right-clicking a bait in the pouch marks it; marking the same one again clears it.</summary>
    [HarmonyPatch(typeof(InventoryGui), "OnRightClickItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool RightClick(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        // the pouch's own inventory
        if (_openBag != null && grid == ChestGrid(__instance) && Baits.IsBait(item))
        {
            string kind = item.m_dropPrefab.name;
            // Right-clicking the already-marked kind passes null, which clears the mark; any other
            // kind replaces it.
            SetMark(_openBag, Mark(_openBag) == kind ? null : kind);

            // the newly marked bait does not fit the rod in hand
            Player rp = Player.m_localPlayer;
            // The warning is shown only when this click set the mark, not when it cleared it.
            if (rp != null && Mark(_openBag) == kind && !Rod.Takes(rp.GetCurrentWeapon(), kind)) Baits.NotForThisRod(rp);
            return false;
        }

        if (!Is(item)) return true;
        // A pouch shown in the pouch grid is handed to the engine instead of opening.
        if (grid == ChestGrid(__instance)) return true;

        // Right-clicking the open pouch again closes it; any other pouch replaces it as the open
        // one.
        if (_openBag == item) Close();
        else Open(__instance, item);
        return false;
    }

    [HarmonyPatch(typeof(InventoryGrid), "DropItem"), HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool OnlyBaits(InventoryGrid __instance, ItemDrop.ItemData item, ref Vector2i pos, ref bool __result)
    {
        // Drops into any other grid go through untouched.
        if (_openInv == null || __instance.GetInventory() != _openInv) return true;

        // A non-bait is refused by returning false, which skips the engine's drop.
        if (!Baits.IsBait(item)) { __result = false; return false; }
        // The target cell is replaced, so a bait always lands in its own pocket: FishingBaitCave,
        // index 3, dropped on (4, 1) goes to (3, 0).
        pos = CellOf(item);
        return true;
    }
}
