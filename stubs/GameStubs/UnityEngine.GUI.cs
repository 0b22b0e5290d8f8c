/*
 * Stand-in for the Unity engine's immediate-mode GUI: GUI, GUILayout, GUIStyle, GUIContent and
 * Texture2D. Nothing is painted and nothing is laid out: every text that a Label or Button draws
 * is recorded in Engine.Drawn, in order, and a Button returns true in the frame in which the host
 * clicked it through Engine.Click.
 */
namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
    }

    public enum TextAnchor
    {
        UpperLeft,
        MiddleLeft,
        MiddleCenter,
    }

    public enum TextClipping
    {
        Overflow,
        Clip,
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            hover.textColor = other.hover.textColor;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            richText = other.richText;
        }

        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(1, 1);

        /// <summary>
        /// SetPixel and Apply are empty here, so a texture holds no pixels; in Unity, SetPixel
        /// writes a pixel and Apply uploads the changes.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
        }

        public void Apply()
        {
        }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>
        /// Draws nothing in this stub, whereas Unity's GUI.Box paints the box and its content.
        /// </summary>
        public static void Box(Rect position, GUIContent content)
        {
        }

        public static void Label(Rect position, string text, GUIStyle style) => Engine.Drawn.Add(text);

        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect)
        {
        }

        public static void EndArea()
        {
        }

        public static void Space(float pixels)
        {
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, GUIStyle style) => Engine.Drawn.Add(text);

        /// <summary>True for the first button drawn whose text contains the host's click.</summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Engine.Drawn.Add(text);
            if (Engine.Click == null || !text.Contains(Engine.Click))
                return false;
            Engine.Click = null;
            return true;
        }

        /// <summary>
        /// Returns the position it was given, whereas Unity returns the position as moved by the
        /// user's scrolling in the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) =>
            scrollPosition;

        public static void EndScrollView()
        {
        }
    }
}
