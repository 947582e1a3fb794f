// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI - GUI, GUIUtility, GUIStyle,
// GUIContent and Event. Controls answer the events Stand.Frames sends; during Repaint
// the texts are recorded in screen pixels (after GUI.matrix, windows and scroll views).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Stand;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter, MiddleRight }
    public enum TextClipping { Clip = 1 }

    public sealed class Event
    {
        internal Vector2 screen;    // pointer in screen pixels, top left origin
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        // In the current GUI space; outside the current clip area it is far away, so nothing there is hit.
        public Vector2 mousePosition => GUI.Local(screen);
        public static Event current { get; set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get; } = new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        static readonly Regex Tags = new Regex("</?(b|i|color|size|material|quad)(=[^>]*)?>");
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public float fixedWidth, fixedHeight;

        public GUIStyle() { }

        public static GUIStyle none { get; } = new GUIStyle();

        int Size => fontSize > 0 ? fontSize : 13;
        public float lineHeight => Size * 1.3f;

        internal string Plain(string text) => text == null ? "" : richText ? Tags.Replace(text, "") : text;

        internal static bool Wide(char c) => c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
            || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F) || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6));

        float Width(string s, int from, int to)
        {
            float w = 0;
            for (int i = from; i < to; i++) w += Wide(s[i]) ? Size : 0.55f * Size;
            return w;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content?.text).Split('\n');
            float w = 0;
            foreach (var line in lines) w = Math.Max(w, Width(line, 0, line.Length));
            var size = new Vector2(w + padding.horizontal, lines.Length * lineHeight + padding.vertical);
            if (fixedWidth > 0) size.x = fixedWidth;
            if (fixedHeight > 0) size.y = fixedHeight;
            return size;
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            int count = 0;
            foreach (var line in Plain(content?.text).Split('\n')) count += wordWrap ? Wrap(line, width - padding.horizontal) : 1;
            return count * lineHeight + padding.vertical;
        }

        // Lines a text takes when wrapped at words (wide characters may break anywhere).
        int Wrap(string line, float avail)
        {
            if (avail <= 0) return 1;
            int lines = 1;
            float x = 0;
            for (int i = 0; i < line.Length;)
            {
                int j = i + 1;
                if (line[i] != ' ' && !Wide(line[i]))
                {
                    while (j < line.Length && line[j] != ' ' && !Wide(line[j])) j++;
                }
                float w = Width(line, i, j);
                if (x > 0 && x + w > avail && line[i] != ' ')
                {
                    lines++;
                    x = 0;
                }
                x += w;
                i = j;
            }
            return lines;
        }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
        public static int GetControlID(FocusType focus) => GUI.NextId();
        public static int GetControlID(FocusType focus, Rect position) => GUI.NextId();
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        struct Area
        {
            public Vector2 origin;  // GUI-space offset of this area's content
            public Rect clip;       // visible part in screen pixels
        }

        static readonly List<Area> areas = new List<Area>();
        static readonly Dictionary<string, int> named = new Dictionary<string, int>();
        static string nextName, wantFocus;
        static int owner, counter;
        static List<Drawn> record;

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        // Start of one behaviour's OnGUI call: state back to defaults as in Unity.
        internal static void Begin(int ownerId, List<Drawn> drawn)
        {
            owner = ownerId;
            counter = 0;
            record = drawn;
            areas.Clear();
            matrix = Matrix4x4.identity;
            color = contentColor = Color.white;
            enabled = true;
            nextName = null;
        }

        internal static int NextId()
        {
            int id = unchecked(owner * 65536 + ++counter);
            if (nextName != null)
            {
                named[nextName] = id;
                if (wantFocus == nextName)
                {
                    GUIUtility.keyboardControl = id;
                    wantFocus = null;
                }
                nextName = null;
            }
            return id;
        }

        internal static Vector2 Origin => areas.Count > 0 ? areas[areas.Count - 1].origin : Vector2.zero;
        static Rect Clip => areas.Count > 0 ? areas[areas.Count - 1].clip : new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height);

        internal static Vector2 Screen(Vector2 local) => matrix.MultiplyPoint3x4(local + Origin);

        internal static Vector2 Local(Vector2 screen)
        {
            if (!Clip.Contains(screen)) return new Vector2(-1e6f, -1e6f);
            return (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - Origin;
        }

        static Rect ToScreen(Rect r)
        {
            Vector2 a = Screen(r.position), b = Screen(new Vector2(r.xMax, r.yMax));
            return Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        static Rect Cut(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Min(a.xMax, b.xMax), Math.Min(a.yMax, b.yMax));

        static void Push(Vector2 offset, Rect clipLocal)
        {
            var area = new Area { origin = Origin + offset, clip = Cut(Clip, ToScreen(clipLocal)) };
            areas.Add(area);
        }

        static void Pop()
        {
            if (areas.Count > 0) areas.RemoveAt(areas.Count - 1);
        }

        static Event E => Event.current ?? new Event { type = EventType.Ignore };
        static bool Hit(Rect r) => enabled && r.Contains(E.mousePosition);

        // Records the visible part of a text drawn in Repaint.
        static void Text(Rect r, string text, GUIStyle style)
        {
            if (record == null || E.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var s = Cut(ToScreen(r), Clip);
            if (s.width <= 0 || s.height <= 0) return;
            var c = color * contentColor * (style ?? GUIStyle.none).normal.textColor;
            if (!enabled) c.a *= 0.5f;
            record.Add(new Drawn { Text = (style ?? GUIStyle.none).Plain(text), Screen = s, Color = c });
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            Text(position, text, style);
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => Edit(position, text, maxLength, style);

        static string Edit(Rect position, string text, int maxLength, GUIStyle style)
        {
            text ??= "";
            int id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            var e = E;
            if (e.type == EventType.MouseDown && Hit(position))
            {
                GUIUtility.keyboardControl = id;
                e.Use();
            }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && enabled)
            {
                char c = e.character;
                if (e.keyCode == KeyCode.Backspace)
                {
                    if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                    e.Use();
                }
                else if (c != '\0' && !char.IsControl(c))
                {
                    if (maxLength < 0 || text.Length < maxLength) text += c;
                    e.Use();
                }
            }
            Text(position, text, style);
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;

        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
            else if (named.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
            else wantFocus = name;
        }

        public static string GetNameOfFocusedControl()
        {
            if (GUIUtility.keyboardControl == 0) return "";
            foreach (var pair in named)
            {
                if (pair.Value == GUIUtility.keyboardControl) return pair.Key;
            }
            return "";
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent title, GUIStyle style) => Window(id, clientRect, func, title?.text, style);
        // Calls the window function at once with the window's origin pushed.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            Text(new Rect(clientRect.x, clientRect.y, clientRect.width, Math.Min(clientRect.height, 20)), text, style);
            Push(clientRect.position, clientRect);
            try
            {
                func(id);
            }
            finally
            {
                Pop();
            }
            return clientRect;
        }

        // Dragging is not simulated; a mouse down in the area is used so it does not fall through.
        public static void DragWindow(Rect position)
        {
            if (E.type == EventType.MouseDown && Hit(position)) E.Use();
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar)
        {
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height));
            Push(position.position - scrollPosition - viewRect.position, position);
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();
    }
}
