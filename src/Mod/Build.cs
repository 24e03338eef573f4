using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Gods_Of_Pharloom;

namespace Encore
{
    // The build menu: the challenge bindings one toggle each, skills that can be
    // turned off and back on, gear that steps up and down, cloaks, crests and the
    // tools in each crest slot.
    internal static class Build
    {
        // Every binding a player can switch. Variant() packs them as bits in this
        // order, so the order matters.
        static readonly string[] BindingKeys =
            { "Needle Binding", "Silk Binding", "Tools Binding", "Mask Binding" };

        internal static string BindingName(int i)
        {
            // These cases follow the order of BindingKeys. Index 3, and any other value, falls to
            // Mask.
            switch (i)
            {
                case 0: return "Needle";
                case 1: return "Silk";
                case 2: return "Tools";
                default: return "Mask";
            }
        }

        internal static string BindingInfo(int i)
        {
            switch (i)
            {
                case 0: return L.T("Игла слабее: урон иглы урезан.",      "Weaker needle: needle damage is capped.");
                case 1: return L.T("Шёлка меньше: катушка урезана.",      "Less silk: the spool is cut down.");
                case 2: return L.T("Инструменты отключены, остаются только шёлковые навыки.",
                                   "Tools are disabled, only silk skills stay.");
                default: return L.T("Масок меньше: здоровье урезано.",    "Fewer masks: health is cut down.");
            }
        }

        internal sealed class Skill
        {
            internal string Code;
            internal string Ru;
            internal string En;
            internal Func<PlayerData, bool> Get;
            internal Action<PlayerData, bool> Set;
        }

        // The PlayerData bools that can be switched off. Each has a code, and
        // Check() refuses to run past a mismatch with the shipped codes.
        internal static readonly Skill[] Skills = new Skill[]
        {
            new Skill { Code = "dash",     Ru = "Рывок (Swift Step)",      En = "Swift Step",       Get = p => p.hasDash,            Set = (p, v) => p.hasDash = v },
            new Skill { Code = "claw",     Ru = "Гарпун (Clawline)",       En = "Clawline",         Get = p => p.hasHarpoonDash,     Set = (p, v) => p.hasHarpoonDash = v },
            new Skill { Code = "eva",      Ru = "Лечение Евы (Eva Heal)",  En = "Eva Heal",         Get = p => p.HasBoundCrestUpgrader, Set = (p, v) => p.HasBoundCrestUpgrader = v },
            new Skill { Code = "soar",     Ru = "Суперпрыжок (Silk Soar)", En = "Silk Soar",        Get = p => p.hasSuperJump,       Set = (p, v) => p.hasSuperJump = v },
            new Skill { Code = "grip",     Ru = "Стенопрыжок (Cling Grip)",En = "Cling Grip",       Get = p => p.hasWalljump,        Set = (p, v) => p.hasWalljump = v },
            new Skill { Code = "needolin", Ru = "Нидолин (Needolin)",      En = "Needolin",         Get = p => p.hasNeedolin,        Set = (p, v) => p.hasNeedolin = v },
            new Skill { Code = "strike",   Ru = "Ударная игла (Needle Strike)", En = "Needle Strike", Get = p => p.hasChargeSlash,   Set = (p, v) => p.hasChargeSlash = v },
            new Skill { Code = "drift",    Ru = "Плащ странника (Drifter's Cloak)", En = "Drifter's Cloak", Get = p => p.hasBrolly,        Set = (p, v) => p.hasBrolly = v },
            new Skill { Code = "fay",      Ru = "Плащ Фейдаун (Faydown Cloak)", En = "Faydown Cloak", Get = p => p.hasDoubleJump,           Set = (p, v) => p.hasDoubleJump = v }
        };

        internal static string SkillName(Skill s) { return L.IsRu ? s.Ru : s.En; }

        // Refuse to run if the table drifted from the shipped codes: a reordered
        // table would silently mean something else.
        internal static bool Check()
        {
            // The codes must match in count and in order, since other code indexes Skills by
            // position.
            if (Skills.Length != BuildMath.SkillCodes.Length) return false;
            for (int i = 0; i < Skills.Length; i++)
                if (Skills[i].Code != BuildMath.SkillCodes[i]) return false;
            return true;
        }

        // ---------- Challenge bindings ----------

        internal static bool Binding(int i)
        {
            PlayerDataMod m = PlayerDataMod.instance;
            // With no mod data, an out-of-range index or a missing key, the binding reads as off.
            if (m == null || m.bindings == null || i < 0 || i >= BindingKeys.Length) return false;
            bool v;
            return m.bindings.TryGetValue(BindingKeys[i], out v) && v;
        }

        internal static bool CanChange(out string reason)
        {
            reason = "";
            if (PlayerDataMod.instance == null || PlayerData.instance == null) { reason = L.T("Сначала загрузи сохранение.", "Load a save first."); return false; }
            // Changes are refused while the mod's runner or a boss sequence is active.
            if (Runner.Active || BossSequence.isInSequence) { reason = L.T("Во время сегмента менять нельзя.", "Cannot be changed during a segment."); return false; }
            return true;
        }

        internal static bool ToggleBinding(int i, out string message)
        {
            return SetBinding(i, !Binding(i), out message);
        }

        internal static bool SetBinding(int i, bool on, out string message)
        {
            message = "";
            if (i < 0 || i >= BindingKeys.Length) return false;
            if (!CanChange(out message)) return false;
            // An unchanged value skips the save but still reports the state and returns true.
            if (Binding(i) != on)
            {
                PlayerDataMod.instance.bindings[BindingKeys[i]] = on;
                Persist();
            }
            message = BindingName(i) + ": " + (on ? L.T("включена", "on") : L.T("выключена", "off"));
            return true;
        }

        // Switch every binding at once, saving only once if anything moved.
        internal static bool SetAllBindings(bool on, out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            bool moved = false;
            for (int i = 0; i < BindingKeys.Length; i++)
                if (Binding(i) != on) { PlayerDataMod.instance.bindings[BindingKeys[i]] = on; moved = true; }
            // Several bindings moving at once cost a single save.
            if (moved) Persist();
            message = on ? L.T("Все привязки включены.", "All bindings on.") : L.T("Все привязки сняты.", "All bindings off.");
            return true;
        }

        // Save the mod data and refresh the bindings menu if it exists.
        static void Persist()
        {
            try
            {
                if (GodsOfPharloomMod.instance != null)
                    GodsOfPharloomMod.instance.SaveModData();
            }
            catch (Exception e) { Plugin.Caught("Build/SaveModData", e); }
            try
            {
                if (BindingsMenu.menuBindingsFsm != null)
                    BindingsMenu.UpdateMenuBindingsDisplay();
            }
            catch (Exception e) { Plugin.Caught("Build/UpdateMenuBindingsDisplay", e); }
        }

        // ---------- Skills ----------

        internal static bool IsOff(Skill s) { return BuildMath.HasSkill(Plugin.SkillsOff, s.Code); }
        internal static bool Has(Skill s) { PlayerData p = PlayerData.instance; return p != null && s.Get(p); }

        internal static bool SetSkill(Skill s, bool off, out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            PlayerData p = PlayerData.instance;
            if (off)
            {
                // Turning off is refused only when the save lacks the skill and it is not already
                // on the off-list.
                if (!s.Get(p) && !IsOff(s))
                {
                    message = SkillName(s) + L.T(": такого навыка нет в сохранении.", ": the save does not have this skill.");
                    return false;
                }
                Plugin.SkillsOff = BuildMath.WithSkill(Plugin.SkillsOff, s.Code, true);
                s.Set(p, false);
            }
            else
            {
                // Only a skill Encore itself put on the off-list can be switched back on, so this
                // never grants a skill the save never had.
                if (!IsOff(s)) { message = SkillName(s) + L.T(": Encore его не отключал.", ": Encore did not turn it off."); return false; }
                Plugin.SkillsOff = BuildMath.WithSkill(Plugin.SkillsOff, s.Code, false);
                s.Set(p, true);
            }
            message = SkillName(s) + ": " + (off ? L.T("отключён", "off") : L.T("включён", "on"));
            return true;
        }

        // Switch every skill Encore turned off back on at once.
        internal static bool ReturnSkills(out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            PlayerData p = PlayerData.instance;
            int n = 0;
            foreach (Skill s in Skills)
                if (IsOff(s)) { s.Set(p, true); n++; }
            // The whole off-list is emptied, including any code that matches no entry in Skills.
            Plugin.SkillsOff = "";
            message = L.T("Навыки возвращены: ", "Skills returned: ") + n;
            return true;
        }

        // Put the off-list back after a reload.
        internal static int ApplySkills()
        {
            PlayerData p = PlayerData.instance;
            string set = Plugin.SkillsOff;
            if (p == null || set.Length == 0) return 0;
            int n = 0;
            foreach (Skill s in Skills)
                if (BuildMath.HasSkill(set, s.Code) && s.Get(p)) { s.Set(p, false); n++; }
            return n;
        }

        // ---------- Up/down gear ----------
        // Needle, masks, silk capacity, silk regen, tool pouch, crafting kit.

        internal static string GearName(int gear)
        {
            switch (gear)
            {
                case BuildMath.GearNeedle: return L.T("Игла (уровень)", "Needle (level)");
                case BuildMath.GearMasks: return L.T("Маски", "Masks");
                case BuildMath.GearSilk: return L.T("Катушка шёлка", "Silk spool");
                case BuildMath.GearRegen: return L.T("Сердца шёлка", "Silk hearts");
                case BuildMath.GearPouch: return L.T("Сумка для инструментов", "Tool pouch");
                default: return L.T("Набор для ремонта", "Crafting kit");
            }
        }

        internal static int Gear(int gear)
        {
            PlayerData p = PlayerData.instance;
            // With no save loaded, every rail reads 0.
            if (p == null) return 0;
            switch (gear)
            {
                case BuildMath.GearNeedle: return p.nailUpgrades;
                case BuildMath.GearMasks: return p.maxHealth;
                case BuildMath.GearSilk: return p.silkMax;
                case BuildMath.GearRegen: return p.silkRegenMax;
                case BuildMath.GearPouch: return p.ToolPouchUpgrades;
                default: return p.ToolKitUpgrades;
            }
        }

        // The top of each rail right now — read live, so it follows the bindings
        // as they change.
        internal static int GearTop(int gear)
        {
            // The mask rail depends on the Mask binding (index 3) and its count, and the silk rail
            // on the Silk binding (index 1).
            return BuildMath.GearMax(gear, Binding(3), BindingsMenu.maskBindingCount, Binding(1));
        }

        internal static bool StepGear(int gear, int dir, out string message)
        {
            message = "";
            // Gear indexes run from 0 to 5. The default branches in Gear() and GearName() stand
            // for 5.
            if (gear < 0 || gear >= BuildMath.GearCount) return false;
            if (!CanChange(out message)) return false;
            PlayerData p = PlayerData.instance;
            int cur = Gear(gear);
            // At either end of the rail next equals cur. Then nothing is written or saved, but the
            // message still reports the value.
            int next = BuildMath.Step(cur, dir, BuildMath.GearMin(gear), GearTop(gear));
            if (next != cur)
            {
                switch (gear)
                {
                    case BuildMath.GearNeedle: p.nailUpgrades = next; break;
                    case BuildMath.GearMasks:
                        // TrySetHeroHealth is a coroutine; a second step started
                        // before it finished would fight the first.
                        if (BindingsMenu.isHealthIncreasing) { message = L.T("Маски ещё меняются — подожди секунду.", "The masks are still changing — wait a second."); return false; }
                        SetMasks(next);
                        break;
                    case BuildMath.GearSilk: p.silkMax = next; break;
                    case BuildMath.GearRegen: p.silkRegenMax = next; break;
                    case BuildMath.GearPouch: p.ToolPouchUpgrades = next; break;
                    default: p.ToolKitUpgrades = next; break;
                }
                Persist();
            }
            message = GearName(gear) + ": " + next;
            return true;
        }

        // Set the mask count through the binding mod's own coroutine when its
        // menu and the hud are there, otherwise by hand.
        static void SetMasks(int n)
        {
            PlayerData p = PlayerData.instance;
            PlayerDataMod m = PlayerDataMod.instance;
            // Keep the binding mod's remembered count in step with the new one.
            if (Binding(3) && m != null) m.previousHealthCount = n;
            bool hud = false;
            try
            {
                GameCameras cam = GameCameras.instance;
                hud = cam != null && cam.hudCanvasSlideOut != null
                      && GodsOfPharloomMod.instance != null
                      && BindingsMenu.menuBindingsFsm != null;
            }
            catch (Exception e) { Plugin.Caught("Build/MasksHud", e); }
            if (hud)
            {
                // The return skips the by-hand fields below. If starting the coroutine throws,
                // control falls through and the fields are set by hand instead.
                try { GodsOfPharloomMod.instance.StartCoroutine(BindingsMenu.TrySetHeroHealth(n)); return; }
                catch (Exception e) { Plugin.Caught("Build/TrySetHeroHealth", e); }
            }
            // No menu to go through: set the fields by hand.
            p.maxHealth = n;
            // Base and current health are both set to n, so the hero ends at full health on the
            // new count. For example, stepping 5 to 6 leaves health at 6 even if only 3 were left.
            p.maxHealthBase = n;
            p.health = n;
        }

        // ---------- Cloaks ----------
        // Drifter's Cloak is PlayerData.hasBrolly and Faydown Cloak is
        // PlayerData.hasDoubleJump — both are in the skill table as well.

        // 0 = neither, 1 = Drifter's, 2 = Faydown, 3 = both.
        internal static int Cloak()
        {
            PlayerData p = PlayerData.instance;
            return p == null ? 0 : BuildMath.CloakState(p.hasBrolly, p.hasDoubleJump);
        }

        internal static bool StepCloak(int dir, out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            // Bit 1 is Drifter's and bit 2 is Faydown. Going from 1 to 2 clears Drifter's (putting
            // it on the off-list) and sets Faydown.
            int next = BuildMath.Step(Cloak(), dir, 0, 3);
            // Skills[7] is "drift" and Skills[8] is "fay". Check() pins that order to the shipped
            // codes, so these indexes are only valid after it passes.
            SetCloakFlag(Skills[7], (next & 1) != 0);
            SetCloakFlag(Skills[8], (next & 2) != 0);
            // This saves even when the step left both cloaks as they were.
            Persist();
            message = L.T("Плащи: ", "Cloaks: ") + (next == 2 ? SkillName(Skills[8])
                    : next == 1 ? SkillName(Skills[7]) : next == 0 ? L.T("нет", "none") : L.T("оба", "both"));
            return true;
        }

        // One cloak goes through the skill off-list so Encore can remember it and
        // give it back later.
        static void SetCloakFlag(Skill s, bool want)
        {
            PlayerData p = PlayerData.instance;
            bool has = s.Get(p);
            if (want)
            {
                if (!has) s.Set(p, true);
                // A wanted cloak always leaves the off-list, even one the save already had.
                // Otherwise ApplySkills() would strip it again after a reload.
                Plugin.SkillsOff = BuildMath.WithSkill(Plugin.SkillsOff, s.Code, false);
            }
            else if (has)
            {
                s.Set(p, false);
                // Only a cloak the save actually had goes on the off-list, so Encore never records
                // one it could not give back.
                Plugin.SkillsOff = BuildMath.WithSkill(Plugin.SkillsOff, s.Code, true);
            }
        }

        // ---------- Special crests ----------
        // The cloakless and the cursed crest from the gameplay settings.

        // Whether one of the specials is worn right now.
        internal static bool SpecialCrestOn(bool cursed)
        {
            try
            {
                ToolCrest c = cursed ? GlobalSettings.Gameplay.CursedCrest
                                     : GlobalSettings.Gameplay.CloaklessCrest;
                // Any failure reading the settings counts as the crest not being worn.
                return c != null && c.IsEquipped;
            }
            catch (Exception e) { Plugin.Caught("Build/SpecialCrestOn", e); return false; }
        }

        // Naming the crest the player was wearing means backing out restores it
        // rather than dropping them into a plain Hunter's Crest.
        static string crestBefore = "";

        static bool IsSpecialCrest(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            try
            {
                return name == GlobalSettings.Gameplay.CloaklessCrest.name
                    || name == GlobalSettings.Gameplay.CursedCrest.name;
            }
            catch (Exception) { return false; }
        }

        internal static bool ToggleSpecialCrest(bool cursed, out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            try
            {
                ToolCrest c = cursed ? GlobalSettings.Gameplay.CursedCrest
                                     : GlobalSettings.Gameplay.CloaklessCrest;
                if (c == null) { message = L.T("Такого креста в игре нет.", "The game has no such crest."); return false; }
                if (c.IsEquipped)
                {
                    // Back to whatever was worn before. If that is unknown, land on
                    // the highest Hunter's Crest the player owns.
                    ToolCrest back = null;
                    if (crestBefore.Length > 0)
                    {
                        back = ToolItemManager.GetCrestByName(crestBefore);
                        // A remembered crest the save no longer has unlocked is dropped, and the
                        // fallback below is used instead.
                        if (back != null && !back.IsUnlocked) back = null;
                    }
                    if (back == null)
                    {
                        // This falls back from the third Hunter's Crest to the second, then to the
                        // first. The first is equipped without checking IsUnlocked.
                        back = GlobalSettings.Gameplay.HunterCrest3;
                        if (!back.IsUnlocked) back = GlobalSettings.Gameplay.HunterCrest2;
                        if (!back.IsUnlocked) back = GlobalSettings.Gameplay.HunterCrest;
                    }
                    ToolItemManager.AutoEquip(back, false, false);
                }
                else
                {
                    string cur = PlayerData.instance.CurrentCrestID;
                    // Only an ordinary crest is remembered. Switching straight from one special
                    // crest to the other keeps the crest worn before either, so backing out still
                    // returns to it.
                    if (!string.IsNullOrEmpty(cur) && !IsSpecialCrest(cur)) crestBefore = cur;
                    ToolItemManager.AutoEquip(c, false, false);
                }
                Persist();
                // IsEquipped is read after the equip, so the message reports the state the game
                // actually ended in.
                message = (cursed ? L.T("Проклятая Хорнет: ", "Cursed Hornet: ") : L.T("Хорнет без креста: ", "Crestless Hornet: "))
                        + (c.IsEquipped ? L.T("надета", "on") : L.T("снята", "off"));
                return true;
            }
            catch (Exception e) { Plugin.Caught("Build/ToggleSpecialCrest", e); message = L.T("Не вышло: ", "Failed: ") + e.Message; return false; }
        }

        // ---------- Crests ----------
        // Every crest with its level. Crests linked by previousVersion form one
        // family, and the page steps along it.

        static Dictionary<string, int> crestLevel = new Dictionary<string, int>();
        static Dictionary<string, int> crestLevels = new Dictionary<string, int>();
        static List<ToolCrest> crestCache = new List<ToolCrest>();
        static float crestCacheAt = -10f;
        // Which member of a family the player picked last, by the first member's name.
        static Dictionary<string, string> crestPicked = new Dictionary<string, string>();
        // The members of every family, in level order.
        static List<List<ToolCrest>> crestFamilies = new List<List<ToolCrest>>();

        // previousVersion links a crest to the one it upgrades. It is read by
        // reflection; a game without it gives one crest per family.
        static FieldInfo previousField;
        static bool previousTried;

        static ToolCrest PreviousOf(ToolCrest c)
        {
            if (c == null) return null;
            try
            {
                if (!previousTried)
                {
                    // The flag is set before the lookup, so a game without the field is searched
                    // only once and previousField stays null afterwards.
                    previousTried = true;
                    previousField = typeof(ToolCrest).GetField("previousVersion",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }
                return previousField != null ? previousField.GetValue(c) as ToolCrest : null;
            }
            catch (Exception) { return null; }
        }

        internal static List<ToolCrest> Crests()
        {
            // Rebuilt at most every half second.
            float now = Time.unscaledTime;
            // An empty list is never served from the cache, so a failed or empty build is retried
            // on the next call.
            if (now - crestCacheAt < 0.5f && crestCache.Count > 0) return crestCache;
            crestCacheAt = now;
            List<ToolCrest> reps = new List<ToolCrest>();
            var families = new List<List<ToolCrest>>();
            var lvl = new Dictionary<string, int>();
            var lvls = new Dictionary<string, int>();
            try
            {
                List<ToolCrest> all = ToolItemManager.GetAllCrests();
                bool hasPrev = false;
                // The scan stops at the first crest that has a previousVersion. That single answer
                // picks the mode for the whole list: families, or one crest per family.
                for (int i = 0; all != null && i < all.Count && !hasPrev; i++)
                    hasPrev = PreviousOf(all[i]) != null;

                var byName = new Dictionary<string, ToolCrest>();
                var es = new List<CrestMath.Entry>();
                for (int i = 0; all != null && i < all.Count; i++)
                {
                    ToolCrest c = all[i];
                    // Special crests are left out, and a repeated name keeps only its first crest,
                    // so byName and the entries stay one-to-one.
                    if (c == null || IsSpecialCrest(c.name) || byName.ContainsKey(c.name)) continue;
                    // Without families, a crest whose upgrade is already owned does
                    // not count as held.
                    bool unlocked = c.IsUnlocked && (hasPrev || !c.IsUpgradedVersionUnlocked);
                    // Without families every entry gets "" as its previous name, so each crest
                    // stands alone.
                    ToolCrest prev = hasPrev ? PreviousOf(c) : null;
                    byName[c.name] = c;
                    es.Add(new CrestMath.Entry(c.name, prev != null ? prev.name : "", unlocked));
                }

                string cur = PlayerData.instance != null ? PlayerData.instance.CurrentCrestID : "";
                var names = CrestMath.Families(es, lvl, lvls);
                for (int f = 0; f < names.Count; f++)
                {
                    var members = new List<ToolCrest>();
                    // byName holds every name given to Families(), so this lookup cannot miss
                    // unless Families() returns a name it was not given.
                    for (int i = 0; i < names[f].Count; i++) members.Add(byName[names[f][i]]);
                    string pick;
                    // pick stays null when the player never chose a member of this family.
                    crestPicked.TryGetValue(names[f][0], out pick);
                    string rep = CrestMath.Representative(names[f], cur, pick);
                    families.Add(members);
                    reps.Add(byName[rep]);
                }
            }
            catch (Exception e) { Plugin.Caught("Build/Crests", e); }
            // This runs after a failure too, so a partial list replaces the caches. Because
            // crestCacheAt is already set, that partial list is kept for half a second.
            crestCache = reps; crestFamilies = families; crestLevel = lvl; crestLevels = lvls;
            return reps;
        }

        // Which level a representative is showing right now, and how many levels its
        // family has. 0 when the page has not listed it yet.
        internal static int CrestLevel(ToolCrest c, out int of)
        {
            of = 0;
            if (c == null) return 0;
            int lv; if (!crestLevel.TryGetValue(c.name, out lv)) return 0;
            crestLevels.TryGetValue(c.name, out of);
            return lv;
        }

        // The family a crest belongs to — its members in level order — or null.
        static List<ToolCrest> FamilyOf(ToolCrest c)
        {
            if (c == null) return null;
            for (int f = 0; f < crestFamilies.Count; f++)
                for (int i = 0; i < crestFamilies[f].Count; i++)
                    if (crestFamilies[f][i].name == c.name) return crestFamilies[f];
            return null;
        }

        // Remember which member of a family the player chose, so the page keeps
        // showing it instead of snapping back to the first member.
        static void RememberCrest(ToolCrest c)
        {
            List<ToolCrest> fam = FamilyOf(c);
            if (fam != null && fam.Count > 0) crestPicked[fam[0].name] = c.name;
            // Setting the time far in the past forces the next Crests() to rebuild, so the new
            // pick shows at once.
            crestCacheAt = -10f;
        }

        internal static bool StepCrest(ToolCrest c, int dir, out string message)
        {
            message = "";
            List<ToolCrest> fam = FamilyOf(c);
            // A family of one has nowhere to step.
            if (fam == null || fam.Count < 2) return false;
            var names = new List<string>();
            for (int i = 0; i < fam.Count; i++) names.Add(fam[i].name);
            string next = CrestMath.Step(names, c.name, dir);
            for (int i = 0; i < fam.Count; i++)
                if (fam[i].name == next) return EquipCrest(fam[i], out message);
            return false;
        }

        internal static ToolCrest CurrentCrest()
        {
            PlayerData p = PlayerData.instance;
            if (p == null || string.IsNullOrEmpty(p.CurrentCrestID)) return null;
            try { return ToolItemManager.GetCrestByName(p.CurrentCrestID); }
            catch (Exception) { return null; }
        }

        internal static bool CrestIsOn(ToolCrest c)
        {
            PlayerData p = PlayerData.instance;
            return c != null && p != null && c.name == p.CurrentCrestID;
        }

        internal static bool EquipCrest(ToolCrest c, out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            if (c == null) return false;
            try
            {
                ToolItemManager.AutoEquip(c, false, false);
                Persist();
                // The pick is remembered only after the equip has gone through without throwing.
                RememberCrest(c);
                int ofLvl;
                // This reads the levels from the last listing. It returns 0 for a crest the page
                // never listed, and then no level is shown.
                int lvl = CrestLevel(c, out ofLvl);
                message = L.T("Крест надет: ", "Crest on: ") + Label(c) + (lvl > 0 ? L.T(" (уровень ", " (level ") + lvl + ")" : "");
                return true;
            }
            catch (Exception e) { Plugin.Caught("Build/EquipCrest", e); message = L.T("Не вышло: ", "Failed: ") + e.Message; return false; }
        }

        // ---------- Crest slots ----------

        internal sealed class SlotView
        {
            internal int Index;
            internal ToolItemType Type;
            internal string Tool = "";
            internal bool Open;
            // False for a locked slot, and for a non-skill slot while the Tools
            // binding is on.
            internal bool Allowed;
        }

        // The slots of a crest: one row per slot, pairing the crest's slot info
        // with the tools PlayerData holds for it.
        internal static List<SlotView> Slots(ToolCrest crest)
        {
            List<SlotView> ret = new List<SlotView>();
            PlayerData p = PlayerData.instance;
            if (crest == null || p == null) return ret;
            try
            {
                ToolCrest.SlotInfo[] infos = crest.Slots;
                List<ToolCrestsData.SlotData> data = p.ToolEquips.GetData(crest.name).Slots;
                if (infos == null || data == null) return ret;
                bool toolsOff = Binding(2);
                // Only indexes present in both arrays get a row. Any extra slots on either side
                // are left out.
                for (int i = 0; i < infos.Length && i < data.Count; i++)
                {
                    ret.Add(new SlotView
                    {
                        Index = i,
                        Type = infos[i].Type,
                        Tool = data[i].EquippedTool ?? "",
                        Open = !infos[i].IsLocked || data[i].IsUnlocked,
                        Allowed = (!infos[i].IsLocked || data[i].IsUnlocked) && (!toolsOff || infos[i].Type == ToolItemType.Skill)
                    });
                }
            }
            catch (Exception e) { Plugin.Caught("Build/Slots", e); }
            return ret;
        }

        // Every unlocked tool of one category, for the slot picker.
        internal static List<ToolItem> ToolsOf(ToolItemType type)
        {
            List<ToolItem> ret = new List<ToolItem>();
            try
            {
                foreach (ToolItem t in ToolItemManager.GetUnlockedTools())
                    if (t != null && t.Type == type) ret.Add(t);
            }
            catch (Exception e) { Plugin.Caught("Build/ToolsOf", e); }
            return ret;
        }

        // Seat a tool in one slot. A tool sits in one slot at a time, so moving one
        // over from another slot clears that one; "" empties the slot. The new
        // layout is written and the equipped-changed event is sent.
        internal static bool SetSlot(ToolCrest crest, int slot, string toolName, out string message)
        {
            message = "";
            if (!CanChange(out message)) return false;
            if (crest == null) return false;
            try
            {
                List<SlotView> slots = Slots(crest);
                // The index is checked against the rows Slots() returns. That is the shorter of
                // the crest's slot info and the save's slot data.
                if (slot < 0 || slot >= slots.Count) return false;
                if (!slots[slot].Allowed)
                {
                    message = slots[slot].Open ? L.T("Привязка Tools: инструменты отключены.", "Tools binding: tools are disabled.") : L.T("Этот слот ещё закрыт.", "This slot is still locked.");
                    return false;
                }
                var names = new List<string>();
                for (int i = 0; i < slots.Count; i++) names.Add(slots[i].Tool);
                if (!string.IsNullOrEmpty(toolName))
                    for (int i = 0; i < names.Count; i++)
                        if (i != slot && names[i] == toolName) names[i] = "";
                // A null tool name empties the slot the same way "" does.
                names[slot] = toolName ?? "";

                ToolItemManager.SetEquippedTools(crest.name, names);
                ToolItemManager.SendEquippedChangedEvent(false);
                message = string.IsNullOrEmpty(toolName) ? L.T("Слот очищен.", "Slot cleared.") : L.T("Инструмент надет: ", "Tool on: ") + ToolLabel(toolName);
                return true;
            }
            catch (Exception e) { Plugin.Caught("Build/SetSlot", e); message = L.T("Не вышло: ", "Failed: ") + e.Message; return false; }
        }

        internal static string Label(ToolCrest c)
        {
            if (c == null) return "";
            try
            {
                // This falls back to the asset name when the display name is empty or cannot be
                // read.
                string n = c.DisplayName.ToString();
                if (!string.IsNullOrEmpty(n)) return n;
            }
            catch (Exception) { }
            return c.name;
        }

        internal static string ToolLabel(string toolName)
        {
            if (string.IsNullOrEmpty(toolName)) return "";
            try
            {
                ToolItem t = ToolItemManager.GetToolByName(toolName);
                if (t != null)
                {
                    // If the tool is not found, or its name is empty or unreadable, the raw tool
                    // name is shown.
                    string n = t.DisplayName.ToString();
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch (Exception) { }
            return toolName;
        }

        // ---------- What the Build changes, as a shareable bundle ----------

        // The last computed variant, kept until the bindings or the off-list change.
        static int cachedMask = -1;
        static string cachedVariant = "";
        static string cachedOff;

        // The variant code for the current bindings and switched-off skills.
        internal static string Variant()
        {
            int mask = 0;
            for (int i = 0; i < Build.BindingKeys.Length; i++)
                if (Binding(i)) mask |= 1 << i;
            string off = Plugin.SkillsOff;
            // The cache key is the mask plus the exact off-list string. cachedMask starts at -1,
            // which no mask can equal, so the first call always computes.
            if (mask == cachedMask && string.Equals(off, cachedOff, StringComparison.Ordinal)) return cachedVariant;

            bool[] bindings = new bool[Build.BindingKeys.Length];
            // The mask is unpacked back into one bool per binding, in BindingKeys order.
            for (int i = 0; i < bindings.Length; i++) bindings[i] = (mask & (1 << i)) != 0;
            cachedMask = mask;
            cachedOff = off;
            cachedVariant = BuildMath.Variant(bindings, off);
            return cachedVariant;
        }

        internal static bool SkillsApplied()
        {
            PlayerData p = PlayerData.instance;
            string set = Plugin.SkillsOff;
            // An empty off-list counts as applied, even with no save loaded.
            if (set.Length == 0) return true;
            if (p == null) return false;
            foreach (Skill s in Skills)
                if (BuildMath.HasSkill(set, s.Code) && s.Get(p)) return false;
            return true;
        }
    }
}
