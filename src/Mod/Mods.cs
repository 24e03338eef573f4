/*
 * Runs built-in copies of two gameplay mods, a hit counter and an incoming-damage multiplier,
 * inside this plugin. Start loads each wanted mod unless BepInEx already loaded its standalone
 * plugin under the same GUID, then adds a ModsOverlay to the host and shows a toast naming any
 * standalone files it found. Each mod's Init binds its settings in the standalone mod's own config
 * file and installs its Harmony patches. Tick polls the mods' hotkeys and turns the overlay on
 * only while a mod wants to draw. The overlay's OnGUI then paints both mods on repaint events.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Encore
{
    internal static class Mods
    {
        /// <summary>
        /// Stays null until Start runs, so Tick checks it before touching it.
        /// </summary>
        private static ModsOverlay overlay;
        /// <summary>
        /// Mirrors overlay.enabled, so the component is only written when the wanted state actually
        /// changes.
        /// </summary>
        private static bool drawing;

        // A standalone copy of a mod that is already loaded wins, and the
        // built-in copy of it stays off.
        internal static void Start(GameObject host, bool wantHitCounter, bool wantDoubleDamage)
        {
            // Collects the file names of standalone mods that blocked a built-in copy, for the
            // single toast below.
            List<string> leftovers = new List<string>();
            if (wantHitCounter) Load("Hit Counter", HitCounterMod.OldGuid, "HitCounter.dll", HitCounterMod.Init, leftovers);
            if (wantDoubleDamage) Load("Always Double Incoming Damage", DoubleDamageMod.OldGuid, "AlwaysDoubleDamage.dll", DoubleDamageMod.Init, leftovers);
            // Added after both loads. Its Awake leaves it disabled until Tick finds something to
            // draw.
            overlay = host.AddComponent<ModsOverlay>();
            if (leftovers.Count > 0)
            {
                string names = string.Join(", ", leftovers.ToArray());
                Plugin.Toast(L.T(
                    "Encore: отдельный мод уже стоит (" + names + ") — встроенная копия выключена. Уберите его из plugins, чтобы пользоваться встроенной.",
                    "Encore: the standalone mod is still installed (" + names + ") — the built-in copy is off. Remove it from plugins to use the built-in one."),
                    12f);
            }
        }

        /// <summary>
        /// Each mod loads inside its own try, so one failing Init is logged and neither stops the
        /// other mod nor aborts Start. When the standalone plugin is present, init is skipped, so
        /// that mod's Active flag stays false and its Tick, Draw and WantsDraw do nothing.
        /// </summary>
        private static void Load(string title, string oldGuid, string oldFile, Action init, List<string> leftovers)
        {
            try
            {
                if (OldPluginLoaded(oldGuid))
                {
                    Plugin.Log.LogWarning(title + ": отдельный мод " + oldGuid + " уже загружен — встроенная копия выключена (уберите " + oldFile + ").");
                    leftovers.Add(oldFile);
                    return;
                }
                init();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(title + ": не запустился: " + ex);
            }
        }

        /// <summary>
        /// Looks the GUID up in the chainloader's loaded plugins. Any exception during the lookup
        /// counts as not loaded.
        /// </summary>
        private static bool OldPluginLoaded(string guid)
        {
            try
            {
                Dictionary<string, PluginInfo> infos = Chainloader.PluginInfos;
                PluginInfo info;
                return infos != null && infos.TryGetValue(guid, out info) && info != null;
            }
            catch (Exception) { return false; }
        }

        // The standalone mods' own config file.
        internal static ConfigFile OpenConfig(string guid, string name)
        {
            // Points at the config file the standalone plugin would use, named after its GUID in
            // the BepInEx config folder. The built-in copy therefore shares its settings, and with
            // saveOnInit set to true the file is written on creation.
            return new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, guid + ".cfg"), true, new BepInPlugin(guid, name, "1.0.2"));
        }

        internal static void Patch(Type patches, string title)
        {
            // Harmony ID is built from the title, so both hit counter patch classes share one ID.
            // A failure is only logged, and callers still mark their mod Active afterwards.
            try { new Harmony("elratra.encore." + title).CreateClassProcessor(patches).Patch(); }
            catch (Exception ex) { Plugin.Log.LogError(title + ": перехват " + patches.Name + " не встал: " + ex.Message); }
        }

        /// <summary>
        /// Hotkeys are only polled while the menu is closed. The overlay's visibility is updated on
        /// every call either way.
        /// </summary>
        internal static void Tick(bool menuOpen)
        {
            if (!menuOpen)
            {
                HitCounterMod.Tick();
                DoubleDamageMod.Tick();
            }

            // Each WantsDraw checks Active first, so a mod that never initialised never reads its
            // unbound config entries here.
            bool want = HitCounterMod.WantsDraw || DoubleDamageMod.WantsDraw;
            if (overlay != null && want != drawing)
            {
                drawing = want;
                overlay.enabled = want;
            }
        }
    }

    // Enabled only while one of the mods has something to show.
    internal sealed class ModsOverlay : MonoBehaviour
    {
        /// <summary>
        /// Starts disabled so OnGUI costs nothing until Tick enables it. useGUILayout false skips
        /// the layout pass, since drawing uses fixed rectangles.
        /// </summary>
        void Awake()
        {
            useGUILayout = false;
            enabled = false;
        }

        void OnGUI()
        {
            // Only repaint events draw, so the boxes are painted once per frame rather than once
            // for every input and layout event.
            if (Event.current.type != EventType.Repaint) return;
            HitCounterMod.Draw();
            DoubleDamageMod.Draw();
        }
    }

    internal static class HitCounterMod
    {
        /// <summary>
        /// Set last in Init, after the config entries exist. Every other member tests it before
        /// reading them.
        /// </summary>
        internal static bool Active;
        internal static int HitCount;
        /// <summary>
        /// Nesting depth of the patched five-argument TakeDamage. It is raised in that method's
        /// prefix and lowered on exit.
        /// </summary>
        internal static int NormalDepth;
        /// <summary>
        /// Nesting depth of DoSpecialDamage. When it is above zero, the next hit is passed to the
        /// filter as special.
        /// </summary>
        internal static int SpecialDepth;
        /// <summary>
        /// Name of the source object of the outermost TakeDamage call, used only in log lines. It
        /// is null outside any call.
        /// </summary>
        internal static string NormalSource;
        private static readonly HitFilter filter = new HitFilter();
        private static ConfigEntry<KeyboardShortcut> resetKey;
        private static ConfigEntry<bool> showCounter;
        private static GUIStyle style;
        /// <summary>
        /// Starts at -1 so the first Draw always builds shownText.
        /// </summary>
        private static int shownCount = -1;
        private static string shownText;

        internal const string OldGuid = "galnenix.silksong.hitcounter";

        internal static bool WantsDraw { get { return Active && showCounter.Value; } }

        internal static void Init()
        {
            ConfigFile cfg = Mods.OpenConfig(OldGuid, "Hit Counter");
            resetKey = cfg.Bind("Controls", "ResetKey", new KeyboardShortcut(KeyCode.P), "Reset the hit counter.");
            showCounter = cfg.Bind("Display", "ShowCounter", true, "Display the hit counter.");

            // HitCount is zeroed here and in Tick because Reset clears only the nesting state and
            // the filter.
            HitCount = 0;
            Reset();
            Mods.Patch(typeof(HitCounterNormalContext), "hitcounter");
            Mods.Patch(typeof(HitCounterSpecialContext), "hitcounter");
            Mods.Patch(typeof(HitCounterTakeHealth), "hitcounter");
            // Active is raised only after the three Patch calls, even if one of them failed and
            // was logged.
            Active = true;
            Plugin.Log.LogInfo("Hit Counter 1.1.4 (встроен в Encore): сброс — " + resetKey.Value + ", счётчик " + (showCounter.Value ? "виден" : "скрыт"));
        }

        /// <summary>
        /// Clears nesting depths, the remembered source and the filter state, but never the count
        /// itself.
        /// </summary>
        internal static void Reset()
        {
            NormalDepth = 0;
            SpecialDepth = 0;
            NormalSource = null;
            filter.Reset();
        }

        internal static void Tick()
        {
            if (!Active) return;
            if (resetKey.Value.IsDown())
            {
                HitCount = 0;
                Reset();
                Plugin.Log.LogInfo("Hit counter reset.");
            }
        }

        /// <summary>
        /// A hit counts as special when it arrives while DoSpecialDamage is on the stack. Hits the
        /// filter rejects are logged as merged and leave HitCount unchanged.
        /// </summary>
        internal static void OnHit(float now)
        {
            bool special = SpecialDepth > 0;
            if (!filter.ShouldCount(now, special))
            {
                Plugin.Log.LogInfo(special ? "[HC] merged special tick" : "[HC] merged cross-path normal tail; source=" + (NormalSource ?? "<direct>"));
                return;
            }

            HitCount++;
            Plugin.Log.LogInfo(special ? "[HC] +1 special attack; total=" + HitCount : "[HC] +1 normal attack; source=" + (NormalSource ?? "<direct>") + "; total=" + HitCount);
        }

        internal static void Draw()
        {
            if (!Active || !showCounter.Value) return;

            // The style is built lazily because GUI.skin can only be read inside OnGUI.
            if (style == null)
            {
                style = new GUIStyle(GUI.skin.box);
                style.fontSize = 20;
                style.fontStyle = FontStyle.Bold;
                style.alignment = TextAnchor.MiddleCenter;
                style.normal.textColor = Color.white;
            }

            // The label string is rebuilt only when the count changes, so a repaint does not
            // allocate a new string.
            if (shownCount != HitCount)
            {
                shownCount = HitCount;
                shownText = "HITS: " + HitCount;
            }
            // A 190 by 44 box, 12 pixels in from the top-right corner of the screen.
            GUI.Box(new Rect(Screen.width - 190 - 12, 12, 190, 44), shownText, style);
        }
    }

    // Tracks the nesting of the five-argument HeroController.TakeDamage and
    // remembers the source object of the hit.
    [HarmonyPatch]
    internal static class HitCounterNormalContext
    {
        /// <summary>
        /// Finds the TakeDamage overload with five parameters whose first is a GameObject by
        /// reflection, searching public and non-public instance methods. If none matches, the
        /// thrown exception is caught and logged by Mods.Patch, and this patch is not installed.
        /// </summary>
        static System.Reflection.MethodBase TargetMethod()
        {
            System.Reflection.MethodInfo[] methods = typeof(HeroController).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "TakeDamage") continue;
                System.Reflection.ParameterInfo[] parameters = methods[i].GetParameters();
                if (parameters.Length == 5 && parameters[0].ParameterType == typeof(GameObject)) return methods[i];
            }
            throw new System.MissingMethodException("HeroController.TakeDamage(GameObject, ..., ..., ..., ...) not found");
        }

        [HarmonyPrefix]
        static void Prefix(object[] __args)
        {
            HitCounterMod.NormalDepth++;
            GameObject source = null;
            // The first argument is the source object. A non-GameObject or null argument is
            // recorded as "<null>".
            if (__args != null && __args.Length > 0) source = __args[0] as GameObject;
            HitCounterMod.NormalSource = source != null ? source.name : "<null>";
        }

        [HarmonyPostfix]
        static void Postfix() { Leave(); }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null) Leave();
            return __exception;
        }

        /// <summary>
        /// Depth never drops below zero. The source is forgotten only when the outermost call ends,
        /// so nested calls keep the outer source.
        /// </summary>
        static void Leave()
        {
            if (HitCounterMod.NormalDepth > 0) HitCounterMod.NormalDepth--;
            if (HitCounterMod.NormalDepth == 0) HitCounterMod.NormalSource = null;
        }
    }

    /// <summary>
    /// Only depth is tracked. It is lowered on a normal return or on an exception, and never below
    /// zero.
    /// </summary>
    [HarmonyPatch(typeof(HeroController), "DoSpecialDamage")]
    internal static class HitCounterSpecialContext
    {
        [HarmonyPrefix]
        static void Prefix() { HitCounterMod.SpecialDepth++; }

        [HarmonyPostfix]
        static void Postfix()
        {
            if (HitCounterMod.SpecialDepth > 0) HitCounterMod.SpecialDepth--;
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception)
        {
            if (__exception != null && HitCounterMod.SpecialDepth > 0) HitCounterMod.SpecialDepth--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(PlayerData), "TakeHealth", new Type[] { typeof(int), typeof(bool), typeof(bool) })]
    internal static class HitCounterTakeHealth
    {
        // True while a counted TakeHealth is running, so a TakeHealth call made inside it is not
        // counted a second time.
        private static bool inside;

        [HarmonyPrefix]
        static void Prefix(int amount, out bool __state)
        {
            __state = false;
            if (inside || amount <= 0) return;
            inside = true;
            __state = true;
            // Real time since startup is used as the timestamp, so it is unaffected by game time
            // scaling or pauses.
            HitCounterMod.OnHit(UnityEngine.Time.realtimeSinceStartup);
        }

        [HarmonyPostfix]
        static void Postfix(bool __state)
        {
            if (__state) inside = false;
        }

        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, bool __state)
        {
            // Clears the reentry flag when the counted call throws, since the postfix does not run
            // then.
            if (__exception != null & __state) inside = false;
            return __exception;
        }
    }

    internal static class DoubleDamageMod
    {
        internal static bool Active;
        internal static bool IsEnabled;
        private static ConfigFile cfg;
        private static ConfigEntry<int> multiplier;
        private static ConfigEntry<bool> enabledEntry;
        private static ConfigEntry<KeyboardShortcut> toggleKey;
        private static ConfigEntry<bool> showStatus;
        private static float notificationUntil;

        internal static int Multiplier { get { return multiplier.Value; } }

        internal const string OldGuid = "galnenix.silksong.alwaysdoubleincoming";

        /// <summary>
        /// True only for three seconds after Init or after the last toggle, and only when
        /// ShowStatus is on.
        /// </summary>
        internal static bool WantsDraw
        {
            get { return Active && showStatus.Value && UnityEngine.Time.realtimeSinceStartup <= notificationUntil; }
        }

        internal static void Init()
        {
            cfg = Mods.OpenConfig(OldGuid, "Always Double Incoming Damage");
            multiplier = cfg.Bind("Damage", "Multiplier", 2, "Incoming damage multiplier when enabled.");
            enabledEntry = cfg.Bind("Damage", "Enabled", false, "Whether extra incoming damage is enabled.");
            toggleKey = cfg.Bind("Controls", "ToggleKey", new KeyboardShortcut(KeyCode.Quote), "Key to toggle extra incoming damage.");
            showStatus = cfg.Bind("Display", "ShowStatus", true, "Show ON/OFF notification.");

            // The saved Enabled setting decides the starting state, and the status box is shown
            // for three seconds after load.
            IsEnabled = enabledEntry.Value;
            notificationUntil = UnityEngine.Time.realtimeSinceStartup + 3f;
            Mods.Patch(typeof(DoubleDamageTakeHealth), "doubledamage");
            Active = true;
            Plugin.Log.LogInfo("Always Double Incoming Damage 1.7.0 (встроен в Encore): включён=" + IsEnabled + ", клавиша " + toggleKey.Value);
        }

        /// <summary>
        /// Each press flips the state, writes it to the Enabled entry and saves the file, so the
        /// choice outlasts a restart. The press also restarts the three-second status display.
        /// </summary>
        internal static void Tick()
        {
            if (!Active || !toggleKey.Value.IsDown()) return;

            IsEnabled = !IsEnabled;
            enabledEntry.Value = IsEnabled;
            cfg.Save();
            notificationUntil = UnityEngine.Time.realtimeSinceStartup + 3f;
            Plugin.Log.LogInfo("Always Double Incoming Damage: " + (IsEnabled ? "ON" : "OFF"));
        }

        internal static void Draw()
        {
            if (!Active || !showStatus.Value || UnityEngine.Time.realtimeSinceStartup > notificationUntil) return;
            // A 245 by 34 box in the top-left corner, with text from DamageMath.StatusText.
            UnityEngine.GUI.Box(new UnityEngine.Rect(12f, 12f, 245f, 34f), DamageMath.StatusText(IsEnabled, multiplier.Value));
        }
    }

    [HarmonyPatch(typeof(PlayerData), "TakeHealth", new Type[] { typeof(int), typeof(bool), typeof(bool) })]
    internal static class DoubleDamageTakeHealth
    {
        // Guards against reentry as in the hit counter, so a TakeHealth call nested inside a
        // multiplied one is not multiplied again.
        private static bool inside;

        [HarmonyPrefix]
        static void Prefix(ref int amount, out bool __state)
        {
            __state = false;
            if (!DoubleDamageMod.IsEnabled || inside || amount <= 0) return;
            inside = true;
            __state = true;
            amount = DamageMath.Multiply(amount, DoubleDamageMod.Multiplier);
        }

        [HarmonyPostfix]
        static void Postfix(bool __state)
        {
            if (__state) inside = false;
        }

        // Clears the flag whenever this call set it. After a normal return the postfix has already
        // cleared it, so clearing it again changes nothing.
        [HarmonyFinalizer]
        static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) inside = false;
            return __exception;
        }
    }
}
