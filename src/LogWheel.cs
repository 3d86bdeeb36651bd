using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Tidekeeper;

// A two-way choice around the crosshair for the log key, picked by pointing:
// release the key over an option, or click while pointing at one. The Recipe Book
// is a different mod, so its types are looked up by reflection; with it absent the
// key opens our log straight away.
[HarmonyPatch]
internal static class LogWheel
{
    internal static bool Open;
    private static int _hover;     // -1 the log, 1 the book, 0 neither
    private static bool _held;     // still down since opening, so release-to-pick applies
    /// <summary>
    /// The frame on which a shared-key press closed the book, so that same press does not raise the
    /// wheel in our Update.
    /// </summary>
    private static int _bookClosedFrame = -1;

    // ---- the other mod ---------------------------------------------------------

    private static bool _looked;
    private static Type _rbPlugin, _rbBook, _rbNearby;
    private static System.Reflection.FieldInfo _rbOpen, _rbKey;

    private static bool HasBook()
    {
        if (!_looked)
        {
            // Looked up only once; a Recipe Book loaded after the first call is never seen.
            _looked = true;
            // The plugin is found by its id and its types by name; if any lookup fails, the key
            // falls back to opening the log.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("dalvolin.RecipeBook"))
            {
                _rbPlugin = AccessTools.TypeByName("RecipeBook.Plugin");
                _rbBook = AccessTools.TypeByName("RecipeBook.Book");
                _rbNearby = AccessTools.TypeByName("RecipeBook.Nearby");
                _rbOpen = _rbPlugin != null ? AccessTools.Field(_rbPlugin, "Open") : null;
                _rbKey = _rbPlugin != null ? AccessTools.Field(_rbPlugin, "Key") : null;
            }
            Plugin.Detail($"[log] Recipe Book {(_rbOpen != null ? "found: the key opens the wheel" : "not installed: the key opens the log")}");
        }
        // Only the Open field decides presence; with the Key field missing the book still counts
        // as installed, but Shared is then false.
        return _rbOpen != null;
    }

    private static bool BookOpen() => HasBook() && (bool)_rbOpen.GetValue(null);

    private static KeyCode BookKey()
    {
        if (!HasBook() || _rbKey == null) return KeyCode.None;
        // Anything other than a KeyboardShortcut config entry reads as no key.
        return _rbKey.GetValue(null) is ConfigEntry<KeyboardShortcut> e ? e.Value.MainKey : KeyCode.None;
    }

    // the same key for both: one press raises the choice, and the book's own keyboard
    // handling steps aside so the wheel's release can pick instead
    private static bool Shared() => HasBook() && BookKey() == Plugin.LogKey.Value.MainKey;

    /// <summary>
    /// The book is marked open last, so if Forget or Refresh throws it stays closed and only a
    /// warning is logged.
    /// </summary>
    private static void OpenBook(Player p)
    {
        try
        {
            var forget = _rbNearby != null ? AccessTools.Method(_rbNearby, "Forget") : null;
            forget?.Invoke(null, null);
            var refresh = _rbBook != null ? AccessTools.Method(_rbBook, "Refresh") : null;
            refresh?.Invoke(null, new object[] { p });
            _rbOpen.SetValue(null, true);
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Could not open the Recipe Book: {e.Message}"); }
    }

    // ---- the book's own update -------------------------------------------------

    [HarmonyPrepare]
    private static bool Prepare() => AccessTools.TypeByName("RecipeBook.Plugin") != null;

    /// <summary>
    /// Patched only when Prepare found the Recipe Book plugin type.
    /// </summary>
    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase Target() =>
        AccessTools.Method(AccessTools.TypeByName("RecipeBook.Plugin"), "Update");

    [HarmonyPrefix]
    private static bool BookUpdate()
    {
        // Passes through on every frame the shared key is not pressed.
        if (!Shared() || !Plugin.LogKey.Value.IsDown()) return true;
        // The book handles its own close, and the frame is noted so our Update ignores this press.
        if (BookOpen()) { _bookClosedFrame = Time.frameCount; return true; } // closing it by hand
        // Returning false skips the book's whole Update for this frame, not just its key check.
        return false; // the shared key is ours while we raise the choice
    }

    // ---- our update ------------------------------------------------------------

    internal static void Update()
    {
        Player p = Player.m_localPlayer;
        // No player, or a dead one, closes both the wheel and the log.
        if (p == null || p.IsDead()) { Open = false; LogBook.Open = false; return; }
        if (LogBook.Open && (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible()))
            LogBook.Open = false;
        if (Open && (InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || StoreGui.IsVisible())) Open = false;

        var key = Plugin.LogKey.Value;
        if (key.MainKey == KeyCode.None) return;

        if (Open)
        {
            // Aim first so a pick uses where the mouse is on this frame.
            Aim();
            // two ways to pick: letting go of the key over an option, or a mouse click
            // while pointing at one; the key again or a right click closes
            if (_held && !ZInput.GetKey(key.MainKey)) { _held = false; if (_hover != 0) { Pick(p); return; } }
            // A click always ends this frame's handling; in the dead zone it does nothing and the
            // wheel stays open.
            if (ZInput.GetKeyDown(KeyCode.Mouse0)) { if (_hover != 0) Pick(p); return; }
            // IsDown fires only on the press, so holding the key from the opening press does not
            // close the wheel.
            if (ZInput.GetKeyDown(KeyCode.Mouse1) || key.IsDown()) { Open = false; return; }
            return;
        }
        if (!key.IsDown()) return;
        // The key closes our log before any book or typing check.
        if (LogBook.Open) { LogBook.Open = false; return; }
        // The book's own key handling closes it, and we keep out on that frame.
        if (BookOpen() || _bookClosedFrame == Time.frameCount) return;
        bool typing = Chat.instance != null && Chat.instance.HasFocus() || Console.IsVisible() ||
                      TextInput.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() ||
                      Menu.IsVisible() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible() ||
                      Hud.InRadial() || Typing();
        if (typing) return;
        // Without a shared key there is nothing to choose, so the log opens at once.
        if (!Shared()) { LogBook.Show(p); return; }
        Open = true;
        // Letting go of the key then picks; a quick tap in the dead zone leaves the wheel open for
        // a click.
        _held = true;
        // Cleared so a hover from an earlier opening cannot pick on the first release.
        _hover = 0;
    }

    private static void Pick(Player p)
    {
        Open = false;
        if (_hover < 0) LogBook.Show(p);
        else if (_hover > 0) OpenBook(p);
    }

    private static void Aim()
    {
        Vector2 c = new Vector2(Screen.width / 2f, Screen.height / 2f);
        Vector2 m = Input.mousePosition;
        float dx = m.x - c.x;
        // Only the horizontal offset counts; at 1080 px high the dead zone is 40 px each side, and
        // at 1440 px it is about 53.
        float dead = 40f * Screen.height / 1080f; // a dead zone around the crosshair
        _hover = dx < -dead ? -1 : dx > dead ? 1 : 0;
    }

    private static bool Typing()
    {
        var es = UnityEngine.EventSystems.EventSystem.current;
        var g = es != null ? es.currentSelectedGameObject : null;
        if (g == null) return false;
        // Both TextMeshPro and legacy UI input fields count as typing while focused.
        if (g.GetComponent<TMPro.TMP_InputField>() is { } tmp && tmp.isFocused) return true;
        return g.GetComponent<UnityEngine.UI.InputField>() is { } plain && plain.isFocused;
    }

    // ---- the textures ----------------------------------------------------------

    private static Texture2D _disc, _tile;

    private static Texture2D Disc()
    {
        if (_disc != null) return _disc;
        const int n = 256;
        _disc = new Texture2D(n, n, TextureFormat.ARGB32, false);
        float half = n / 2f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // 0 at the centre, 1 at the disc's edge.
                float r = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(half, half)) / half;
                // Alpha falls from full to none over the outer 2.5% of the radius.
                float fade = Mathf.Clamp01((1f - r) * 40f);                                  // the rim's edge
                // Past a quarter of the radius the alpha drops from 0.72 to 0.55, so the middle
                // reads darker.
                float hole = Mathf.Clamp01((r - 0.25f) * 40f);                               // the centre is darker
                _disc.SetPixel(x, y, new Color(0.06f, 0.05f, 0.04f, fade * Mathf.Lerp(0.72f, 0.55f, hole)));
            }
        _disc.Apply();
        _disc.hideFlags = HideFlags.HideAndDontSave;
        return _disc;
    }

    private static Texture2D Tile()
    {
        if (_tile != null) return _tile;
        const int n = 64;
        _tile = new Texture2D(n, n, TextureFormat.ARGB32, false);
        const float inner = 10f, pad = 10f;
        for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Distance from the inner square spanning 10 to 53; with pad 10 the corners round
                // at radius 10 and the edges fade over one pixel.
                float dx = Mathf.Max(0f, Mathf.Max(inner - x, x - (n - 1 - inner)));
                float dy = Mathf.Max(0f, Mathf.Max(inner - y, y - (n - 1 - inner)));
                float d = Mathf.Sqrt(dx * dx + dy * dy);
                // Drawn white so that GUI.color sets the tile's colour.
                _tile.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(pad - d + 0.5f)));
            }
        _tile.Apply();
        _tile.hideFlags = HideFlags.HideAndDontSave;
        return _tile;
    }

    private static Sprite _fishIcon, _bookIcon;

    private static Sprite ItemIcon(string prefab)
    {
        GameObject pf = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = pf != null ? pf.GetComponent<ItemDrop>() : null;
        var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }

    private static Sprite PieceIcon(string prefab)
    {
        GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        Piece pi = pf != null ? pf.GetComponent<Piece>() : null;
        return pi != null ? pi.m_icon : null;
    }

    // ---- drawing ---------------------------------------------------------------

    private static GUIStyle _name, _hint;

    internal static void Draw()
    {
        // Only Repaint draws; layout and input events draw nothing.
        if (!Open || Event.current.type != EventType.Repaint) return;
        float u = Screen.height / 1080f;
        // GUI.skin is usable only inside OnGUI, so the styles are built here on the first draw.
        if (_name == null)
        {
            _name = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            _hint = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter };
        }
        // Sizes are set every frame so that a resolution change takes effect.
        _name.fontSize = Mathf.RoundToInt(22f * u);
        _hint.fontSize = Mathf.RoundToInt(16f * u);
        // Retried every frame while null, since the item and piece databases may not be ready yet.
        if (_fishIcon == null) _fishIcon = ItemIcon("Fish1");
        if (_bookIcon == null) _bookIcon = PieceIcon("piece_workbench");

        var c = new Vector2(Screen.width / 2f, Screen.height / 2f);
        float r = 150f * u;
        // The disc reaches 70 units past each option's centre, scaled with screen height.
        float box = r + 70f * u;
        Color was = GUI.color;
        GUI.color = Color.white;
        GUI.DrawTexture(new Rect(c.x - box, c.y - box, box * 2, box * 2), Disc());
        Choice(c + new Vector2(-r, 0), _fishIcon, "Ægir's Log", _hover < 0, u);
        Choice(c + new Vector2(r, 0), _bookIcon, "Recipe Book", _hover > 0, u);
        Shadowed(new Rect(c.x - 90f * u, c.y - 20f * u, 180f * u, 40f * u),
            _hover == 0 ? "Point and click" : "", _hint, new Color(1, 1, 1, 0.8f));
        GUI.color = was;
    }

    private static void Choice(Vector2 at, Sprite icon, string label, bool hover, float s)
    {
        // A hovered option grows from 88 to 110 units.
        float size = (hover ? 110f : 88f) * s;
        var ring = new Rect(at.x - size / 2f, at.y - size / 2f, size, size);
        GUI.color = hover ? new Color(0.95f, 0.75f, 0.3f, 0.95f) : new Color(0.22f, 0.2f, 0.17f, 0.92f);
        GUI.DrawTexture(ring, Tile());

        GUI.color = Color.white;
        // A 14% inset on each side, so at 88 the icon is about 63 px square.
        float inset = size * 0.14f;
        LogBook.DrawSprite(new Rect(ring.x + inset, ring.y + inset, ring.width - inset * 2f, ring.height - inset * 2f), icon, false);
        Shadowed(new Rect(at.x - 100f * s, ring.yMax + 6f * s, 200f * s, 30f * s), label, _name,
            hover ? new Color(1f, 0.86f, 0.5f) : Color.white);
    }

    // a dark copy just offset under the text keeps it readable on any background
    private static void Shadowed(Rect r, string text, GUIStyle st, Color col)
    {
        if (string.IsNullOrEmpty(text)) return;
        Color was = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.85f);
        // The shadow offset is a fixed 1.5 px and does not scale.
        GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, st);
        GUI.color = col;
        GUI.Label(r, text, st);
        GUI.color = was;
    }
}
