// Stand-in for the Unity engine: written from KerbinHighways' calls; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle() { normal = new GUIStyleState(); }
        public GUIStyle(GUIStyle other)
        {
            // Only the text color, alignment, fixedHeight and wordWrap are copied, unlike Unity's
            // copy constructor, which copies every setting of the source style.
            normal = new GUIStyleState { textColor = other?.normal?.textColor ?? default(Color) };
            if (other == null) return;
            alignment = other.alignment; fixedHeight = other.fixedHeight; wordWrap = other.wordWrap;
        }
        public TextAnchor alignment { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; }
        public bool wordWrap { get; set; }
    }

    public class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind;
        internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static GUISkin skinValue;
        internal static GUISkin DefaultSkin;
        internal static string NextName = "", Focused = "";

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public static GUISkin skin
        {
            get { return skinValue ?? (skinValue = DefaultSkin ?? (DefaultSkin = new GUISkin())); }
            set { skinValue = value; }
        }

        public static bool Button(Rect position, string text) { return GUIHost.Button(position, text); }
        /// <summary>
        /// Both DragWindow overloads do nothing here; in Unity they let the user drag the window.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void DrawTexture(Rect position, Texture image) { GUIHost.Texture(position, image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { GUIHost.Texture(position, image); }
        public static void FocusControl(string name) { Focused = name ?? ""; }
        public static string GetNameOfFocusedControl() { return Focused; }
        public static void SetNextControlName(string name) { NextName = name ?? ""; }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption("Width", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("Height", height); }
        public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption("MinHeight", minHeight); }
        public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption("MaxWidth", maxWidth); }
        public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption("ExpandHeight", expand ? 1 : 0); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return GUIHost.Window(id, screenRect, func, text, options);
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { GUIHost.Begin(true, options); }
        public static void EndHorizontal() { GUIHost.End(); }
        public static void BeginVertical(params GUILayoutOption[] options) { GUIHost.Begin(false, options); }
        /// <summary>
        /// The style is ignored here and in the styled SelectionGrid overload, unlike Unity, which
        /// draws the group with it.
        /// </summary>
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUIHost.Begin(false, options); }
        public static void EndVertical() { GUIHost.End(); }
        /// <summary>
        /// The scroll position comes back unchanged, unlike Unity, which returns the position after
        /// the user has scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUIHost.Begin(false, options); return scrollPosition;
        }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            GUIHost.Begin(false, options); return scrollPosition;
        }
        public static void EndScrollView() { GUIHost.End(); }
        /// <summary>
        /// Does nothing, unlike Unity, where it inserts an element that takes up the spare room in
        /// the layout.
        /// </summary>
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { GUIHost.Space(pixels); }

        public static void Label(string text, params GUILayoutOption[] options) { GUIHost.Control("Label", text, null, null, options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUIHost.Control("Label", text, null, style, options); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUIHost.Control("Button", text, null, null, options) != null; }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUIHost.Control("Button", text, null, style, options) != null; }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, text, null, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.Control("Toggle", text, value ? "on" : "off", style, options) != null ? !value : value;
        }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUIHost.Control("TextField", text ?? "", text ?? "", null, options) ?? text; }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string typed = GUIHost.Control("TextField", text ?? "", text ?? "", null, options);
            return typed == null ? text : typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
        }
        public static string TextArea(string text, params GUILayoutOption[] options) { return GUIHost.Control("TextArea", text ?? "", text ?? "", null, options) ?? text; }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            return GUIHost.Grid("Toolbar", selected, texts, texts.Length, options);
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            return GUIHost.Grid("SelectionGrid", selected, texts, xCount, options);
        }
        public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIHost.Grid("SelectionGrid", selected, texts, xCount, options);
        }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return GUIHost.Place(width, height, options, null);
        }
    }
}
