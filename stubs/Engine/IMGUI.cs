// Stand-in for the game engine's immediate-mode GUI (UnityEngine: GUI, GUILayout,
// GUILayoutUtility, GUIStyle, GUISkin, GUIContent, Event, GUIUtility). Each frame runs OnGUI for
// Layout, then each input event (each after its own Layout pass), then Repaint (GUIPasses.Run).
// The Layout pass builds a tree of the layout calls and sizes it; the other passes walk the
// same tree, so every pass sees the same rects. Repaint records every text and texture drawn
// with its screen rect (GUIPasses.Drawn), which is the stand-in's screen.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current = new Event { type = EventType.Layout };
        public EventType type;
        public Vector2 mousePosition, delta;
        public int button;
        /// <summary>Stand-in only: text that the host types into the focused field.</summary>
        internal string typed;
        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum ImagePosition { ImageLeft }
    public enum TextClipping { Overflow }
    public enum ScaleMode { StretchToFill }

    public class GUIContent
    {
        public string text = "";
        public Texture image;
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, Texture image) { this.text = text ?? ""; this.image = image; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = new Color(0f, 0f, 0f);
        internal GUIStyleState Clone() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public ImagePosition imagePosition;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            var o = (GUIStyle)other.MemberwiseClone();
            foreach (var f in typeof(GUIStyle).GetFields())
                f.SetValue(this, f.GetValue(o) switch
                {
                    GUIStyleState s => s.Clone(),
                    RectOffset r => new RectOffset(r.left, r.right, r.top, r.bottom),
                    var v => v
                });
        }

        public static GUIStyle none { get; } = new GUIStyle();

        float Size => fontSize > 0 ? fontSize : 13f;
        float TextWidth(GUIContent c) => (c?.text ?? "").Length * Size * 0.5f;

        /// <summary>Text is sized as half the font size per character, one line 1.25 font sizes tall.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            float w = TextWidth(content), h = (content?.text ?? "").Length > 0 ? Size * 1.25f : 0f;
            if (content?.image != null) { w += content.image.width; h = Math.Max(h, content.image.height); }
            return new Vector2(w + padding.horizontal, h + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.horizontal);
            int lines = wordWrap ? Math.Max(1, (int)Math.Ceiling(TextWidth(content) / inner)) : 1;
            return (content?.text ?? "").Length == 0 ? padding.vertical : lines * Size * 1.25f + padding.vertical;
        }

        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            // Only the text is recorded. The style's backgrounds, text colour, the state picked by
            // the four flags and any image in the content are ignored, while Unity draws
            // background and image too.
            if (Event.current.type == EventType.Repaint && !string.IsNullOrEmpty(content?.text)) GUIPasses.Record(content.text, position, false);
        }
    }

    public class GUISkin : ScriptableObject
    {
        public Font font;
        public GUIStyle label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 1) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea = new GUIStyle { wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle window = new GUIStyle { padding = new RectOffset(6, 6, 20, 6) };
        public GUIStyle horizontalSlider = new GUIStyle { fixedHeight = 12f };
        public GUIStyle horizontalSliderThumb = new GUIStyle { fixedWidth = 10f, fixedHeight = 12f };
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 15f };
        public GUIStyle verticalScrollbarThumb = new GUIStyle { fixedWidth = 15f };
        public GUIStyle verticalScrollbarUpButton = new GUIStyle();
        public GUIStyle verticalScrollbarDownButton = new GUIStyle();

        protected internal override Object Copy()
        {
            var copy = (GUISkin)base.Copy();
            foreach (var f in typeof(GUISkin).GetFields())
                if (f.GetValue(this) is GUIStyle s) f.SetValue(copy, new GUIStyle(s));
            return copy;
        }
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }
    }

    public class GUIUtility
    {
        static int ids;
        /// <summary>
        /// A plain in-memory string that starts empty, unlike Unity, which reads and writes the
        /// system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
        public static int hotControl;
        internal static int keyboardControl;
        internal static int GetControlID() => ++ids;
        internal static void ResetIds() => ids = 0;
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin skinNow;
        public static GUISkin skin { get => skinNow ?? GUIPasses.DefaultSkin; set => skinNow = value; }
        public static Color color = Color.white;
        public static bool enabled = true, changed;

        internal static void ResetState()
        {
            skinNow = null;
            color = Color.white;
            enabled = true;
            changed = false;
        }

        public static void Label(Rect position, string text, GUIStyle style) => style.Draw(position, new GUIContent(text), false, false, false, false);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID();
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && GUIPasses.Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return GUIPasses.Hit(position);
                    }
                    break;
                case EventType.Repaint:
                    style.Draw(position, content, false, false, false, false);
                    break;
            }
            return false;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawImage(position, image);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => DrawImage(position, image);

        static void DrawImage(Rect position, Texture image)
        {
            // Scale mode and texture coordinates are ignored. Draws of the white texture are left
            // out of the record, though Unity draws them, tinted by GUI.color, like any texture.
            if (Event.current.type == EventType.Repaint && image != null && image != Texture2D.whiteTexture)
                GUIPasses.Record("[texture " + image.width + "x" + image.height + "]", position, true);
        }
    }

    public class GUILayoutUtility
    {
        internal static Rect last;
        public static Rect GetLastRect() => last;

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var size = style.CalcSize(content);
            // Wrapped text can narrow to a short line, so it asks only for that much width.
            var entry = new GUIPasses.Entry { minW = style.wordWrap ? Math.Min(size.x, 80f) : size.x, minH = size.y, style = style, content = content, expandW = true };
            if (style.fixedWidth > 0f) entry.fixedW = style.fixedWidth;
            if (style.fixedHeight > 0f) entry.fixedH = style.fixedHeight;
            return last = GUIPasses.Next(entry, options);
        }
    }

    public class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            style.Draw(GUILayoutUtility.GetRect(content, style, options), content, false, false, false, false);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);

        /// <summary>A click sets the value from where it lands along the slider.</summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            var r = GUILayoutUtility.GetRect(GUIContent.none, GUI.skin.horizontalSlider, options);
            int id = GUIUtility.GetControlID();
            var e = Event.current;
            // Only the press moves the value. With no drag event here it cannot follow the mouse
            // as Unity's slider does, and no track or thumb is drawn. A click a quarter of the way
            // along a 0–10 slider gives 2.5.
            if (e.type == EventType.MouseDown && GUI.enabled && GUIPasses.Hit(r))
            {
                value = leftValue + Mathf.Clamp01((e.mousePosition.x - r.x) / r.width) * (rightValue - leftValue);
                GUIUtility.hotControl = id;
                GUI.changed = true;
                e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            return value;
        }

        /// <summary>A click focuses the field; typed text then replaces its contents.</summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            var r = GUILayoutUtility.GetRect(content, GUI.skin.textField, options);
            int id = GUIUtility.GetControlID();
            var e = Event.current;
            if (e.type == EventType.MouseDown && GUI.enabled && GUIPasses.Hit(r)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && e.typed != null)
            {
                // The typed text replaces the whole field, cut to maxLength, instead of being
                // inserted at a cursor as in Unity.
                text = e.typed.Length > maxLength ? e.typed.Substring(0, maxLength) : e.typed;
                GUI.changed = true;
                e.Use();
            }
            else if (e.type == EventType.Repaint && text.Length == 0) GUIPasses.Record("", r, false);   // an empty field still shows where it is
            else if (e.type == EventType.Repaint) GUI.skin.textField.Draw(r, content, false, false, false, GUIUtility.keyboardControl == id);
            return text;
        }

        public static void Space(float pixels) => GUIPasses.Space(pixels);
        public static void BeginHorizontal(params GUILayoutOption[] options) => GUIPasses.Begin(true, GUIStyle.none, options, false);
        public static void EndHorizontal() => GUIPasses.End();
        public static void BeginVertical(params GUILayoutOption[] options) => GUIPasses.Begin(false, GUIStyle.none, options, false);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUIPasses.Begin(false, style, options, false);
        public static void EndVertical() => GUIPasses.End();

        /// <summary>Content past the view's height is clipped: neither drawn nor clickable. The wheel over
        /// the view scrolls it 20 pixels a line, within its content.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            var g = GUIPasses.Begin(false, GUIStyle.none, options, true);
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && GUIPasses.Hit(g.rect))
            {
                // Only wheel scrolling in y exists, with no scrollbars and no horizontal
                // scrolling, unlike Unity's scroll view. Content 500 tall in a 200-tall view
                // clamps y to 0–300, and a wheel delta of 3 moves it 60 pixels.
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y * 20f, 0f, Math.Max(0f, g.minH - g.rect.height));
                e.Use();
            }
            g.scroll = scrollPosition;
            return scrollPosition;
        }
        public static void EndScrollView() => GUIPasses.End();

        /// <summary>A window whose height fits its content; the function draws in window coordinates.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options) =>
            GUIPasses.Window(id, screenRect, func, text, style ?? GUI.skin.window);
    }

    /// <summary>Stand-in only: the OnGUI passes, the layout tree and the record of what was drawn.</summary>
    public static class GUIPasses
    {
        public struct Drawing
        {
            public string Text;
            public Rect Rect;
            public bool IsTexture;
            public override string ToString() => Text + " @ " + Rect;
        }

        internal class Entry
        {
            public float minW, minH, fixedW = -1f, fixedH = -1f;
            public bool expandW;
            public GUIStyle style;
            public GUIContent content;
            public Rect rect;
        }

        internal class Group : Entry
        {
            public bool horizontal, clips;
            public Vector2 scroll;
            public readonly List<Entry> items = new List<Entry>();
            public int cursor;
        }

        /// <summary>
        /// Siblings are always 4 pixels apart, and GUIStyle.margin is never read. Unity's layout
        /// separates elements by their styles' margins.
        /// </summary>
        const float Spacing = 4f;
        internal static readonly GUISkin DefaultSkin = new GUISkin { name = "Default" };
        static readonly Dictionary<int, Group> roots = new Dictionary<int, Group>();
        static readonly Stack<Group> stack = new Stack<Group>();
        static readonly Stack<Rect> clips = new Stack<Rect>();
        static List<Drawing> drawing = new List<Drawing>();
        static Vector2 offset, mouse;
        static int call;

        /// <summary>What the last Repaint drew, in drawing order.</summary>
        public static IReadOnlyList<Drawing> Drawn { get; private set; } = new List<Drawing>();

        public static void Run(List<Action> onGui, List<Event> input)
        {
            foreach (var e in input)
            {
                if (e.type != EventType.KeyDown) mouse = e.mousePosition;
                Pass(onGui, new Event { type = EventType.Layout, mousePosition = mouse });
                Pass(onGui, e);
            }
            Pass(onGui, new Event { type = EventType.Layout, mousePosition = mouse });
            drawing = new List<Drawing>();
            Pass(onGui, new Event { type = EventType.Repaint, mousePosition = mouse });
            Drawn = drawing;
        }

        static void Pass(List<Action> onGui, Event e)
        {
            Event.current = e;
            GUIUtility.ResetIds();
            for (call = 0; call < onGui.Count; call++)
            {
                GUI.ResetState();
                stack.Clear();
                clips.Clear();
                offset = Vector2.zero;
                onGui[call]();
                if (stack.Count > 0) EndRoot(-1 - call, new Rect(0, 0, Screen.width, Screen.height));
            }
        }

        internal static void Record(string text, Rect r, bool texture)
        {
            if (!Visible(r)) return;
            drawing.Add(new Drawing { Text = text, Rect = new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height), IsTexture = texture });
        }

        static bool Visible(Rect r) => clips.All(c => r.x < c.xMax && r.xMax > c.x && r.y < c.yMax && r.yMax > c.y);
        internal static bool Hit(Rect r) => r.Contains(Event.current.mousePosition) && clips.All(c => c.Contains(Event.current.mousePosition));

        static bool Layout => Event.current.type == EventType.Layout;

        static Group Top()
        {
            if (stack.Count == 0) BeginRoot(-1 - call, GUIStyle.none);
            return stack.Peek();
        }

        static void Apply(Entry entry, GUILayoutOption[] options)
        {
            foreach (var o in options ?? Array.Empty<GUILayoutOption>())
                switch (o.kind)
                {
                    case GUILayoutOption.Kind.Width: entry.fixedW = o.value; break;
                    case GUILayoutOption.Kind.Height: entry.fixedH = o.value; break;
                    default: entry.expandW = o.value > 0f; break;
                }
        }

        internal static Rect Next(Entry entry, GUILayoutOption[] options)
        {
            var g = Top();
            if (Layout)
            {
                Apply(entry, options);
                g.items.Add(entry);
                return new Rect(0f, 0f, 1f, 1f);
            }
            return g.cursor < g.items.Count ? g.items[g.cursor++].rect : default;
        }

        internal static void Space(float pixels)
        {
            bool horizontal = Top().horizontal;
            Next(new Entry { minW = horizontal ? pixels : 0f, minH = horizontal ? 0f : pixels }, null);
        }

        internal static Group Begin(bool horizontal, GUIStyle style, GUILayoutOption[] options, bool clipsContent)
        {
            var parent = Top();
            Group g;
            if (Layout)
            {
                g = new Group { horizontal = horizontal, style = style, expandW = true, clips = clipsContent };
                Apply(g, options);
                parent.items.Add(g);
            }
            else g = parent.cursor < parent.items.Count ? parent.items[parent.cursor++] as Group : null;
            g ??= new Group();
            g.cursor = 0;
            stack.Push(g);
            if (g.clips) clips.Push(g.rect);
            if (!Layout && style != null) style.Draw(g.rect, GUIContent.none, false, false, false, false);
            return g;
        }

        internal static void End()
        {
            if (stack.Count <= 1) return;
            if (stack.Pop().clips) clips.Pop();
        }

        static void BeginRoot(int key, GUIStyle style)
        {
            if (Layout || !roots.TryGetValue(key, out var root)) roots[key] = root = new Group { style = style, expandW = true };
            root.cursor = 0;
            stack.Clear();
            stack.Push(root);
        }

        /// <summary>Sizes the tree built in a Layout pass inside the area; returns the content height.</summary>
        static float EndRoot(int key, Rect area)
        {
            stack.Clear();
            var root = roots[key];
            if (Layout)
            {
                CalcWidth(root);
                SetHorizontal(root, area.x, area.width);
                CalcHeight(root);
                SetVertical(root, area.y, root.minH);
            }
            return root.minH;
        }

        internal static Rect Window(int id, Rect rect, GUI.WindowFunction func, string text, GUIStyle style)
        {
            var e = Event.current;
            BeginRoot(id, GUIStyle.none);
            var root = roots[id];
            if (!Layout) rect.height = root.rect.height + style.padding.vertical;
            style.Draw(rect, new GUIContent(text), false, false, false, false);
            var saved = e.mousePosition;
            e.mousePosition = saved - rect.position;
            offset = rect.position;
            try { func(id); }
            finally
            {
                e.mousePosition = saved;
                offset = Vector2.zero;
            }
            float height = EndRoot(id, new Rect(style.padding.left, style.padding.top, rect.width - style.padding.horizontal, 0f));
            rect.height = height + style.padding.vertical;
            return rect;
        }

        static float W(Entry e) => e.fixedW >= 0f ? e.fixedW : e.minW;
        static float H(Entry e) => e.fixedH >= 0f ? e.fixedH : e.minH;
        static RectOffset Pad(Entry e) => e.style?.padding ?? new RectOffset();

        static void CalcWidth(Entry e)
        {
            if (!(e is Group g)) return;
            foreach (var c in g.items) CalcWidth(c);
            float inner = g.items.Count == 0 ? 0f
                : g.horizontal ? g.items.Sum(W) + Spacing * (g.items.Count - 1) : g.items.Max(W);
            g.minW = inner + Pad(g).horizontal;
        }

        static void SetHorizontal(Entry e, float x, float width)
        {
            e.rect.x = x;
            e.rect.width = width;
            if (!(e is Group g)) return;
            var pad = Pad(g);
            float x0 = x + pad.left, inner = width - pad.horizontal;
            if (g.horizontal)
            {
                float extra = inner - (g.items.Sum(W) + Spacing * Math.Max(0, g.items.Count - 1));
                int growing = g.items.Count(c => c.expandW && c.fixedW < 0f);
                float share = growing > 0 && extra > 0f ? extra / growing : 0f;
                foreach (var c in g.items)
                {
                    float w = W(c) + (c.expandW && c.fixedW < 0f ? share : 0f);
                    SetHorizontal(c, x0, w);
                    x0 += w + Spacing;
                }
            }
            else
                foreach (var c in g.items)
                    SetHorizontal(c, x0, c.fixedW >= 0f ? c.fixedW : c.expandW ? inner : Math.Min(c.minW, inner));
        }

        static void CalcHeight(Entry e)
        {
            if (e is Group g)
            {
                foreach (var c in g.items) CalcHeight(c);
                float inner = g.items.Count == 0 ? 0f
                    : g.horizontal ? g.items.Max(H) : g.items.Sum(H) + Spacing * (g.items.Count - 1);
                g.minH = inner + Pad(g).vertical;
            }
            else if (e.style != null && e.style.wordWrap && e.fixedH < 0f) e.minH = e.style.CalcHeight(e.content, e.rect.width);
        }

        static void SetVertical(Entry e, float y, float height)
        {
            e.rect.y = y;
            e.rect.height = height;
            if (!(e is Group g)) return;
            float y0 = y + Pad(g).top - g.scroll.y;
            foreach (var c in g.items)
            {
                // Each child gets exactly its fixed or measured height, since there is no
                // ExpandHeight. Nothing stretches to fill a taller group as Unity's layout can.
                SetVertical(c, y0, H(c));
                if (!g.horizontal) y0 += H(c) + Spacing;
            }
        }
    }
}
