using System;
using BepInEx.Logging;
using HarmonyLib;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

namespace Encore
{
    // One setting: run the game at a reduced speed.
    //
    // The game writes Time.timeScale on its own, so anything set here would be overwritten.
    // Because of that, the factor is applied right after each of the game's writes:
    //  - AfterUpdateTimeScale, a postfix on TimeManager.UpdateTimeScale,
    //  - AfterScaleTime, a postfix on ScaleTime.DoTimeScale, which writes the time scale itself.
    // Tick() checks now and then that the clock still holds what was written here, and
    // re-applies the factor if something else changed it.
    //
    // 100 turns all of that off: the game writes its own number and nothing here gets in the way.
    internal static class GameSpeed
    {
        // The hit count reaches the log only within the limit.
        private const float CheckEvery = 0.1f;
        private const int LogLimit = 6;

        private static int percent = SpeedMath.Normal;
        private static float factor = 1f;
        private static bool failed;

        private static int calls;
        private static int direct;
        private static float written;
        private static float nextCheck;
        private static int reapplied;

        internal static int Percent => percent;
        internal static bool Broken => failed;

        // Takes effect at once.
        internal static void Set(int newPercent)
        {
            int next = SpeedMath.Clamp(newPercent);
            // Setting the same percent again does nothing, not even a log line.
            if (next == percent) return;

            percent = next;
            // After a break the percent is still kept, but the factor stays 1 so nothing gets
            // scaled.
            if (failed) { factor = 1f; return; }

            factor = SpeedMath.Factor(next);

            // Counting postfix calls around Refresh shows in the log whether the rewrite reached
            // the patch.
            int before = calls;
            Refresh();
            Plugin.Log.LogInfo(
                $"Скорость игры: {next}% (Time.timeScale сейчас {UnityEngine.Time.timeScale}, перехват сработал {calls - before} раз, ScaleTime до этого {direct} раз)");
        }

        internal static void Tick()
        {
            // At factor 1 there is nothing to guard, and after a break the check stays off for
            // good.
            if (factor == 1f || failed) return;

            // Unscaled time, so a slowed game does not also stretch the check interval.
            float now = Time.unscaledTime;
            if (now < nextCheck) return;
            nextCheck = now + CheckEvery;

            // 0 is the pause screen's, never touched. Anything else that is not the value left on
            // the clock here is the game writing over us.
            float actual = Time.timeScale;
            if (actual <= 0f || Mathf.Approximately(actual, written)) return;

            int before = calls;
            Refresh();
            reapplied++;
            if (reapplied <= LogLimit)
                Plugin.Log.LogInfo(
                    $"Скорость игры: время было сбито ({actual} вместо {written}), пересчитано заново: теперь {UnityEngine.Time.timeScale}, перехват сработал {calls - before} раз, ScaleTime всего {direct} раз.");
            // Refresh ran but the postfix never did, so the game's writes can no longer be scaled;
            // the feature is switched off instead of retrying every 0.1 s.
            if (calls == before)
                Fail(new InvalidOperationException(
                    "пересчёт времени не дошёл до перехвата (патч TimeManager.UpdateTimeScale не применился)"));
        }

        // Writing the game's own value back makes it push Time.timeScale again,
        // which runs through the patched UpdateTimeScale.
        private static void Refresh()
        {
            if (failed) return;
            try { TimeManager.TimeScale = TimeManager.TimeScale; } catch (Exception ex) { Fail(ex); }
        }

        // Switched off for the rest of the run: the game's own writes are no longer scaled,
        // and the log says why in one line. A second break stays silent.
        internal static void Fail(Exception ex)
        {
            if (failed) return;
            // Flagged before the log and the toast, so a throw from either cannot bring a second
            // report.
            failed = true;
            // The factor goes to 1 first, so the write-back below leaves the game's own value on
            // the clock.
            factor = 1f;
            Plugin.Log.LogError($"Скорость игры: перехват сломался, скорость выключена: {ex}");
            Plugin.Toast(L.T(
                "Скорость игры сломалась и выключена (подробности в журнале)",
                "Game speed broke and is switched off (see the log)"), 8f);

            // Give the speed back to the game; a throw here would say nothing new.
            try { TimeManager.TimeScale = TimeManager.TimeScale; } catch (Exception) { }
        }

        // The game just wrote its number through UpdateTimeScale.
        internal static void Scale()
        {
            calls++;
            Apply();
        }

        // Written by an action, not by UpdateTimeScale.
        internal static void ScaleByAction()
        {
            direct++;
            Apply();
        }

        private static void Apply()
        {
            // A written value of 0 marks that nothing from here is on the clock.
            if (failed || factor == 1f) { written = 0f; return; }

            float value = Time.timeScale;
            // 0 while paused is the vanilla 0, and a negative one isn't a speed.
            if (value <= 0f) { written = 0f; return; }

            // Example: the game writes 0.8 and the factor is 0.5, so the clock holds 0.4.
            Time.timeScale = value * factor;
            // Read back rather than computed, so Tick compares against what the clock really
            // stored.
            written = Time.timeScale;
        }
    }

    [HarmonyPatch(typeof(TimeManager), "UpdateTimeScale")]
    internal static class GameSpeedPatches
    {
        [HarmonyPostfix]
        private static void AfterUpdateTimeScale()
        {
            // A throw here switches the speed off instead of escaping into the game's method.
            try { GameSpeed.Scale(); } catch (Exception ex) { GameSpeed.Fail(ex); }
        }
    }

    // This action writes the time scale itself, never through UpdateTimeScale.
    [HarmonyPatch(typeof(ScaleTime), "DoTimeScale")]
    internal static class GameSpeedActionPatches
    {
        [HarmonyPostfix]
        private static void AfterScaleTime()
        {
            try { GameSpeed.ScaleByAction(); } catch (Exception ex) { GameSpeed.Fail(ex); }
        }
    }
}
