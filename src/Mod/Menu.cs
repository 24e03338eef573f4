/*
 * Draws the mod's whole settings window each frame with Unity's immediate-mode GUI, in a fixed
 * 1700 by 968 window space that R places centred on the screen. Toggle, Show and Close open and
 * shut it: Show saves the cursor state and blocks the hero's input through SyncBlocker, and Close
 * gives both back. Draw then picks one of four tabs from the showStats, showBosses and showBuild
 * flags. Several things persist from frame to frame: scroll positions, text-field buffers, fold
 * sets, armed-confirm timers, and cached summary and statistics strings that are rebuilt only when
 * their inputs change. Edits go through PresetStore or Build, and the footer's status line reports
 * the last result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using UnityEngine;
using static Encore.Theme;

namespace Encore
{
    // The whole window. Each frame is drawn from scratch at a size scaled to the
    // screen.
    internal sealed class Menu
    {
        // Two presses to delete.
        private const float DeleteConfirmSec = 3f;
        // The window fades in over this.
        private const float FadeSec = 0.12f;

        // The preset name field takes at most this many letters.
        private const int NameMaxLength = 40;

        // The text fields, found again by name.
        private const string NameField = "encore-name";
        /// <summary>
        /// EnterIn compares these names with GUI.GetNameOfFocusedControl, and the same strings go
        /// to GUI.SetNextControlName just before each field is drawn, so each name must be used in
        /// both places or Enter stops working for that field.
        /// </summary>
        private const string RandomField = "encore-random";
        private const string SeedField = "encore-seed";

        /// <summary>
        /// Only Show and Close(string) change this flag. Toggle, Close, Update and KeepCursor read
        /// it, but Draw itself does not check it.
        /// </summary>
        internal bool Open;

        /// <summary>
        /// One scroll position per list, kept across frames. RollRandom, PastePreset, AddBoss and
        /// the view toggle reset or move them directly.
        /// </summary>
        private Vector2 scrollPresets;
        private Vector2 scrollEntries;
        private Vector2 scrollCatalog;

        /// <summary>
        /// Show loads it from PresetStore.Data.RandomSeedTyped, and DrawSeedRow sets it whenever
        /// the seed field's text changes. RollRandom reuses the field's text only while this is
        /// true.
        /// </summary>
        private bool seedTyped;

        /// <summary>
        /// The preset whose name is loaded into nameEdit. When the selection moves to another
        /// preset, DrawPresets reloads nameEdit from it, so unapplied typing for the old preset is
        /// dropped.
        /// </summary>
        private Preset nameEditFor;
        /// <summary>
        /// The first Delete press stores the preset here along with a deadline. The button counts
        /// as armed only for that same preset and before the deadline. Example: a press at 10.0 s
        /// of unscaled time arms it until 13.0 s.
        /// </summary>
        private Preset deleteArmed;
        private float deleteArmedUntil;

        /// <summary>
        /// Set from Time.unscaledTime in Show, and Draw derives fade from it. Because the time is
        /// unscaled, the fade still runs when the game's time scale is changed.
        /// </summary>
        private float openedAt;
        // The summary text is rebuilt only when the counts or the language change.
        private string summaryText;
        /// <summary>
        /// The counts and language that the cached summaryText was built for. Summary compares all
        /// three before it reuses the text.
        /// </summary>
        private int summaryBosses;
        private int summaryBenches;
        private bool summaryRu;

        /// <summary>
        /// The cursor state captured in Show before KeepCursor starts overriding it. Close writes
        /// it back.
        /// </summary>
        private bool cursorWasVisible;
        private CursorLockMode cursorWasLocked;
        /// <summary>
        /// The hero that currently has this Menu registered as an input blocker, or null.
        /// SyncBlocker keeps it equal to the live hero while the window is open and clears it when
        /// the window is closed.
        /// </summary>
        private HeroController blockedHero;

        /// <summary>
        /// Makes the catalog timing line appear in the log on the first Show only. Later opens
        /// still rebuild the catalog but log nothing about it.
        /// </summary>
        private bool catalogReported;
        /// <summary>
        /// Tab flags. DrawTabs sets at most one of showStats, showBosses and showBuild, and all
        /// three false means the Presets tab.
        /// </summary>
        private bool showBosses;
        private Vector2 scrollBosses;
        /// <summary>
        /// Mode of the Bosses tab: true groups fights under each preset, false shows one merged row
        /// per boss through DrawAllBosses.
        /// </summary>
        private bool byPreset;

        // --- Boss settings layout ---
        private const float PresetHeadH = 44f;
        private const float PresetMsgH = 38f;
        /// <summary>
        /// Sizes for the chance rows: the label width given to Stepper, the ±1 and ±5 buttons, the
        /// value cell between them, the gap between groups, and the "As in game" button.
        /// </summary>
        private const float ChLabelW = 104f;
        private const float ChBtnW = 32f;
        private const float ChBtnGap = 3f;
        private const float ChValW = 58f;
        private const float ChGroupGap = 14f;
        private const float ChAsIsW = 140f;
        private const float ChAsIsX = 200f;    // past the "Summons" label's column

        /// <summary>
        /// Height of a boss block's first row, which holds the number, the name, the phase buttons
        /// and the full-health toggle. Extra rows are added below it by ExtraHeight.
        /// </summary>
        private const float BossSetRowH = 54f;

        /// <summary>
        /// These feed the BossLayout filled in DrawBosses and DrawAllBosses. fullX is derived from
        /// BossFullW so the full-health button sits against the right edge.
        /// </summary>
        private const float BossBtnH = 34f;
        private const float BossBtnGap = 8f;
        private const float BossAllW = 100f;
        private const float BossNumW = 64f;
        private const float BossFullW = 250f;
        private const float BossNameW = 400f;
        private const float BossCountW = 110f;
        private const float BossArrowW = 44f;

        /// <summary>
        /// Widths for a summon row in DrawSummons. "As in game" uses SumVanillaW, the zero choice
        /// uses SumOffW and every other number uses SumNumW.
        /// </summary>
        private const float SumRowH = 42f;
        private const float SumLabelW = 130f;
        private const float SumVanillaW = 130f;
        private const float SumNumW = 64f;
        private const float SumOffW = 90f;
        private const float SumGroupGap = 28f;

        /// <summary>
        /// The health row drawn by DrawHp: row height and text-field width.
        /// </summary>
        private const float HpRowH = 42f;
        private const float HpFieldW = 110f;

        // A boss's moves: one button each, wrapped onto lines of this many.
        private const int AtkPerLine = 5;
        /// <summary>
        /// Columns of one kind in the summon health row: name label, field, vanilla value in
        /// brackets, then a gap. Each kind advances 172 + 80 + 50 + 14 units plus the shared button
        /// gap.
        /// </summary>
        private const float SumHpLabelW = 172f;
        private const float SumHpFieldW = 80f;
        private const float SumHpHintW = 50f;
        private const float SumHpGroupGap = 14f;

        // --- Build view ---
        private bool showBuild;

        /// <summary>
        /// Window-space corners of the thorn border drawn by DrawThornFrame on the Bindings tab.
        /// </summary>
        private const float FrameX0 = 40f, FrameY0 = 142f, FrameX1 = 1660f, FrameY1 = 888f;
        /// <summary>
        /// RefK scales reference coordinates into window units through RX, RM and RY. FrameK scales
        /// the border textures' own pixel sizes.
        /// </summary>
        private const float RefK = 0.862f;
        private const float FrameK = 0.829f;
        /// <summary>
        /// RX maps reference x 110 onto LeftAt and RM maps 1050 onto MidAt. Example: RX(215) = 70 +
        /// 105 × 0.862 ≈ 160.5.
        /// </summary>
        private const float LeftAt = 70f;
        private const float MidAt = 956f;
        /// <summary>
        /// Window x of the two vertical dividers, and the left edge and width of the info pane
        /// title.
        /// </summary>
        private const float DivX1 = 650f;
        private const float DivX2 = 1262f;
        private const float InfoX = 1286f;
        private const float InfoW = 352f;
        /// <summary>
        /// Square sizes in window units for binding, crest, slot and tool tiles. TileGap is the
        /// space between tiles in crest and tool grids.
        /// </summary>
        private const float BindD = 92f;
        private const float CrestD = 66f;
        private const float SlotD = 70f;
        private const float ToolD = 52f;
        private const float TileGap = 8f;
        private const float BuildBtnGap = 10f;

        /// <summary>
        /// Tile kinds. Tile records them on hover, and Describe switches on them. The value 0 is
        /// reserved to mean that nothing is hovered this frame.
        /// </summary>
        private const int KindBinding = 1;
        private const int KindSkill = 2;
        private const int KindGear = 3;
        private const int KindCloak = 4;
        private const int KindSpecial = 5;
        private const int KindCrest = 6;
        private const int KindSlot = 7;
        private const int KindTool = 8;

        /// <summary>
        /// DrawBuild clears hoverKind, and Tile sets these for the tile under the mouse. After all
        /// tiles are drawn a nonzero hover is copied into selKind and selIndex, so the info pane
        /// keeps describing the last tile the mouse was over.
        /// </summary>
        private int hoverKind;
        private int hoverIndex;
        private int selIndex;

        /// <summary>
        /// Values for Tile's look argument. LookRing draws a soft disc and ring behind the icon,
        /// LookBoard draws the given board texture, and LookBare draws only a faint hover disc.
        /// </summary>
        private const int LookRing = 0;
        private const int LookBoard = 1;
        private const int LookBare = 2;

        /// <summary>
        /// The cache key for pickList. DrawCrests refetches the tool list when this is unset, when
        /// the slot type differs, or when the list is more than a second old.
        /// </summary>
        private ToolItemType pickType;
        private bool pickHas;

        // --- Window layout ---
        private const float WinW = 1700f;
        /// <summary>
        /// Window size and the layout grid that all of these are measured in, before R scales them.
        /// </summary>
        private const float WinH = 968f;
        private const float Pad = 28f;
        private const float Top = 140f;
        private const float TabsY = 104f;
        private const float TabH = 30f;
        private const float TabW = 200f;
        private const float TabGap = 8f;
        /// <summary>
        /// Must equal the number of cases DrawTabs gives names to: 0 through 3.
        /// </summary>
        private const int TabCount = 4;
        private const float Foot = 46f;
        private const float FootPad = 84f;
        private const float RuleInset = 10f;
        private const float Col1W = 400f;
        private const float Col2W = 760f;
        private const float Gap = 20f;
        private const float Col1X = 28f;
        private const float Col2X = 448f;
        private const float Col3X = 1228f;
        private const float Col3W = 444f;
        private const float ColH = 734f;
        private const float Inner = 16f;
        /// <summary>
        /// Top of every list area, just below the heading rule that Panel draws at 182.
        /// </summary>
        private const float ListTop = 192f;
        private const float PresetRowH = 38f;
        private const float EntryRowH = 40f;
        private const float BossRowH = 34f;
        private const float ButtonH = 38f;
        private const float ChipW = 128f;
        private const float IconGap = 6f;
        private const float StartW = 290f;
        private const float CloseW = 230f;
        private const float HitlessW = 370f;
        private const float StopW = 210f;
        private const float PhaseTagW = 170f;
        /// <summary>
        /// Shown in place of every boss name in DrawEntries while a preset is hidden.
        /// </summary>
        private const string HiddenName = "? ? ?";

        /// <summary>
        /// The screen position of the window's top-left corner. Draw recomputes it each frame so
        /// the window stays centred after a resolution change, and R adds it to every rectangle.
        /// </summary>
        private float originX;
        private float originY;
        /// <summary>
        /// Opacity from 0 to 1 over the first FadeSec after opening. Tint and every hand-set
        /// GUI.color multiply by it.
        /// </summary>
        private float fade;

        // --- Statistics view ---
        private const float StatsW = 1224f;
        /// <summary>
        /// Sizes for the statistics tab. StatColumns must match the length of StatColW, the cases
        /// of ColumnTitle and the five cells made by Cells.
        /// </summary>
        private const float TotalsH = 36f;
        private const float StatHeadH = 28f;
        private const float ResetW = 340f;
        private const int StatColumns = 5;

        /// <summary>
        /// Flag for the Statistics tab. That tab still draws the preset list on the left, and then
        /// DrawStats takes the place of the entries and catalog panels.
        /// </summary>
        private bool showStats;
        /// <summary>
        /// Cache keys for EnsureStats: the preset, language and hidden flag whose rows are built.
        /// RollRandom sets statsFor to null to force a rebuild.
        /// </summary>
        private Preset statsFor;
        private bool statsRu;
        private bool statsHidden;
        private Vector2 scrollStats;
        /// <summary>
        /// Deadline of the armed "reset all statistics" button, using the same two-press pattern
        /// and time window as Delete.
        /// </summary>
        private float resetArmedUntil;

        /// <summary>
        /// Bound to the menu key, presumably. Close passes a reason string that only ends up in the
        /// log line.
        /// </summary>
        internal void Toggle()
        {
            if (Open) Close("клавиша");
            else Show();
        }

        /// <summary>
        /// Opening resets status, stamps the fade start, rebuilds the boss catalog, reloads the
        /// random-roll buffers from stored data, saves the cursor, and blocks the hero.
        /// </summary>
        private void Show()
        {
            Open = true;
            status = "";
            openedAt = Time.unscaledTime;
            // Stopwatch ticks taken around Runner.Catalog, for the one-time timing log.
            long started = Stopwatch.GetTimestamp();
            catalog = Runner.Catalog();
            if (!catalogReported)
            {
                catalogReported = true;
                Plugin.Log.LogInfo("Окно: список боссов (" + catalog.Count
                    + ") собран за " + Load.Ms(Stopwatch.GetTimestamp() - started) + " мс");
            }

            // Buffers are reloaded from PresetStore.Data so text left from a previous opening is
            // dropped. Clearing hpEdit and shpEdit makes the health fields show stored values
            // again.
            randomEdit = Digits(PresetStore.Data.RandomCount);
            hpEdit.Clear();
            shpEdit.Clear();
            seedEdit = PresetStore.Data.RandomSeed;
            seedTyped = PresetStore.Data.RandomSeedTyped;

            // Captured before anything below changes the cursor, since KeepCursor will force it
            // free and visible on every Draw.
            cursorWasVisible = Cursor.visible;
            cursorWasLocked = Cursor.lockState;
            // The window that takes the mouse also keeps Hornet still.
            SyncBlocker();
            Plugin.Log.LogInfo("Окно открыто (" + Plugin.MenuKeyName
                + ", Esc или кнопка «Закрыть» закроют его)"
                + (blockedHero != null ? ", управление Хорнет заблокировано" : ", Хорнет ещё нет"));
        }

        /// <summary>
        /// The footer's Close button uses this overload.
        /// </summary>
        internal void Close() { Close("кнопка"); }

        internal void Close(string why)
        {
            // If the window is already closed, the blocker is still resynced, and returning here
            // avoids restoring a cursor state that was saved for an earlier opening.
            if (!Open)
            {
                SyncBlocker();
                return;
            }
            Open = false;
            SyncBlocker();
            // Closing gives back the cursor as it was before the window opened.
            Cursor.visible = cursorWasVisible;
            Cursor.lockState = cursorWasLocked;
            Plugin.Log.LogInfo("Окно закрыто (" + why + "), управление Хорнет возвращено");
        }

        // Hornet takes no input while this window is open. A destroyed hero
        // compares equal to null, so a stale reference is dropped first.
        private void SyncBlocker()
        {
            // The target is the live hero while open and null otherwise. Unity's == treats a
            // destroyed object as null, so the next line swaps such a stale reference for a real
            // null. Without it, RemoveInputBlocker would be called on a destroyed hero after a
            // scene change.
            var hero = Open ? HeroController.SilentInstance : null;
            if (blockedHero == null) blockedHero = null;
            // When the target is unchanged nothing happens, so calling this every frame registers
            // the blocker only once. Otherwise the old hero is released before the new one is
            // blocked.
            if (blockedHero == hero) return;
            if (blockedHero != null) blockedHero.RemoveInputBlocker(this);
            blockedHero = hero;
            if (blockedHero != null) blockedHero.AddInputBlocker(this);
        }

        /// <summary>
        /// Esc closes the window. The resync on every frame blocks a hero that spawns after the
        /// window opened, and releases one that was replaced.
        /// </summary>
        internal void Update()
        {
            if (Open && Input.GetKeyDown(KeyCode.Escape)) Close("Esc");
            SyncBlocker();
        }

        // While the window is open the cursor stays free and shown.
        internal void KeepCursor()
        {
            // Draw calls this each frame, so the free, visible cursor is applied again every frame
            // for as long as the window is open.
            if (!Open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// PresetStore.Rename returns false when it refuses the name, and the status line then says
        /// why. Either way nameEdit is reset to preset.Name, so the field shows the name actually
        /// stored.
        /// </summary>
        private void ApplyName(Preset preset)
        {
            if (PresetStore.Rename(preset, nameEdit)) status = "";
            else status = L.T("Имя пустое или уже занято", "Name is empty or already used");
            nameEdit = preset.Name;
        }

        /// <summary>
        /// Builds the random preset: read and clamp the count, build candidates from the pool,
        /// settle the seed, pick, store it through PresetStore.SetRandom, then report the result
        /// and log it.
        /// </summary>
        private void RollRandom()
        {
            int required;
            // Empty or non-numeric text falls back to the stored count. Out-of-range values are
            // clamped, so "99" becomes RandomMax if that is lower. The field is then rewritten
            // with the clamped number.
            if (!int.TryParse(randomEdit, out required)) required = PresetStore.Data.RandomCount;
            required = Mathf.Clamp(required, PresetStore.RandomMin, PresetStore.RandomMax);
            randomEdit = Digits(required);

            string pool = PresetStore.Data.RandomPool;
            // Pool.Build filters the catalog by the pool setting. An empty result stops here with
            // a message that says whether the catalog itself is empty.
            var candidates = Pool.Build(pool, catalog);
            if (candidates.Count == 0)
            {
                status = catalog.Count == 0
                    ? L.T("Список боссов GoP пуст — собирать не из чего", "The GoP boss list is empty, nothing to pick from")
                    : L.T("В пуле нет боссов — собирать не из чего", "The pool has no bosses to pick from");
                return;
            }

            // A seed typed by hand rolls the same pick again; an empty field picks
            // its own and fills the field with it.
            string seedText = (seedEdit ?? "").Trim();
            // A seed counts as typed only when it is non-empty and was edited by the user.
            // Example: after a roll, the field holds a generated seed with seedTyped false, so the
            // next roll makes a fresh seed unless the user edits the field first.
            bool typed = seedText.Length > 0 && seedTyped;
            if (!typed) seedText = Seed.Make();
            seedEdit = seedText;
            seedTyped = typed;

            // The seed text is hashed into the generator's start value. The same text, count and
            // candidate list therefore feed Randomizer.Pick the same input.
            var rng = new Rng(Seed.Hash(seedText));
            var chosen = Randomizer.Pick(candidates, required, rng);
            // Stores the pick as the random preset, with bench spacing and the hide flag taken
            // from Plugin settings. It returns the preset used for the status text.
            var preset = PresetStore.SetRandom(chosen, Plugin.RandomBenchEvery, Plugin.RandomHideOrder,
                pool, seedText, typed);
            // The entry list scrolls back to the top and the preset list scrolls to the selection.
            // Clearing statsFor forces the statistics to rebuild, since the preset's contents
            // changed.
            scrollEntries = Vector2.zero;
            ScrollToSelectedPreset();
            statsFor = null;

            status = L.T("Собран пресет «", "Rolled preset “") + preset.Name + L.T("»: боссов ", "”: bosses ")
                + required + L.T(" · сид ", " · seed ") + seedText;
            // A hidden preset's order is also kept out of the log, which gets only "order hidden".
            string order = preset.Hidden ? L.T("порядок спрятан", "order hidden") : string.Join(" > ", chosen.ToArray());
            Plugin.Log.LogInfo("Случайный пресет (" + required + ", пул " + Pool.Normalize(pool)
                + ", сид " + seedText + (typed ? ", введён вручную" : "") + "): " + order);
        }

        private void ScrollToSelectedPreset()
        {
            // Puts the selected row at the top of the preset list. Example: index 5 with rows 38
            // units tall scrolls to Px(38) × 5.
            scrollPresets.y = Mathf.Max(0f, PresetStore.SelectedIndex * Px(PresetRowH));
        }

        private void TogglePool()
        {
            // The new pool value is saved right away, so the next roll and the label in
            // DrawSeedRow both read it.
            PresetStore.Data.RandomPool = Pool.Toggle(PresetStore.Data.RandomPool);
            PresetStore.Save();
        }

        /// <summary>
        /// Encodes the preset to a share string and puts it on the system clipboard. A failure
        /// while setting the clipboard becomes the status message instead.
        /// </summary>
        private void CopyPreset(Preset preset)
        {
            string text = Share.Encode(preset);
            try
            {
                GUIUtility.systemCopyBuffer = text;
                status = L.T("Строка скопирована — отправь её, друг нажмёт «Вставить»",
                    "String copied — send it, your friend presses Paste");
            }
            catch (Exception failure)
            {
                status = L.T("Не удалось скопировать: ", "Could not copy: ") + failure.Message;
            }
        }

        private void PastePreset()
        {
            // A failed clipboard read leaves text null, and TryDecode's reason then becomes the
            // status.
            string text = null;
            try { text = GUIUtility.systemCopyBuffer; }
            catch (Exception) { }

            Preset preset;
            string reason;
            if (!Share.TryDecode(text, out preset, out reason))
            {
                status = reason;
                return;
            }

            // Counts bosses that are not in this session's catalog. They are imported anyway, and
            // the count is only reported in the status.
            int unknown = 0;
            foreach (var entry in preset.Entries)
                if (!entry.IsRest && !catalog.Contains(entry.Boss)) unknown++;

            // ScrollToSelectedPreset and the entry scroll reset run after the import, so they act
            // on whatever PresetStore now has selected.
            var added = PresetStore.Import(preset);
            ScrollToSelectedPreset();
            scrollEntries = Vector2.zero;

            status = L.T("Добавлен «", "Added “") + added.Name + L.T("»: боссов ", "”: bosses ") + added.BossCount;
            if (unknown > 0) status += L.T(" · нет в GoP: ", " · not in GoP: ") + unknown;
        }

        /// <summary>
        /// Keeps only ASCII digits: "12a3" becomes "123", and "" or "x" become "". Callers parse
        /// the result, and an empty string then fails int.TryParse.
        /// </summary>
        private static string DigitsOnly(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text) if (c >= '0' && c <= '9') sb.Append(c);
            return sb.ToString();
        }

        // Enter is taken here, because inside a text field the application would
        // not see it. It applies a name typed by hand and rolls the random pick.
        private static bool EnterIn(string field)
        {
            // This must run before the named field is drawn in the same event. Use() consumes the
            // KeyDown so the field never sees Enter.
            var e = Event.current;
            bool pressed = e.type == EventType.KeyDown
                && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                && GUI.GetNameOfFocusedControl() == field;
            if (pressed) e.Use();
            return pressed;
        }

        /// <summary>
        /// The first press arms the delete for DeleteConfirmSec, and a second press within that
        /// time deletes. DrawPresets decides "armed", so a press on a different preset or after the
        /// deadline arms again instead of deleting.
        /// </summary>
        private void DeleteClicked(Preset preset, bool armed)
        {
            if (armed)
            {
                PresetStore.Delete(preset);
                deleteArmed = null;
            }
            else
            {
                deleteArmed = preset;
                deleteArmedUntil = Time.unscaledTime + DeleteConfirmSec;
            }
        }

        // Difficulty for a boss added from the list: the last one set in the preset.
        private void AddBoss(Preset preset, string boss)
        {
            // A new boss takes the difficulty of the preset's last non-bench entry. A preset with
            // no bosses, or only benches, falls back to "Attuned".
            string difficulty = "Attuned";
            foreach (var entry in preset.Entries)
                if (!entry.IsRest) difficulty = entry.Difficulty;
            preset.Entries.Add(new Entry { Boss = boss, Difficulty = difficulty });
            PresetStore.Save();
            // A y far past the end scrolls the list to its bottom, where the new entry lands. The
            // scroll view clamps the value itself.
            scrollEntries.y = 1000000f;
        }

        /// <summary>
        /// Callers pass indexes already checked against the list bounds. Each swap saves at once.
        /// </summary>
        private static void Swap(Preset preset, int a, int b)
        {
            var entry = preset.Entries[a];
            preset.Entries[a] = preset.Entries[b];
            preset.Entries[b] = entry;
            PresetStore.Save();
        }

        /// <summary>
        /// Bench entries get the difficulty too, since the loop does not skip them.
        /// </summary>
        private static void SetAll(Preset preset, string difficulty)
        {
            foreach (var entry in preset.Entries) entry.Difficulty = difficulty;
            PresetStore.Save();
        }

        /// <summary>
        /// The text is cached and rebuilt only when the boss count, bench count or language
        /// changes. Example in English: 7 bosses and 2 benches give "7 bosses  ·  2 benches". With
        /// no benches that part is left out.
        /// </summary>
        private string Summary(Preset preset)
        {
            int bosses = preset.BossCount;
            int benches = preset.Entries.Count - bosses;
            bool ru = L.IsRu;
            // summaryText starts null, so the first call always builds the text.
            if (summaryText != null && bosses == summaryBosses && benches == summaryBenches && ru == summaryRu)
            {
                return summaryText;
            }
            summaryBosses = bosses;
            summaryBenches = benches;
            summaryRu = ru;

            // Russian uses Plural's three forms, while English needs only singular and plural.
            string word = L.T(Plural(bosses, "босс", "босса", "боссов"), bosses == 1 ? "boss" : "bosses");
            string bench = L.T(Plural(benches, "скамейка", "скамейки", "скамеек"), benches == 1 ? "bench" : "benches");
            summaryText = bosses + " " + word;
            if (benches > 0) summaryText += "  ·  " + benches + " " + bench;
            return summaryText;
        }

        // Russian picks a noun form by the number's last digits.
        private static string Plural(int n, string one, string few, string many)
        {
            // Examples: 1, 21 and 101 give the first form; 2 to 4, 22 and 34 give the second; 0, 5
            // to 20, 111 and 25 give the third. 11 to 14 are checked before the last digit, so 12
            // takes the third form, not the second.
            int last = n % 10;
            int last2 = n % 100;
            if (last2 >= 11 && last2 <= 14) return many;
            if (last == 1) return one;
            if (last >= 2 && last <= 4) return few;
            return many;
        }

        // --- Boss settings view ---

        private void DrawBosses()
        {
            // The bosses panel spans the whole window width. The header buttons are laid out right
            // to left from its inner edge: Collapse, Expand, then the view toggle.
            float panelW = WinW - 2f * Pad;
            Panel(Pad, panelW, L.T("Настройки боссов", "Boss settings"));
            var presets = PresetStore.Data.Presets;
            float right = Pad + panelW - Inner;
            float foldW = 190f;
            float viewW = BossFullW;

            // Collapse works only on the current mode's set: whole presets in by-preset mode, or
            // the per-boss proxies otherwise. Expand clears both sets.
            if (GUI.Button(R(right - foldW, 149f, foldW, 28f), Theme.Caps(L.T("Свернуть все", "Collapse all")), Theme.GhostSmall))
            {
                if (byPreset)
                {
                    foreach (var preset in presets) foldedPresets.Add(preset);
                }
                else
                {
                    foreach (var proxy in proxies.Values) folded.Add(proxy);
                }
            }
            if (GUI.Button(R(right - 2f * foldW - 8f, 149f, foldW, 28f), Theme.Caps(L.T("Раскрыть все", "Expand all")), Theme.GhostSmall))
            {
                foldedPresets.Clear();
                folded.Clear();
            }
            string viewText = byPreset ? L.T("Вид: по пресетам", "View: by presets") : L.T("Вид: все боссы", "View: all bosses");
            // Switching views resets the shared scroll, since the two lists have different
            // heights.
            if (GUI.Button(R(right - 2f * foldW - 8f - 14f - viewW, 149f, viewW, 28f), Theme.Caps(viewText), Theme.TabActive))
            {
                byPreset = !byPreset;
                scrollBosses = Vector2.zero;
            }

            // Bottom of the list area in window units. The bosses tab has no buttons below its
            // list.
            float bottom = 858f;
            Rect view = R(Pad + 10f, ListTop, panelW - Gap, bottom - ListTop);
            if (presets.Count == 0)
            {
                GUI.Label(view, L.T("Пресетов нет.", "There are no presets."), Theme.SmallCenter);
                return;
            }
            if (!byPreset)
            {
                DrawAllBosses(view, presets);
                return;
            }

            var lay = new BossLayout();
            lay.rowH = Px(BossSetRowH);
            lay.sumH = Px(SumRowH);
            lay.hpH = Px(HpRowH);
            lay.headH = Px(PresetHeadH);
            lay.msgH = Px(PresetMsgH);
            float content = 0f;
            // Heights are summed first because BeginList needs the content height up front. The
            // sum must equal what DrawPresetGroup advances, or the scroll range will not fit the
            // content.
            foreach (var preset in presets)
                content += lay.headH + (foldedPresets.Contains(preset) ? 0f : PresetBodyHeight(preset, lay));

            // The width returned by BeginList already leaves room for the scrollbar when the
            // content is taller than the view.
            float width = BeginList(view, ref scrollBosses, content);
            lay.width = width;
            lay.numberW = Px(34f);
            lay.nameX = Px(90f);
            lay.countX = lay.nameX + Px(BossNameW);
            lay.buttonsX = lay.countX + Px(BossCountW);
            lay.btnH = Px(BossBtnH);
            lay.gap = Px(BossBtnGap);
            lay.fullW = Px(BossFullW);
            // The full-health button sits against the right edge, 14 units in. DrawHp places the
            // immortal toggle in the same column.
            lay.fullX = width - lay.fullW - Px(14f);

            float y = 0f;
            foreach (var preset in presets) y = DrawPresetGroup(preset, y, lay);
            GUI.EndScrollView();
        }

        /// <summary>
        /// Copies every per-fight setting except Boss and Difficulty, so a copied fight keeps its
        /// own boss and difficulty.
        /// </summary>
        private static void CopySettings(Entry from, Entry to)
        {
            to.Phase = from.Phase;
            to.Full = from.Full;
            to.Sum1 = from.Sum1;
            to.Sum2 = from.Sum2;
            to.Hp = from.Hp;
            to.Sh1 = from.Sh1;
            to.Sh2 = from.Sh2;
            to.Sh3 = from.Sh3;
            to.Imm = from.Imm;
            to.Sc1 = from.Sc1;
            to.Sc2 = from.Sc2;
            to.Sc3 = from.Sc3;
            to.Sp = from.Sp;
            to.At = from.At;
        }

        /// <summary>
        /// A fingerprint of the same fields CopySettings copies. DrawAllBosses compares
        /// fingerprints to detect edits and differences. A field added to only one of the two
        /// methods would be either copied but never noticed, or noticed but never copied.
        /// </summary>
        private static string Sig(Entry e)
        {
            return e.Phase + "|" + e.Full + "|" + e.Sum1 + "|" + e.Sum2 + "|" + e.Hp + "|" + e.Sh1 + "|" + e.Sh2
                + "|" + e.Sh3 + "|" + e.Imm + "|" + e.Sc1 + "|" + e.Sc2 + "|" + e.Sc3 + "|" + e.Sp + "|" + e.At;
        }

        /// <summary>
        /// Roster order: the Pantheon 5 bosses from Defaults, then the bosses in both PhaseLock
        /// tables, then any other boss found in the presets. Duplicates are skipped by
        /// List.Contains.
        /// </summary>
        private static List<string> BossRoster(Dictionary<string, List<Entry>> byBoss)
        {
            var roster = Defaults.P5Bosses();
            foreach (var def in PhaseLock.Defs)
                if (!roster.Contains(def.Boss)) roster.Add(def.Boss);
            foreach (var def in PhaseLock.SingleDefs)
                if (!roster.Contains(def.Boss)) roster.Add(def.Boss);
            foreach (string boss in byBoss.Keys)
                if (!roster.Contains(boss)) roster.Add(boss);
            return roster;
        }

        // Every boss once; an edit is copied to each fight of that boss in the
        // visible presets.
        private void DrawAllBosses(Rect view, List<Preset> presets)
        {
            // Groups the fights of visible presets by boss. Hidden presets are skipped so their
            // bosses are not revealed, and benches and null bosses are skipped too.
            var byBoss = new Dictionary<string, List<Entry>>();
            foreach (var preset in presets)
            {
                if (preset.Hidden) continue;
                foreach (var entry in preset.Entries)
                {
                    if (entry.IsRest || entry.Boss == null) continue;
                    List<Entry> list;
                    if (!byBoss.TryGetValue(entry.Boss, out list))
                    {
                        list = new List<Entry>();
                        byBoss[entry.Boss] = list;
                    }
                    list.Add(entry);
                }
            }

            // Each boss gets one persistent proxy Entry. folded, hpEdit and shpEdit are keyed by
            // Entry, so a reused proxy keeps its fold and text buffers across frames.
            var roster = BossRoster(byBoss);
            foreach (string boss in roster)
            {
                List<Entry> list;
                if (!byBoss.TryGetValue(boss, out list)) continue;
                Entry proxy;
                if (!proxies.TryGetValue(boss, out proxy))
                {
                    proxy = new Entry { Boss = boss };
                    proxies[boss] = proxy;
                }
                // The proxy copies the first fight's difficulty, which DrawHp and DrawSummonHp use
                // for their in-game value hints.
                proxy.Difficulty = list[0].Difficulty;
                // The first fight's settings are copied into the proxy only when they differ.
                // Edits made elsewhere show up here, and an unchanged proxy is left alone.
                if (Sig(proxy) != Sig(list[0])) CopySettings(list[0], proxy);
            }

            var lay = new BossLayout();
            lay.rowH = Px(BossSetRowH);
            lay.sumH = Px(SumRowH);
            lay.hpH = Px(HpRowH);
            // This height pass matches the drawing loop: every roster row is rowH, and only bosses
            // with fights and an unfolded proxy add their extra rows.
            float content = 0f;
            foreach (string boss in roster)
            {
                bool listed = byBoss.ContainsKey(boss) && proxies.ContainsKey(boss);
                content += lay.rowH;
                if (listed && !folded.Contains(proxies[boss]))
                    content += ExtraHeight(proxies[boss], lay.sumH, lay.hpH);
            }

            float width = BeginList(view, ref scrollBosses, content);
            lay.width = width;
            lay.numberW = Px(34f);
            lay.nameX = Px(90f);
            lay.countX = lay.nameX + Px(BossNameW);
            lay.buttonsX = lay.countX + Px(BossCountW);
            lay.btnH = Px(BossBtnH);
            lay.gap = Px(BossBtnGap);
            lay.fullW = Px(BossFullW);
            lay.fullX = width - lay.fullW - Px(14f);

            float y = 0f;
            int row = 0;
            foreach (string boss in roster)
            {
                row++;
                List<Entry> fights;
                // A roster boss with no fight in any visible preset gets a plain dim row and no
                // controls.
                if (!byBoss.TryGetValue(boss, out fights))
                {
                    if (row % 2 == 0) GUI.DrawTexture(new Rect(0f, y, width, lay.rowH), Theme.Zebra);
                    GUI.Label(new Rect(Px(BossArrowW), y, lay.numberW, lay.rowH), Digits(row), Theme.Number);
                    GUI.Label(new Rect(lay.nameX, y, Px(BossNameW) - Px(10f), lay.rowH), Runner.Display(boss), Theme.EntryTextDim);
                    GUI.Label(new Rect(lay.countX, y, width - lay.countX, lay.rowH), L.T("нет ни в одном пресете", "in no preset"), Theme.EntryTextDim);
                    y += lay.rowH;
                    continue;
                }

                var shown = proxies[boss];
                bool differ = false;
                // Compares each fight's fingerprint with the first one. One mismatch is enough to
                // show the "settings differ" note through lay.info.
                string first = Sig(fights[0]);
                foreach (var entry in fights)
                {
                    if (Sig(entry) != first)
                    {
                        differ = true;
                        break;
                    }
                }
                lay.info = L.T("боёв: ", "fights: ") + fights.Count
                    + (differ ? L.T(" · настройки разные, правка выровняет", " · settings differ, an edit evens them out") : "");

                // An edit is detected by comparing the proxy's fingerprint before and after
                // drawing. PhaseRevision is bumped so EnsureStats rebuilds its rows, which depend
                // on phase settings.
                string before = Sig(shown);
                y += DrawBossBlock(shown, row, y, lay);
                if (Sig(shown) != before)
                {
                    foreach (var entry in fights) CopySettings(shown, entry);
                    PresetStore.PhaseRevision++;
                    PresetStore.Save();
                }
            }
            lay.info = null;
            GUI.EndScrollView();
        }

        /// <summary>
        /// Must match DrawPresetGroup's body: one message line for hidden or boss-less presets,
        /// otherwise each boss row plus its extra rows when unfolded. The header height is added by
        /// the caller.
        /// </summary>
        private float PresetBodyHeight(Preset preset, BossLayout lay)
        {
            if (preset.Hidden || preset.BossCount == 0) return lay.msgH;
            float height = 0f;
            foreach (var entry in preset.Entries)
            {
                if (entry.IsRest) continue;
                height += lay.rowH + (folded.Contains(entry) ? 0f : ExtraHeight(entry, lay.sumH, lay.hpH));
            }
            return height;
        }

        /// <summary>
        /// Draws the preset's header with its fold button, name and info, then either a message or
        /// each boss block. It returns the y just below the group.
        /// </summary>
        private float DrawPresetGroup(Preset preset, float y, BossLayout lay)
        {
            bool isFolded = foldedPresets.Contains(preset);
            float headH = lay.headH;
            GUI.DrawTexture(new Rect(0f, y, lay.width, headH), Theme.Zebra);
            float foldH = Px(34f);
            if (GUI.Button(new Rect(Px(4f), y + Mathf.Round((headH - foldH) / 2f), Px(34f), foldH),
                isFolded ? "+" : "-", isFolded ? Theme.TabActive : Theme.Tab))
            {
                if (isFolded) foldedPresets.Remove(preset);
                else foldedPresets.Add(preset);
            }
            GUI.Label(new Rect(Px(48f), y, lay.buttonsX - Px(60f), headH), preset.Name, Theme.PresetText);

            string info;
            if (preset.Hidden)
            {
                info = L.T("порядок спрятан", "order hidden");
            }
            else
            {
                // Counts the preset's bosses whose HasSettings is true, shown after "set:" when
                // nonzero.
                int set = 0;
                foreach (var entry in preset.Entries)
                    if (!entry.IsRest && entry.HasSettings) set++;
                info = L.T("боссов: ", "bosses: ") + preset.BossCount
                    + (set > 0 ? L.T("  ·  настроено: ", "  ·  set: ") + set : "");
            }
            // The selected preset is marked in its header, so the mark shows in this tab too.
            if (preset == PresetStore.Selected) info += L.T("  ·  выбран", "  ·  selected");
            GUI.Label(new Rect(lay.buttonsX, y, lay.width - lay.buttonsX, headH), info, Theme.EntryTextDim);
            y += headH;
            if (isFolded) return y;

            // Hidden presets show a message instead of boss rows, so the bosses' settings cannot
            // be changed while the order is hidden.
            if (preset.Hidden || preset.BossCount == 0)
            {
                string message = preset.Hidden
                    ? L.T("Порядок пресета спрятан. Нажми «Показать» на вкладке «Пресеты», чтобы настроить боссов.",
                        "The preset order is hidden. Press \"Reveal\" on the Presets tab to set the bosses up.")
                    : L.T("В пресете нет боссов.", "The preset has no bosses.");
                GUI.Label(new Rect(lay.nameX, y, lay.width - lay.nameX, lay.msgH), message, Theme.EntryTextDim);
                return y + lay.msgH;
            }

            int row = 0;
            foreach (var entry in preset.Entries)
            {
                if (entry.IsRest) continue;
                row++;
                y += DrawBossBlock(entry, row, y, lay);
            }
            return y;
        }

        /// <summary>
        /// Draws one fight's controls and returns the block's full height. The height is computed
        /// before drawing so the zebra stripe covers the whole block, extra rows included.
        /// </summary>
        private float DrawBossBlock(Entry e, int row, float y, BossLayout lay)
        {
            float rowH = lay.rowH;
            float sumH = lay.sumH;
            float hpH = lay.hpH;
            float width = lay.width;
            float nameX = lay.nameX;
            float countX = lay.countX;
            float buttonsX = lay.buttonsX;
            float btnH = lay.btnH;
            float gap = lay.gap;
            float fullW = lay.fullW;
            float fullX = lay.fullX;
            // Summon, summon-health and chance rows appear only for bosses that also have phases,
            // the same conditions ExtraHeight uses. The health row depends on HpCapable alone.
            bool summons = SummonData.Count(e.Boss) > 0 && PhaseLock.Count(e.Boss) > 0;
            bool hpRow = PhaseLock.HpCapable(e.Boss);
            bool summonHp = SummonData.HpCount(e.Boss) > 0 && PhaseLock.Count(e.Boss) > 0;
            bool chances = SummonData.HasChance(e.Boss) && PhaseLock.Count(e.Boss) > 0;
            bool isFolded = folded.Contains(e);
            // A folded block keeps only its first row.
            float height = rowH + (isFolded ? 0f : ExtraHeight(e, sumH, hpH));

            if (row % 2 == 0) GUI.DrawTexture(new Rect(0f, y, width, height), Theme.Zebra);
            GUI.Label(new Rect(Px(BossArrowW), y, lay.numberW, rowH), Digits(row), Theme.Number);
            GUI.Label(new Rect(nameX, y, Px(BossNameW) - Px(10f), rowH), Runner.Display(e.Boss), Theme.EntryText);

            // A fold button appears only when there are extra rows to hide. When folded it is
            // highlighted if custom values are hidden under it.
            if (ExtraHeight(e, sumH, hpH) > 0f)
            {
                bool custom = HasCustom(e);
                float foldH = Px(34f);
                if (GUI.Button(new Rect(Px(4f), y + Mathf.Round((rowH - foldH) / 2f), Px(34f), foldH),
                    isFolded ? "+" : "-", isFolded && custom ? Theme.TabActive : Theme.Tab))
                {
                    if (isFolded) folded.Remove(e);
                    else folded.Add(e);
                }
            }

            // Bosses without phases show only a label, plus the health row when HpCapable. This
            // mirrors ExtraHeight, which adds only hpH for them.
            int phases = PhaseLock.Count(e.Boss);
            if (phases == 0)
            {
                GUI.Label(new Rect(countX, y, width - countX, rowH),
                    hpRow ? L.T("без фаз", "no phases") : L.T("настройки нет", "no setting"), Theme.EntryTextDim);
                if (hpRow && !isFolded) DrawHp(e, y + rowH, hpH, nameX, buttonsX, btnH, gap, fullX, fullW);
                return height;
            }

            GUI.Label(new Rect(countX, y, Px(BossCountW), rowH), PhaseLock.CountText(phases), Theme.EntryTextDim);
            int phase;
            bool full;
            // The current phase and full-health flag are read through PresetStore rather than from
            // e's fields directly.
            PresetStore.GetPhase(e, out phase, out full);
            float btnY = y + Mathf.Round((rowH - btnH) / 2f);
            float x = buttonsX;
            // Button 0 is "All" and buttons 1 to phases pick one phase. Example: phases 3 gives
            // All, 1, 2, 3. Clicking the active button does nothing.
            for (int i = 0; i <= phases; i++)
            {
                float w = Px(i == 0 ? BossAllW : BossNumW);
                string label = i == 0 ? L.T("Все", "All") : i.ToString();
                if (GUI.Button(new Rect(x, btnY, w, btnH), Theme.Caps(label), i == phase ? Theme.TabActive : Theme.Tab) && i != phase)
                {
                    PresetStore.SetPhase(e, i, full);
                    status = Runner.Display(e.Boss) + ": " + PhaseLock.Describe(i, full) + ".";
                }
                x += w + gap;
            }
            // The info note from the all-bosses view fits between the phase buttons and the
            // full-health button only when more than 150 units are free.
            if (lay.info != null && fullX - x > Px(150f))
                GUI.Label(new Rect(x + Px(10f), y, fullX - x - Px(Gap), rowH), lay.info, Theme.SmallRight);

            string fullText = full ? L.T("Полное здоровье: вкл", "Full health: on") : L.T("Полное здоровье: выкл", "Full health: off");
            // Toggling full health keeps the chosen phase.
            if (GUI.Button(new Rect(fullX, btnY, fullW, btnH), Theme.Caps(fullText), full ? Theme.Danger : Theme.Ghost))
            {
                PresetStore.SetPhase(e, phase, !full);
                status = Runner.Display(e.Boss) + ": " + PhaseLock.Describe(phase, !full) + ".";
            }
            // A folded block ends after its first row, matching the height computed above.
            if (isFolded) return height;

            // Extra rows are stacked in this order: summons, kind chances, call chance, health,
            // summon health, attacks. ExtraHeight adds the same terms under the same conditions.
            float lineY = y + rowH;
            if (summons)
            {
                DrawSummons(e, lineY, sumH, nameX, buttonsX, btnH, gap);
                lineY += sumH;
            }
            // The chance rows are added separately: kind chances only when the boss has types, and
            // the call chance only when it has a call.
            if (chances)
            {
                if (SummonData.TypeCount(e.Boss) > 0)
                {
                    DrawTypeChances(e, lineY, sumH, nameX, buttonsX, btnH, gap);
                    lineY += sumH;
                }
                if (SummonData.HasCall(e.Boss))
                {
                    DrawCallChance(e, lineY, sumH, nameX, buttonsX, btnH, gap);
                    lineY += sumH;
                }
            }
            if (hpRow)
            {
                DrawHp(e, lineY, hpH, nameX, buttonsX, btnH, gap, fullX, fullW);
                lineY += hpH;
            }
            if (summonHp)
            {
                DrawSummonHp(e, lineY, hpH, nameX, buttonsX, btnH, gap);
                lineY += hpH;
            }
            if (AttackData.Has(e.Boss)) DrawAttacks(e, lineY, sumH, nameX, btnH, gap, width);
            return height;
        }

        /// <summary>
        /// The height of the rows under a boss's first row, used both by the height passes and by
        /// the fold-button check. Each term must match a row drawn in DrawBossBlock.
        /// </summary>
        private float ExtraHeight(Entry e, float sumH, float hpH)
        {
            bool phased = PhaseLock.Count(e.Boss) > 0;
            float height = 0f;
            if (SummonData.Count(e.Boss) > 0 && phased) height += sumH;
            if (SummonData.HasChance(e.Boss) && phased)
            {
                if (SummonData.TypeCount(e.Boss) > 0) height += sumH;
                if (SummonData.HasCall(e.Boss)) height += sumH;
            }
            if (PhaseLock.HpCapable(e.Boss)) height += hpH;
            if (SummonData.HpCount(e.Boss) > 0 && phased) height += hpH;
            // Attacks take one sumH line per AttackLines, and only when the boss has phases.
            if (AttackData.Has(e.Boss) && phased) height += sumH * AttackLines(e.Boss);
            return height;
        }

        /// <summary>
        /// True when any setting hidden by a fold differs from the game's defaults: summon limits,
        /// chances, health, summon health, immortality, or disabled attacks. Phase and full health
        /// are not included, since they stay visible on a folded block.
        /// </summary>
        private static bool HasCustom(Entry e)
        {
            return SummonData.Any(SummonData.Limits(e))
                || SummonData.AnyChance(SummonData.ChanceValues(e))
                || PresetStore.GetHp(e) > 0
                || SummonData.AnyHp(SummonData.HpValues(e))
                || PresetStore.GetImmortal(e)
                || AttackData.Mask(e) != 0;
        }

        // A percentage with -5, -1, +1 and +5 buttons around it.
        private int Stepper(ref float x, float y, float h, float btnY, float btnH, string label, int value, int min, int max)
        {
            // Sizes are passed through Px here, while x, y, h and the button values come from the
            // caller already in screen units.
            float btnW = Px(ChBtnW);
            float btnGap = Px(ChBtnGap);
            if (label.Length > 0)
            {
                GUI.Label(new Rect(x, y, Px(ChLabelW), h), label, Theme.EntryTextDim);
                x += Px(ChLabelW);
            }
            // The result stays at value unless a button was pressed this event. Example: value 98
            // and max 100. "+1" gives 99 and "+5" clamps to 100. At 100 both plus buttons are
            // disabled.
            int result = value;
            int[] steps = { -5, -1, 1, 5 };
            bool wasEnabled = GUI.enabled;
            for (int i = 0; i < steps.Length; i++)
            {
                // The value label goes between −1 and +1, with GUI.enabled restored first so the
                // number is not greyed out along with a disabled button.
                if (i == 2)
                {
                    GUI.enabled = wasEnabled;
                    GUI.Label(new Rect(x, y, Px(ChValW), h), value + " %", Theme.SmallCenter);
                    x += Px(ChValW) + btnGap;
                }
                // Minus buttons need value > min and plus buttons need value < max. Each is also
                // disabled if the GUI was already disabled on entry.
                bool can = steps[i] < 0 ? value > min : value < max;
                GUI.enabled = wasEnabled && can;
                string text = (steps[i] > 0 ? "+" : "-") + Mathf.Abs(steps[i]);
                if (GUI.Button(new Rect(x, btnY, btnW, btnH), text, Theme.GhostSmall))
                    result = Mathf.Clamp(value + steps[i], min, max);
                x += btnW + btnGap;
            }
            // Restores the caller's GUI.enabled so later controls are not left disabled.
            GUI.enabled = wasEnabled;
            return result;
        }

        /// <summary>
        /// Element-by-element equality. A null array or a length mismatch counts as different.
        /// </summary>
        private static bool SameAs(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// One stepper per summon kind. Changing one kind's percentage goes through
        /// SummonData.Rebalance, and a result equal to the game's own percentages is stored as
        /// null, so the entry goes back to "as in game".
        /// </summary>
        private void DrawTypeChances(Entry e, float y, float h, float nameX, float buttonsX, float btnH, float gap)
        {
            ChanceSpec spec = SummonData.Chance(e.Boss);
            int[] percents = SummonData.TypePercents(e);
            // TypesOrNull being non-null means the entry has its own percentages. That decides
            // which of the two buttons looks active.
            bool custom = SummonData.TypesOrNull(e) != null;
            GUI.Label(new Rect(nameX, y, Px(ChAsIsX), h), L.T("Шанс видов", "Kind chances"), Theme.EntryTextDim);
            float btnY = y + Mathf.Round((h - btnH) / 2f);
            if (GUI.Button(new Rect(nameX + Px(ChAsIsX), btnY, Px(ChAsIsW), btnH), Theme.Caps(L.T("Как в игре", "As in game")),
                custom ? Theme.Tab : Theme.TabActive) && custom)
            {
                PresetStore.SetTypeChances(e, null);
                status = Runner.Display(e.Boss) + ": " + L.T("шансы видов как в игре", "kind chances as in the game") + ".";
            }
            float x = buttonsX;
            for (int i = 0; i < spec.Types; i++)
            {
                int value = Stepper(ref x, y, h, btnY, btnH, spec.TypeName(i), percents[i], 0, 100);
                x += Px(ChGroupGap);
                if (value != percents[i])
                {
                    // Rebalance gets the full current array plus the changed index and value, so
                    // it can adjust the other kinds.
                    int[] next = SummonData.Rebalance(percents, i, value);
                    PresetStore.SetTypeChances(e, SameAs(next, spec.Vanilla) ? null : next);
                    string said = SummonData.DescribeChance(e.Boss, SummonData.ChanceValues(e));
                    status = Runner.Display(e.Boss) + ": " + said
                        + (SameAs(next, spec.Vanilla) ? (said.Length > 0 ? ", " : "") + L.T("как в игре", "as in the game") : "") + ".";
                    // The rebalanced values replace percents, so the steppers for later kinds in
                    // this same frame show and compare against them.
                    percents = next;
                }
            }
        }

        /// <summary>
        /// The stored call value uses SummonData.Vanilla as a "not set" marker. The stepper shows
        /// spec.CallVanilla in that case, and stepping back to exactly that number stores the
        /// marker again.
        /// </summary>
        private void DrawCallChance(Entry e, float y, float h, float nameX, float buttonsX, float btnH, float gap)
        {
            ChanceSpec spec = SummonData.Chance(e.Boss);
            int call = SummonData.GetCall(e);
            // Any stored value other than the marker counts as custom, even one equal to
            // spec.CallVanilla.
            bool custom = call != SummonData.Vanilla;
            int value = custom ? call : spec.CallVanilla;
            GUI.Label(new Rect(nameX, y, Px(ChAsIsX), h), L.T("Шанс: ", "Chance: ") + spec.CallName.ToLower(), Theme.EntryTextDim);
            float btnY = y + Mathf.Round((h - btnH) / 2f);
            if (GUI.Button(new Rect(nameX + Px(ChAsIsX), btnY, Px(ChAsIsW), btnH), Theme.Caps(L.T("Как в игре", "As in game")),
                custom ? Theme.Tab : Theme.TabActive) && custom)
            {
                PresetStore.SetCallChance(e, SummonData.Vanilla);
                status = Runner.Display(e.Boss) + ": " + L.T("шанс как в игре", "chance as in the game") + ".";
            }
            float x = buttonsX;
            int next = Stepper(ref x, y, h, btnY, btnH, "", value, 0, spec.CallMax);
            if (next != value)
            {
                // Reaching the game's value through the stepper stores the marker rather than the
                // number.
                PresetStore.SetCallChance(e, next == spec.CallVanilla ? SummonData.Vanilla : next);
                status = Runner.Display(e.Boss) + ": " + spec.CallName.ToLower() + " " + next + "%.";
            }
            x += Px(ChGroupGap);
            string hint = L.T("в игре: ", "game: ") + spec.CallVanilla + " %";
            // When the boss's cap is below 100 %, the hint adds why the stepper stops there.
            if (spec.CallMax < 100)
            {
                hint += L.T("  ·  не больше " + spec.CallMax + " %: иначе босс без конца выбирает отказавшийся рёв",
                    "  ·  at most " + spec.CallMax + " %: a refused roar would be chosen again and again");
            }
            GUI.Label(new Rect(x, y, Px(640f), h), hint, Theme.EntryTextDim);
        }

        /// <summary>
        /// hpEdit holds the field's text apart from the stored number, so "" and "0" each stay as
        /// typed. Example: typing "12a" keeps "12" and stores 12, and "0" stores 0, which means "as
        /// in game". The field takes 4 characters and the value is clamped to PhaseLock.HpMax.
        /// </summary>
        private void DrawHp(Entry e, float y, float h, float nameX, float buttonsX, float btnH, float gap, float immX, float immW)
        {
            GUI.Label(new Rect(nameX, y, buttonsX - nameX, h), L.T("Здоровье", "Health"), Theme.EntryTextDim);
            float btnY = y + Mathf.Round((h - btnH) / 2f);
            float x = buttonsX;
            int hp = PresetStore.GetHp(e);
            string shown;
            // With no pending text, the field shows the stored value, or an empty field when it is
            // 0.
            if (!hpEdit.TryGetValue(e, out shown)) shown = hp > 0 ? Digits(hp) : "";
            float fieldW = Px(HpFieldW);
            string typed = GUI.TextField(new Rect(x, btnY, fieldW, btnH), shown, 4, Theme.Field);
            if (typed != shown)
            {
                string digits = DigitsOnly(typed);
                int value;
                if (!int.TryParse(digits, out value)) value = 0;
                value = Mathf.Clamp(value, 0, PhaseLock.HpMax);
                // The buffer is rewritten as the clamped number. Typing "0" stays "0" so the field
                // does not empty itself while the user types, and clearing the field stays empty.
                hpEdit[e] = value > 0 ? Digits(value) : digits.Length > 0 ? "0" : "";
                PresetStore.SetHp(e, value);
                // The value is read back from PresetStore so the status shows what was actually
                // stored.
                hp = PresetStore.GetHp(e);
                status = Runner.Display(e.Boss) + ": "
                    + (hp > 0 ? L.T("здоровье ", "health ") + hp : L.T("здоровье как в игре", "health as in the game")) + ".";
            }
            x += fieldW + gap;
            // Resetting also drops the text buffer, so the field empties.
            if (GUI.Button(new Rect(x, btnY, Px(SumVanillaW), btnH), Theme.Caps(L.T("Как в игре", "As in game")),
                hp == 0 ? Theme.TabActive : Theme.Tab) && hp != 0)
            {
                PresetStore.SetHp(e, 0);
                hpEdit.Remove(e);
                status = Runner.Display(e.Boss) + ": " + L.T("здоровье как в игре", "health as in the game") + ".";
            }
            x += Px(SumVanillaW) + gap;
            // The in-game hint is shown only when BossFx.VanillaHp returns a positive value for
            // this boss and difficulty.
            int vanilla = BossFx.VanillaHp(e.Boss, e.Difficulty);
            string hint = vanilla > 0 ? L.T("в игре: ", "game: ") + vanilla : "";
            if (hint.Length > 0) GUI.Label(new Rect(x, y, Px(260f), h), hint, Theme.EntryTextDim);

            // Immortality goes in the full-health column passed in as immX and immW. On phased
            // bosses the full-health button is drawn there too, and on bosses without phases this
            // is the only button in that column.
            if (PhaseLock.ImmortalCapable(e.Boss))
            {
                bool immortal = PresetStore.GetImmortal(e);
                string text = immortal ? L.T("Бессмертие: вкл", "Immortal: on") : L.T("Бессмертие: выкл", "Immortal: off");
                if (GUI.Button(new Rect(immX, btnY, immW, btnH), Theme.Caps(text), immortal ? Theme.Danger : Theme.Ghost))
                {
                    PresetStore.SetImmortal(e, !immortal);
                    status = Runner.Display(e.Boss) + ": "
                        + (!immortal ? L.T("бессмертие включено (бой — тренировка)", "immortal on (the fight is practice)")
                            : L.T("бессмертие выключено", "immortal off")) + ".";
                }
            }
        }

        /// <summary>
        /// Like DrawHp, but for each summon kind, with one text buffer per kind index kept in a
        /// shared string array. The cap is 9999, the largest number the 4-character field can hold.
        /// </summary>
        private void DrawSummonHp(Entry e, float y, float h, float nameX, float buttonsX, float btnH, float gap)
        {
            SummonHpKind[] kinds = SummonData.HpKinds(e.Boss);
            GUI.Label(new Rect(nameX, y, buttonsX - nameX, h), L.T("Здоровье призывов", "Summon health"), Theme.EntryTextDim);
            float btnY = y + Mathf.Round((h - btnH) / 2f);
            float x = buttonsX;
            string[] edits;
            // The buffer array has SummonData.HpSlots entries and is indexed by kind, so a kind
            // index must stay below that count.
            if (!shpEdit.TryGetValue(e, out edits))
            {
                edits = new string[SummonData.HpSlots];
                shpEdit[e] = edits;
            }
            for (int i = 0; i < kinds.Length; i++)
            {
                int hp = SummonData.GetHp(e, i);
                GUI.Label(new Rect(x, y, Px(SumHpLabelW), h), kinds[i].Name, Theme.EntryTextDim);
                x += Px(SumHpLabelW);
                string shown = edits[i] != null ? edits[i] : hp > 0 ? Digits(hp) : "";
                string typed = GUI.TextField(new Rect(x, btnY, Px(SumHpFieldW), btnH), shown, 4, Theme.Field);
                if (typed != shown)
                {
                    string digits = DigitsOnly(typed);
                    int value;
                    if (!int.TryParse(digits, out value)) value = 0;
                    // Clamped to the 4-character field's limit rather than to a value from
                    // PhaseLock.
                    value = Mathf.Clamp(value, 0, 9999);
                    edits[i] = value > 0 ? Digits(value) : digits.Length > 0 ? "0" : "";
                    PresetStore.SetSummonHp(e, i, value);
                    hp = SummonData.GetHp(e, i);
                    status = Runner.Display(e.Boss) + ": " + kinds[i].Name + " — "
                        + (hp > 0 ? L.T("здоровье ", "health ") + hp : L.T("как в игре", "as in the game")) + ".";
                }
                x += Px(SumHpFieldW) + gap;
                int vanilla = SummonHp.VanillaHp(kinds[i].Key, e.Difficulty);
                if (vanilla > 0)
                    GUI.Label(new Rect(x, y, Px(SumHpHintW), h), "(" + vanilla + ")", Theme.EntryTextDim);
                x += Px(SumHpHintW) + Px(SumHpGroupGap);
            }
        }

        /// <summary>
        /// The attack buttons plus one "All" button, divided by AtkPerLine and rounded up. Example:
        /// 7 attacks make 8 buttons, and (8 + 4) / 5 gives 2 lines. 4 attacks make 5 buttons on 1
        /// line.
        /// </summary>
        private static int AttackLines(string boss)
        {
            return (AttackData.Count(boss) + 1 + AtkPerLine - 1) / AtkPerLine;
        }

        /// <summary>
        /// Bit k of the mask set means attack k is off, and a mask of 0 means all are on. Left
        /// click toggles one attack, right click keeps only that one on, and "All" clears the mask.
        /// </summary>
        private void DrawAttacks(Entry e, float y, float lineH, float nameX, float btnH, float gap, float width)
        {
            AttackKind[] kinds = AttackData.Kinds(e.Boss);
            int mask = AttackData.Mask(e);
            GUI.Label(new Rect(nameX, y, Px(200f), lineH), L.T("Атаки", "Attacks"), Theme.EntryTextDim);
            // The mouse hint goes on the second line, so it is drawn only when the buttons wrap
            // past one line.
            if (kinds.Length + 1 > AtkPerLine)
                GUI.Label(new Rect(nameX, y + lineH, Px(200f), lineH), L.T("ЛКМ вкл/выкл · ПКМ только эта", "LMB on/off · RMB only this"), Theme.Small);

            float left = nameX + Px(210f);
            // The row width after the 210-unit label column and a right margin is split into
            // AtkPerLine equal buttons, none narrower than Px(60).
            float btnW = Mathf.Max(Px(60f), (width - left - Px(24f) - gap * (AtkPerLine - 1)) / AtkPerLine);
            for (int i = 0; i <= kinds.Length; i++)
            {
                int line = i / AtkPerLine;
                int col = i % AtkPerLine;
                float bx = left + col * (btnW + gap);
                float by = y + line * lineH + Mathf.Round((lineH - btnH) / 2f);
                var rect = new Rect(bx, by, btnW, btnH);
                if (i == 0)
                {
                    if (GUI.Button(rect, Theme.Caps(L.T("Все", "All")), mask == 0 ? Theme.TabActive : Theme.Tab) && mask != 0)
                    {
                        PresetStore.ResetAttacks(e);
                        status = Runner.Display(e.Boss) + ": " + L.T("все атаки включены.", "all attacks on.");
                    }
                    continue;
                }

                int k = i - 1;
                // k is the attack index, which is one less than the button index because button 0
                // is "All".
                bool off = (mask & (1 << k)) != 0;
                var ev = Event.current;
                // Right-clicks are caught by hand before the button is drawn. Use() consumes the
                // event, and the else-if skips the button for that event, so one press is never
                // also taken as a toggle.
                if (ev.type == EventType.MouseDown && ev.button == 1 && rect.Contains(ev.mousePosition))
                {
                    ev.Use();
                    PresetStore.SetOnlyAttack(e, k);
                    status = Runner.Display(e.Boss) + ": " + L.T("только «", "only \"") + kinds[k].Name + L.T("».", "\".");
                }
                else if (GUI.Button(rect, Theme.Caps(kinds[k].Name), off ? Theme.Tab : Theme.TabActive))
                {
                    // SetAttack returns false when it refuses the change, and the status then says
                    // at least one attack must stay on.
                    if (PresetStore.SetAttack(e, k, !off))
                    {
                        status = Runner.Display(e.Boss) + ": " + kinds[k].Name + " — "
                            + (off ? L.T("включена", "on") : L.T("выключена", "off"))
                            + L.T(". Включено атак: ", ". Attacks on: ") + AttackData.Enabled(e.Boss, AttackData.Mask(e))
                            + L.T(" из ", " of ") + kinds.Length + ".";
                    }
                    else
                    {
                        status = Runner.Display(e.Boss) + ": " + L.T("хоть одна атака должна остаться включённой.", "at least one attack must stay on.");
                    }
                }
            }
        }

        /// <summary>
        /// One group per summon kind: "As in game", then the limits from the kind's Top down to 0.
        /// The chosen limit is highlighted, and clicking it again does nothing.
        /// </summary>
        private void DrawSummons(Entry e, float y, float h, float nameX, float buttonsX, float btnH, float gap)
        {
            SummonKind[] kinds = SummonData.Kinds(e.Boss);
            GUI.Label(new Rect(nameX, y, buttonsX - nameX, h), L.T("Призывы", "Summons"), Theme.EntryTextDim);
            float btnY = y + Mathf.Round((h - btnH) / 2f);
            float x = buttonsX;
            for (int i = 0; i < kinds.Length; i++)
            {
                int limit = SummonData.Get(e, i);
                GUI.Label(new Rect(x, y, Px(SumLabelW), h), kinds[i].Name, Theme.EntryTextDim);
                x += Px(SumLabelW);
                // Top + 2 choices: the marker plus Top + 1 numbers. Example: Top 3 gives "As in
                // game", 3, 2, 1, 0.
                int choices = kinds[i].Top + 2;
                for (int j = 0; j < choices; j++)
                {
                    // j = 0 is the marker, and j = 1 onward counts down from Top, so the last
                    // choice is 0, which gets the wider SumOffW button.
                    int choice = j == 0 ? SummonData.Vanilla : kinds[i].Top - (j - 1);
                    float w = Px(choice == SummonData.Vanilla ? SumVanillaW : choice == 0 ? SumOffW : SumNumW);
                    string text = choice == SummonData.Vanilla ? L.T("Как в игре", "As in game") : SummonData.LimitText(choice);
                    if (GUI.Button(new Rect(x, btnY, w, btnH), Theme.Caps(text), choice == limit ? Theme.TabActive : Theme.Tab) && choice != limit)
                    {
                        PresetStore.SetSummon(e, i, choice);
                        status = Runner.Display(e.Boss) + ": " + kinds[i].Name + " — "
                            + (choice == SummonData.Vanilla ? L.T("как в игре", "as in the game") : SummonData.LimitText(choice)) + ".";
                    }
                    x += w + gap;
                }
                x += Px(SumGroupGap);
            }
        }

        // --- Build view ---

        internal bool WantsIcons
        {
            // Always true.
            get { return true; }
        }

        /// <summary>
        /// These map reference coordinates to window units. RX and RM share the scale and differ
        /// only in anchor. Examples: RX(110) = 70, RM(1050) = 956, RY(160) = 142.
        /// </summary>
        private static float RX(float rs) { return LeftAt + (rs - 110f) * RefK; }
        private static float RM(float rs) { return MidAt + (rs - 1050f) * RefK; }
        private static float RY(float rs) { return FrameY0 + (rs - 160f) * RefK; }

        /// <summary>
        /// The tint for a slot's sigil. Any type not listed gets the pale default.
        /// </summary>
        private static Color SlotColor(ToolItemType type)
        {
            switch (type)
            {
                case ToolItemType.Red: return new Color(0.93f, 0.36f, 0.3f);
                case ToolItemType.Blue: return new Color(0.4f, 0.62f, 1f);
                case ToolItemType.Yellow: return new Color(0.96f, 0.8f, 0.3f);
                default: return new Color(0.84f, 0.78f, 0.96f);
            }
        }

        /// <summary>
        /// The art name of a slot sigil, looked up through Icons.ArtKey. Types not listed share the
        /// last name.
        /// </summary>
        private static string SlotSigil(ToolItemType type)
        {
            switch (type)
            {
                case ToolItemType.Red: return "UI_tool_slot_attack0000";
                case ToolItemType.Blue: return "UI_tool_slot_defend0000";
                case ToolItemType.Yellow: return "UI_tool_slot_explore0000";
                default: return "UI_tool_slot_weave0000";
            }
        }

        /// <summary>
        /// A w by h rectangle centred on (cx, cy), in window units, then placed through R.
        /// </summary>
        private Rect Mid(float cx, float cy, float w, float h)
        {
            return R(cx - w / 2f, cy - h / 2f, w, h);
        }

        /// <summary>
        /// Draws the bindings and build tab. Tiles are drawn first so this frame's hover is known,
        /// and the info pane comes last so it describes the tile the mouse is over.
        /// </summary>
        private void DrawBuild()
        {
            hoverKind = 0;
            DrawThornFrame();
            GUI.Label(R(LeftAt, 146f, 240f, 40f), L.T("Привязки", "Bindings"), Theme.PaneName);
            string reason;
            // When Build.CanChange refuses, the tiles are drawn dim and disabled and the reason is
            // shown at the top.
            bool can = Build.CanChange(out reason);
            if (!can) GUI.Label(R(730f, 148f, 400f, 28f), reason, Theme.SmallCenter);

            float top = RY(262f);
            float height = 678f * RefK;
            Divider(DivX1, top, height);
            Divider(DivX2, top, height);
            DrawGear(can);
            DrawBindings(can);
            DrawCrests(674f, 474f, 564f, can);
            // Hover is copied into the selection only when some tile was hovered, so moving the
            // mouse off the tiles keeps the last description.
            if (hoverKind != 0)
            {
                selKind = hoverKind;
                selIndex = hoverIndex;
            }
            DrawInfo(can);
        }

        /// <summary>
        /// The border art is used only when all three textures load. Otherwise the theme's corner
        /// is mirrored into all four corners.
        /// </summary>
        private void DrawThornFrame()
        {
            Texture2D topLeft = Icons.Get(Icons.TkKey("Border_Fleur_top_corner0007"));
            Texture2D side = Icons.Get(Icons.TkKey("Border_Fleur_corner0008"));
            Texture2D bottomRight = Icons.Get(Icons.TkKey("Border_Fleur_corner0007"));
            // The sprite sizes scaled by FrameK give the drawn sizes. The side texture flipped on
            // both axes serves the top-right corner and is used as-is bottom-left.
            if (topLeft != null && side != null && bottomRight != null)
            {
                float k = FrameK;
                float sideW = side.width * k;
                float sideH = side.height * k;
                GUI.color = new Color(1f, 1f, 1f, 0.96f * fade);
                GUI.DrawTexture(R(FrameX0, FrameY0, topLeft.width * k, topLeft.height * k), topLeft);
                // A texture-coordinate rect of (1, 1, −1, −1) samples the texture backwards on
                // both axes, which mirrors it horizontally and vertically.
                GUI.DrawTextureWithTexCoords(R(FrameX1 - sideW, FrameY0, sideW, sideH), side, new Rect(1f, 1f, -1f, -1f), true);
                GUI.DrawTexture(R(FrameX0, FrameY1 - sideH, sideW, sideH), side);
                GUI.DrawTexture(R(FrameX1 - bottomRight.width * k, FrameY1 - bottomRight.height * k,
                    bottomRight.width * k, bottomRight.height * k), bottomRight);
                Tint(1f);
                return;
            }

            // Fallback corners: (1, 0, −1, 1) mirrors horizontally, (0, 1, 1, −1) vertically, and
            // (1, 1, −1, −1) both ways.
            Texture2D corner = Theme.Corner;
            float size = 76f;
            Color bone = Theme.Bone;
            GUI.color = new Color(bone.r, bone.g, bone.b, 0.92f * fade);
            GUI.DrawTexture(R(FrameX0, FrameY0, size, size), corner);
            GUI.DrawTextureWithTexCoords(R(FrameX1 - size, FrameY0, size, size), corner, new Rect(1f, 0f, -1f, 1f), true);
            GUI.DrawTextureWithTexCoords(R(FrameX0, FrameY1 - size, size, size), corner, new Rect(0f, 1f, 1f, -1f), true);
            GUI.DrawTextureWithTexCoords(R(FrameX1 - size, FrameY1 - size, size, size), corner, new Rect(1f, 1f, -1f, -1f), true);
            Tint(1f);
        }

        /// <summary>
        /// A one-unit-wide vertical taper, at 80 % of the bone colour's alpha.
        /// </summary>
        private void Divider(float x, float y, float height)
        {
            Color bone = Theme.Bone;
            GUI.color = new Color(bone.r, bone.g, bone.b, 0.8f * fade);
            GUI.DrawTexture(R(x, y, 1f, height), Theme.TaperV);
            Tint(1f);
        }

        /// <summary>
        /// A number centred on (cx, cy), drawn first in black offset by 1.5 screen pixels as a
        /// shadow, then normally on top.
        /// </summary>
        private void Num(float cx, float cy, int value)
        {
            string text = value.ToString();
            Rect box = R(cx - 40f, cy - 20f, 80f, 44f);
            GUI.color = new Color(0f, 0f, 0f, 0.9f * fade);
            GUI.Label(new Rect(box.x + 1.5f, box.y + 1.5f, box.width, box.height), text, Theme.PaneTitle);
            Tint(1f);
            GUI.Label(box, text, Theme.PaneTitle);
        }

        /// <summary>
        /// Returns −1 when the code is not in Build.Skills, and callers skip the tile then.
        /// </summary>
        private static int SkillIndex(string code)
        {
            for (int i = 0; i < Build.Skills.Length; i++)
                if (Build.Skills[i].Code == code) return i;
            return -1;
        }

        /// <summary>
        /// The gear column: needle art, the strike skill, heart and silk with counters, kit and
        /// pouch, cloaks, then the spool. The numbers passed to GearTile are the gear indexes that
        /// Build.Gear and Build.StepGear take.
        /// </summary>
        private void DrawGear(bool can)
        {
            Texture2D needle = Icons.Get(Icons.NeedleKey(Build.Gear(0)));
            // The needle art is stretched between RY(338) and RY(965) and fitted to keep its
            // shape. Selection corners follow the fitted picture, not the box.
            Rect needleBox = R(RX(215f) - 100f, RY(338f), 200f, RY(965f) - RY(338f));
            if (needle != null)
            {
                Tint(can ? 1f : 0.55f);
                GUI.DrawTexture(needleBox, needle, ScaleMode.ScaleToFit);
                Tint(1f);
                if (selKind == KindGear && selIndex == 0) SelectCorners(Fit(needleBox, needle));
            }
            // A narrower tile with no icon or label lies over the needle, so the needle can be
            // hovered and clicked like the other gear.
            GearTile(R(RX(215f) - 36f, RY(338f), 72f, RY(965f) - RY(338f)), "", 0, can);

            int strike = SkillIndex("strike");
            if (strike >= 0) SkillTile(Mid(RX(360f), RY(365f), 172f, 126f), strike, can);

            GearTile(Mid(RX(543f), RY(365f), 138f, 220f), Icons.GearKey("heart"), 1, can);
            Num(RX(607f), RY(277f), Build.Gear(1));
            GearTile(Mid(RX(690f), RY(368f), 106f, 176f), Icons.GearKey("silk"), 2, can);
            Num(RX(755f), RY(275f), Build.Gear(2));
            GearTile(Mid(RX(410f), RY(565f), 96f, 106f), Icons.GearKey("kit"), 5, can);
            Num(RX(455f), RY(517f), Build.Gear(5));
            GearTile(Mid(RX(540f), RY(565f), 92f, 92f), Icons.GearKey("pouch"), 4, can);
            Num(RX(587f), RY(517f), Build.Gear(4));
            CloakTile(Mid(RX(680f), RY(570f), 98f, 78f), can);
            DrawSpool(RX(440f), RY(820f), can);
        }

        // The spool in the middle, six skills around it and its pearls below.
        private void DrawSpool(float cx, float cy, bool can)
        {
            // Without the ring texture a generated ring at low alpha is drawn instead.
            Texture2D ring = Icons.Get(Icons.GearKey("ring"));
            if (ring != null)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.9f * fade);
                GUI.DrawTexture(Mid(cx, cy + 4f, 262f, 262f), ring, ScaleMode.ScaleToFit);
            }
            else
            {
                GUI.color = new Color(1f, 1f, 1f, 0.3f * fade);
                GUI.DrawTexture(Mid(cx, cy, 240f, 240f), Theme.RingOf(Px(240f)));
            }
            Tint(1f);

            // The six skills sit on a hexagon of radius 110 around the spool, starting at the top
            // and going clockwise. The ±0.866 and ±0.5 pairs are the unit vectors at 60° steps.
            string[] skills = { "needolin", "dash", "claw", "eva", "soar", "grip" };
            float[] dx = { 0f, 0.866f, 0.866f, 0f, -0.866f, -0.866f };
            float[] dy = { -1f, -0.5f, 0.5f, 1f, 0.5f, -0.5f };
            for (int i = 0; i < skills.Length; i++)
            {
                int index = SkillIndex(skills[i]);
                if (index >= 0) SkillTile(Mid(cx + dx[i] * 110f, cy + dy[i] * 110f, 82f, 82f), index, can);
            }

            // Gear 3 counts the pearls. The spool art uses "wide" when there is at least one and
            // "slim" otherwise, falling back to the other variant if the preferred one is missing.
            int pearls = Build.Gear(3);
            string key = Icons.GearKey(pearls > 0 ? "wide" : "slim");
            string other = Icons.GearKey(pearls > 0 ? "slim" : "wide");
            if (Icons.Get(key) == null && Icons.Get(other) != null) key = other;
            GearTile(Mid(cx, cy + 4f, 108f, 124f), key, 3, can);

            Texture2D pearl = Icons.Get(Icons.GearKey("pearl"));
            float[] px = { -27f, 0f, 27f };
            float[] py = { 54f, 66f, 54f };
            // Three pearl dots. The first pearls of them are opaque and the rest faint. Example:
            // with 2 pearls the third dot is drawn at 0.22 alpha.
            for (int i = 0; i < 3; i++)
            {
                Rect box = Mid(cx + px[i], cy + py[i], 26f, 26f);
                GUI.color = new Color(1f, 1f, 1f, (i < pearls ? 1f : 0.22f) * fade);
                if (pearl != null) GUI.DrawTexture(box, pearl, ScaleMode.ScaleToFit);
                else GUI.DrawTexture(box, Theme.SoftDisc);
            }
            Tint(1f);
        }

        /// <summary>
        /// Left click steps the gear up and right click steps it down. Build.StepGear reports the
        /// outcome as a message.
        /// </summary>
        private void GearTile(Rect box, string iconKey, int gear, bool can)
        {
            // An empty icon key gives neither icon nor label, which is how the needle's overlay
            // tile stays invisible.
            bool hasIcon = iconKey.Length > 0;
            int click = Tile(box, hasIcon ? Icons.Get(iconKey) : null, hasIcon ? Build.GearName(gear) : "",
                can ? 1f : 0.55f, can, false, KindGear, gear, "", LookBare, null, 1f, 1f, false);
            if (click != 0)
            {
                string message;
                Build.StepGear(gear, click == 1 ? 1 : -1, out message);
                status = message;
            }
        }

        /// <summary>
        /// Index 1 is the cursed variant and 0 the crestless one, the same indexes Describe reads
        /// back.
        /// </summary>
        private void SpecialTile(Rect box, bool cursed, bool can)
        {
            bool on = Build.SpecialCrestOn(cursed);
            if (Tile(box, Icons.Get(Icons.GearKey(cursed ? "cursed" : "crestless")), cursed ? "Cursed" : "Crestless",
                on ? 1f : 0.5f, can, false, KindSpecial, cursed ? 1 : 0, "", LookBare, null, 1f, 1f, false) != 0)
            {
                string message;
                Build.ToggleSpecialCrest(cursed, out message);
                status = message;
            }
        }

        /// <summary>
        /// Left click moves to the next cloak state and right click to the previous. Describe shows
        /// states 0 to 3 as none, each single cloak, or both.
        /// </summary>
        private void CloakTile(Rect box, bool can)
        {
            int click = Tile(box, Icons.Get(Icons.CloakKey(Build.Cloak())), "Cloaks", can ? 1f : 0.55f, can, false,
                KindCloak, 0, "", LookBare, null, 1f, 1f, false);
            if (click != 0)
            {
                string message;
                Build.StepCloak(click == 1 ? 1 : -1, out message);
                status = message;
            }
        }

        /// <summary>
        /// A skill tile can be clicked only when the skill is off, to give it back, or owned, to
        /// turn it off. A skill that is not in the save stays faint and inactive.
        /// </summary>
        private void SkillTile(Rect box, int index, bool can)
        {
            Build.Skill skill = Build.Skills[index];
            bool off = Build.IsOff(skill);
            bool has = Build.Has(skill);
            // Alpha is 0.45 when turned off (the tile is also crossed out), 1 when owned, and 0.42
            // when missing from the save.
            float alpha = off ? 0.45f : has ? 1f : 0.42f;
            if (Tile(box, Icons.Get(Icons.SkillKey(skill.Code)), skill.En, alpha, can && (off || has), off,
                KindSkill, index, "", LookBare, null, 1f, 1f, false) != 0)
            {
                string message;
                Build.SetSkill(skill, !off, out message);
                status = message;
            }
        }

        /// <summary>
        /// One tile per binding on a row at fixed reference x values, then the two special crest
        /// tiles below.
        /// </summary>
        private void DrawBindings(bool can)
        {
            float[] xs = { 850f, 972f, 1102f, 1232f };
            for (int i = 0; i < BuildMath.Bindings; i++)
            {
                bool on = Build.Binding(i);
                Texture2D icon = Icons.Get(Icons.BindingKey(i, on));
                float alpha = 1f;
                // When a binding is off and its "off" icon is missing, the "on" icon is used at
                // 0.3 alpha so the tile still shows.
                if (icon == null && !on)
                {
                    icon = Icons.Get(Icons.BindingKey(i, true));
                    alpha = 0.3f;
                }
                // Bindings beyond the fourth would reuse the last x position, because the index is
                // clamped to the array.
                Rect box = Mid(RM(xs[Mathf.Min(i, xs.Length - 1)]), RY(337f), BindD, BindD);
                if (Tile(box, icon, Build.BindingName(i), can ? alpha : alpha * 0.55f, can, false,
                    KindBinding, i, "", LookBare, null, 1f, 1f, false) != 0)
                {
                    string message;
                    Build.ToggleBinding(i, out message);
                    status = message;
                }
            }
            SpecialTile(Mid(RM(865f), RY(450f), 132f, 100f), false, can);
            SpecialTile(Mid(RM(1040f), RY(465f), 98f, 100f), true, can);
        }

        /// <summary>
        /// Shows the title and text from Describe, then the bulk binding and skill buttons. They
        /// are disabled when changes are not allowed, and "Return skills" also when
        /// Plugin.SkillsOff is empty.
        /// </summary>
        private void DrawInfo(bool can)
        {
            string title, text;
            Describe(out title, out text);
            if (title.Length > 0) GUI.Label(R(InfoX, RY(285f) - 20f, InfoW, 44f), title, Theme.PaneTitle);
            GUI.Label(R(1292f, RY(342f) - 17f, 340f, 300f), text, Theme.PaneText);

            string message;
            float x = 1300f;
            float w = 324f;
            float y = 710f;
            // GUI.enabled is set before each group and set back to true at the end, so later
            // controls in the frame are not disabled.
            GUI.enabled = can;
            if (GUI.Button(R(x, y, w, ButtonH), Theme.Caps(L.T("Включить все", "All on")), Theme.Ghost))
            {
                Build.SetAllBindings(true, out message);
                status = message;
            }
            if (GUI.Button(R(x, y + ButtonH + BuildBtnGap, w, ButtonH), Theme.Caps(L.T("Снять все", "All off")), Theme.Ghost))
            {
                Build.SetAllBindings(false, out message);
                status = message;
            }
            GUI.enabled = can && Plugin.SkillsOff.Length > 0;
            if (GUI.Button(R(x, y + 96f, w, ButtonH), Theme.Caps(L.T("Вернуть навыки", "Return skills")), Theme.Ghost))
            {
                Build.ReturnSkills(out message);
                status = message;
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// The largest rectangle with the texture's shape that fits in box, centred. Example: a
        /// 200×100 box and a 50×50 texture give scale 2 and a 100×100 rect offset 50 from the left.
        /// </summary>
        private static Rect Fit(Rect box, Texture2D tex)
        {
            float scale = Mathf.Min(box.width / tex.width, box.height / tex.height);
            float w = tex.width * scale;
            float h = tex.height * scale;
            return new Rect(box.x + (box.width - w) / 2f, box.y + (box.height - h) / 2f, w, h);
        }

        /// <summary>
        /// L-shaped marks on the top-left and bottom-right corners only, padded Px(6) outside the
        /// box.
        /// </summary>
        private void SelectCorners(Rect box)
        {
            float pad = Px(6f);
            float len = Px(Inner);
            float thick = Mathf.Max(2f, Px(2f));
            var r = new Rect(box.x - pad, box.y - pad, box.width + 2f * pad, box.height + 2f * pad);
            GUI.color = new Color(1f, 1f, 1f, 0.9f * fade);
            GUI.DrawTexture(new Rect(r.x, r.y, len, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.x, r.y, thick, len), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - len, r.yMax - thick, len, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.yMax - len, thick, len), Theme.Plain);
            Tint(1f);
        }

        // Crests in centred rows, then the current crest's slots, then the tools
        // that fit the picked slot.
        private void DrawCrests(float x, float y, float width, bool can)
        {
            string message;
            // As many crests as fit across, at least one. Example: width 564 gives (564 + 8) / (66
            // + 8) = 7.7, so 7.
            int perRow = Mathf.Max(1, (int)((width + TileGap) / (CrestD + TileGap)));
            List<ToolCrest> crests = Build.Crests();
            int count = crests.Count;
            // Rows are counted from this first per-row figure, and CrestMath.PerRow then gives the
            // per-row count used for placement.
            int rows = (count + perRow - 1) / perRow;
            perRow = CrestMath.PerRow(count, perRow);
            for (int i = 0; i < count; i++)
            {
                int col = i % perRow;
                int line = i / perRow;
                int inLine = Mathf.Min(perRow, count - line * perRow);
                // Each line is centred on its own width. Example: 3 crests in 564 units take 3 ×
                // 66 + 2 × 8 = 214, so the line starts (564 − 214) / 2 = 175 in.
                float lineX = x + (width - (inLine * CrestD + (inLine - 1) * TileGap)) / 2f;
                Rect box = R(lineX + col * (CrestD + TileGap), y + line * (CrestD + TileGap), CrestD, CrestD);
                ToolCrest crest = crests[i];
                bool on = Build.CrestIsOn(crest);
                int top;
                int level = Build.CrestLevel(crest, out top);
                int click = Tile(box, Icons.Get(Icons.CrestKey(crest.name)), crest.name, on ? 1f : can ? 0.5f : 0.3f, can, false,
                    KindCrest, i, level > 0 ? level.ToString() : "", LookRing, null, 0.7f, 0.7f, on);
                if (click != 0)
                {
                    // Clicking a worn crest that has levels steps its level, left forward and
                    // right back. Clicking a crest that is not worn equips it. A worn crest
                    // without levels ignores clicks.
                    if (on && level > 0)
                    {
                        Build.StepCrest(crest, click == 1 ? 1 : -1, out message);
                        status = message;
                    }
                    else if (!on)
                    {
                        Build.EquipCrest(crest, out message);
                        status = message;
                    }
                }
            }

            ToolCrest current = Build.CurrentCrest();
            string currentName = current != null ? current.name : "";
            // When the worn crest changes, the tool picker closes, since its slot index belonged
            // to the old crest.
            if (currentName != pickCrest)
            {
                pickSlot = -1;
                pickCrest = currentName;
            }
            List<Build.SlotView> slots = Build.Slots(current);
            // Slots can change with crest level. An index past the new count also closes the
            // picker.
            if (pickSlot >= slots.Count) pickSlot = -1;

            float slotTop = y + rows * (CrestD + TileGap) + 22f;
            // As many slots as fit across, with 14 units between them. Example: (564 + 8) / 84 =
            // 6.8, so 6.
            int slotsPerRow = Mathf.Max(1, (int)((width + TileGap) / (SlotD + 14f)));
            int slotRows = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                Build.SlotView slot = slots[i];
                int col = i % slotsPerRow;
                int line = i / slotsPerRow;
                slotRows = line + 1;
                int inLine = Mathf.Min(slotsPerRow, slots.Count - line * slotsPerRow);
                float lineX = x + (width - (inLine * SlotD + (inLine - 1) * 14f)) / 2f;
                Rect box = R(lineX + col * (SlotD + 14f), slotTop + line * (SlotD + TileGap), SlotD, SlotD);
                float dim = slot.Allowed ? 1f : 0.3f;
                Texture2D sigil = Icons.Get(Icons.ArtKey(SlotSigil(slot.Type)));
                Color tone = SlotColor(slot.Type);
                GUI.color = new Color(tone.r, tone.g, tone.b, 0.95f * dim * fade);
                if (sigil != null) GUI.DrawTexture(box, sigil, ScaleMode.ScaleToFit);
                else GUI.DrawTexture(box, Theme.RingOf((int)box.width));
                Tint(1f);

                Texture2D icon = slot.Tool.Length > 0 ? Icons.Get(Icons.ToolKey(slot.Tool)) : null;
                int click = Tile(box, icon, slot.Tool.Length > 0 ? Build.ToolLabel(slot.Tool) : "", slot.Allowed ? 1f : 0.35f,
                    can && slot.Allowed, false, KindSlot, i, "", LookBare, null, 0.56f, 0.56f, pickSlot == i);
                // Left click opens the tool picker for this slot, or closes it if it was already
                // open. Right click empties the slot.
                if (click == 1)
                {
                    pickSlot = pickSlot == i ? -1 : i;
                }
                else if (click == 2)
                {
                    Build.SetSlot(current, i, "", out message);
                    status = message;
                }
            }

            // The picker appears only while a valid slot of the current crest is picked and
            // changes are allowed. In any other case the cache is dropped below.
            if (pickSlot >= 0 && pickSlot < slots.Count && current != null && can)
            {
                Build.SlotView slot = slots[pickSlot];
                // The tool list is refetched when it is missing, when the slot type changed, or
                // once a second, so it follows changes in which tools are owned.
                if (!pickHas || pickType != slot.Type || Time.unscaledTime - pickAt > 1f)
                {
                    pickList = Build.ToolsOf(slot.Type);
                    pickType = slot.Type;
                    pickAt = Time.unscaledTime;
                    pickHas = true;
                }
                int perLine = Mathf.Max(1, (int)((width + TileGap) / (ToolD + TileGap)));
                float pickTop = slotTop + slotRows * (SlotD + TileGap) + 20f;
                // Index 0 is the cross tile that empties the slot, so the grid has one more tile
                // than pickList.
                int total = pickList.Count + 1;
                for (int i = 0; i < total; i++)
                {
                    int col = i % perLine;
                    int line = i / perLine;
                    int inLine = Mathf.Min(perLine, total - line * perLine);
                    float lineX = x + (width - (inLine * ToolD + (inLine - 1) * TileGap)) / 2f;
                    Rect box = R(lineX + col * (ToolD + TileGap), pickTop + line * (ToolD + TileGap), ToolD, ToolD);
                    string tool = i == 0 ? "" : pickList[i - 1].name;
                    bool worn = tool == slot.Tool;
                    Texture2D icon = i == 0 ? Theme.IconCross : Icons.Get(Icons.ToolKey(tool));
                    float fill = i == 0 ? 0.5f : 0.7f;
                    if (Tile(box, icon, i == 0 ? "" : Build.ToolLabel(tool), i == 0 ? 0.7f : 1f, true, false,
                        KindTool, i, "", LookRing, null, fill, fill, worn) != 0)
                    {
                        Build.SetSlot(current, pickSlot, tool, out message);
                        status = message;
                        // A choice closes the picker and drops the cached list, so the next
                        // opening fetches it fresh.
                        pickSlot = -1;
                        pickHas = false;
                    }
                }
                return;
            }
            // Reached whenever no picker is drawn, so the cache never outlives the picker.
            pickHas = false;
        }

        // One clickable picture. Returns 1 for a left click, 2 for a right click.
        private int Tile(Rect box, Texture2D icon, string fallback, float alpha, bool enabled, bool crossed, int kind, int index,
            string corner, int look, Texture2D board, float fillW, float fillH, bool selected)
        {
            // Selection corners follow selKind and selIndex only for bare tiles. Ring tiles show
            // selection through the selected argument instead.
            bool chosen = look == LookBare && kind == selKind && index == selIndex;
            var ev = Event.current;
            bool over = box.Contains(ev.mousePosition);
            if (over)
            {
                hoverKind = kind;
                hoverIndex = index;
            }
            int click = 0;
            // Clicks count only for an enabled tile on MouseDown with the left or right button,
            // and the event is consumed. Hover is recorded before this check, so disabled tiles
            // still get described.
            if (enabled && over && ev.type == EventType.MouseDown && (ev.button == 0 || ev.button == 1))
            {
                click = ev.button == 1 ? 2 : 1;
                ev.Use();
            }

            bool lit = over && enabled;
            // An unlit tile is drawn at 88 % of its alpha, so hovering visibly brightens enabled
            // tiles.
            float shown = alpha * (lit ? 1f : 0.88f);
            Color bone = Theme.Bone;
            float side = Mathf.Min(box.width, box.height);
            var square = new Rect(box.x + (box.width - side) / 2f, box.y + (box.height - side) / 2f, side, side);
            // LookBoard draws only when a board texture is passed. Otherwise a non-bare look falls
            // through to the disc and ring.
            if (look == LookBoard && board != null)
            {
                Tint(shown * (lit ? 1f : 0.9f));
                GUI.DrawTexture(box, board, ScaleMode.ScaleToFit);
            }
            else if (look != LookBare)
            {
                GUI.color = new Color(1f, 1f, 1f, (lit ? 0.16f : 0.06f) * Mathf.Min(1f, alpha * 1.6f) * fade);
                GUI.DrawTexture(square, Theme.SoftDisc);
                GUI.color = new Color(bone.r, bone.g, bone.b, shown * fade);
                GUI.DrawTexture(square, Theme.RingOf((int)square.width));
            }
            else if (lit && box.height < 2f * box.width)
            {
                GUI.color = new Color(1f, 1f, 1f, 0.12f * fade);
                GUI.DrawTexture(square, Theme.SoftDisc);
            }

            // A ring padded by at least 4 pixels marks the current crest, the slot being picked,
            // or the tool already worn.
            if (selected)
            {
                float pad = Mathf.Max(4f, Px(6f));
                var ring = new Rect(square.x - pad, square.y - pad, square.width + 2f * pad, square.height + 2f * pad);
                GUI.color = new Color(1f, 1f, 1f, 0.8f * fade);
                GUI.DrawTexture(ring, Theme.RingOf((int)ring.width));
            }
            if (chosen && icon != null) SelectCorners(Fit(box, icon));

            // The icon fills the given fraction of the box, centred. Example: fill 0.7 on a
            // 66-unit tile gives 46.2 units with 9.9 units of margin on each side.
            var fill = new Rect(box.x + box.width * (1f - fillW) / 2f, box.y + box.height * (1f - fillH) / 2f,
                box.width * fillW, box.height * fillH);
            Tint(shown);
            if (icon != null) GUI.DrawTexture(fill, icon, ScaleMode.ScaleToFit);
            else if (fallback.Length > 0) GUI.Label(box, fallback, Theme.SmallCenter);
            if (crossed)
            {
                GUI.color = new Color(1f, 0.38f, 0.32f, 0.95f * fade);
                GUI.DrawTexture(fill, Theme.IconCross, ScaleMode.ScaleToFit);
            }
            if (corner.Length > 0) Corner(box, corner);
            Tint(1f);
            return click;
        }

        /// <summary>
        /// A small label at a tile's bottom-right, shifted Px(6) and Px(4) past the box edge, with
        /// a black shadow first.
        /// </summary>
        private void Corner(Rect box, string text)
        {
            float w = Px(56f);
            float h = Px(38f);
            var r = new Rect(box.xMax - w + Px(6f), box.yMax - h + Px(4f), w, h);
            GUI.color = new Color(0f, 0f, 0f, 0.9f * fade);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, Theme.TileNumber);
            Tint(1f);
            GUI.Label(r, text, Theme.TileNumber);
        }

        /// <summary>
        /// Builds the info pane from selKind and selIndex. Every index is bounds-checked, and an
        /// unknown kind or index leaves the empty title and the general hover hint.
        /// </summary>
        private void Describe(out string title, out string text)
        {
            title = "";
            string clicks = L.T("Левая кнопка — дальше по кругу, правая — назад.", "Left click: next, right click: back.");
            text = L.T("Наведи мышь на картинку, чтобы увидеть, что это. Нажми на картинку, чтобы изменить.",
                "Hover a picture to see what it is. Click it to change it.");
            // Kind 0 never reaches here from hover, and selKind starts at KindBinding, so the
            // first binding is described before any hover.
            switch (selKind)
            {
                case KindBinding:
                    if (selIndex >= 0 && selIndex < BuildMath.Bindings)
                    {
                        int binding = selIndex;
                        string key = Plugin.BindKeyName(binding);
                        title = Build.BindingName(binding);
                        text = (Build.Binding(binding) ? L.T("Включена. ", "On. ") : L.T("Выключена. ", "Off. "))
                            + Build.BindingInfo(binding) + "\n\n"
                            + (key.Length > 0 ? L.T("Клавиша: ", "Key: ") + key : L.T("Клавиша не назначена.", "No key set."));
                    }
                    break;
                case KindSkill:
                    if (selIndex >= 0 && selIndex < Build.Skills.Length)
                    {
                        Build.Skill skill = Build.Skills[selIndex];
                        title = Build.SkillName(skill);
                        text = Build.IsOff(skill) ? L.T("Отключён. Нажми, чтобы вернуть.", "Off. Click to get it back.")
                            : Build.Has(skill) ? L.T("Включён. Нажми, чтобы отключить.", "On. Click to turn it off.")
                            : L.T("Этого навыка нет в сохранении.", "This skill is not in the save.");
                    }
                    break;
                case KindGear:
                    if (selIndex >= 0 && selIndex < BuildMath.GearCount)
                    {
                        title = Build.GearName(selIndex);
                        text = L.T("Сейчас: ", "Now: ") + Build.Gear(selIndex) + " (" + BuildMath.GearMin(selIndex) + "–"
                            + Build.GearTop(selIndex) + ").\n\n" + clicks;
                    }
                    break;
                case KindCloak:
                {
                    int cloak = Build.Cloak();
                    title = L.T("Плащи", "Cloaks");
                    string worn;
                    // Cloak states 0 to 3. States 1 and 2 are named from Build.Skills entries 7
                    // and 8, and anything above 2 reads as both.
                    switch (cloak)
                    {
                        case 0: worn = L.T("нет", "none"); break;
                        case 1: worn = Build.SkillName(Build.Skills[7]); break;
                        case 2: worn = Build.SkillName(Build.Skills[8]); break;
                        default: worn = L.T("оба", "both"); break;
                    }
                    text = L.T("Сейчас: ", "Now: ") + worn + ".\n\n" + clicks;
                    break;
                }
                case KindSpecial:
                {
                    bool cursed = selIndex == 1;
                    title = cursed ? L.T("Проклятая Хорнет", "Cursed Hornet") : L.T("Хорнет без креста", "Crestless Hornet");
                    text = Build.SpecialCrestOn(cursed)
                        ? L.T("Надета. Нажми, чтобы снять и вернуть прежний крест.", "On. Click to take it off and get the old crest back.")
                        : L.T("Не надета. Нажми, чтобы надеть.", "Off. Click to put it on.");
                    break;
                }
                case KindCrest:
                {
                    List<ToolCrest> crests = Build.Crests();
                    if (selIndex >= 0 && selIndex < crests.Count)
                    {
                        int top;
                        int level = Build.CrestLevel(crests[selIndex], out top);
                        title = Build.Label(crests[selIndex]);
                        bool on = Build.CrestIsOn(crests[selIndex]);
                        text = on ? L.T("Надет.", "On.") : L.T("Нажми, чтобы надеть.", "Click to put it on.");
                        if (level > 0)
                        {
                            text = L.T("Уровень ", "Level ") + level + L.T(" из ", " of ") + top + ". " + text + "\n\n"
                                + (on ? L.T("Левая кнопка — следующий уровень, правая — прежний (как плащи). ",
                                        "Left click: next level, right click: previous (like the cloaks). ")
                                    : L.T("Потом нажимай на него же, чтобы менять уровень: левая кнопка — следующий, правая — прежний. ",
                                        "Then click it again to change the level: left for next, right for previous. "))
                                + L.T("У каждого уровня свои слоты и свои инструменты в них.", "Every level has its own slots and tools in them.");
                        }
                    }
                    break;
                }
                case KindSlot:
                {
                    List<Build.SlotView> slots = Build.Slots(Build.CurrentCrest());
                    if (selIndex >= 0 && selIndex < slots.Count)
                    {
                        Build.SlotView slot = slots[selIndex];
                        title = L.T("Слот ", "Slot ") + (selIndex + 1);
                        string tool = slot.Tool.Length > 0 ? Build.ToolLabel(slot.Tool) : L.T("пусто", "empty");
                        string hint = !slot.Open ? L.T("Слот закрыт.", "The slot is locked.")
                            : !slot.Allowed ? L.T("Привязка Tools отключила инструменты.", "The Tools binding disabled tools.")
                            : L.T("Левая кнопка — выбрать инструмент, правая — очистить.", "Left click: choose a tool, right click: clear.");
                        text = L.T("Надето: ", "Equipped: ") + tool + ".\n\n" + hint;
                    }
                    break;
                }
                case KindTool:
                    if (selIndex == 0)
                    {
                        title = L.T("Пусто", "Empty");
                        text = L.T("Очистить слот.", "Clear the slot.");
                    }
                    else if (selIndex - 1 < pickList.Count)
                    {
                        title = Build.ToolLabel(pickList[selIndex - 1].name);
                        text = L.T("Нажми, чтобы положить в слот.", "Click to put it in the slot.");
                    }
                    break;
            }
        }

        // --- Window ---

        internal void Draw()
        {
            Theme.Ensure();
            KeepCursor();
            // The caller's skin and colour are saved and restored in finally, so other GUI code is
            // left untouched even if drawing throws.
            GUISkin skin = GUI.skin;
            Color color = GUI.color;
            GUI.skin = Theme.Skin;
            try
            {
                // Example: 0.06 s after opening, fade = 0.06 / 0.12 = 0.5, and after 0.12 s it
                // stays at 1.
                fade = Mathf.Clamp01((Time.unscaledTime - openedAt) / FadeSec);
                Tint(1f);
                // Centres the scaled window on the screen, rounded to whole pixels so edges stay
                // sharp.
                originX = Mathf.Round((Screen.width - Px(WinW)) / 2f);
                originY = Mathf.Round((Screen.height - Px(WinH)) / 2f);
                DrawFrame();
                DrawTabs();
                DrawSpeed();
                // The build tab wins over bosses, which wins over presets. Statistics still shows
                // the preset list and replaces only the entries and catalog panels.
                if (showBuild)
                {
                    DrawBuild();
                }
                else if (showBosses)
                {
                    DrawBosses();
                }
                else
                {
                    Preset selected = PresetStore.Selected;
                    DrawPresets(selected);
                    if (showStats)
                    {
                        DrawStats(selected);
                    }
                    else
                    {
                        DrawEntries(selected);
                        DrawCatalog(selected);
                    }
                }
                DrawFooter();
            }
            finally
            {
                GUI.skin = skin;
                GUI.color = color;
            }
        }

        /// <summary>
        /// A full-screen shade behind the window, then the window box, border rule, corners and
        /// title lines.
        /// </summary>
        private void DrawFrame()
        {
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Theme.Shade);
            GUI.Box(R(0f, 0f, WinW, WinH), GUIContent.none, Theme.Window);
            DrawRule();
            DrawCorners();
            GUI.Label(R(0f, 14f, WinW, 64f), "ENCORE", Theme.Title);
            string subtitle = L.T("свои сегменты боссов для Gods of Pharloom", "your own boss segments for Gods of Pharloom");
            GUI.Label(R(0f, 70f, WinW, 26f), subtitle, Theme.Subtitle);
        }

        /// <summary>
        /// Four thin lines inset RuleInset from the window edge, at least one pixel thick.
        /// </summary>
        private void DrawRule()
        {
            float thick = Mathf.Max(1f, Px(1f));
            Rect r = R(RuleInset, RuleInset, WinW - 2f * RuleInset, WinH - 2f * RuleInset);
            Color bone = Theme.Bone;
            GUI.color = new Color(bone.r, bone.g, bone.b, 0.15f * fade);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thick, r.width, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.x, r.y, thick, r.height), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.y, thick, r.height), Theme.Plain);
            Tint(1f);
        }

        /// <summary>
        /// The fleur texture sits slightly past the rule, while the fallback corner uses a larger
        /// inset. Each corner is the same texture mirrored through texture coordinates.
        /// </summary>
        private void DrawCorners()
        {
            Texture2D fleur = Icons.Get(Icons.ArtKey("overscan_corner_fleur009"));
            Texture2D tex = fleur != null ? fleur : Theme.Corner;
            float inset = fleur != null ? 0.7f : 3.8f;
            float w = 76f;
            float h = fleur != null ? w * 223f / 227f : w;
            float x = RuleInset - inset;
            float y = RuleInset - inset;
            Color bone = Theme.Bone;
            GUI.color = new Color(bone.r, bone.g, bone.b, 0.92f * fade);
            GUI.DrawTexture(R(x, y, w, h), tex);
            GUI.DrawTextureWithTexCoords(R(WinW - x - w, y, w, h), tex, new Rect(1f, 0f, -1f, 1f), true);
            GUI.DrawTextureWithTexCoords(R(x, WinH - y - h, w, h), tex, new Rect(0f, 1f, 1f, -1f), true);
            GUI.DrawTextureWithTexCoords(R(WinW - x - w, WinH - y - h, w, h), tex, new Rect(1f, 1f, -1f, -1f), true);
            Tint(1f);
        }

        /// <summary>
        /// Eight strips make an L at each corner of r. len is in window units and the thickness at
        /// least one pixel.
        /// </summary>
        private void Brackets(Rect r, float len)
        {
            float thick = Mathf.Max(1f, Px(1f));
            float l = Px(len);
            Color bone = Theme.Bone;
            GUI.color = new Color(bone.r, bone.g, bone.b, 0.55f * fade);
            GUI.DrawTexture(new Rect(r.x, r.y, l, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.x, r.y, thick, l), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - l, r.y, l, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.y, thick, l), Theme.Plain);
            GUI.DrawTexture(new Rect(r.x, r.yMax - thick, l, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.x, r.yMax - l, thick, l), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - l, r.yMax - thick, l, thick), Theme.Plain);
            GUI.DrawTexture(new Rect(r.xMax - thick, r.yMax - l, thick, l), Theme.Plain);
            Tint(1f);
        }

        /// <summary>
        /// The minus and plus buttons nudge the speed through SpeedMath.Nudge, with Shift passed
        /// in. Clicking the label resets to SpeedMath.Normal.
        /// </summary>
        private void DrawSpeed()
        {
            float x = 1246f;
            int speed = Plugin.SpeedPercent;
            Rect minus = R(x, 22f, 54f, ButtonH);
            Rect label = R(x + 54f + 6f, 22f, BossFullW, ButtonH);
            Rect plus = R(x + 54f + 6f + BossFullW + 6f, 22f, 54f, ButtonH);
            // Event.current is checked for null before Shift is read from it.
            bool shift = Event.current != null && Event.current.shift;
            if (GUI.Button(minus, "-", Theme.Ghost)) ChangeSpeed(SpeedMath.Nudge(speed, -1, shift));
            string text = L.T("Скорость: ", "Speed: ") + speed + "%" + (GameSpeed.Broken ? L.T(" (не работает)", " (not working)") : "");
            // The danger style marks a challenge speed, but only while the speed hook works.
            if (GUI.Button(label, Theme.Caps(text), SpeedMath.IsChallenge(speed) && !GameSpeed.Broken ? Theme.Danger : Theme.Ghost))
                ChangeSpeed(SpeedMath.Normal);
            if (GUI.Button(plus, "+", Theme.Ghost)) ChangeSpeed(SpeedMath.Nudge(speed, 1, shift));
        }

        private void DrawTabs()
        {
            float stripW = TabCount * TabW + (TabCount - 1) * TabGap;
            float left = Mathf.Round((WinW - stripW) / 2f);
            float right = left + stripW;
            float lineY = TabsY + TabH / 2f;
            int thick = Mathf.Max(1, Px(1f));
            // Ornament lines run 420 units out from each diamond. The left one is mirrored through
            // texture coordinates so both point away from the tabs.
            Rect rightLine = R(right + 10f + 18f + 6f, lineY, 420f, 0f);
            rightLine.height = thick;
            Rect leftLine = R(left - 10f - 18f - 6f - 420f, lineY, 420f, 0f);
            leftLine.height = thick;
            GUI.DrawTexture(rightLine, Theme.OrnamentLine);
            GUI.DrawTextureWithTexCoords(leftLine, Theme.OrnamentLine, new Rect(1f, 0f, -1f, 1f), true);
            GUI.DrawTexture(R(left - 10f - 18f, lineY - 9f, 18f, 18f), Theme.OrnamentDiamond);
            GUI.DrawTexture(R(right + 10f, lineY - 9f, 18f, 18f), Theme.OrnamentDiamond);

            // Tab 0 is active when no other flag is set. Clicking any tab sets all three flags at
            // once, so at most one is ever true.
            for (int i = 0; i < TabCount; i++)
            {
                bool active;
                string name;
                switch (i)
                {
                    case 1:
                        active = showStats;
                        name = L.T("Статистика", "Statistics");
                        break;
                    case 2:
                        active = showBosses;
                        name = L.T("Боссы", "Bosses");
                        break;
                    case 3:
                        active = showBuild;
                        name = L.T("Привязки", "Bindings");
                        break;
                    default:
                        active = !showStats && !showBosses && !showBuild;
                        name = L.T("Пресеты", "Presets");
                        break;
                }
                float x = left + i * (TabW + TabGap);
                if (GUI.Button(R(x, TabsY, TabW, TabH), Theme.Caps(name), active ? Theme.TabActive : Theme.Tab))
                {
                    showStats = i == 1;
                    showBosses = i == 2;
                    showBuild = i == 3;
                }
                if (active)
                {
                    Color bone = Theme.Bone;
                    GUI.color = new Color(bone.r, bone.g, bone.b, 0.95f * fade);
                    GUI.DrawTexture(R(x + 10f, 132f, 180f, 2f), Theme.Taper);
                    Tint(1f);
                }
            }
        }

        /// <summary>
        /// The preset list on top and a stack of controls below it. The control rows are placed
        /// upward from restoreY = 820: seed 770, random 720, name field 670, its label 644, share
        /// row 596, and New/Copy/Delete 546.
        /// </summary>
        private void DrawPresets(Preset selected)
        {
            Panel(Col1X, Col1W, L.T("Пресеты", "Presets"));
            var presets = PresetStore.Data.Presets;
            float restoreY = 820f;
            float seedY = restoreY - 12f - ButtonH;
            float randomY = seedY - 12f - ButtonH;
            float nameY = randomY - 12f - ButtonH;
            float nameLabelY = nameY - 26f;
            float shareY = nameLabelY - 10f - ButtonH;
            float buttonsY = shareY - 12f - ButtonH;

            Rect view = R(Col1X + 10f, ListTop, Col1W - Gap, buttonsY - 12f - ListTop);
            float rowH = Px(PresetRowH);
            float width = BeginList(view, ref scrollPresets, presets.Count * rowH);
            // The click is applied after EndScrollView, so the whole list is drawn with the old
            // selection this frame.
            int clicked = -1;
            for (int i = 0; i < presets.Count; i++)
            {
                bool isSelected = presets[i] == selected;
                float rowY = i * rowH;
                var row = new Rect(0f, rowY + Px(2f), width, rowH - Px(4f));
                if (GUI.Button(row, GUIContent.none, isSelected ? Theme.RowSelected : Theme.Row)) clicked = i;
                if (isSelected) GUI.DrawTexture(new Rect(0f, row.y, Px(4f), row.height), Theme.Accent);
                float countW = Px(44f);
                float textX = Px(18f);
                GUI.Label(new Rect(textX, rowY, width - textX - countW, rowH), presets[i].Name,
                    isSelected ? Theme.PresetText : Theme.PresetTextSecond);
                GUI.Label(new Rect(width - countW, rowY, countW - Px(12f), rowH), Digits(presets[i].BossCount), Theme.Number);
            }
            GUI.EndScrollView();
            if (clicked >= 0) PresetStore.Select(clicked);

            // Three buttons share 368 units with two 8-unit gaps: (368 − 16) / 3 ≈ 117.3 each.
            float buttonW = (368f - 2f * 8f) / 3f;
            Rect newRect = R(44f, buttonsY, buttonW, ButtonH);
            Rect copyRect = R(44f + buttonW + 8f, buttonsY, buttonW, ButtonH);
            Rect deleteRect = R(44f + 2f * (buttonW + 8f), buttonsY, buttonW, ButtonH);
            // Armed only for the same preset and before the deadline. Selecting another preset
            // disarms it without a press.
            bool armed = deleteArmed == selected && Time.unscaledTime < deleteArmedUntil;
            string deleteText = armed ? L.T("Точно?", "Sure?") : L.T("Удалить", "Delete");
            if (GUI.Button(newRect, Theme.Caps(L.T("Новый", "New")), Theme.Ghost)) PresetStore.AddEmpty();
            GUI.enabled = selected != null;
            if (GUI.Button(copyRect, Theme.Caps(L.T("Копия", "Copy")), Theme.Ghost)) PresetStore.Duplicate(selected);
            if (GUI.Button(deleteRect, Theme.Caps(deleteText), armed ? Theme.Danger : Theme.Ghost)) DeleteClicked(selected, armed);
            GUI.enabled = true;

            DrawShareRow(shareY, PresetStore.Selected);

            // Re-read because New, Copy, Delete or Paste above may have changed the selection this
            // frame.
            selected = PresetStore.Selected;
            if (selected != null)
            {
                if (nameEditFor != selected)
                {
                    nameEditFor = selected;
                    nameEdit = selected.Name;
                }
                GUI.Label(R(44f, nameLabelY, 368f, 24f), L.T("Имя пресета", "Preset name"), Theme.Small);
                // EnterIn runs before SetNextControlName and the field, so Enter is consumed
                // before the field can swallow it.
                bool enter = EnterIn(NameField);
                GUI.SetNextControlName(NameField);
                nameEdit = GUI.TextField(R(44f, nameY, 298f, ButtonH), nameEdit, NameMaxLength, Theme.Field);
                // The non-short-circuit | makes the OK button draw even on the event where Enter
                // was pressed. With || it would vanish for that event.
                if (GUI.Button(R(350f, nameY, 62f, ButtonH), "OK", Theme.Ghost) | enter) ApplyName(selected);
            }

            DrawRandomRow(randomY);
            DrawSeedRow(seedY);

            // RestoreDefaults returns how many presets it added, and the status shows that count.
            string restore = Theme.Caps(L.T("Вернуть сегменты Пантеона 5", "Restore Pantheon 5 segments"));
            if (GUI.Button(R(44f, restoreY, 368f, ButtonH), restore, Theme.GhostSmall))
                status = L.T("Добавлено пресетов: ", "Presets added: ") + PresetStore.RestoreDefaults();
        }

        /// <summary>
        /// The count field takes at most 2 characters and keeps only digits. Its value is parsed
        /// and clamped only when RollRandom runs.
        /// </summary>
        private void DrawRandomRow(float y)
        {
            float labelW = 168f;
            GUI.Label(R(44f, y, labelW, ButtonH), L.T("Случайных боссов:", "Random bosses:"), Theme.Small);
            bool enter = EnterIn(RandomField);
            GUI.SetNextControlName(RandomField);
            string typed = GUI.TextField(R(44f + labelW + 8f, y, 60f, ButtonH), randomEdit, 2, Theme.Field);
            // Non-digits are stripped as they are typed.
            if (typed != randomEdit) randomEdit = DigitsOnly(typed);
            if (GUI.Button(R(288f, y, 124f, ButtonH), Theme.Caps(L.T("Собрать", "Roll")), Theme.Ghost) | enter) RollRandom();
        }

        private void DrawSeedRow(float y)
        {
            GUI.Label(R(44f, y, 50f, ButtonH), L.T("Сид:", "Seed:"), Theme.Small);
            bool enter = EnterIn(SeedField);
            GUI.SetNextControlName(SeedField);
            Rect field = R(102f, y, 170f, ButtonH);
            // Any edit, even one that empties the field, sets seedTyped. RollRandom still treats
            // an empty field as "make a new seed".
            string typed = GUI.TextField(field, seedEdit, Seed.MaxLength, Theme.Field);
            if (typed != seedEdit)
            {
                seedEdit = typed;
                seedTyped = true;
            }
            // The "random" placeholder shows only while the field is empty and no control has
            // keyboard focus, so it never covers typing.
            if (seedEdit.Length == 0 && GUIUtility.keyboardControl == 0)
                GUI.Label(field, L.T("случайный", "random"), Theme.SmallCenter);
            if (enter) RollRandom();

            // The label reads P5 only when the normalized pool is "p5", and any other value counts
            // as all.
            string pool = Pool.Normalize(PresetStore.Data.RandomPool) == "p5" ? L.T("Пул: P5", "Pool: P5") : L.T("Пул: все", "Pool: all");
            if (GUI.Button(R(280f, y, 132f, ButtonH), Theme.Caps(pool), Theme.GhostSmall)) TogglePool();
        }

        /// <summary>
        /// Copy is disabled without a selected preset that has at least one boss. Paste is always
        /// enabled.
        /// </summary>
        private void DrawShareRow(float y, Preset selected)
        {
            GUI.Label(R(44f, y, 70f, ButtonH), L.T("Обмен:", "Share:"), Theme.Small);
            float buttonW = 141f;
            Rect copyRect = R(122f, y, buttonW, ButtonH);
            Rect pasteRect = R(130f + buttonW, y, buttonW, ButtonH);
            GUI.enabled = selected != null && selected.BossCount > 0;
            if (GUI.Button(copyRect, Theme.Caps(L.T("Копировать", "Copy")), Theme.GhostSmall)) CopyPreset(selected);
            GUI.enabled = true;
            if (GUI.Button(pasteRect, Theme.Caps(L.T("Вставить", "Paste")), Theme.GhostSmall)) PastePreset();
        }

        /// <summary>
        /// The middle panel: summary, then one row per entry with number, name, settings tag,
        /// difficulty chip and move/remove icons, then the bench and "set all" controls.
        /// </summary>
        private void DrawEntries(Preset preset)
        {
            Panel(Col2X, Col2W, L.T("Порядок боссов и сложность", "Boss order and difficulty"));
            if (preset == null) return;

            float right = Col2X + Col2W - Inner;
            // The Hide/Reveal button appears for hidden presets and for the preset whose Id is
            // "random". It flips Hidden and saves.
            if (preset.Hidden || preset.Id == "random")
            {
                string hideText = preset.Hidden ? L.T("Показать", "Reveal") : L.T("Скрыть", "Hide");
                if (GUI.Button(R(right - 120f, 149f, 120f, 28f), Theme.Caps(hideText), Theme.GhostSmall))
                {
                    preset.Hidden = !preset.Hidden;
                    PresetStore.Save();
                }
                right -= 134f;
            }
            GUI.Label(R(Col2X + Inner, 150f, right - Col2X - Inner, 28f), Summary(preset), Theme.SmallRight);

            float bottom = 820f;
            Rect view = R(Col2X + 10f, ListTop, Col2W - Gap, bottom - 12f - ListTop);
            // An empty preset shows a message but still goes on, so the bench and difficulty
            // buttons below stay usable.
            if (preset.Entries.Count == 0)
            {
                string empty = L.T("Пусто. Добавь боссов из списка справа.", "Empty. Add bosses from the list on the right.");
                GUI.Label(view, empty, Theme.SmallCenter);
            }

            // Columns are placed from the right edge: remove, down and up icons, then the
            // difficulty chip, with the name filling what is left.
            float rowH = Px(EntryRowH);
            float width = BeginList(view, ref scrollEntries, preset.Entries.Count * rowH);
            float icon = Px(TabH);
            float iconStep = icon + Px(IconGap);
            float iconY = Mathf.Round((rowH - icon) / 2f);
            float removeX = width - Px(IconGap) - icon;
            float downX = removeX - iconStep;
            float upX = downX - iconStep;
            float chipW = Px(ChipW);
            float chipH = Px(28f);
            float chipX = upX - Px(14f) - chipW;
            float textX = Px(48f);
            int moveUp = -1;
            int moveDown = -1;
            int remove = -1;
            int number = 0;
            // Boss numbers skip benches, so the numbering counts bosses only.
            for (int i = 0; i < preset.Entries.Count; i++)
            {
                var entry = preset.Entries[i];
                float rowY = i * rowH;
                if (i % 2 == 1) GUI.DrawTexture(new Rect(0f, rowY, width, rowH), Theme.Zebra);

                if (entry.IsRest)
                {
                    GUI.Label(new Rect(textX, rowY, chipX - textX, rowH), L.T("скамейка", "bench"), Theme.EntryTextDim);
                }
                else
                {
                    number++;
                    GUI.Label(new Rect(0f, rowY, Px(34f), rowH), Digits(number), Theme.Number);
                    string name = preset.Hidden ? HiddenName : Runner.Display(entry.Boss);
                    float nameW = chipX - textX - Px(10f);
                    int phase;
                    bool full;
                    PresetStore.GetPhase(entry, out phase, out full);
                    bool summons = SummonData.Any(SummonData.Limits(entry)) || SummonData.AnyHp(SummonData.HpValues(entry))
                        || SummonData.AnyChance(SummonData.ChanceValues(entry));
                    int hp = PresetStore.GetHp(entry);
                    bool immortal = PresetStore.GetImmortal(entry);
                    // Hidden presets show no settings tag, so nothing about a fight's setup is
                    // revealed.
                    if (!preset.Hidden && (phase > 0 || summons || hp > 0 || immortal))
                    {
                        string tag = phase > 0 ? PhaseLock.Describe(phase, full) : "";
                        if (hp > 0) tag += (tag.Length > 0 ? " · " : "") + L.T("здоровье ", "health ") + hp;
                        if (summons) tag += (tag.Length > 0 ? " · " : "") + L.T("призывы", "summons");
                        if (immortal) tag += (tag.Length > 0 ? " · " : "") + L.T("бессмертие", "immortal");
                        int parts = (phase > 0 ? 1 : 0) + (summons ? 1 : 0) + (hp > 0 ? 1 : 0) + (immortal ? 1 : 0);
                        // The tag grows 90 units for each part after the first. Example: phase
                        // plus health is 2 parts, so 170 + 90 = 260 units, and that width is taken
                        // from the name.
                        float tagW = Px(PhaseTagW + (parts - 1) * 90f);
                        GUI.Label(new Rect(chipX - Px(10f) - tagW, rowY, tagW, rowH), tag, Theme.SmallRight);
                        nameW -= tagW;
                    }
                    GUI.Label(new Rect(textX, rowY, nameW, rowH), name, Theme.EntryText);
                    // Each click steps the entry to Tokens.NextDifficulty and saves.
                    if (GUI.Button(new Rect(chipX, rowY + Mathf.Round((rowH - chipH) / 2f), chipW, chipH),
                        Theme.Caps(entry.Difficulty), Theme.Chip(entry.Difficulty)))
                    {
                        entry.Difficulty = Tokens.NextDifficulty(entry.Difficulty);
                        PresetStore.Save();
                    }
                }

                bool last = i == preset.Entries.Count - 1;
                // Actions are only recorded inside the loop and applied after EndScrollView, so
                // the list is not changed while it is being drawn. Up is disabled on the first row
                // and down on the last.
                if (IconButton(new Rect(upX, rowY + iconY, icon, icon), Theme.IconUp, i > 0)) moveUp = i;
                if (IconButton(new Rect(downX, rowY + iconY, icon, icon), Theme.IconDown, !last)) moveDown = i;
                if (IconButton(new Rect(removeX, rowY + iconY, icon, icon), Theme.IconCross, true)) remove = i;
            }
            GUI.EndScrollView();

            // moveUp > 0 also guards index 0, although its button is already disabled.
            if (moveUp > 0) Swap(preset, moveUp, moveUp - 1);
            if (moveDown >= 0) Swap(preset, moveDown, moveDown + 1);
            if (remove >= 0)
            {
                preset.Entries.RemoveAt(remove);
                PresetStore.Save();
            }

            // Adds an entry whose Boss is "RestScene", saves, and scrolls to the bottom where it
            // lands.
            if (GUI.Button(R(Col2X + Inner, bottom, PhaseTagW, ButtonH), Theme.Caps(L.T("+ Скамейка", "+ Bench")), Theme.Ghost))
            {
                preset.Entries.Add(new Entry { Boss = "RestScene" });
                PresetStore.Save();
                scrollEntries.y = 1000000f;
            }

            float chipLeft = Col2X + Col2W - Inner;
            float chipTop = bottom + 5f;
            // Chips are placed right to left, so the last difficulty in Tokens.Difficulties ends
            // up rightmost. chipLeft ends where the "Set all" label goes.
            for (int i = Tokens.Difficulties.Length - 1; i >= 0; i--)
            {
                string difficulty = Tokens.Difficulties[i];
                chipLeft -= ChipW;
                if (GUI.Button(R(chipLeft, chipTop, ChipW, 28f), Theme.Caps(difficulty), Theme.Chip(difficulty)))
                    SetAll(preset, difficulty);
                chipLeft -= 8f;
            }
            GUI.Label(R(chipLeft - 220f, bottom, 216f, ButtonH), L.T("Всем сразу:", "Set all:"), Theme.SmallRight);
        }

        /// <summary>
        /// The right-hand list of every catalog boss. Clicking a row adds that boss to the selected
        /// preset through AddBoss.
        /// </summary>
        private void DrawCatalog(Preset preset)
        {
            Panel(Col3X, Col3W, L.T("Добавить босса", "Add a boss"));
            Rect view = R(Col3X + 10f, ListTop, Col3W - Gap, 670f);
            if (catalog.Count == 0)
            {
                string empty = L.T("Список боссов GoP пуст — см. лог BepInEx.", "GoP boss list is empty — see the BepInEx log.");
                GUI.Label(view, empty, Theme.SmallCenter);
                return;
            }

            float rowH = Px(BossRowH);
            float width = BeginList(view, ref scrollCatalog, catalog.Count * rowH);
            // The visible part of the content, in scroll coordinates. The mouse position inside
            // the scroll view is in the same coordinates.
            var visible = new Rect(scrollCatalog.x, scrollCatalog.y, view.width, view.height);
            Vector2 mouse = Event.current.mousePosition;
            float icon = Px(TabH);
            string picked = null;
            // Only the rows in sight are drawn.
            int first = Mathf.Max(0, Mathf.FloorToInt(scrollCatalog.y / rowH));
            // Example: with rows of 34 and scroll y 340, the first drawn row is 10. A view 670
            // tall makes the last ceil(1010 / 34) = 30, clamped to the list's end.
            int last = Mathf.Min(catalog.Count - 1, Mathf.CeilToInt((scrollCatalog.y + view.height) / rowH));
            for (int i = first; i <= last; i++)
            {
                float rowY = i * rowH;
                var row = new Rect(0f, rowY + Px(1f), width, rowH - Px(2f));
                if (GUI.Button(row, GUIContent.none, Theme.Row)) picked = catalog[i];
                // Hover also needs the mouse inside the visible area, so a row scrolled out of
                // view does not light up.
                bool hover = row.Contains(mouse) && visible.Contains(mouse);
                float textX = Px(14f);
                GUI.Label(new Rect(textX, rowY, width - textX - icon - Px(8f), rowH), Runner.Display(catalog[i]),
                    hover ? Theme.BossText : Theme.BossTextSecond);
                var plus = new Rect(width - icon - Px(4f), rowY + Mathf.Round((rowH - icon) / 2f), icon, icon);
                if (hover) GUI.DrawTexture(plus, Theme.IconPlus);
            }
            GUI.EndScrollView();

            // The add runs after the scroll view ends, and only with a preset selected.
            if (picked != null && preset != null) AddBoss(preset, picked);
        }

        /// <summary>
        /// Start and Close with their key hints, the restart-mode button, Stop while a run is
        /// going, and the status line.
        /// </summary>
        private void DrawFooter()
        {
            float footY = 894f;
            string start = Theme.Caps(L.T("Старт", "Start"));
            string close = Theme.Caps(L.T("Закрыть", "Close"));
            float pairGap = Px(14f);
            float padding = Px(56f);
            float startTextWidth = startTextW.Of(start, Theme.StartText);
            float startKeyWidth = startKeyW.Of(Plugin.StartKeyName, Theme.KeyHint);
            float closeTextWidth = closeTextW.Of(close, Theme.CloseText);
            float closeKeyWidth = closeKeyW.Of(Plugin.MenuKeyName, Theme.KeyHintDim);
            // Each button is at least its minimum width, or wider to fit its label, the gap, its
            // key name and padding, all measured through TextWidth.Of.
            float startButtonW = Mathf.Max(Px(StartW), startTextWidth + pairGap + startKeyWidth + padding);
            float closeButtonW = Mathf.Max(Px(CloseW), closeTextWidth + pairGap + closeKeyWidth + padding);

            Rect startRect = R(FootPad, footY, 0f, Foot);
            startRect.width = startButtonW;
            var closeRect = new Rect(startRect.xMax + Px(Inner), startRect.y, closeButtonW, startRect.height);
            // The buttons have no content of their own. Pair draws the label and key hint over
            // them so the two can have different styles.
            bool startPressed = GUI.Button(startRect, GUIContent.none, Theme.Primary);
            Pair(startRect, start, Theme.StartText, startTextWidth, Plugin.StartKeyName, Theme.KeyHint, startKeyWidth);
            bool closePressed = GUI.Button(closeRect, GUIContent.none, Theme.GhostBig);
            Pair(closeRect, close, Theme.CloseText, closeTextWidth, Plugin.MenuKeyName, Theme.KeyHintDim, closeKeyWidth);

            Rect modeRect = R(1246f, footY, HitlessW, Foot);
            // Modes are compared with RestartMode's values: Hitless uses the danger style, and
            // anything other than Hitless or OnDeath reads as normal.
            int mode = Plugin.RestartModeNow;
            string modeText = mode == RestartMode.Hitless ? L.T("Режим: без урона", "Mode: hitless")
                : mode == RestartMode.OnDeath ? L.T("Режим: рестарт при смерти", "Mode: restart on death")
                : L.T("Режим: обычный", "Mode: normal");
            if (GUI.Button(modeRect, Theme.Caps(modeText), mode == RestartMode.Hitless ? Theme.Danger : Theme.Ghost)) CycleMode();

            float x = closeRect.xMax + Px(24f);
            // Stop appears while Runner is active or a Retry is pending, and pushes the status
            // text further right.
            if (Runner.Active || Retry.Pending)
            {
                var stopRect = new Rect(x, startRect.y, Px(StopW), startRect.height);
                if (GUI.Button(stopRect, Theme.Caps(L.T("Закончить", "Stop")), Theme.Ghost)) StopAttempts();
                x = stopRect.xMax + Px(Inner);
            }
            string hint = L.T("Запуск — из Атриума или Зала Богов.", "Start it from the Atrium or the Hall of Gods.");
            // The status line falls back to the start hint when status is empty.
            GUI.Label(new Rect(x, startRect.y, modeRect.x - Px(Inner) - x, startRect.height), status.Length > 0 ? status : hint, Theme.Small);

            // Start closes the window first, so the cursor and hero input come back before the
            // preset starts. The return skips the Close check below.
            if (startPressed)
            {
                Close("запуск пресета");
                Plugin.StartSelected();
                return;
            }
            if (closePressed) Close();
        }

        // A rectangle in window units, placed on the screen.
        private Rect R(float x, float y, float w, float h)
        {
            // Every layout value is in window units: the position is offset by the window's
            // origin, and all four values go through Px.
            return new Rect(originX + Px(x), originY + Px(y), Px(w), Px(h));
        }

        /// <summary>
        /// Every panel shares Top and ColH. The heading sits at y 150, and a tapered rule at 182
        /// carries a diamond at its centre.
        /// </summary>
        private void Panel(float x, float w, string title)
        {
            Rect box = R(x, Top, w, ColH);
            GUI.Box(box, GUIContent.none, Theme.Panel);
            Brackets(box, 14f);
            GUI.Label(R(x + Inner, 150f, w - 2f * Inner, 28f), Theme.Caps(title), Theme.Heading);
            Rect rule = R(x + Inner, 182f, w - 2f * Inner, 0f);
            rule.height = Mathf.Max(1, Px(1f));
            Color bone = Theme.Bone;
            GUI.color = new Color(bone.r, bone.g, bone.b, 0.9f * fade);
            GUI.DrawTexture(rule, Theme.Taper);
            GUI.DrawTexture(R(x + w / 2f - 7f, 175.5f, 14f, 14f), Theme.OrnamentDiamond);
            Tint(1f);
        }

        // Opens a scroll view and returns the width left for its content.
        private float BeginList(Rect view, ref Vector2 scroll, float contentHeight)
        {
            // Space for a scrollbar is reserved only when the content is taller than the view. The
            // horizontal bar's style is GUIStyle.none. The caller must close the view with
            // GUI.EndScrollView.
            bool bar = contentHeight > view.height;
            float width = view.width - (bar ? Px(14f) : 0f);
            scroll = GUI.BeginScrollView(view, scroll, new Rect(0f, 0f, width, contentHeight), false, false,
                GUIStyle.none, Theme.Skin.verticalScrollbar);
            return width;
        }

        /// <summary>
        /// A disabled icon is drawn at 0.22 alpha with no button behind it, so it cannot be
        /// clicked. An enabled one shows 0.62, or 1 under the mouse.
        /// </summary>
        private bool IconButton(Rect rect, Texture2D icon, bool enabled)
        {
            bool pressed = false;
            if (enabled) pressed = GUI.Button(rect, GUIContent.none, Theme.IconButton);
            bool hover = enabled && rect.Contains(Event.current.mousePosition);
            Tint(!enabled ? 0.22f : hover ? 1f : 0.62f);
            GUI.DrawTexture(rect, icon);
            Tint(1f);
            return pressed;
        }

        /// <summary>
        /// Centres the label, a 14-unit gap and the hint as one group. Each label gets 2 extra
        /// pixels so measured text is not clipped.
        /// </summary>
        private void Pair(Rect box, string main, GUIStyle mainStyle, float mainW, string hint, GUIStyle hintStyle, float hintW)
        {
            float gap = Px(14f);
            float x = box.x + Mathf.Round((box.width - mainW - gap - hintW) / 2f);
            GUI.Label(new Rect(x, box.y, mainW + 2f, box.height), main, mainStyle);
            GUI.Label(new Rect(x + mainW + gap, box.y, hintW + 2f, box.height), hint, hintStyle);
        }

        /// <summary>
        /// White tint at the given alpha times fade. Calls with 1 reset the colour after a tinted
        /// draw.
        /// </summary>
        private void Tint(float alpha)
        {
            GUI.color = new Color(1f, 1f, 1f, alpha * fade);
        }

        /// <summary>
        /// The status line shows the text Runner.Stop returns.
        /// </summary>
        private void StopAttempts()
        {
            status = Runner.Stop();
        }

        /// <summary>
        /// Moves to the next restart mode and explains it in the status. Normal mode clears the
        /// status.
        /// </summary>
        private void CycleMode()
        {
            Plugin.RestartModeNow = RestartMode.Next(Plugin.RestartModeNow);
            int mode = Plugin.RestartModeNow;
            status = mode == RestartMode.Hitless
                ? L.T("Без урона: получил удар — сегмент начнётся заново.", "Hitless: any hit restarts the segment.")
                : mode == RestartMode.OnDeath
                    ? L.T("Рестарт при смерти: удары не мешают, а после смерти сегмент начнётся заново.",
                        "Restart on death: hits do not matter, the segment restarts after Hornet dies.")
                    : "";
        }

        private void ChangeSpeed(int percent)
        {
            Plugin.SpeedPercent = percent;
            // The value is read back from Plugin so the messages show the speed it actually kept.
            int speed = Plugin.SpeedPercent;
            if (GameSpeed.Broken)
            {
                status = L.T("Скорость игры не работает (сломался перехват, см. журнал): игра идёт как обычно, статистика считается как при 100%.",
                    "Game speed is not working (the hook broke, see the log): the game runs as usual and the stats count it as 100%.");
                return;
            }
            // Order matters: a broken hook is reported first, then no change, then challenge, and
            // any other speed counts as practice.
            if (!SpeedMath.Changes(speed))
            {
                status = L.T("Скорость как в игре.", "Game speed is vanilla.");
                return;
            }
            if (SpeedMath.IsChallenge(speed))
            {
                status = L.T("Скорость " + speed + "%: челлендж — бои идут в статистику отдельной строкой.",
                    "Speed " + speed + "%: a challenge — fights are counted in the stats on their own row.");
                return;
            }
            status = L.T("Скорость " + speed + "%: тренировка — бои в статистику не идут.",
                "Speed " + speed + "%: practice — fights are not counted in the stats.");
        }

        // --- Statistics view ---

        private void DrawStats(Preset preset)
        {
            Panel(Col2X, StatsW, L.T("Статистика пресета", "Preset statistics"));
            if (preset == null) return;
            // Rows and totals come from the cache filled by EnsureStats, so each frame only draws
            // strings.
            EnsureStats(preset);

            float left = Col2X + Inner;
            float innerW = StatsW - 2f * Inner;
            GUI.Label(R(left, 150f, innerW, 28f), preset.Name, Theme.SmallRight);
            GUI.Label(R(left, ListTop, innerW, TotalsH), statsTotals, Theme.EntryText);
            float barY = 820f;
            DrawStatsBar(left, barY, innerW);

            float headY = 232f;
            float listY = headY + StatHeadH;
            // The list runs from under the column headers to 12 units above the reset bar.
            Rect view = R(Col2X + 10f, listY, StatsW - Gap, barY - 12f - listY);
            if (preset.Hidden)
            {
                string hidden = L.T("Порядок спрятан — боссы появятся здесь, когда откроешь его («Показать» в порядке боссов).",
                    "The order is hidden — bosses appear here once you reveal it.");
                GUI.Label(view, hidden, Theme.SmallCenter);
                return;
            }
            if (statRows.Count == 0)
            {
                GUI.Label(view, L.T("В пресете нет боссов.", "The preset has no bosses."), Theme.SmallCenter);
                return;
            }

            float rowH = Px(EntryRowH);
            float width = BeginList(view, ref scrollStats, statRows.Count * rowH);
            float cellPad = Px(12f);
            // Column edges are laid out right to left from Px(10) inside the right edge. Example:
            // the last column starts at width − 10 − Px(104). The difficulty chip goes left of the
            // first column.
            statColX[StatColumns] = width - Px(10f);
            for (int c = StatColumns - 1; c >= 0; c--)
                statColX[c] = statColX[c + 1] - Px(StatColW[c]);
            float chipW = Px(ChipW);
            float chipH = Px(28f);
            float chipX = statColX[0] - Px(10f) - chipW;
            float textX = Px(48f);
            // Only the rows in view are drawn, by the same reckoning as the catalog.
            int first = Mathf.Max(0, Mathf.FloorToInt(scrollStats.y / rowH));
            int last = Mathf.Min(statRows.Count - 1, Mathf.CeilToInt((scrollStats.y + view.height) / rowH));
            for (int i = first; i <= last; i++)
            {
                StatRow row = statRows[i];
                float rowY = i * rowH;
                if (i % 2 == 1) GUI.DrawTexture(new Rect(0f, rowY, width, rowH), Theme.Zebra);
                GUI.Label(new Rect(0f, rowY, Px(34f), rowH), row.Number, Theme.Number);
                GUI.Label(new Rect(textX, rowY, chipX - textX - Px(10f), rowH), row.Name, Theme.EntryText);
                GUI.Label(new Rect(chipX, rowY + Mathf.Round((rowH - chipH) / 2f), chipW, chipH),
                    Theme.Caps(row.Difficulty), Theme.Chip(row.Difficulty));
                for (int c = 0; c < StatColumns; c++)
                    GUI.Label(new Rect(statColX[c], rowY, statColX[c + 1] - statColX[c] - cellPad, rowH), row.Cells[c], Theme.Number);
            }
            GUI.EndScrollView();

            // Headers are drawn after the scroll view in screen coordinates, view.x plus the
            // column x, so they stay put while rows scroll.
            float headTop = originY + Px(headY);
            float headH = Px(StatHeadH);
            for (int c = 0; c < StatColumns; c++)
                GUI.Label(new Rect(view.x + statColX[c], headTop, statColX[c + 1] - statColX[c] - cellPad, headH), ColumnTitle(c), Theme.SmallRight);
        }

        /// <summary>
        /// The first press arms the reset for DeleteConfirmSec and a second press erases.
        /// statsWorst is shown right-aligned beside it.
        /// </summary>
        private void DrawStatsBar(float left, float barY, float innerW)
        {
            bool armed = Time.unscaledTime < resetArmedUntil;
            string text = armed ? L.T("Точно стереть всё?", "Erase everything?") : L.T("Сбросить всю статистику", "Reset all statistics");
            if (GUI.Button(R(left, barY, ResetW, ButtonH), Theme.Caps(text), armed ? Theme.Danger : Theme.Ghost))
            {
                if (armed)
                {
                    Stats.Clear();
                    resetArmedUntil = 0f;
                    status = L.T("Статистика стёрта.", "Statistics erased.");
                }
                else
                {
                    resetArmedUntil = Time.unscaledTime + DeleteConfirmSec;
                }
            }
            GUI.Label(R(left + ResetW + Inner, barY, innerW - ResetW - Inner, ButtonH), statsWorst, Theme.SmallRight);
        }

        /// <summary>
        /// Titles in the same order as the values Cells returns. Index 4 and anything past it read
        /// "Deaths".
        /// </summary>
        private static string ColumnTitle(int column)
        {
            switch (column)
            {
                case 0: return L.T("Бои", "Fights");
                case 1: return L.T("Победы", "Wins");
                case 2: return L.T("Без урона", "Hitless");
                case 3: return L.T("Ударов за бой", "Hits per fight");
                default: return L.T("Смерти", "Deaths");
            }
        }

        // The rows are rebuilt only when something they show has changed.
        private void EnsureStats(Preset preset)
        {
            // Rows are rebuilt when any of these change: the preset, the statistics revision, the
            // language, the hidden flag, the phase settings revision, the effective speed, or the
            // build variant. statsFor starts null, so the first call always rebuilds.
            bool ru = L.IsRu;
            if (statsFor == preset && statsRevision == Stats.Revision && statsRu == ru && statsHidden == preset.Hidden
                && statsSettings == PresetStore.PhaseRevision && statsSpeed == Plugin.EffectiveSpeed
                && string.Equals(statsBuild, Build.Variant(), StringComparison.Ordinal))
            {
                return;
            }
            statsFor = preset;
            statsRevision = Stats.Revision;
            statsSettings = PresetStore.PhaseRevision;
            statsSpeed = Plugin.EffectiveSpeed;
            statsBuild = Build.Variant();
            statsRu = ru;
            statsHidden = preset.Hidden;
            BuildStats(preset);
        }

        /// <summary>
        /// Rebuilds totals, rows and the "worst" line. Statistics are looked up under keys that
        /// include the speed variant and build variant, so each combination keeps its own numbers.
        /// </summary>
        private void BuildStats(Preset preset)
        {
            statRows.Clear();
            int speed = Plugin.EffectiveSpeed;
            string build = Build.Variant();
            // The speed and build variant strings are joined once and reused for the preset key
            // and every boss key.
            string variant = SpeedMath.Join(SpeedMath.Variant(speed), build);
            statsTotals = Totals(Stats.FindPreset(SpeedMath.PresetKey(preset.Name, variant)));
            statsWorst = "";
            if (preset.Hidden) return;

            string mostDeathsName = null;
            string mostHitsName = null;
            int mostDeaths = 0;
            float mostHits = 0f;
            int number = 0;
            foreach (var entry in preset.Entries)
            {
                if (entry.IsRest) continue;
                int phase = 0;
                bool full = false;
                PresetStore.GetPhase(entry, out phase, out full);
                // Each boss key also includes the fight's phase settings, so a phase-locked fight
                // has statistics apart from a full one.
                BossStats boss = Stats.FindBoss(Stats.BossKey(entry.Boss, entry.Difficulty,
                    SpeedMath.Join(PhaseLock.Variant(phase, full), variant)));
                string name = Runner.Display(entry.Boss) + PhaseLock.Suffix(phase, full) + SpeedMath.Suffix(speed) + BuildMath.Suffix(build);
                number++;
                var row = new StatRow { Number = Digits(number), Name = name, Difficulty = entry.Difficulty };
                row.Cells = Cells(boss);
                statRows.Add(row);

                // Only bosses with at least one fight compete. The strict > keeps the first of
                // tied bosses and ignores zero deaths.
                if (boss != null && boss.Fights != 0)
                {
                    float hits = (float)boss.Hits / boss.Fights;
                    if (boss.Deaths > mostDeaths)
                    {
                        mostDeaths = boss.Deaths;
                        mostDeathsName = name;
                    }
                    if (hits > mostHits)
                    {
                        mostHits = hits;
                        mostHitsName = name;
                    }
                }
            }
            // Each half of the line appears only when some boss qualified, joined by a dot when
            // both do.
            if (mostDeathsName != null)
                statsWorst = L.T("Чаще гибнешь: ", "Most deaths: ") + mostDeathsName + " (" + mostDeaths + ")";
            if (mostHitsName != null)
            {
                if (statsWorst.Length > 0) statsWorst += "   ·   ";
                statsWorst += L.T("больше ударов за бой: ", "most hits per fight: ") + mostHitsName + " (" + Decimal(mostHits) + ")";
            }
        }

        /// <summary>
        /// No record or zero fights gives "0" and dashes, which also avoids dividing by zero for
        /// hits per fight.
        /// </summary>
        private static string[] Cells(BossStats boss)
        {
            if (boss == null || boss.Fights == 0) return new[] { "0", "—", "—", "—", "—" };
            return new[]
            {
                Digits(boss.Fights),
                Digits(boss.Wins),
                Digits(boss.HitlessWins),
                Decimal((float)boss.Hits / boss.Fights),
                Digits(boss.Deaths)
            };
        }

        /// <summary>
        /// The totals line, or a "not started yet" note when there is no record or no attempts.
        /// Best hits are added only when BestHits is not negative.
        /// </summary>
        private static string Totals(PresetStats stats)
        {
            if (stats == null || stats.Attempts == 0)
                return L.T("Этот пресет ещё не запускали.", "This preset has not been started yet.");
            string text = L.T("Попыток: ", "Attempts: ") + stats.Attempts
                + L.T("   ·   пройдено: ", "   ·   cleared: ") + stats.Clears
                + L.T("   ·   без урона: ", "   ·   hitless: ") + stats.HitlessClears
                + L.T("   ·   смертей: ", "   ·   deaths: ") + stats.Deaths;
            // Shown only when BestHits is 0 or more.
            if (stats.BestHits >= 0)
                text += L.T("   ·   лучший результат — ударов: ", "   ·   best run — hits: ") + stats.BestHits;
            return text;
        }

        /// <summary>
        /// One decimal place, formatted with the invariant culture so the game's locale cannot
        /// change it, then given a comma when L.IsRu is true. Example: 1.5 gives "1.5" or "1,5".
        /// </summary>
        private static string Decimal(float value)
        {
            string text = value.ToString("0.0", CultureInfo.InvariantCulture);
            if (!L.IsRu) return text;
            return text.Replace('.', ',');
        }

        /// <summary>
        /// Filled by Show from Runner.Catalog and read by the catalog panel, RollRandom and
        /// PastePreset.
        /// </summary>
        private List<string> catalog = new List<string>();
        private string nameEdit = "";
        private string randomEdit = "";
        private string seedEdit = "";
        private string status = "";
        /// <summary>
        /// One width measurer for each footer label, passed the text and style each frame.
        /// </summary>
        private readonly TextWidth startTextW = new TextWidth();
        private readonly TextWidth startKeyW = new TextWidth();
        private readonly TextWidth closeTextW = new TextWidth();
        private readonly TextWidth closeKeyW = new TextWidth();
        /// <summary>
        /// Pending text of the health fields, keyed by Entry reference. Show clears both
        /// dictionaries, and DrawHp's reset removes its entry.
        /// </summary>
        private readonly Dictionary<Entry, string> hpEdit = new Dictionary<Entry, string>();
        private readonly Dictionary<Entry, string[]> shpEdit = new Dictionary<Entry, string[]>();
        /// <summary>
        /// Folded boss blocks, keyed by Entry reference. Preset entries and the all-bosses proxies
        /// share this set.
        /// </summary>
        private readonly HashSet<Entry> folded = new HashSet<Entry>();
        /// <summary>
        /// One proxy Entry per boss name, reused across frames by DrawAllBosses.
        /// </summary>
        private readonly Dictionary<string, Entry> proxies = new Dictionary<string, Entry>();
        /// <summary>
        /// Presets collapsed to their header in the by-preset view.
        /// </summary>
        private readonly HashSet<Preset> foldedPresets = new HashSet<Preset>();
        /// <summary>
        /// KindBinding with index 0, so the info pane describes the first binding before any tile
        /// is hovered.
        /// </summary>
        private int selKind = KindBinding;
        /// <summary>
        /// −1 means no slot is picked. pickCrest is the crest name the pick belongs to.
        /// </summary>
        private int pickSlot = -1;
        private string pickCrest = "";
        private List<ToolItem> pickList = new List<ToolItem>();
        /// <summary>
        /// Starts 10 s in the past, so a freshly cached tool list would count as stale.
        /// </summary>
        private float pickAt = -10f;
        /// <summary>
        /// Left edges of the five statistics columns plus the right edge in the last element,
        /// recomputed on every DrawStats.
        /// </summary>
        private readonly float[] statColX = new float[StatColumns + 1];
        /// <summary>
        /// −1 start values, but the first EnsureStats call rebuilds anyway because statsFor starts
        /// null.
        /// </summary>
        private int statsRevision = -1;
        private int statsSettings = -1;
        private int statsSpeed = -1;
        private string statsBuild = "";
        private string statsTotals = "";
        private string statsWorst = "";
        private readonly List<StatRow> statRows = new List<StatRow>();

        /// <summary>
        /// Column widths in window units, one per column in ColumnTitle order.
        /// </summary>
        private static readonly float[] StatColW = { 96f, 104f, 124f, 164f, 104f };

        /// <summary>
        /// Layout numbers for one Bosses-tab draw, in screen units, handed to each block and row.
        /// info is set only by the all-bosses view.
        /// </summary>
        private sealed class BossLayout
        {
            internal float rowH;
            internal float sumH;
            internal float hpH;
            internal float numberW;
            internal float nameX;
            internal float countX;
            internal float buttonsX;
            internal float btnH;
            internal float gap;
            internal float fullW;
            internal float fullX;
            internal float width;
            internal float headH;
            internal float msgH;
            internal string info;
        }

        /// <summary>
        /// One statistics row as ready-made strings. Cells holds StatColumns values in column
        /// order.
        /// </summary>
        private sealed class StatRow
        {
            internal string Number;
            internal string Name;
            internal string Difficulty;
            internal string[] Cells;
        }
    }
}
