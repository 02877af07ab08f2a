// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that records the labels drawn in a frame, GUIStyle, GUISkin, Screen.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Screen
    {
        /// <summary>
        /// Settable and fixed at 1920 by 1080 here; Unity's are read-only and report the real
        /// window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        static List<string> drawing = new List<string>();
        static List<string> lastFrame = new List<string>();
        static GUISkin skinValue;

        // Stand-in API: the texts drawn with GUI.Label in the last frame's OnGUI pass.
        public static IReadOnlyList<string> FrameLabels => lastFrame;

        internal static void BeginFrame() { drawing = new List<string>(); lastFrame = drawing; }
        internal static void ClearLabels() { drawing = new List<string>(); lastFrame = drawing; }

        public static GUISkin skin { get => skinValue ??= new GUISkin(); set => skinValue = value; }

        /// <summary>
        /// Only records the text; Unity draws it using position and style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => drawing.Add(text);
    }
}
