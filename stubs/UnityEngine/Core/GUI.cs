// Stand-in of the engine's immediate-mode GUI: styles are stored, nothing is drawn.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool richText = true;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        /// <summary>
        /// Draws nothing, unlike Unity's GUI.Label, which draws the text in the given rectangle
        /// when called from OnGUI.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}
