// Stand-in for the host (Unity): a set of GUI styles.
namespace UnityEngine
{
    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle verticalScrollbar { get; set; } = new GUIStyle { name = "verticalscrollbar" };
        public GUIStyle verticalScrollbarThumb { get; set; } = new GUIStyle { name = "verticalscrollbarthumb" };
    }
}
