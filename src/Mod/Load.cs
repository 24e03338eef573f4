using System.Diagnostics;
using System.Text;
using BepInEx.Logging;

namespace Encore
{
    // A stopwatch on what the mod costs the game in a frame, and on what the mod costs the game
    // at the moment it starts. Frame timing runs only while On is set.
    internal static class Load
    {
        internal static bool On;

        // Start timing: the total and the time since the last lap.
        private static long startTotal;
        private static long startLast;
        private static readonly StringBuilder laps = new StringBuilder();

        internal static void StartBegin()
        {
            startTotal = Stopwatch.GetTimestamp();
            // Equal at first, so the first lap measures from the start.
            startLast = startTotal;
            laps.Length = 0;
        }

        internal static void Lap(string name)
        {
            long now = Stopwatch.GetTimestamp();
            // A separator goes only between laps.
            if (laps.Length > 0) laps.Append(", ");
            laps.Append(name).Append(' ').Append(Ms(now - startLast));
            startLast = now;
        }

        internal static string StartReport()
        {
            return "Запуск мода занял " + Ms(Stopwatch.GetTimestamp() - startTotal)
                + " мс (" + laps + ")";
        }

        /// <summary>
        /// Example: at 10,000,000 ticks per second, 25,000 ticks read "2.5".
        /// </summary>
        internal static string Ms(long ticks) => (ticks * 1000d / Stopwatch.Frequency).ToString("0.0");

        private static long frameTicks, sumTicks, worstTicks;
        private static int frames, draws;

        // Seconds between the summaries.
        private const float ReportEverySec = 30f;
        private static float windowStart = -1f;

        /// <summary>
        /// 0 means not timed; End drops it, so a section begun while off never counts.
        /// </summary>
        internal static long Begin() => On ? Stopwatch.GetTimestamp() : 0;

        internal static void End(long started)
        {
            if (On && started != 0) frameTicks += Stopwatch.GetTimestamp() - started;
        }

        internal static void CountDraw()
        {
            if (On) draws++;
        }

        // One line per stretch of frames, with the window and the labels' share of that.
        internal static void NextFrame()
        {
            // Turning off drops the open window, and turning on again starts a fresh one on the
            // next frame instead of reporting.
            if (!On) { windowStart = -1; return; }
            if (windowStart < 0) { Reset(); return; }

            sumTicks += frameTicks;
            if (frameTicks > worstTicks) worstTicks = frameTicks;
            frameTicks = 0;
            // From here frames is at least 1, so the average below never divides by zero.
            frames++;

            float elapsed = UnityEngine.Time.unscaledTime - windowStart;
            // Unscaled time, so a slowed game still reports every 30 real seconds.
            if (elapsed < ReportEverySec) return;

            double msPerTick = 1000.0 / Stopwatch.Frequency;
            string averageMs = (sumTicks * msPerTick / frames).ToString("0.0000");
            string worstMs = (worstTicks * msPerTick).ToString("0.000");
            // Example: 1800 frames in 30 s show as 60 frames/s.
            Plugin.Log.LogInfo(
                $"Нагрузка за {elapsed:0} с ({(frames / elapsed):0} кадров/с): в среднем {averageMs} мс на кадр, "
                + $"худший кадр {worstMs} мс; окно и плашки рисовались {draws} раз");
            Reset();
        }

        private static void Reset()
        {
            frameTicks = sumTicks = worstTicks = 0;
            frames = draws = 0;
            windowStart = UnityEngine.Time.unscaledTime;
        }
    }
}
