/*
 * Keeps one boss alive for a practice run. Arm stores the scene, an hp floor and the summons' hp.
 * Guards then decides, per HealthManager, whether that instance is the boss, and caches the
 * verdict by instance ID. The Harmony prefixes in ImmortalPatches ask Guards on every hit and then
 * make the hit non-lethal or cut extra damage down. An exception in any patch calls Fail, which
 * turns the feature off; Arm refuses to re-arm after that, so it stays off.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace Encore
{
    // While armed, the boss of the current scene cannot be killed: hits on it become
    // non-lethal and extra damage is cut down to what it can take.
    internal static class Immortal
    {
        private const int LogLimit = 24;

        private static bool armed;
        private static string scene;
        private static int floor = ImmortalMath.BossFloor;
        private static int[] summonHp;
        private static int logged;
        private static bool failed;

        // The verdict per instance, made again when its hp rises.
        private static readonly Dictionary<int, Verdict> verdicts = new Dictionary<int, Verdict>();

        /// <summary>
        /// LastHp lets Guards spot a rise in hp and judge that instance again.
        /// </summary>
        private sealed class Verdict
        {
            internal bool Target;
            internal int LastHp;
        }

        internal static bool Armed => armed;

        internal static void Arm(string bossName, string sceneName, bool on, int customHp, int[] summons)
        {
            // Disarm comes first, so the old state is cleared even when this call then returns
            // early (switched off, failed, or the boss is not capable).
            Disarm();
            if (!on || failed || !PhaseLock.ImmortalCapable(bossName)) return;

            armed = true;
            scene = sceneName;
            floor = ImmortalMath.Floor(customHp);
            summonHp = summons;
            Plugin.Log.LogInfo($"Бессмертие: {bossName} (порог босса {floor} здоровья)");

            Runner.MarkPractice();
        }

        internal static void LeaveScene(string newScene)
        {
            // A move within the same room keeps the cached verdicts; only a real change of scene
            // disarms.
            if (armed && !Rooms.Same(newScene, scene)) Disarm();
        }

        internal static void Disarm()
        {
            armed = false;
            scene = null;
            floor = ImmortalMath.BossFloor;
            summonHp = null;
            logged = 0;
            verdicts.Clear();
        }

        // Whether this HealthManager is the boss to keep alive.
        internal static bool Guards(HealthManager hm)
        {
            if (!armed || hm == null) return false;

            int hp = hm.hp;
            // A dead instance is never guarded and gets no verdict stored.
            if (hp <= 0) return false;

            int key = hm.GetInstanceID();
            Verdict verdict;
            // Example: first seen at 800 hp, so it is judged. At 750 the cached verdict is reused.
            // Going from 750 to 900 judges it again, since IsBoss depends on the current hp.
            if (!verdicts.TryGetValue(key, out verdict) || hp > verdict.LastHp)
            {
                verdict = new Verdict { Target = ImmortalMath.IsBoss(hp, floor, summonHp) };
                verdicts[key] = verdict;

                // The counter is reset by Disarm, so each arming logs up to LogLimit verdicts.
                if (logged < LogLimit)
                {
                    logged++;
                    Plugin.Log.LogInfo(
                        $"Бессмертие: «{hm.gameObject.name}» здоровье {hp} — " +
                        (verdict.Target ? "босс, защищаю" : "не босс, не трогаю"));
                }
            }

            verdict.LastHp = hp;
            return verdict.Target;
        }

        internal static void Fail(Exception ex)
        {
            if (failed) return;
            failed = true;
            // Clearing armed makes Guards return false, so every later hit passes through
            // unchanged.
            armed = false;
            Plugin.Log.LogError($"Бессмертие остановлено: {ex}");
        }

        // The damage scaling TakeDamage runs first, run again for the extra-damage hit.
        internal static HitInstance Scaled(HealthManager hm, HitInstance hit)
        {
            // The reflection lookup runs once. If the method is missing or throws, the hit is used
            // unscaled.
            if (!scalingLooked)
            {
                scalingLooked = true;
                try
                {
                    scaling = typeof(HealthManager).GetMethod(
                        "ApplyDamageScaling", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new[] { typeof(HitInstance) }, null);
                }
                catch (Exception) { scaling = null; }
            }
            if (scaling == null) return hit;
            try { return (HitInstance)scaling.Invoke(hm, new object[] { hit }); }
            catch (Exception) { return hit; }
        }

        private static MethodInfo scaling;
        private static bool scalingLooked;
    }

    internal static class ImmortalPatches
    {
        [HarmonyPatch(typeof(HealthManager), "TakeDamage")]
        [HarmonyPrefix]
        private static void BeforeTakeDamage(HealthManager __instance, ref HitInstance hitInstance)
        {
            try
            {
                if (!Immortal.Guards(__instance)) return;
                // Only the flag changes; the damage amount is left as the game set it.
                hitInstance.NonLethal = true;
            }
            catch (Exception ex) { Immortal.Fail(ex); }
        }

        [HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", new[] { typeof(int) })]
        [HarmonyPrefix]
        private static void BeforeExtraInt(HealthManager __instance, ref int damageAmount)
        {
            try
            {
                if (!Immortal.Guards(__instance)) return;
                // The amount is replaced by what ImmortalMath.Allowed permits for the boss's
                // current hp.
                damageAmount = ImmortalMath.Allowed(__instance.hp, damageAmount);
            }
            catch (Exception ex) { Immortal.Fail(ex); }
        }

        [HarmonyPatch(typeof(HealthManager), "ApplyExtraDamage", new[] { typeof(HitInstance) })]
        [HarmonyPrefix]
        private static bool BeforeExtraHit(HealthManager __instance, HitInstance hitInstance)
        {
            try
            {
                // Returning true runs the game's own ApplyExtraDamage; returning false skips it.
                if (!Immortal.Guards(__instance)) return true;

                HitInstance scaled = Immortal.Scaled(__instance, hitInstance);

                // The original is skipped and the scaled damage, capped by Allowed, is subtracted
                // here instead. On an exception, true is returned so the game's code still runs.
                __instance.hp -= ImmortalMath.Allowed(__instance.hp, scaled.DamageDealt);
                return false;
            }
            catch (Exception ex) { Immortal.Fail(ex); return true; }
        }
    }
}
