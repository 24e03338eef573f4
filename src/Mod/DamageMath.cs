/*
 * Scales damage by a multiplier that is floored at 1, saturating at int.MaxValue instead of
 * overflowing, and formats the matching status line.
 */
namespace Encore
{
    internal static class DamageMath
    {
        internal static int Multiply(int amount, int multiplier)
        {
            int m = multiplier < 1 ? 1 : multiplier;
            return amount <= int.MaxValue / m ? amount * m : int.MaxValue;
        }

        internal static string StatusText(bool on, int multiplier)
        {
            return "DOUBLE DAMAGE: " + (on ? "ON (x" + (multiplier < 1 ? 1 : multiplier) + ")" : "OFF");
        }
    }
}
