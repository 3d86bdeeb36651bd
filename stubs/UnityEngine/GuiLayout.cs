// Stand-in for Unity's IMGUI layout (UnityEngine.GUILayout, GUILayoutOption, GUILayoutUtility):
// written from how the mod calls it. A single pass places each element as it is declared: vertical
// groups stack downward, horizontal ones rightward; a flexible space takes its share of what the row
// left free in the frame's earlier passes (the Layout pass measures, later passes place).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }

        internal readonly Kind What;
        internal readonly float Value;

        internal GUILayoutOption(Kind what, float value)
        {
            What = what;
            Value = value;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Kind.Width, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Kind.Height, height); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f); }

        public static void BeginArea(Rect screenRect) { Layout.BeginArea(screenRect); }
        public static void EndArea() { Layout.End(); }

        public static void BeginHorizontal(params GUILayoutOption[] options) { Layout.Begin(true, GUIStyle.none, options); }
        public static void EndHorizontal() { Layout.End(); }

        public static void BeginVertical(params GUILayoutOption[] options) { Layout.Begin(false, GUIStyle.none, options); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { Layout.Begin(false, style, options); }
        public static void EndVertical() { Layout.End(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            return BeginScrollView(scrollPosition, false, false, null, GUI.skin.verticalScrollbar, GUIStyle.none, options);
        }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
        {
            return Layout.BeginScroll(scrollPosition, alwaysShowVertical, verticalScrollbar, background ?? GUIStyle.none, options);
        }

        public static void EndScrollView() { Layout.End(); }

        public static void Space(float pixels) { Layout.Space(pixels); }

        public static void FlexibleSpace() { Layout.Flexible(); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.GetRect(new GUIContent(text), style, options), text, style);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);
        }
    }

    public static class GUILayoutUtility
    {
        // Sized by the style; in a vertical group it stretches to the group's width.
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            style ??= GUIStyle.none;
            float w = style.CalcSize(content).x;
            return Layout.Place(w, width => style.HeightIn(content, width), style.margin, style.fixedWidth <= 0f, options);
        }

        // Exactly the given size unless the options say otherwise.
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return Layout.Place(width, _ => height, GUIStyle.none.margin, false, options);
        }
    }

    // The layout state of the current OnGUI pass. Rects are in the space of the innermost area or scroll
    // view, as in Unity; Origin is where that space starts in GUI.matrix space.
    internal static class Layout
    {
        private sealed class Group
        {
            public int Id;
            public bool Horizontal;
            public bool Placed;           // false for areas and scroll view contents, which take no room in their parent
            public Rect Rect;             // its height is known at the end unless fixed
            public float? FixedHeight;
            public RectOffset Padding = new RectOffset(), Margin = new RectOffset();
            public Vector2 Origin;
            public Rect? Clip;            // the visible part, in GUI.matrix space
            public float Bottom = float.PositiveInfinity;
            public float Cursor, LastMargin, Extent, FlexUsed;
            public int Flex;

            public float InnerX => Rect.x + Padding.left;
            public float InnerY => Rect.y + Padding.top;
            public float InnerXMax => Rect.xMax - Padding.right;

            public Vector2 Content => Horizontal
                ? new Vector2(Cursor + LastMargin - InnerX, Extent)
                : new Vector2(Extent, Cursor + LastMargin - InnerY);

            public void Advance(Rect r, RectOffset m)
            {
                if (Horizontal) { Cursor = r.xMax; LastMargin = m.right; Extent = Mathf.Max(Extent, r.height + m.vertical); }
                else { Cursor = r.yMax; LastMargin = m.bottom; Extent = Mathf.Max(Extent, r.width + m.horizontal); }
            }
        }

        private static readonly List<Group> s_stack = new List<Group>();
        // What each group measured in the earlier passes, by its order in the pass: its natural size
        // (without flexible space) and its count of flexible spaces.
        private static readonly Dictionary<int, (Vector2 size, int flex)> s_measured = new Dictionary<int, (Vector2, int)>();
        private static int s_nextId;

        private static Group Top
        {
            get
            {
                if (s_stack.Count == 0) Reset();
                return s_stack[s_stack.Count - 1];
            }
        }

        internal static Vector2 Origin => Top.Origin;

        // At the start of each pass: one vertical group over the whole screen.
        internal static void Reset()
        {
            s_stack.Clear();
            s_nextId = 0;
            Push(new Group { Rect = new Rect(0f, 0f, Screen.width, Screen.height), Bottom = Screen.height });
        }

        private static void Push(Group g)
        {
            g.Id = s_nextId++;
            g.Cursor = g.Horizontal ? g.InnerX : g.InnerY;
            s_stack.Add(g);
        }

        internal static void BeginArea(Rect r)
        {
            Group parent = Top;
            Vector2 o = parent.Origin + r.position;
            Push(new Group
            {
                Rect = new Rect(0f, 0f, r.width, r.height), FixedHeight = r.height, Bottom = r.height,
                Origin = o, Clip = Cut(new Rect(o, r.size), parent.Clip),
            });
        }

        internal static void Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options)
        {
            Group parent = Top;
            Options(options, out float? fw, out float? fh, out bool? ew);
            Push(new Group
            {
                Horizontal = horizontal, Placed = true,
                Rect = Start(parent, style.margin, fw, ew, true, true, 0f), FixedHeight = fh,
                Padding = style.padding, Margin = style.margin,
                Origin = parent.Origin, Clip = parent.Clip, Bottom = Limit(parent, style.margin),
            });
        }

        // The view takes the rest of its parent's height unless given one; its content is a vertical
        // group shifted by the scroll, seen through the view. The wheel over the view scrolls it, 20 px
        // a step, no further than its content (as measured earlier in the frame) reaches.
        internal static Vector2 BeginScroll(Vector2 scroll, bool alwaysVertical, GUIStyle bar, GUIStyle background, GUILayoutOption[] options)
        {
            Group parent = Top;
            Options(options, out float? fw, out float? fh, out bool? ew);
            RectOffset m = background.margin, pad = background.padding;
            Rect view = Start(parent, m, fw, ew, true, true, 0f);
            s_measured.TryGetValue(s_nextId, out var seen);
            float room = Limit(parent, m) - view.y;
            view.height = fh ?? (float.IsInfinity(room) ? seen.size.y + pad.vertical : Mathf.Max(0f, room));
            parent.Advance(view, m);
            bool barShown = bar != null && (alwaysVertical || seen.size.y > view.height - pad.vertical);
            float barWidth = barShown ? bar.fixedWidth + bar.margin.horizontal : 0f;
            Rect? clip = Cut(new Rect(parent.Origin + view.position, view.size), parent.Clip);
            Event e = Event.current;
            if (e != null && e.type == EventType.ScrollWheel && clip.Value.Contains(e.Point))
            {
                scroll.y = Mathf.Clamp(scroll.y + e.delta.y * 20f, 0f, Mathf.Max(0f, seen.size.y + pad.vertical - view.height));
                e.Use();
            }
            Vector2 o = parent.Origin + view.position + new Vector2(pad.left, pad.top) - scroll;
            Push(new Group
            {
                Rect = new Rect(0f, 0f, Mathf.Max(0f, view.width - pad.horizontal - barWidth), 0f),
                Origin = o, Clip = clip,
            });
            return scroll;
        }

        internal static void End()
        {
            if (s_stack.Count <= 1) throw new InvalidOperationException("GUILayout: an End call without its Begin");
            Group g = Top;
            s_stack.RemoveAt(s_stack.Count - 1);
            Vector2 content = g.Content;
            s_measured[g.Id] = (new Vector2(content.x - g.FlexUsed, content.y), g.Flex);
            g.Rect.height = g.FixedHeight ?? content.y + g.Padding.vertical;
            if (g.Placed) Top.Advance(g.Rect, g.Margin);
        }

        internal static Rect Place(float width, Func<float, float> heightOf, RectOffset margin, bool stretch, GUILayoutOption[] options)
        {
            Group g = Top;
            Options(options, out float? fw, out float? fh, out bool? ew);
            Rect r = Start(g, margin, fw, ew, stretch, false, width);
            r.height = fh ?? heightOf(r.width);
            g.Advance(r, margin);
            return r;
        }

        internal static void Space(float pixels)
        {
            Group g = Top;
            g.Cursor += g.LastMargin + pixels;
            g.LastMargin = 0f;
        }

        // In a horizontal group: the room the row left free in the earlier passes, shared among its
        // flexible spaces. In a vertical group it takes no room.
        internal static void Flexible()
        {
            Group g = Top;
            g.Flex++;
            Space(0f);
            if (!g.Horizontal || !s_measured.TryGetValue(g.Id, out var seen) || seen.flex == 0) return;
            float gap = Mathf.Max(0f, (g.InnerXMax - g.InnerX - seen.size.x) / seen.flex);
            g.Cursor += gap;
            g.FlexUsed += gap;
        }

        // Where the next child of the group goes, and how wide it is.
        private static Rect Start(Group g, RectOffset m, float? fw, bool? ew, bool stretchDown, bool stretchAcross, float natural)
        {
            if (g.Horizontal)
            {
                float x = g.Cursor + Mathf.Max(g.LastMargin, m.left);
                float rest = Mathf.Max(0f, g.InnerXMax - m.right - x);
                return new Rect(x, g.InnerY + m.top, fw ?? ((ew ?? stretchAcross) ? rest : natural), 0f);
            }
            float y = g.Cursor + Mathf.Max(g.LastMargin, m.top);
            float full = g.Rect.width - g.Padding.horizontal - m.horizontal;
            return new Rect(g.InnerX + m.left, y, fw ?? ((ew ?? stretchDown) ? full : natural), 0f);
        }

        private static float Limit(Group g, RectOffset m) { return g.Bottom - g.Padding.bottom - m.bottom; }

        private static void Options(GUILayoutOption[] options, out float? fw, out float? fh, out bool? ew)
        {
            fw = fh = null;
            ew = null;
            if (options == null) return;
            foreach (GUILayoutOption o in options)
            {
                if (o.What == GUILayoutOption.Kind.Width) fw = o.Value;
                else if (o.What == GUILayoutOption.Kind.Height) fh = o.Value;
                else ew = o.Value != 0f;
            }
        }

        private static Rect? Cut(Rect r, Rect? clip)
        {
            if (!clip.HasValue) return r;
            Rect c = clip.Value;
            float x0 = Mathf.Max(r.xMin, c.xMin), y0 = Mathf.Max(r.yMin, c.yMin);
            return new Rect(x0, y0, Mathf.Max(0f, Mathf.Min(r.xMax, c.xMax) - x0), Mathf.Max(0f, Mathf.Min(r.yMax, c.yMax) - y0));
        }

        // The part of a rect (in the current space) that its area or scroll view shows, in GUI.matrix
        // space; false when none of it shows.
        internal static bool Visible(Rect r, out Rect shown)
        {
            Group g = Top;
            shown = new Rect(r.x + g.Origin.x, r.y + g.Origin.y, r.width, r.height);
            if (!g.Clip.HasValue) return true;
            Rect c = g.Clip.Value;
            float x0 = Mathf.Max(shown.xMin, c.xMin), x1 = Mathf.Min(shown.xMax, c.xMax);
            float y0 = Mathf.Max(shown.yMin, c.yMin), y1 = Mathf.Min(shown.yMax, c.yMax);
            if (x1 < x0 || y1 < y0 || (x1 == x0 && r.width > 0f) || (y1 == y0 && r.height > 0f)) return false;
            shown = new Rect(x0, y0, x1 - x0, y1 - y0);
            return true;
        }

        internal static bool InClip(Vector2 p)
        {
            Group g = Top;
            return !g.Clip.HasValue || g.Clip.Value.Contains(p + g.Origin);
        }
    }
}
