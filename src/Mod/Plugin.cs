/*
 * Runs the Encore BepInEx plugin and ties the mod together each frame. Awake binds every config
 * entry and caches values derived from them, such as key labels and the normalized skill list.
 * SettingChanged handlers keep those caches current. It then loads presets, applies Harmony
 * patches, hooks scene events and creates the menu and the Overlay component. Update reads hotkeys
 * and ticks each subsystem. It builds the HUD and toast strings in static fields, and switches the
 * overlay on only while something is visible. The overlay then calls back into DrawGui and
 * AfterFrame, which read those same static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Encore
{
    [BepInPlugin(Guid, "Encore", Version)]
    [BepInDependency("bepinex.plugin.test", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "elratra.encore";
        public const string Version = "1.0.2";

        /// <summary>
        /// Assigned first in Awake; other classes log through Plugin.Log, so they can only do so
        /// after Awake has run.
        /// </summary>
        internal static ManualLogSource Log;

        private static ConfigEntry<KeyboardShortcut> menuKey;
        private static ConfigEntry<KeyboardShortcut> startKey;
        private static ConfigEntry<string> language;
        private static ConfigEntry<bool> showHud, gameFont, logFrameLoad;
        // Пять привязок клавиш: четыре по навыку и пятая — все вместе.
        // Five key bindings: one per skill, and one for all of them.
        private const int BindKeyCount = 5;
        /// <summary>
        /// Filled in Awake in the order Needle, Silk, Tools, Mask, All. CheckBindKeys relies on
        /// this order: indices below BuildMath.Bindings are single bindings, and the last index is
        /// "all".
        /// </summary>
        private static readonly ConfigEntry<KeyboardShortcut>[] bindKeys = new ConfigEntry<KeyboardShortcut>[BindKeyCount];
        /// <summary>
        /// An empty string means "no key bound", so CheckBindKeys skips it. It starts as "" so
        /// BindKeyName is safe to call before Awake fills it.
        /// </summary>
        private static readonly string[] bindKeyNames = { "", "", "", "", "" };
        private static ConfigEntry<int> randomBenchEvery;
        private static ConfigEntry<bool> randomHideOrder;
        private static ConfigEntry<bool> hitless, restartOnDeath;
        private static ConfigEntry<int> gameSpeed;
        private static ConfigEntry<bool> skipAnim, kickPhase;
        private static ConfigEntry<bool> modHitCounter, modDoubleDamage;
        private static ConfigEntry<string> skillsOff; // навыки, которые Encore отключил
        private static string skillsOffNow = "";      // то же в нормализованном виде, для горячего пути
        // Две пары «формат + текст»: подсказка в углу экрана и всплывающая строка внизу.
        // Two format + text pairs: the corner hint, and the toast at the bottom.
        private static readonly TextWidth hudWidth = new TextWidth(), toastWidth = new TextWidth();

        private static string toastText;
        /// <summary>
        /// Measured in unscaled time, so the toast lasts the same wall-clock time whatever
        /// GameSpeed or a paused timescale is doing.
        /// </summary>
        private static float toastUntil;

        // Строки, которые рисуются каждый кадр — строятся в Update, а не в OnGUI.
        // The frame's lines, built in Update instead of inside OnGUI.
        private static string hudNow;
        /// <summary>
        /// Computed once per frame in Update so DrawGui, which can run several times a frame, does
        /// no time checks.
        /// </summary>
        private static bool toastNow;
        private static string menuKeyName, startKeyName;

        /// <summary>
        /// Created near the end of Awake. The scene-change handler subscribed earlier checks it for
        /// null for that reason.
        /// </summary>
        private Menu menu;
        private Overlay overlay;
        /// <summary>
        /// Mirrors overlay.enabled so the component is only toggled when the need actually changes.
        /// </summary>
        private bool overlayOn;

        /// <summary>
        /// A per-frame snapshot of the menu state for static readers such as Retry.HeroReady, which
        /// have no Plugin instance.
        /// </summary>
        internal static bool MenuOpen;

        /// <summary>
        /// The order matters here: config first, then cached labels and presets, then patches that
        /// may read the config, and the menu and overlay last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Load.StartBegin();

            // Turned off while binding so each Bind call does not rewrite the file. It is turned
            // back on before SaveConfigIfNeeded.
            Config.SaveOnConfigSet = false;
            menuKey = Config.Bind("Keys", "Menu", new KeyboardShortcut(KeyCode.End, Array.Empty<KeyCode>()), "Открыть / закрыть меню пресетов. Open / close the preset menu.");
            startKey = Config.Bind("Keys", "StartSelected", new KeyboardShortcut(KeyCode.PageDown, Array.Empty<KeyCode>()), "Сразу запустить выбранный пресет. Start the selected preset right away.");
            Load.Lap("клавиши");

            language = Config.Bind("General", "Language", "auto",
                new ConfigDescription("Язык / language", new AcceptableValueList<string>("auto", "ru", "en")));
            showHud = Config.Bind("General", "ShowHud", true, "Строка во время сегмента: босс, сложность, удары. Status line during a segment.");
            gameFont = Config.Bind("General", "GameFont", true, "Шрифты игры в окне мода (false — обычный шрифт). Use the game's fonts in the mod window.");
            // Applied once by hand, because SettingChanged fires only on later changes.
            L.Mode = language.Value;
            language.SettingChanged += (s, e) => L.Mode = language.Value;
            Load.Lap("общие");

            randomBenchEvery = Config.Bind("Random", "BenchEvery", 5,
                new ConfigDescription("Скамейка через каждые столько боссов в случайном пресете (0 — без скамеек). Bench after every N bosses, 0 = none.", new AcceptableValueRange<int>(0, 20)));
            randomHideOrder = Config.Bind("Random", "HideOrder", true, "Прятать порядок боссов в случайном пресете (в окне «???»). Hide the boss order of a random preset.");
            Load.Lap("случайный");

            hitless = Config.Bind("Mode", "Hitless", false, "Режим «без урона»: получил удар — сегмент начинается заново. Hitless mode: any hit restarts the segment.");
            restartOnDeath = Config.Bind("Mode", "RestartOnDeath", false, "Перезапускать сегмент после смерти Хорнет и без режима «без урона» (удары тогда не мешают). Restart the segment after Hornet dies, even without hitless mode (hits do not restart).");
            gameSpeed = Config.Bind("Mode", "GameSpeed", SpeedMath.Normal,
                new ConfigDescription("Скорость игры в процентах, во всей игре (100 — как в игре), действует сразу. Выше 100 — челлендж (бой в Encore идёт в статистику со своей строкой), ниже 100 — тренировка (в статистику не идёт). Если поменять посреди попытки сегмента, остаток этой попытки в статистику не идёт. Game speed in percent, whole game (100 = vanilla), applies at once. Above 100 is a challenge (counted in the Encore stats, own row), below 100 is practice (not counted). Changed in the middle of a segment attempt, the rest of that attempt is not counted.",
                    new AcceptableValueRange<int>(SpeedMath.Min, SpeedMath.Max)));
            skipAnim = Config.Bind("Mode", "SkipPhaseAnimations", true, "Пропускать рёвы и уходы босса при смене фаз до выбранной (вкладка «Боссы»). Skip the roars and exits of the phase changes up to the chosen phase.");
            kickPhase = Config.Bind("Mode", "KickPhaseChange", true, "Когда босс заперт в фазе, самим запускать проверку смены фазы, не дожидаясь первого удара (Seth и др.). Start the phase check without waiting for the first hit.");
            logFrameLoad = Config.Bind("General", "LogFrameLoad", false, "Раз в 30 с писать в лог, сколько времени мод тратит за кадр. Log the mod's per-frame cost every 30 s.");
            modHitCounter = Config.Bind("Modules", "HitCounter", true, "Встроенный Hit Counter: счётчик полученных ударов «HITS» в углу экрана, во всей игре. Built-in Hit Counter (whole game).");
            modDoubleDamage = Config.Bind("Modules", "AlwaysDoubleDamage", true, "Встроенный Always Double Incoming Damage: клавиша включает множитель входящего урона, во всей игре. Built-in Always Double Incoming Damage (whole game).");
            Load.Lap("режим");

            // Имена и подсказки привязок.
            // The binding names and hints.
            string[] bindName = { "BindNeedle", "BindSilk", "BindTools", "BindMask", "BindAll" };
            string[] bindHint = {
                "Включить / выключить привязку Needle (во всей игре; не во время сегмента). Toggle the Needle binding (whole game; not during a segment).",
                "Включить / выключить привязку Silk. Toggle the Silk binding.",
                "Включить / выключить привязку Tools. Toggle the Tools binding.",
                "Включить / выключить привязку Mask. Toggle the Mask binding.",
                "Включить все четыре привязки или снять все (если хоть одна включена — снимает). Turn all four bindings on, or off if any is on.",
            };
            // Binds each key with no default shortcut, so every binding starts unbound until the
            // user sets one.
            for (int i = 0; i < BindKeyCount; i++)
            {
                bindKeys[i] = Config.Bind("Keys", bindName[i], KeyboardShortcut.Empty, bindHint[i]);
                bindKeyNames[i] = BindKeyText(bindKeys[i].Value);
                // A per-iteration copy for the closure. Capturing i directly would make every
                // handler see 5 after the loop and index past the array.
                int idx = i;
                bindKeys[i].SettingChanged += (s, e) => bindKeyNames[idx] = BindKeyText(bindKeys[idx].Value);
            }
            skillsOff = Config.Bind("Build", "SkillsOff", "",
                "Навыки, которые Encore отключил (кнопки во вкладке «Привязки»; можно и руками, через запятую): dash, claw, eva, soar, grip, needolin, strike, drift, fay. Перед каждой попыткой сегмента они отключаются в игре заново, бой идёт в статистику отдельной строкой. Skills that Encore turned off (buttons of the Bindings tab; you can edit it by hand, comma separated). They are turned off again before every segment attempt; the fight has its own row in the statistics.");
            // Normalized here once so the hot path reads skillsOffNow without parsing.
            skillsOffNow = BuildMath.NormalizeSkills(skillsOff.Value);
            skillsOff.SettingChanged += (s, e) => skillsOffNow = BuildMath.NormalizeSkills(skillsOff.Value);
            Load.Lap("привязки");

            // Новые настройки записываются в файл сразу, но только если файла нет или в нём
            // нет какого-то ключа: переписывать файл на каждом запуске незачем.
            // Write new settings at once, only when the file is missing or lacks some key.
            Config.SaveOnConfigSet = true;
            SaveConfigIfNeeded();
            Load.Lap("файл настроек");

            Theme.UseGameFont = gameFont.Value;
            gameFont.SettingChanged += (s, e) => { Theme.UseGameFont = gameFont.Value; Theme.Invalidate(); };
            Load.On = logFrameLoad.Value;
            logFrameLoad.SettingChanged += (s, e) => Load.On = logFrameLoad.Value;
            Load.Lap("тема");

            // Labels are cached so Update and the GUI do not format shortcut text every frame.
            menuKeyName = KeyName(menuKey.Value);
            startKeyName = KeyName(startKey.Value);
            menuKey.SettingChanged += (s, e) => menuKeyName = KeyName(menuKey.Value);
            startKey.SettingChanged += (s, e) => startKeyName = KeyName(startKey.Value);
            Load.Lap("подписи клавиш");

            PresetStore.Load();
            Load.Lap("пресеты");

            new Harmony(Guid).CreateClassProcessor(typeof(Patches)).Patch();

            Mods.Patch(typeof(ImmortalPatches), "Immortal");
            Mods.Patch(typeof(GameSpeedPatches), "GameSpeed");
            Mods.Patch(typeof(GameSpeedActionPatches), "GameSpeed (ScaleTime)");
            // Applies the saved speed at startup, since the change handler only reacts to later
            // edits.
            GameSpeed.Set(SpeedPercent);
            gameSpeed.SettingChanged += (s, e) => OnSpeedSetting();

            // Forwards every loaded scene's name to Runner.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => Runner.OnSceneLoaded(scene.name);
            // Смена сцены закрывает меню.
            // A scene change closes the menu.
            SceneManager.activeSceneChanged += (prev, next) => { if (menu != null) menu.Close("смена сцены"); };
            Load.Lap("перехваты");

            menu = new Menu();
            // The overlay lives on the plugin's GameObject and needs Owner to call DrawGui and
            // AfterFrame back.
            overlay = gameObject.AddComponent<Overlay>();
            overlay.Owner = this;
            Load.Lap("окно");
            Log.LogInfo($"Encore {Version}: пресетов {PresetStore.Data.Presets.Count}, файл {PresetStore.FilePath}");
            Log.LogInfo(Load.StartReport());
        }

        private void Start()
        {
            // Runs in Start, after every Awake. A failure here is logged and leaves the rest of
            // the plugin working.
            try { Mods.Start(gameObject, modHitCounter.Value, modDoubleDamage.Value); }
            catch (Exception e) { Log.LogError("Встроенные моды: " + e); }
        }

        // Конфиг пишется сразу, только если файла нет или в нём не хватает какого-то ключа.
        // Writes the config at once only when the file is missing or some key is missing.
        private void SaveConfigIfNeeded()
        {
            // Stays null when the file is missing or cannot be read, and both cases lead to a full
            // save.
            string text = null;
            try { if (File.Exists(Config.ConfigFilePath)) text = File.ReadAllText(Config.ConfigFilePath); }
            catch (Exception) { }
            bool missing = text == null;
            if (!missing)
            {
                foreach (var key in Config.Keys)
                {
                    // Looks for each key at the start of a line in BepInEx's "Key = value" format.
                    // For example, the key Menu is searched as "\nMenu = ". The first absent key
                    // is enough to trigger a save.
                    if (text.IndexOf("\n" + key.Key + " = ", StringComparison.Ordinal) < 0) { missing = true; break; }
                }
            }
            if (missing) Config.Save();
        }

        internal static int RandomBenchEvery => randomBenchEvery.Value;
        internal static bool RandomHideOrder => randomHideOrder.Value;

        internal static bool Hitless { get => hitless.Value; set => hitless.Value = value; }

        /// <summary>
        /// Packs the two switches into one mode value for callers. The setter splits it back, and
        /// each Value assignment saves the file now that SaveOnConfigSet is on.
        /// </summary>
        internal static int RestartModeNow
        {
            get => RestartMode.From(hitless.Value, restartOnDeath.Value);
            set { bool h, d; RestartMode.Split(value, out h, out d); hitless.Value = h; restartOnDeath.Value = d; }
        }

        // При GameSpeed.Broken скорость считается за 100 %.
        // When GameSpeed.Broken, the speed counts as 100 %.
        internal static int EffectiveSpeed => GameSpeed.Broken ? SpeedMath.Normal : SpeedPercent;

        /// <summary>
        /// Clamped on both read and write, so a hand-edited file can never hand GameSpeed an
        /// out-of-range percent.
        /// </summary>
        internal static int SpeedPercent
        {
            get => SpeedMath.Clamp(gameSpeed.Value);
            set => gameSpeed.Value = SpeedMath.Clamp(value);
        }

        /// <summary>
        /// If the stored value is out of range, it writes the clamped value and returns. That write
        /// fires SettingChanged again and re-enters with an in-range value, so the speed is applied
        /// once, not twice. For example, a value above SpeedMath.Max is rewritten to Max, and the
        /// second call applies Max.
        /// </summary>
        private static void OnSpeedSetting()
        {
            int clamped = SpeedPercent;
            if (clamped != gameSpeed.Value) { gameSpeed.Value = clamped; return; } // перезапись → сюда снова, уже с записью
            GameSpeed.Set(clamped);
            Runner.OnSpeedChanged(clamped);
        }
        /// <summary>
        /// The setter updates the cache before the config entry. Its change handler then recomputes
        /// the same normalized string.
        /// </summary>
        internal static string SkillsOff
        {
            get => skillsOffNow;
            set { string norm = BuildMath.NormalizeSkills(value); skillsOffNow = norm; skillsOff.Value = norm; }
        }

        /// <summary>
        /// Any index outside 0..4 yields "", which callers treat as unbound.
        /// </summary>
        internal static string BindKeyName(int i)
        {
            return i >= 0 && i < BindKeyCount ? bindKeyNames[i] : "";
        }

        /// <summary>
        /// Returns "" when no main key is set, so the empty string doubles as the "unbound" flag.
        /// </summary>
        private static string BindKeyText(KeyboardShortcut shortcut)
        {
            return shortcut.MainKey != KeyCode.None ? KeyName(shortcut) : "";
        }

        // Клавиши привязок, во всей игре: первые четыре переключают свою привязку, пятая —
        // включает все, а если хоть одна включена — снимает все.
        // Binding keys, whole game: the first four toggle their binding, the fifth turns all
        // on, or all off if any is on.
        private static void CheckBindKeys()
        {
            for (int i = 0; i < BindKeyCount; i++)
            {
                // Skips unbound keys, so KeyboardShortcut.IsDown is never polled for them.
                if (bindKeyNames[i].Length == 0) continue;

                if (bindKeys[i].Value.IsDown())
                {
                    string message;
                    bool ok;
                    // Indices 0–3 toggle their own binding. Index 4 computes whether any binding
                    // is on and sets all to the opposite. For example, with only Silk on, pressing
                    // the fifth key turns all four off, and pressing it again turns all four on.
                    if (i < BuildMath.Bindings) ok = Build.ToggleBinding(i, out message);
                    else
                    {
                        bool anyOn = false;
                        for (int j = 0; j < BuildMath.Bindings; j++) anyOn |= Build.Binding(j);
                        ok = Build.SetAllBindings(!anyOn, out message);
                    }
                    // Failures stay on screen longer, 4 s instead of 2.5 s, so the reason can be
                    // read.
                    Toast(message, ok ? 2.5f : 4f);
                }
            }
        }

        internal static bool RestartsOnDeath => RestartMode.RestartsOnDeath(RestartModeNow);
        internal static bool KickPhaseChange => kickPhase.Value;
        public Plugin() { }
        internal static bool SkipAnimations => skipAnim.Value;
        internal static string MenuKeyName => menuKeyName;
        internal static string StartKeyName => startKeyName;

        /// <summary>
        /// Inserts a space at each lowercase-to-uppercase boundary. For example, "PageDown" becomes
        /// "Page Down", while "F5" and "End" stay unchanged.
        /// </summary>
        private static string KeyName(KeyboardShortcut shortcut)
        {
            string text = shortcut.ToString();
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && char.IsUpper(text[i]) && char.IsLower(text[i - 1])) sb.Append(' ');
                sb.Append(text[i]);
            }
            return sb.ToString();
        }

        // ===== журнал и сообщение для игрока =====

        // Первые три случая в каждом месте идут в лог, дальше — молча.
        // The first three per place are logged, the rest are not.
        private static readonly Dictionary<string, int> caughtCount = new Dictionary<string, int>();

        /// <summary>
        /// Counts per call site and logs only the first three errors from each. The counter keeps
        /// growing silently after that, one dictionary entry per distinct where string.
        /// </summary>
        internal static void Caught(string where, Exception ex)
        {
            caughtCount.TryGetValue(where, out int seen);
            caughtCount[where] = seen = seen + 1;
            if (seen <= 3) Log.LogError($"{where} (ошибка {seen}): {ex}");
        }

        /// <summary>
        /// A new toast replaces any toast still showing, and its timer starts over.
        /// </summary>
        internal static void Toast(string text, float seconds)
        {
            toastText = text;
            toastUntil = Time.unscaledTime + seconds;
        }

        internal static void StartSelected()
        {
            // Runner.Launch returns an error text, or null on success; only failures are shown to
            // the player.
            string error = Runner.Launch(PresetStore.Selected);
            if (error != null) Toast(error, 4f);
        }

        private void Update()
        {
            // Starts the frame's timing window, which is closed by Load.End at the end of Update.
            Load.NextFrame();
            long watch = Load.Begin();
            if (menuKey.Value.IsDown()) menu.Toggle();
            // Closes the menu before launching, so the preset starts with the window gone.
            if (startKey.Value.IsDown()) { menu.Close("запуск пресета"); StartSelected(); }
            MenuOpen = menu.Open;
            // Each subsystem has its own try, so one throwing every frame does not stop the
            // others. Its log output is capped by Caught.
            try { Mods.Tick(menu.Open); } catch (Exception e) { Caught("Update/Mods.Tick", e); }
            try { Runner.Tick(); } catch (Exception e) { Caught("Update/Runner.Tick", e); }
            try { GameSpeed.Tick(); } catch (Exception e) { Caught("Update/GameSpeed.Tick", e); }
            try { menu.Update(); } catch (Exception e) { Caught("Update/menu.Update", e); }
            // Icons load only while the open menu asks for them, which keeps the cost off normal
            // play.
            if (menu.Open && menu.WantsIcons)
                try { Icons.Pump(); } catch (Exception e) { Caught("Update/Icons", e); }
            try { CheckBindKeys(); } catch (Exception e) { Caught("Update/CheckBindKeys", e); }
            // Null when the HUD is off. DrawGui and the overlay check treat null as "nothing to
            // show".
            hudNow = showHud.Value ? Runner.HudLine() : null;
            toastNow = toastText != null && Time.unscaledTime < toastUntil;

            // Обёртка GUI включена, только пока окно открыто или есть что показать.
            // The GUI wrapper runs only while there is something to show.
            bool need = menu.Open || hudNow != null || toastNow;
            if (need != overlayOn) { overlayOn = need; overlay.enabled = need; }
            Load.End(watch);
        }

        // ===== GUI — всё, что рисует глобальный обработчик OnGUI =====

        internal void DrawGui()
        {
            // The open menu takes over the whole GUI, so the HUD and toast are hidden while it is
            // shown.
            if (menu.Open) { menu.Draw(); return; }
            if (hudNow == null && !toastNow) return;

            Theme.Ensure();
            // Plates stack downward from the top: the HUD first, then the toast below it at the y
            // that Plate returns.
            float y = Theme.Px(12f);
            if (hudNow != null) y = Plate(hudNow, Theme.Hud, hudWidth, y);
            if (toastNow) Plate(toastText, Theme.Toast, toastWidth, y);
        }

        /// <summary>
        /// Called by the overlay after drawing; it hands cursor handling to the menu.
        /// </summary>
        internal void AfterFrame() => menu.KeepCursor();

        /// <summary>
        /// The width is the measured text plus 48 scaled pixels of padding, centered and rounded to
        /// whole pixels. It returns y plus the 36 px height plus an 8 px gap, so the HUD at 12 puts
        /// the toast at 56, in Theme.Px units.
        /// </summary>
        private static float Plate(string text, GUIStyle style, TextWidth measured, float y)
        {
            float w = measured.Of(text, style) + Theme.Px(48f);
            float h = Theme.Px(36f);
            var rect = new Rect(Mathf.Round((Screen.width - w) / 2f), y, w, h);
            GUI.Box(rect, GUIContent.none, Theme.Pill);
            GUI.Label(rect, text, style);
            return y + h + Theme.Px(8f);
        }
    }
}
