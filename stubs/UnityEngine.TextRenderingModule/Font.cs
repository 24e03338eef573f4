// Stand-in for the host (Unity): fonts (found by name through Resources) and text enums.
namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }

    public sealed class Font : Object
    {
        // A font made by name stands for one the engine renders from a font file: dynamic.
        public Font(string name) { this.name = name; dynamic = true; }
        public bool dynamic { get; }
    }
}
