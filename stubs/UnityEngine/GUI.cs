// Stand-in for the immediate-mode GUI (GUI, GUIStyle, GUIContent, GUISkin, Event): it holds what it is given and draws nothing.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    /// <summary>
    /// Event.current is never null in this stub, even outside OnGUI, where the engine gives null.
    /// </summary>
    public sealed class Event
    {
        public EventType type { get; set; } = EventType.Repaint;
        // The event OnGUI is handling; a repaint unless the frame driver says otherwise.
        public static Event current { get; set; } = new Event();
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public TextAnchor alignment;
        public bool richText;
        public RectOffset padding = new RectOffset();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor };
            fontSize = other.fontSize; alignment = other.alignment; richText = other.richText;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        // Size of the text laid out in one line per line break: half the font size per character wide,
        // 1.2 font sizes per line high, plus the padding; rich-text tags take no room.
        public Vector2 CalcSize(GUIContent content)
        {
            string text = content?.text ?? "";
            if (richText) text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]*>", "");
            // A fontSize of 0 counts as 13 here; in the engine 0 means the font's own default
            // size.
            int size = fontSize > 0 ? fontSize : 13, widest = 0;
            string[] lines = text.Split('\n');
            foreach (var l in lines) widest = System.Math.Max(widest, l.Length);
            return new Vector2(widest * size * 0.5f + padding.horizontal, lines.Length * size * 1.2f + padding.vertical);
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle box = new GUIStyle { fontSize = 13, alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle label = new GUIStyle { fontSize = 13, alignment = TextAnchor.UpperLeft, padding = new RectOffset(2, 2, 1, 2) };
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
    }
}
