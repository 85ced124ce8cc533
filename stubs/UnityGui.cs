// Stand-in for the Unity engine's IMGUI, Input and cursor (UnityEngine.IMGUIModule,
// InputLegacyModule, UI), written for running the plug-in outside the game. It is not the engine:
// nothing is drawn; controls report the clicks, typing and slider values that a host sets, and
// every label, button, window and texture of a GUI pass is recorded for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>(), held = new HashSet<KeyCode>();
        static float mouseX, mouseY;
        public static string inputString { get; private set; } = "";
        /// <summary>Host: the key is down in the next frame only.</summary>
        public static void Press(KeyCode key) { down.Add(key); }
        public static void Hold(KeyCode key, bool value) { if (value) { held.Add(key); down.Add(key); } else held.Remove(key); }
        public static void Move(float dx, float dy) { mouseX = dx; mouseY = dy; }
        public static void Type(string text) { inputString = text ?? ""; }
        internal static void EndFrame() { down.Clear(); mouseX = mouseY = 0f; inputString = ""; }
        public static bool GetKeyDown(KeyCode key) { return down.Contains(key); }
        public static bool GetKey(KeyCode key) { return held.Contains(key) || down.Contains(key); }
        public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
        public static float GetAxis(string axis) { return axis == "Mouse X" ? mouseX : axis == "Mouse Y" ? mouseY : 0f; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor { public static CursorLockMode lockState; public static bool visible = true; }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public sealed class GUIStyleState { public Color textColor = Color.white; }
    public sealed class GUIStyle
    {
        public int fontSize; public bool wordWrap; public FontStyle fontStyle; public TextAnchor alignment; public float fixedHeight;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; fontStyle = other.fontStyle; alignment = other.alignment; fixedHeight = other.fixedHeight; normal = new GUIStyleState { textColor = other.normal.textColor }; }
    }
    public sealed class GUISkin { public GUIStyle label = new GUIStyle(), button = new GUIStyle(), window = new GUIStyle(); }
    public sealed class GUILayoutOption { public readonly string Kind; public readonly float Value; internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; } }

    public static class GUIUtility { public static int keyboardControl; }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color = Color.white;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin = new GUISkin();
        /// <summary>What the last GUI pass drew, one line an element, for the host.</summary>
        public static List<string> Drawn { get; private set; } = new List<string>();
        static List<string> drawing = new List<string>();
        static string click, typed; static readonly Dictionary<int, float> sliders = new Dictionary<int, float>();
        static int sliderIndex, fieldIndex, typedIndex;
        /// <summary>Host: the next control drawn whose text starts with these words is clicked.</summary>
        public static void Click(string text) { click = text; }
        /// <summary>Host: the index-th text field (from 1) drawn in the next frame returns this text.</summary>
        public static void TypeInto(string text, int index = 1) { typed = text; typedIndex = index; }
        /// <summary>Host: the index-th slider (from 1) drawn in the next frame returns this value.</summary>
        public static void SetSlider(int index, float value) { sliders[index] = value; }
        public static bool ClickPending => click != null;
        internal static void BeginFrame() { drawing = new List<string>(); sliderIndex = fieldIndex = 0; }
        internal static void EndFrame() { Drawn = drawing; sliders.Clear(); typed = null; }
        internal static void Record(string kind, string text) { drawing.Add(kind + ": " + text); }
        internal static bool Clicked(string text)
        {
            if (click == null || text == null || !text.StartsWith(click, StringComparison.Ordinal)) return false;
            click = null; return true;
        }
        internal static string TextField(string value) { Record("field", value); return typed != null && ++fieldIndex == typedIndex ? typed : value; }
        internal static float Slider(float value, float min, float max)
        {
            sliderIndex++; Record("slider", sliderIndex + " " + value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            float v; return sliders.TryGetValue(sliderIndex, out v) ? Mathf.Clamp(v, Math.Min(min, max), Math.Max(min, max)) : value;
        }
        public static void Label(Rect position, string text) { Record("label", text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text); }
        public static bool Button(Rect position, string text) { Record("button", text); return Clicked(text); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, text); }
        public static void DrawTexture(Rect position, Texture image) { DrawTexture(position, image, ScaleMode.StretchToFill, true); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { if (image != null) Record("texture", image.name + " " + position); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { if (image != null) Record("texture", image.name + " " + position); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { Record("window", text); func(id); return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) { return Window(id, clientRect, func, text); }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float w) { return new GUILayoutOption("width", w); }
        public static GUILayoutOption Height(float h) { return new GUILayoutOption("height", h); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("expandWidth", expand ? 1 : 0); }
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("label", text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Record("label", text); }
        public static void Label(Texture image, params GUILayoutOption[] options) { if (image != null) GUI.Record("texture", image.name); }
        public static bool Button(string text, params GUILayoutOption[] options) { GUI.Record("button", text); return GUI.Clicked(text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(text, options); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { GUI.Record("toggle", (value ? "[x] " : "[ ] ") + text); return GUI.Clicked(text) ? !value : value; }
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options) { return Choice(selected, texts); }
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) { return Choice(selected, texts); }
        static int Choice(int selected, string[] texts)
        {
            GUI.Record("choice", string.Join(" | ", texts.Select((t, i) => i == selected ? "[" + t + "]" : t)));
            for (int i = 0; i < texts.Length; i++) if (GUI.Clicked(texts[i])) return i;
            return selected;
        }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextField(text); }
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) { return GUI.Slider(value, leftValue, rightValue); }
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0, 0, width, height); }
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : Behaviour { }
}
