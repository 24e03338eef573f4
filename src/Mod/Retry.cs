using UnityEngine;

namespace Encore
{
    // Перезапуск сегмента после смерти (RestartOnDeath): ждёт, пока Хорнет снова готова к бою,
    // но не дольше потолка ожидания.
    // Death restart: waits until Hornet is ready again, with a give-up limit.
    internal static class Retry
    {
        private const float Delay = 1.5f;   // сколько после загрузки сцены ждать первой проверки
        private const float Step = 0.5f;    // шаг между проверками
        private const float Timeout = 20f;  // потолок ожидания перезапуска

        private static Preset preset;
        private static int attempt;
        private static float checkAt, giveUpAt;

        // Когда загрузилась последняя сцена: проверка — не раньше Delay после неё.
        // When the last scene loaded: no check earlier than Delay after it.
        private static float sceneLoadedAt;

        /// <summary>
        /// A new call replaces any pending retry, attempt number included.
        /// </summary>
        internal static void Schedule(Preset toRun, int failedAttempt)
        {
            preset = toRun;
            attempt = failedAttempt;
            checkAt = Time.unscaledTime + Delay;
            // Fixed here: later scene loads never extend the 20 s limit.
            giveUpAt = Time.unscaledTime + Timeout;
        }

        internal static bool Pending => preset != null;

        internal static void Cancel() => preset = null;

        internal static void SceneLoaded() => sceneLoadedAt = Time.unscaledTime;

        internal static void Tick()
        {
            if (preset == null) return;

            // Checked on every tick, so turning the option off mid-wait drops the pending retry.
            if (!Plugin.RestartsOnDeath)
            {
                // Настройку выключили — перезапуск отменяется.
                preset = null;
                return;
            }

            float now = Time.unscaledTime;

            // 20 с — потолок ожидания перезапуска.
            // 20 s is the retry's give-up limit.
            if (now > giveUpAt)
            {
                Plugin.Log.LogInfo($"«{preset.Name}»: перезапуск после смерти отменён — Хорнет не вернулась в зал за {Timeout:0} с");
                preset = null;
                return;
            }

            // Both waits must pass: scheduled at 10 s with a scene loaded at 12 s, the first check
            // is at 13.5 s.
            if (now < checkAt || now < sceneLoadedAt + Delay) return;

            // Пока Хорнет не готова, проверка повторяется через Step.
            // While Hornet isn't ready, check again after Step.
            checkAt = now + Step;
            if (!HeroReady()) return;

            Preset toRun = preset;
            int was = attempt;
            // A failed launch keeps the retry pending, so it is tried again every Step until the
            // limit.
            if (Runner.Launch(toRun) != null) return;

            // The next attempt is one past the one that failed.
            Runner.SetAttempt(was + 1);
            Plugin.Log.LogInfo($"«{toRun.Name}»: смерть — сегмент заново, попытка {was + 1}");
            Plugin.Toast(L.T("Смерть — сегмент заново · попытка ", "Death — restarting · attempt ") + (was + 1), 3f);
        }

        // Готовность перезапуска: меню закрыто, Хорнет жива и управляема, переход закончен,
        // пауза не стоит, BossSequence не идёт.
        // Ready: menu closed, Hornet alive and in control, no transition, not paused, no boss sequence.
        private static bool HeroReady()
        {
            if (Plugin.MenuOpen) return false;
            HeroController hc = HeroController.SilentInstance;
            GameManager gm = GameManager.SilentInstance;
            if (hc == null || gm == null) return false;
            if (hc.cState.dead || !hc.acceptingInput || hc.controlReqlinquished) return false;
            if (gm.IsInSceneTransition || gm.IsGamePaused()) return false;
            return !Gods_Of_Pharloom.BossSequence.isInSequence;
        }
    }
}
