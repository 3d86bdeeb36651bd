// Stand-in for Unity's IMGUI and screen (UnityEngine.Screen, Font, GUI, GUIStyle, GUISkin, GUIContent,
// GUIUtility, Event): written from how the mod calls it. Nothing is rendered: each frame's OnGUI passes
// run over Layout, the frame's mouse, wheel and key events and Repaint; the Repaint pass records what is
// drawn (GUIRecord), and a click that falls in a button's rect makes that button return true.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold }

    public enum TextClipping { Overflow }

    // The screen's size in pixels; the host may change it between frames.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    public class RectOffset
    {
        public RectOffset() { }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; } = "";
    }

    public class GUIStyle
    {
        private static GUIStyle s_none;

        public GUIStyle() { }

        // A full copy: the states and offsets are the copy's own.
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            font = other.font;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            border = other.border.Copy();
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
        }

        public static GUIStyle none => s_none ??= new GUIStyle();

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public Font font { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();

        private float Size => fontSize > 0 ? fontSize : 13f;
        private float LineHeight => Size * 1.3f;

        // No font metrics here: a character is 0.55 of the font size wide and a line 1.3 of it high.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Lines(content);
            float w = lines.Max(l => l.Length) * Size * 0.55f + padding.horizontal;
            float h = lines.Length * LineHeight + padding.vertical;
            return new Vector2(fixedWidth > 0f ? fixedWidth : w, fixedHeight > 0f ? fixedHeight : h);
        }

        // The height the content takes in the given width, its lines wrapped when wordWrap is on.
        internal float HeightIn(GUIContent content, float width)
        {
            if (fixedHeight > 0f) return fixedHeight;
            float room = Mathf.Max(1f, width - padding.horizontal);
            int n = 0;
            foreach (string line in Lines(content))
                n += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(line.Length * Size * 0.55f / room)) : 1;
            return n * LineHeight + padding.vertical;
        }

        private static string[] Lines(GUIContent content) { return (content?.text ?? "").Split('\n'); }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = Style(new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, true);
        public GUIStyle box { get; set; } = Style(new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 4, 4), TextAnchor.UpperCenter, false);
        public GUIStyle button { get; set; } = Style(new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 3, 3), TextAnchor.MiddleCenter, false);
        public GUIStyle textField { get; set; } = Style(new RectOffset(3, 3, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, false);
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { fixedWidth = 15f, margin = new RectOffset(1, 4, 4, 4) };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { fixedWidth = 15f };

        private static GUIStyle Style(RectOffset padding, RectOffset margin, TextAnchor alignment, bool wordWrap)
        {
            return new GUIStyle
            {
                padding = padding, margin = margin, alignment = alignment, wordWrap = wordWrap,
                normal = { textColor = new Color(0.9f, 0.9f, 0.9f) },
            };
        }
    }

    public static class GUI
    {
        private static GUISkin s_skin;

        public static GUISkin skin => s_skin ??= new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            IMGUI.Record("label", text, position);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            IMGUI.Record("box", content?.text, position);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            IMGUI.Record("button", content?.text, position);
            return IMGUI.Clicked(position);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            IMGUI.Record("texture", "", position);
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            IMGUI.Record("texture", "", position);
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            AroundPivot(Quaternion.Euler(0f, 0f, angle), Vector3.one, pivotPoint);
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            AroundPivot(Quaternion.identity, new Vector3(scale.x, scale.y, 1f), pivotPoint);
        }

        // The pivot is in screen pixels (offset by the area or scroll view it is given in).
        private static void AroundPivot(Quaternion q, Vector3 s, Vector2 pivot)
        {
            Vector3 p = pivot + Layout.Origin;
            GUI.matrix = Matrix4x4.TRS(p, q, s) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public sealed class Event
    {
        private readonly Vector2 m_screen;

        internal Event(EventType type, Vector2 screen)
        {
            this.type = type;
            m_screen = screen;
        }

        public static Event current { get; internal set; }

        public EventType type { get; private set; }
        public int button { get; internal set; }
        public Vector2 delta { get; internal set; }

        // In the space the current GUI.matrix (and area or scroll view) draws in.
        public Vector2 mousePosition => Point - Layout.Origin;

        // In GUI.matrix space, before any area or scroll view.
        internal Vector2 Point => GUI.matrix.inverse.MultiplyPoint3x4(m_screen);

        public void Use() { type = EventType.Used; }
    }

    // What the last complete frame drew, for the host and the tests.
    public static class GUIRecord
    {
        public sealed class Item
        {
            internal Item(string kind, string text, Rect rect)
            {
                Kind = kind;
                Text = text;
                Rect = rect;
            }

            public string Kind { get; }
            public string Text { get; }
            public Rect Rect { get; }
        }

        public static IReadOnlyList<Item> Items { get; internal set; } = new Item[0];

        public static string Text() { return string.Join("\n", Items.Where(i => i.Text.Length > 0).Select(i => i.Text)); }
    }

    // One frame of OnGUI: Layout, the frame's mouse downs and key downs, then Repaint.
    internal static class IMGUI
    {
        private static List<GUIRecord.Item> s_items = new List<GUIRecord.Item>();
        private static bool s_repaint;

        internal static void Frame(Action onGui)
        {
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            var events = new List<Event> { new Event(EventType.Layout, mouse) };
            for (int b = 0; b < 2; b++)
                if (Input.GetMouseButtonDown(b)) events.Add(new Event(EventType.MouseDown, mouse) { button = b });
            // Turning the wheel toward the player (down) scrolls content up: delta.y is positive.
            if (Input.mouseScrollDelta.y != 0f) events.Add(new Event(EventType.ScrollWheel, mouse) { delta = new Vector2(0f, -Input.mouseScrollDelta.y) });
            foreach (KeyCode k in Input.DownThisFrame.OrderBy(k => k).ToList())
                if (k < KeyCode.Mouse0 || k > KeyCode.Mouse6) events.Add(new Event(EventType.KeyDown, mouse));
            events.Add(new Event(EventType.Repaint, mouse));

            foreach (Event e in events)
            {
                Event.current = e;
                GUI.matrix = Matrix4x4.identity;
                GUI.color = Color.white;
                Layout.Reset();
                s_repaint = e.type == EventType.Repaint;
                if (s_repaint) s_items = new List<GUIRecord.Item>();
                onGui();
            }
            s_repaint = false;
            GUIRecord.Items = s_items;
            Event.current = null;
        }

        // During Repaint: the item with its visible rect in screen pixels (the bounds of its corners
        // through GUI.matrix). Items outside the area or scroll view they are drawn in are not seen.
        internal static void Record(string kind, string text, Rect position)
        {
            if (!s_repaint || !Layout.Visible(position, out Rect r)) return;
            Matrix4x4 m = GUI.matrix;
            Vector3 a = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMin, 0f));
            Vector3 b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMin, 0f));
            Vector3 c = m.MultiplyPoint3x4(new Vector3(r.xMin, r.yMax, 0f));
            Vector3 d = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0f));
            float x0 = Mathf.Min(a.x, b.x, c.x, d.x), x1 = Mathf.Max(a.x, b.x, c.x, d.x);
            float y0 = Mathf.Min(a.y, b.y, c.y, d.y), y1 = Mathf.Max(a.y, b.y, c.y, d.y);
            s_items.Add(new GUIRecord.Item(kind, text ?? "", new Rect(x0, y0, x1 - x0, y1 - y0)));
        }

        // A left mouse down inside the rect (and inside the visible part of its area) clicks it.
        internal static bool Clicked(Rect position)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || e.button != 0) return false;
            Vector2 p = e.mousePosition;
            if (!position.Contains(p) || !Layout.InClip(p)) return false;
            e.Use();
            return true;
        }
    }
}
