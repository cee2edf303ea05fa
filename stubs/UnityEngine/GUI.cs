// Stand-in for Unity's immediate-mode GUI: GUI.Label/Box record the text drawn this frame
// (GUI.DrawnThisFrame; the engine loop clears it through GUI.BeginFrame before the OnGUI calls),
// GUIStyle, GUISkin, GUIContent and the text enums. Nothing is drawn; buttons are never pressed.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8,
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3,
    }

    public class GUIContent
    {
        public string text;
        public string tooltip;

        public GUIContent()
        {
            text = "";
            tooltip = "";
        }

        public GUIContent(string text)
        {
            this.text = text;
            tooltip = "";
        }

        public GUIContent(string text, string tooltip)
        {
            this.text = text;
            this.tooltip = tooltip;
        }

        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;

        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIStyle
    {
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle()
        {
        }

        /// <summary>A copy of other.</summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            wordWrap = other.wordWrap;
            normal = other.normal.Copy();
        }

        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, normal = new GUIStyleState { textColor = new Color(0.8f, 0.8f, 0.8f) } };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        private static readonly List<string> s_Drawn = new List<string>();
        private static GUISkin s_Skin = new GUISkin();

        /// <summary>The text of every label and box drawn since the current frame's GUI pass began.</summary>
        public static IReadOnlyList<string> DrawnThisFrame => s_Drawn;

        /// <summary>Called by the engine loop before the OnGUI messages of each frame.</summary>
        internal static void BeginFrame()
        {
            s_Drawn.Clear();
        }

        public static GUISkin skin
        {
            get { return s_Skin; }
            set { s_Skin = value ?? new GUISkin(); }
        }

        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }

        public static void Label(Rect position, string text) => Draw(text);
        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);
        public static void Label(Rect position, GUIContent content) => Draw(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Draw(content?.text);

        public static void Box(Rect position, string text) => Draw(text);
        public static void Box(Rect position, string text, GUIStyle style) => Draw(text);
        public static void Box(Rect position, GUIContent content) => Draw(content?.text);

        /// <summary>Draws the caption; no input exists here, so it is never clicked.</summary>
        public static bool Button(Rect position, string text)
        {
            Draw(text);
            return false;
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Draw(text);
            return false;
        }

        private static void Draw(string text)
        {
            s_Drawn.Add(text ?? "");
        }
    }
}
