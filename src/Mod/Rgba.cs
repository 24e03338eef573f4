/*
 * Plain four-float colour value with an all-zero Clear constant.
 */
namespace Encore
{
    internal struct Rgba
    {
        public float R, G, B, A;

        public Rgba(float r, float g, float b, float a)
        {
            R = r; G = g; B = b; A = a;
        }

        internal static readonly Rgba Clear = new Rgba(0f, 0f, 0f, 0f);
    }
}
