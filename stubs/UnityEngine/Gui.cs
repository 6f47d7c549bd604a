// Stand-in for Unity's immediate-mode GUI (stubs/). Nothing is drawn and there is no pointer:
// each control returns the value it was given (a button returns false unless the host pressed it
// by its label for this frame) and layout calls run the window functions. Written from what the
// TORMERO plugins call. Not Unity's code.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    /// <summary>The GUI event being handled.</summary>
    public sealed class Event
    {
        public static Event current { get; internal set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
        public int button { get; set; }
        public Vector2 mousePosition { get; set; }
        public void Use() => type = EventType.Used;
    }

    /// <summary>A layout option (width).</summary>
    public sealed class GUILayoutOption { internal float width; }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static Color color { get; set; } = Color.white;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
    }

    public static class GUILayout
    {
        static string pressed;
        static int pressedFrame = -1;
        /// <summary>Host side: the button with this label is pressed in the next frame.</summary>
        public static void Press(string text) { pressed = text; pressedFrame = Time.frameCount + 1; }
        /// <summary>Runs the window's function and keeps its rectangle.</summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text) { func(id); return screenRect; }
        public static void Label(string text, params GUILayoutOption[] options) { }
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            if (text != pressed || pressedFrame != Time.frameCount) return false;
            pressed = null; return true;
        }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => value;
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options) => selected;
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => text.Length > maxLength ? text.Substring(0, maxLength) : text;
        public static string TextArea(string text, int maxLength, params GUILayoutOption[] options) => TextField(text, maxLength);
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
    }
}
