using UnityEngine;

namespace Tidekeeper;

/// <summary>
/// The mod's look: every window and the rod panel draw through these styles,
/// so UI code doesn't have to know GUI internals. Held in static fields and
/// rebuilt when Unity has destroyed their textures.
/// </summary>
internal static class Skin
{
    // The mod's gold accent.
    internal static readonly Color Gold = new Color(0.95f, 0.72f, 0.3f);

    static Font _font;
    static float _nextLook;

    static GUIStyle _field, _bar, _thumb;
    static GUIStyle _oldField, _oldBar, _oldThumb;
    static Texture2D _white, _slot;
    static GUIStyle _slotStyle;

    // Valheim's Norse serif, found by name among the loaded fonts. Looked for
    // at most every two seconds until it turns up.
    internal static Font Font()
    {
        // Returns the cached font, or null until the game font is found. A miss is retried only
        // after the two-second window, so per-frame callers don't scan every loaded font each
        // frame.
        if (_font != null || Time.realtimeSinceStartup < _nextLook) return _font;
        _nextLook = Time.realtimeSinceStartup + 2f;
        foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
            if (f.name == "AveriaSerifLibre-Bold") { _font = f; break; }
        return _font;
    }

    // Set the game font on the given styles. False until it loads.
    internal static bool Fonts(params GUIStyle[] styles)
    {
        var f = Font();
        if (f == null) return false;
        foreach (var s in styles) if (s != null) s.font = f;
        return true;
    }

    // Built once, and again if the textures behind the styles were unloaded.
    static void Make()
    {
        // Unity-null on the background means the texture was destroyed, so every style is rebuilt
        // from fresh textures.
        if (_field != null && _field.normal.background != null) return;
        var edge = new Color(Gold.r, Gold.g, Gold.b, 0.35f);
        // The two-pixel border matches the two-pixel edge drawn by Framed(), so the frame keeps
        // its width when the field stretches.
        _field = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 15,
            padding = new RectOffset(8, 8, 5, 5),
            border = new RectOffset(2, 2, 2, 2),
            normal  = { background = Framed(new Color(0f, 0f, 0f, 0.55f), edge),
                        textColor = new Color(0.92f, 0.9f, 0.85f) },
            hover   = { background = Framed(new Color(0f, 0f, 0f, 0.60f),
                        new Color(Gold.r, Gold.g, Gold.b, 0.6f)), textColor = Color.white },
            focused = { background = Framed(new Color(0f, 0f, 0f, 0.70f),
                        new Color(Gold.r, Gold.g, Gold.b, 0.95f)), textColor = Color.white },
        };
        // Pressed and toggled-on states reuse the plain ones, so a field never falls back to the
        // stock skin look in any state.
        _field.active = _field.focused;
        _field.onNormal = _field.normal; _field.onHover = _field.hover;
        _field.onFocused = _field.focused; _field.onActive = _field.focused;

        _bar = new GUIStyle(GUI.skin.verticalScrollbar)
        {
            fixedWidth = 10,
            margin = new RectOffset(4, 0, 0, 0),
            padding = new RectOffset(0, 0, 0, 0),
            border = new RectOffset(0, 0, 0, 0),
            normal = { background = Flat(new Color(0f, 0f, 0f, 0.35f)) },
        };
        _thumb = new GUIStyle(GUI.skin.verticalScrollbarThumb)
        {
            fixedWidth = 10,
            padding = new RectOffset(0, 0, 0, 0),
            border = new RectOffset(0, 0, 0, 0),
            normal = { background = Flat(new Color(Gold.r, Gold.g, Gold.b, 0.55f)) },
            hover  = { background = Flat(new Color(Gold.r, Gold.g, Gold.b, 0.80f)) },
            active = { background = Flat(new Color(Gold.r, Gold.g, Gold.b, 0.95f)) },
        };
    }

    // Swaps the mod's text field and vertical scrollbar styles into the
    // current skin, keeping the old ones for Pop().
    internal static void Push()
    {
        Make();
        Fonts(_field);
        var s = GUI.skin;
        // Push() and Pop() must pair. A second Push() before Pop() would save the mod's own styles
        // as the old ones.
        _oldField  = s.textField;
        _oldBar    = s.verticalScrollbar;
        _oldThumb  = s.verticalScrollbarThumb;
        s.textField              = _field;
        s.verticalScrollbar      = _bar;
        s.verticalScrollbarThumb = _thumb;
    }

    // Restore the three slots Push() swapped.
    internal static void Pop()
    {
        var s = GUI.skin;
        // Before any Push() the saved slots are null, so Pop() leaves the skin as it is.
        if (_oldField  != null) s.textField              = _oldField;
        if (_oldBar    != null) s.verticalScrollbar      = _oldBar;
        if (_oldThumb  != null) s.verticalScrollbarThumb = _oldThumb;
    }

    // The gold scrollbar, for lists drawn without Push().
    internal static GUIStyle Bar { get { Make(); return _bar; } }

    // A one-pixel texture of one colour, hidden and kept out of scene unloads.
    internal static Texture2D Flat(Color c)
    {
        // Each call makes a new texture that survives scene unloads, so Make() callers get fresh
        // textures on every rebuild.
        var t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }

    internal static void Line(Rect r, Color c)
    {
        // One white texture tinted through GUI.color covers every line colour. The colour is
        // restored so later drawing keeps its own tint.
        if (_white == null) _white = Flat(Color.white);
        var saved = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, _white);
        GUI.color = saved;
    }

    // A framed cell for a slot to sit in.
    internal static void Slot(Rect r)
    {
        if (_slot == null) _slot = Framed(new Color(0f, 0f, 0f, 0.45f),
            new Color(Gold.r, Gold.g, Gold.b, 0.30f));
        GUI.Box(r, GUIContent.none, SlotStyle());
    }

    /// <summary>
    /// The 2-pixel border keeps the frame's edge unstretched; only the centre of the 6x6 texture
    /// scales.
    /// </summary>
    static GUIStyle SlotStyle()
    {
        // Rebuilt when its texture was destroyed, hence the Unity-null check.
        if (_slotStyle == null || _slotStyle.normal.background == null)
            _slotStyle = new GUIStyle
            {
                border = new RectOffset(2, 2, 2, 2),
                normal = { background = _slot },
            };
        return _slotStyle;
    }

    // A 6x6 texture: a two-pixel edge around the fill, drawn unfiltered.
    internal static Texture2D Framed(Color fill, Color edge)
    {
        // Edge where x or y is 0-1 or 4-5, leaving a 2x2 fill at 2-3. Point filtering stops the
        // edge bleeding into the fill when stretched.
        var t = new Texture2D(6, 6);
        for (int y = 0; y < 6; y++)
            for (int x = 0; x < 6; x++)
                t.SetPixel(x, y, x < 2 || y < 2 || x >= 4 || y >= 4 ? edge : fill);
        t.Apply();
        t.filterMode = FilterMode.Point;
        t.hideFlags = HideFlags.HideAndDontSave;
        return t;
    }
}
