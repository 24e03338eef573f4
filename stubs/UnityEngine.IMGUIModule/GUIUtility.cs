// Stand-in for the host (Unity): clipboard text and the controls holding focus.
namespace UnityEngine
{
    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }
    }
}
