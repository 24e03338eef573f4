// Stand-in for the host (the game): the game's own time scale, pushed to Unity's clock through
// UpdateTimeScale on every write.
using System.Runtime.CompilerServices;
using UnityEngine;

public static class TimeManager
{
    static float timeScale = 1f;

    public static float TimeScale
    {
        get { return timeScale; }
        set
        {
            timeScale = value;
            UpdateTimeScale();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void UpdateTimeScale() { Time.timeScale = timeScale; }
}
