// Stand-in for Unity's immediate-mode GUI: GUI.Label records the text drawn this frame
// (GUI.DrawnThisFrame; the engine loop clears it through GUI.BeginFrame before the OnGUI calls),
// GUIStyle, GUISkin and the text enums. Nothing is drawn.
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
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
    }

    public static class GUI
    {
        private static readonly List<string> s_Drawn = new List<string>();
        private static GUISkin s_Skin = new GUISkin();

        /// <summary>The text of every label drawn since the current frame's GUI pass began.</summary>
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

        public static void Label(Rect position, string text, GUIStyle style) => Draw(text);

        private static void Draw(string text)
        {
            s_Drawn.Add(text ?? "");
        }
    }
}
