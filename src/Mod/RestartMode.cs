/*
 * Encodes the restart setting as one cycling int built from two saved flags. From and Split
 * convert between the int and the flag pair, and Next cycles Normal, OnDeath, Hitless and back.
 * Hitless also counts as restarting on death.
 */
namespace Encore
{
    internal static class RestartMode
    {
        internal const int Normal = 0;
        internal const int OnDeath = 1;
        internal const int Hitless = 2;

        internal static int From(bool hitless, bool restartOnDeath)
        {
            return hitless ? Hitless : restartOnDeath ? OnDeath : Normal;
        }

        internal static int Next(int mode)
        {
            if (mode == Normal) return OnDeath;
            if (mode == OnDeath) return Hitless;
            return Normal;
        }

        internal static void Split(int mode, out bool hitless, out bool restartOnDeath)
        {
            hitless = mode == Hitless;
            restartOnDeath = mode == OnDeath;
        }

        internal static bool RestartsOnDeath(int mode)
        {
            return mode == OnDeath || mode == Hitless;
        }

        internal static bool RestartsOnHit(int mode)
        {
            return mode == Hitless;
        }
    }
}
