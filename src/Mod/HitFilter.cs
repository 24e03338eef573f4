/*
 * Decides whether a damage event counts as a new hit. A special hit opens a window, and later
 * special events less than 0.75 s after the previous event are dropped and keep it open. The first
 * ordinary event inside that window is dropped and closes it.
 */
namespace Encore
{
    internal sealed class HitFilter
    {
        internal const float MultiTickGap = 0.75f;

        /// <summary>
        /// Starts far in the past so the first event can never fall inside the gap.
        /// </summary>
        float lastAccepted = -100f;
        bool specialOpen;

        internal void Reset()
        {
            lastAccepted = -100f;
            specialOpen = false;
        }

        internal bool ShouldCount(float now, bool special)
        {
            float since = now - lastAccepted;
            if (special)
            {
                if (specialOpen && since < MultiTickGap)
                {
                    lastAccepted = now;
                    return false;
                }
                lastAccepted = now;
                specialOpen = true;
                return true;
            }
            if (specialOpen && since < MultiTickGap)
            {
                lastAccepted = now;
                specialOpen = false;
                return false;
            }
            lastAccepted = now;
            specialOpen = false;
            return true;
        }
    }
}
