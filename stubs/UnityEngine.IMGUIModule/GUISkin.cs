// Stand-in for the host (Unity): a set of GUI styles.
namespace UnityEngine
{
    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalScrollbar { get; set; } = new GUIStyle { name = "horizontalscrollbar" };
        public GUIStyle horizontalScrollbarThumb { get; set; } = new GUIStyle { name = "horizontalscrollbarthumb" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
        public GUIStyle[] customStyles { get; set; } = new GUIStyle[0];
    }
}
