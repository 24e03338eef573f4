// Stand-in for the host (Unity): textures that store their pixels, rows bottom to top.
using System;

namespace UnityEngine
{
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors)
        {
            if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            pixels = (Color32[])colors.Clone();
        }

        public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));

        // A block of pixels, rows bottom to top.
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            if (x < 0 || y < 0 || x + blockWidth > width || y + blockHeight > height) throw new ArgumentException("Texture rectangle is out of bounds");
            var colors = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
                for (int col = 0; col < blockWidth; col++)
                    colors[row * blockWidth + col] = pixels[(y + row) * width + x + col];
            return colors;
        }

        public bool isReadable { get; } = true;

        // The pixels are already stored; there is no GPU copy to update.
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        /// <summary>
        /// Unlike Unity, whose sprites report the texture and area they were made from, this stub
        /// never sets them, so texture stays null and textureRect stays zero.
        /// </summary>
        public Texture2D texture { get; }
        public Rect textureRect { get; }
    }
}
