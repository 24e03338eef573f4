// Stand-in for the host (Unity): the GUI event being handled in OnGUI.
namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, KeyDown, Repaint, Layout, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        // Screen position; mousePosition is relative to the open scroll views.
        internal Vector2 ScreenMouse;
        public Vector2 mousePosition => ScreenMouse - GUI.Offset;

        public void Use() => type = EventType.Used;
    }
}
