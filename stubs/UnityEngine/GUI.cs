// Stand-in for Unity's engine, written for this project: immediate-mode GUI. Nothing is drawn; the
// labels and buttons of the last Repaint are kept for the start's `screen` command, and buttons and
// sliders answer the queued mouse events through GUI.matrix.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityEngine
{
    public static class GUI
    {
        /// <summary>One drawn label or button, in screen pixels.</summary>
        public struct Drawn { public Rect rect; public string text; public bool button, enabled; }

        static List<Drawn> drawing = new List<Drawn>();
        static int controlId, hotControl;
        static GUISkin defaultSkin;

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => defaultSkin ??= new GUISkin();
        /// <summary>Host API of this stand-in: what the last Repaint drew.</summary>
        public static IReadOnlyList<Drawn> LastRepaint { get; private set; } = new List<Drawn>();

        internal static void RunOnGUI(List<Behaviour> behaviours, List<Event> events)
        {
            events.Add(new Event { type = EventType.Repaint, mousePosition = events.Count > 0 ? events[events.Count - 1].mousePosition : Vector2.zero });
            foreach (Event e in events)
            {
                if (e.type == EventType.Repaint) drawing = new List<Drawn>();
                foreach (Behaviour b in behaviours)
                {
                    if (!b || !b.enabledState) continue;
                    foreach (EventType type in new[] { EventType.Layout, e.type })
                    {
                        Event.current = type == EventType.Layout ? new Event { type = EventType.Layout, mousePosition = e.mousePosition } : e;
                        if (type != EventType.Layout && e.type == EventType.Used) continue;
                        controlId = 0;
                        enabled = true; color = Color.white; matrix = Matrix4x4.identity;
                        Host.SendMessage(b, "OnGUI");
                    }
                }
                if (e.type == EventType.Repaint) LastRepaint = drawing;
            }
            Event.current = null;
        }

        static Vector2 Mouse() { Vector2 p = Event.current == null ? Vector2.zero : Event.current.mousePosition; return matrix.inverse.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f)); }

        static void Record(Rect rect, string text, bool button)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0f)), b = matrix.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0f));
            drawing.Add(new Drawn { rect = new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)), text = text ?? "", button = button, enabled = enabled });
        }

        public static void Label(Rect position, string text, GUIStyle style) { controlId++; Record(position, text, false); }

        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = ++controlId;
            Record(position, content?.text, true);
            Event e = Event.current;
            if (e == null || !enabled) return false;
            if (e.type == EventType.MouseDown && position.Contains(Mouse())) { hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && hotControl == id)
            {
                hotControl = 0;
                e.Use();
                return position.Contains(Mouse());
            }
            return false;
        }

        /// <summary>A click or drag on the track sets the value from the pointer's place along it.</summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            int id = ++controlId;
            Event e = Event.current;
            if (e == null || !enabled) return value;
            bool press = e.type == EventType.MouseDown && position.Contains(Mouse());
            if (press) hotControl = id;
            if (hotControl != id || !(press || e.type == EventType.MouseDrag || e.type == EventType.MouseUp)) return value;
            if (e.type == EventType.MouseUp) hotControl = 0;
            e.Use();
            return Mathf.Lerp(leftValue, rightValue, Mathf.InverseLerp(position.xMin, position.xMax, Mouse().x));
        }

        /// <summary>
        /// Both texture calls have empty bodies, whereas Unity draws the image; nothing is recorded
        /// either, so LastRepaint and Describe never show textures.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        /// <summary>Host API of this stand-in: the last Repaint's labels and buttons, one a line.</summary>
        public static string Describe()
        {
            var text = new StringBuilder();
            foreach (Drawn d in LastRepaint)
            {
                if (string.IsNullOrEmpty(d.text) && !d.button) continue;
                text.Append(string.Format(CultureInfo.InvariantCulture, "{0} {1:0} {2:0} {3:0} {4:0}{5} \"{6}\"\n",
                    d.button ? "button" : "label", d.rect.x, d.rect.y, d.rect.width, d.rect.height, d.button && !d.enabled ? " disabled" : "", d.text.Replace("\n", "\\n")));
            }
            return text.ToString();
        }
    }

    public class Font : Object { }

    public class GUIContent
    {
        /// <summary>
        /// Each read builds a new empty GUIContent, while Unity's GUIContent.none is one shared
        /// instance.
        /// </summary>
        public static GUIContent none => new GUIContent("");
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public sealed class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle box = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        /// <summary>
        /// Each read builds a new default style, while Unity hands back one cached GUIStyle.none.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap, richText = true;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
        }
        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }

        /// <summary>Height of the content wrapped to the width. There is no font rasterizer here: each
        /// glyph is taken as 0.55 of the font size wide, and a line as 1.2 of it high.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            // A fontSize of 0 is measured as 13 here, whereas Unity takes 0 to mean the font's own
            // default size.
            float size = fontSize > 0 ? fontSize : 13f, glyph = size * .55f, lineHeight = Mathf.Ceil(size * 1.2f);
            float available = Mathf.Max(glyph, width - padding.horizontal);
            int lines = 0;
            foreach (string paragraph in (content?.text ?? "").Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float line = 0f;
                foreach (string word in paragraph.Split(' '))
                {
                    float w = word.Length * glyph;
                    if (line > 0f && line + glyph + w > available) { lines++; line = 0f; }
                    line += (line > 0f ? glyph : 0f) + w;
                    while (line > available) { lines++; line -= available; }
                }
            }
            return lines * lineHeight + padding.vertical;
        }
    }
}
