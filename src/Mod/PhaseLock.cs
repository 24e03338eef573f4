/*
 * Holds the per-boss phase definitions and turns a run mode into a replacement HP table. Mode 0
 * means all phases; mode N plays only phase N. The full flag gives that phase the whole fight's
 * HP, and a custom HP overrides both. The builder helpers fill a BossDef for each rule, and the
 * definitions are indexed by boss name. TablePlan dispatches on the rule, sending BellEater and
 * Lanterns to their own planners and proportional scaling to ScalePlan and Distribute. Text
 * helpers build the log and UI labels through L.T.
 */
namespace Encore;

using System;
using System.Collections.Generic;
using HarmonyLib;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

// PhaseLock: выбор режима запуска — до какой фазы играет босс и сколько HP стоит каждая
// фаза.

internal static partial class PhaseLock {
	/// <summary>
	/// Mode values: 0 plays all phases, N plays phase N.
	/// </summary>
	internal const int All = 0;
	internal const int First = 1;
	internal const int Second = 2;
	internal const string Trobbio = "Trobbio";
	/// <summary>
	/// Bounds for a custom HP value; 0 stands for no custom HP.
	/// </summary>
	internal const int HpMin = 1;
	internal const int HpMax = 9999;

	/// <summary>
	/// When no keys are given, the boss name is the only key.
	/// </summary>
	private static BossDef D(string boss, PhaseRule rule, int phases, params string[] keys) {
		BossDef def = new BossDef();
		def.Boss = boss;
		def.Rule = rule;
		def.Phases = phases;
		def.Keys = keys.Length > 0 ? keys : new[] { boss };
		return def;
	}
	/// <summary>
	/// Vanilla rule with no keys; it is excluded from immortal mode and gives a VanillaTotal of 0.
	/// </summary>
	private static BossDef V(string boss, int phases, string objectName) { return new BossDef { Boss = boss, Rule = PhaseRule.Vanilla, Phases = phases, Keys = new string[0], Object = objectName }; }
	/// <summary>
	/// One check name per phase; EndPlan rejects the end plan unless Checks has exactly Phases
	/// entries.
	/// </summary>
	private static BossDef P(string boss, int phases, string objectName, string fsm, string death, params string[] checks) {
		BossDef def = new BossDef();
		def.Boss = boss;
		def.Rule = PhaseRule.Pool;
		def.Phases = phases;
		def.Keys = new[] { boss };
		def.End = new PoolEnd { Object = objectName, Fsm = fsm, Death = death, Checks = checks };
		return def;
	}
	/// <summary>
	/// Only the scene differs between Dancers fights; object, FSM, event and state names are
	/// shared.
	/// </summary>
	private static BossDef Dn(string boss, int phases, string scene) {
		BossDef def = new BossDef();
		def.Boss = boss;
		def.Rule = PhaseRule.Dancers;
		def.Phases = phases;
		def.Keys = new[] { boss };
		def.Dancers = new DancersPlan { Scene = scene, Object = "Dancer Control", Fsm = "Control", Dancer = "Dancer A", KickEvent = "ZERO HP", StunEvent = "DANCER STUNNED", StartPrefix = "Start Phase ", StunState = "Dancers Stunned", KilledVar = "Dancers Killed" };
		return def;
	}
	/// <summary>
	/// Three phases are driven by a four-entry HP table; the three check names match Phases, as
	/// EndPlan requires.
	/// </summary>
	private static BossDef Be(string boss) {
		BossDef def = new BossDef();
		def.Boss = boss;
		def.Rule = PhaseRule.BellEater;
		def.Phases = 3;
		def.TableLen = 4;
		def.Keys = new[] { boss };
		def.End = new PoolEnd { Object = "Centipede Control", Fsm = "Control", Death = "Can Die", Checks = new[] { "P1", "P2", "Set P3" } };
		return def;
	}
	/// <summary>
	/// Three phases are driven by a six-entry HP table, the first four being the lanterns.
	/// </summary>
	private static BossDef Ln(string boss) {
		BossDef def = new BossDef();
		def.Boss = boss;
		def.Rule = PhaseRule.Lanterns;
		def.Phases = 3;
		def.TableLen = 6;
		def.Keys = new[] { boss };
		def.End = new PoolEnd { Object = "Wisp Pyre Effigy", Fsm = "Summon Control", Death = "Final Hit", Event = "FINISHED", Checks = new[] { "Broken Pause", "Broken Pause", "Broken Pause" } };
		return def;
	}
	private static BossDef Sg(string boss) { return new BossDef { Boss = boss, Rule = PhaseRule.Single, Phases = 1, Keys = new[] { boss } }; }

	/// <summary>
	/// The Boss strings are the lookup keys used by Find and FindHp.
	/// </summary>
	internal static readonly BossDef[] Defs = new[] {
		D("Moss Mother", PhaseRule.Cumulative, 4, "Moss Mother", "Moss Mother Double 1", "Moss Mother Double 2"),
		D("Moss Mother (Weave_03)", PhaseRule.Cumulative, 4, "Moss Mother Double 1", "Moss Mother Double 2"),
		D("Bell Beast", PhaseRule.Cumulative, 3),
		D("Savage Beastfly in Chapel of The Beast", PhaseRule.Cumulative, 3),
		D("Lace in Deep Docks", PhaseRule.Cumulative, 2),
		D("Fourth Chorus", PhaseRule.Cumulative, 4),
		D("Moorwing", PhaseRule.Cumulative, 2),
		D("Great Conchflies", PhaseRule.DirectSecond, 2),
		D("Sister Splinter", PhaseRule.Cumulative, 3),
		D("Widow", PhaseRule.Cumulative, 3),
		D("The Last Judge", PhaseRule.Cumulative, 3),
		V("Broodmother", 2, "Slab Fly Broodmother"),
		D("Nyleth", PhaseRule.Cumulative, 2),
		D("Voltvyrm", PhaseRule.Cumulative, 3),
		D("Trobbio", PhaseRule.Trobbio, 2),
		Dn("Clover Dancers", 2, "Clover_10"),
		Dn("Cogwork Dancers", 4, "Cog_Dancers_boss"),
		D("Disgraced Chef Lugoli", PhaseRule.Cumulative, 2),
		D("Raging Conchfly", PhaseRule.Cumulative, 2),
		D("Groal the Great", PhaseRule.Cumulative, 2),
		D("Crust King Khann", PhaseRule.Cumulative, 3),
		D("Phantom", PhaseRule.Cumulative, 3),
		D("Crawfather", PhaseRule.Cumulative, 2),
		D("Forebrothers Signis & Gron", PhaseRule.Cumulative, 4, "Forebrothers_Sigins"),
		D("Second Sentiel", PhaseRule.Cumulative, 2),
		D("Lace in the Cradle", PhaseRule.Cumulative, 3),
		D("Plasmified Zango", PhaseRule.Cumulative, 5),
		D("Watcher at the Edge", PhaseRule.Cumulative, 2),
		D("The Unravelled", PhaseRule.Cumulative, 3),
		D("First Sinner", PhaseRule.Cumulative, 3),
		Be("Bell Eater"),
		Ln("Father of the Flame"),
		D("Palestag", PhaseRule.DirectFirst, 2),
		D("Gurr the Outcast", PhaseRule.Cumulative, 3),
		D("Tormented Trobbio", PhaseRule.Cumulative, 3),
		D("Shrine Guardian Seth", PhaseRule.Cumulative, 3),
		D("Savage Beastfly in Far Fields", PhaseRule.Cumulative, 3),
		D("Pinstress", PhaseRule.Cumulative, 2),
		D("Skarrsinger Karmelita", PhaseRule.Cumulative, 3),
		P("Grand Mother Silk", 6, "Silk Boss", "Phase Control", "Death Hit", "HP Check 1", "HP Check 2", "HP Check 3", "HP Check 4", "HP Check 5", "HP Check 6"),
		D("Lost Lace", PhaseRule.Cumulative, 4),
	};
	/// <summary>
	/// Static initializers run in textual order, so Defs must be declared above this line or Index
	/// would receive null.
	/// </summary>
	private static readonly Dictionary<string, BossDef> byName = Index(Defs);
	/// <summary>
	/// Single-phase bosses are kept out of byName, so Find, Supports and Count ignore them; only
	/// FindHp sees them.
	/// </summary>
	internal static readonly BossDef[] SingleDefs = new[] {
		Sg("Skull Tyrant"), Sg("Lost Garmond"), Sg("Shakra"), Sg("Garmond & Zaza"),
	};
	private static readonly Dictionary<string, BossDef> singleByName = Index(SingleDefs);

	/// <summary>
	/// If a name appears twice, the later entry overwrites the earlier one.
	/// </summary>
	private static Dictionary<string, BossDef> Index(BossDef[] defs) {
		Dictionary<string, BossDef> map = new Dictionary<string, BossDef>();
		foreach (BossDef d in defs)
			map[d.Boss] = d;
		return map;
	}

	/// <summary>
	/// Phased definitions take precedence; the single-phase table is only consulted when Find
	/// fails.
	/// </summary>
	internal static BossDef FindHp(string boss) {
		BossDef d = Find(boss);
		if (d != null)
			return d;
		if (boss != null) singleByName.TryGetValue(boss, out d);
		return d;
	}
	internal static bool HpCapable(string boss) { return FindHp(boss) != null; }
	/// <summary>
	/// Only Cumulative, DirectFirst, DirectSecond, Trobbio, BellEater and Lanterns bosses qualify.
	/// </summary>
	internal static bool ImmortalCapable(string boss) {
		BossDef d = FindHp(boss);
		return d != null && d.Rule != PhaseRule.Dancers && d.Rule != PhaseRule.Vanilla && d.Rule != PhaseRule.Pool && d.Rule != PhaseRule.Single;
	}
	// HP-поле — только в [1..HpMax]; 0 = «HP не задано».
	internal static int NormalizeHp(string boss, int hp) {
		// Examples: 0 or any unsupported boss gives 0, and 12000 is clamped to 9999.
		if (hp < HpMin || !HpCapable(boss))
			return 0;
		return Math.Min(hp, HpMax);
	}
	internal static BossDef Find(string boss) { BossDef d; return boss != null && byName.TryGetValue(boss, out d) ? d : null; }
	internal static bool Supports(string boss) { return Find(boss) != null; }
	// Всего фаз в бою.
	internal static int Count(string boss) { BossDef d = Find(boss); return d != null ? d.Phases : 0; }
	// Режим фазы N (1..Count) в бой; иначе «все фазы» (0).
	internal static int Normalize(string boss, int mode) { int n = Count(boss); return mode >= 1 && mode <= n ? mode : 0; }

	internal static bool TablePlan(PhaseRule rule, int mode, bool full, int[] orig, out int[] phases, out int total) { return TablePlan(rule, mode, full, 0, orig, out phases, out total); }
	/// <summary>
	/// Returns false with phases null and total 0 on bad input. A custom HP cancels full, and mode
	/// 0 only yields a table when a custom HP scales every phase. Other rules need at least two
	/// phase HPs, all positive. total is the custom value, else the sum when full, else the chosen
	/// phase's own HP.
	/// </summary>
	internal static bool TablePlan(PhaseRule rule, int mode, bool full, int custom, int[] orig, out int[] phases, out int total) {
		phases = null; total = 0;
		if (custom < 0 || custom > HpMax) return false;
		if (custom > 0) full = false;
		if (rule == PhaseRule.Single) return mode < 1 && custom > 0 && ScalePlan(rule, custom, orig, out phases, out total);
		if (mode < 1) return custom > 0 && ScalePlan(rule, custom, orig, out phases, out total);
		if (rule == PhaseRule.BellEater) return BellEaterPlan(mode, full, custom, orig, out phases, out total);
		if (rule == PhaseRule.Lanterns) return LanternsPlan(mode, full, custom, orig, out phases, out total);
		if (orig == null || orig.Length < 2) return false;
		int n = orig.Length;
		if (mode < 1 || mode > n) return false;
		int sum = 0;
		foreach (int h in orig) { if (h <= 0) return false; sum += h; }
		int m = mode - 1;
		total = custom > 0 ? custom : full ? sum : orig[m];
		int[] pl = new int[n];
		switch (rule) {
			// Earlier phases get -1, the chosen one total+m, and later ones stay 0. Example: orig
			// {100,200,300} with mode 2 and not full gives total 200 and {-1,201,0}.
			case PhaseRule.Cumulative:
			case PhaseRule.Pool:
				for (int i = 0; i < m; i++) pl[i] = -1;
				pl[m] = total + m;
				break;
			// Keeps every original HP and replaces only the chosen phase's entry.
			case PhaseRule.Dancers:
				for (int i = 0; i < n; i++) pl[i] = orig[i];
				pl[m] = total;
				break;
			// Example: orig {300,500} with mode 2 and not full gives total 500 and {501,500}; mode
			// 1 gives {0,300}.
			case PhaseRule.DirectFirst:
				if (n != 2) return false;
				pl[0] = m == 0 ? 0 : total + 1;
				pl[1] = total;
				break;
			case PhaseRule.DirectSecond:
				if (n != 2) return false;
				pl[0] = total;
				pl[1] = m == 0 ? 0 : total + 1;
				break;
			// Trobbio, Vanilla and any other rule have no table here.
			default:
				total = 0;
				return false;
		}
		phases = pl;
		return true;
	}

	internal static bool BellEaterPlan(int mode, bool full, int[] orig, out int[] phases, out int total) { return BellEaterPlan(mode, full, 0, orig, out phases, out total); }
	/// <summary>
	/// Needs four positive entries where e3 = orig0+orig1−orig2−orig3 is above 0. The entry used
	/// for the vanilla total is orig2 for mode 1, orig3 for mode 2 and e3 for mode 3. Example: orig
	/// {500,500,300,400} with mode 2 gives total 400 and {200,200,-1,401}.
	/// </summary>
	internal static bool BellEaterPlan(int mode, bool full, int custom, int[] orig, out int[] phases, out int total) {
		phases = null; total = 0;
		if (orig == null || orig.Length != 4) return false;
		foreach (int h in orig) if (h <= 0) return false;
		int e2 = orig[0] + orig[1];
		int e3 = e2 - orig[2] - orig[3];
		if (e3 <= 0 || mode < 1 || mode > 3) return false;
		int vanilla = mode == 3 ? e3 : mode == 2 ? orig[3] : orig[2];
		total = custom > 0 ? custom : full ? e2 : vanilla;
		if (total < 2) { total = 0; return false; }
		// Splits the total in halves, with the odd point going to the first.
		int b1 = (total + 1) / 2, b2 = total - b1;
		int t1, t2;
		if (mode != 2) { t1 = mode == 1 ? total : -1; t2 = 0; } else { t1 = -1; t2 = total + 1; }
		phases = new[] { b1, b2, t1, t2 };
		return true;
	}

	internal static bool LanternsPlan(int mode, bool full, int[] orig, out int[] phases, out int total) { return LanternsPlan(mode, full, 0, orig, out phases, out total); }
	/// <summary>
	/// f1 is the sum of the four lanterns, and widow (orig4) must be below it. Modes 1, 2 and 3
	/// have vanilla totals of f1−widow, widow and seal6. Example: orig {100,100,100,100,150,500}
	/// with mode 1 gives total 250 and {63,63,62,62,0,500}.
	/// </summary>
	internal static bool LanternsPlan(int mode, bool full, int custom, int[] orig, out int[] phases, out int total) {
		phases = null; total = 0;
		if (orig == null || orig.Length != 6) return false;
		foreach (int h in orig) if (h <= 0) return false;
		int f1 = orig[0] + orig[1] + orig[2] + orig[3];
		int widow = orig[4], seal6 = orig[5];
		if (mode < 1 || mode > 3 || widow >= f1) return false;
		int vanilla = mode == 2 ? widow : mode == 3 ? seal6 : f1 - widow;
		total = custom > 0 ? custom : full ? f1 + seal6 : vanilla;
		int[] pl = new int[6];
		pl[4] = 0;
		pl[5] = seal6;
		if (mode == 1) {
			if (total < 4) { total = 0; return false; }
			Spread(total, pl, 0, 1, 2, 3);
		} else if (mode == 2) {
			if (total < 2) { total = 0; return false; }
			// Only lanterns 0 and 2 get HP here; 1 and 3 stay 0, and entry 4 takes the total.
			Spread(total, pl, 0, 2);
			pl[4] = total;
		} else {
			// Mode 3 leaves the first five entries at 0.
			pl[5] = total;
		}
		phases = pl;
		return true;
	}

	/// <summary>
	/// Requires every original HP to be positive, and on success total equals the custom HP. Worked
	/// Lanterns example: orig {100,100,100,100,150,500} with custom 90 splits into 40 and 50, wt =
	/// (150·40+200)/400 = 15, and the result is {10,10,10,10,15,50}.
	/// </summary>
	internal static bool ScalePlan(PhaseRule rule, int custom, int[] orig, out int[] phases, out int total) {
		phases = null; total = 0;
		if (custom < 1 || custom > HpMax || orig == null || orig.Length == 0) return false;
		foreach (int h in orig) if (h <= 0) return false;
		switch (rule) {
			case PhaseRule.Single:
				if (orig.Length != 1) return false;
				phases = new[] { custom };
				break;
			case PhaseRule.Cumulative:
			case PhaseRule.DirectFirst:
			case PhaseRule.DirectSecond:
			case PhaseRule.Pool:
			case PhaseRule.Dancers: {
				if (orig.Length < 2 || (rule == PhaseRule.DirectFirst || rule == PhaseRule.DirectSecond) && orig.Length != 2) return false;
				phases = Distribute(custom, orig);
				if (phases == null) return false;
				break;
			}
			case PhaseRule.BellEater: {
				if (orig.Length != 4) return false;
				int e3 = orig[0] + orig[1] - orig[2] - orig[3];
				if (e3 <= 0) return false;
				int[] bp = Distribute(custom, new[] { orig[2], orig[3], e3 });
				if (bp == null) return false;
				// As in BellEaterPlan, the first two entries split the total in halves; bp[0] and
				// bp[1] come from weights orig2, orig3 and e3.
				int total0 = (custom + 1) / 2;
				phases = new[] { total0, custom - total0, bp[0], bp[1] };
				break;
			}
			case PhaseRule.Lanterns: {
				if (orig.Length != 6) return false;
				int f1 = orig[0] + orig[1] + orig[2] + orig[3];
				if (orig[4] >= f1) return false;
				int[] lt = Distribute(custom, new[] { f1, orig[5] });
				if (lt == null || lt[0] < 4) return false;
				// Scales widow HP to the lantern share with rounding to nearest, done in long to
				// avoid overflow, then clamps it to 1..lt0−1.
				int wt = (int)(((long)orig[4] * lt[0] + f1 / 2) / f1);
				wt = Math.Max(1, Math.Min(lt[0] - 1, wt));
				int[] pl = new int[6];
				Spread(lt[0], pl, 0, 1, 2, 3);
				pl[4] = wt;
				pl[5] = lt[1];
				phases = pl;
				break;
			}
			default:
				return false;
		}
		total = custom;
		return true;
	}

	// Делёж своего HP пропорционально весам: >= 1 каждому, остаток — по наибольшим остаткам.
	internal static int[] Distribute(int total, int[] weights) {
		// Returns null unless total is at least the count, so every share can get 1, and all
		// weights are positive. Products use long because a custom total up to 9999 times a weight
		// can overflow int.
		if (weights == null || weights.Length == 0 || total < weights.Length) return null;
		int n = weights.Length;
		long sum = 0;
		foreach (int w in weights) { if (w <= 0) return null; sum += w; }
		long extra = total - n;
		int[] r = new int[n];
		long[] rem = new long[n];
		long rsum = 0;
		// Example Distribute(10,{1,2,3}): extra 7 and sum 6 give quotients 1,2,3 with remainders
		// 1,2,3, so r starts as {2,3,4}.
		for (int i = 0; i < n; i++) { long p = extra * weights[i]; r[i] = 1 + (int)(p / sum); rem[i] = p % sum; rsum += p / sum; }
		// Each leftover point goes to the largest remaining remainder, ties going to the lower
		// index; setting it to -1 limits each share to one bonus. In the example the last point
		// goes to index 2, giving {2,3,5}.
		for (long left = extra - rsum; left > 0; left--) {
			int w = 0;
			for (int i = 1; i < n; i++) if (rem[i] > rem[w]) w = i;
			r[w]++; rem[w] = -1;
		}
		return r;
	}

	/// <summary>
	/// BellEater counts only orig0+orig1, and Lanterns leaves out the widow entry; other rules sum
	/// every entry without checking signs.
	/// </summary>
	internal static int VanillaTotal(PhaseRule rule, int[] orig) {
		if (orig == null || orig.Length == 0) return 0;
		int sum = 0;
		switch (rule) {
			case PhaseRule.BellEater:
				if (orig.Length != 4) return 0;
				return orig[0] + orig[1];
			case PhaseRule.Lanterns:
				if (orig.Length != 6) return 0;
				return orig[0] + orig[1] + orig[2] + orig[3] + orig[5];
			case PhaseRule.Vanilla:
				return 0;
			default:
				foreach (int h in orig) sum += h;
				return sum;
		}
	}
	/// <summary>
	/// Even split with the remainder going to the first indices listed, e.g. 250 over four gives
	/// 63,63,62,62.
	/// </summary>
	private static void Spread(int total, int[] result, params int[] idx) {
		int n = total / idx.Length, extra = total % idx.Length;
		for (int i = 0; i < idx.Length; i++)
			result[idx[i]] = n + (i < extra ? 1 : 0);
	}

	/// <summary>
	/// A lantern counts as broken when its table entry is 0 or less; a table that is not six
	/// entries long gives all false.
	/// </summary>
	internal static bool[] LanternsBroken(int[] table) {
		bool[] r = new bool[4];
		if (table == null || table.Length != 6) return r;
		for (int i = 0; i < 4; i++) r[i] = table[i] <= 0;
		return r;
	}
	internal static bool LanternsEndAtArms(string boss, int mode) {
		BossDef d = Find(boss);
		return d != null && d.Rule == PhaseRule.Lanterns && (mode == 1 || mode == 2);
	}
	internal static int UnravelP3(int p2Hp, int secondPhaseHp) { return p2Hp - secondPhaseHp; }
	/// <summary>
	/// Null unless the rule is Pool, BellEater or Lanterns, the mode lies in 1..Phases−1, and there
	/// is one check per phase.
	/// </summary>
	internal static PoolEnd EndPlan(string boss, int mode) {
		BossDef d = Find(boss);
		if (d == null || d.End == null || (d.Rule != PhaseRule.Pool && d.Rule != PhaseRule.BellEater && d.Rule != PhaseRule.Lanterns) || mode < 1 || mode >= d.Phases) return null;
		if (d.End.Checks == null || d.End.Checks.Length != d.Phases) return null;
		return d.End;
	}

	internal static DancersPlan DancersFor(string boss, int mode) {
		BossDef d = Find(boss);
		if (d == null || d.Dancers == null || d.Rule != PhaseRule.Dancers || mode < 1 || mode > d.Phases) return null;
		return d.Dancers;
	}
	/// <summary>
	/// Unlike DancersFor, the rule is not checked; only Dn sets Dancers, and the last phase gives
	/// false.
	/// </summary>
	internal static bool DancersEndEarly(string boss, int mode) {
		BossDef d = Find(boss);
		return d != null && d.Dancers != null && mode >= 1 && mode < d.Phases;
	}
	/// <summary>
	/// Example: ("Start Phase ", "Start Phase 3") gives 3; a missing prefix, a non-number or a
	/// value of 0 or less gives 0.
	/// </summary>
	internal static int StartNo(string prefix, string state) {
		if (string.IsNullOrEmpty(prefix) || string.IsNullOrEmpty(state)) return 0;
		if (!state.StartsWith(prefix, StringComparison.Ordinal)) return 0;
		int no;
		if (!int.TryParse(state.Substring(prefix.Length), out no)) return 0;
		return no > 0 ? no : 0;
	}

	/// <summary>
	/// Like the other short overloads, passes 0 for the extra argument.
	/// </summary>
	internal static bool Plan(int mode, bool full, int[] phaseHp, out int hp, out int secondPhaseAt) { return Plan(mode, full, 0, phaseHp, out hp, out secondPhaseAt); }

	/// <summary>
	/// Example: (2, true) gives "phase 2"; anything else gives an empty string.
	/// </summary>
	internal static string Variant(int mode, bool full) {
		if (!full || mode < 1) return "";
		return "phase " + mode;
	}
	internal static string Suffix(int mode, bool full) {
		if (!full || mode < 1) return "";
		return L.T(" · фаза ", " · phase ") + mode;
	}
	// Отметка режима в общем логе.
	internal static string Describe(int mode, bool full) {
		// English results: mode 0 gives "all phases", (2,false) gives "phase 2 only", and (2,true)
		// gives "phase 2 all fight".
		if (mode < 1) return L.T("все фазы", "all phases");
		if (!full) return L.T("только фаза ", "phase ") + mode + L.T("", " only");
		return L.T("фаза ", "phase ") + mode + L.T(" весь бой", " all fight");
	}
	internal static string DescribeHp(int mode, bool full, int hp) {
		// With a phase chosen, the "only" form is always used here, e.g. (2,true,500) gives "phase
		// 2 only · health 500".
		if (hp <= 0) return Describe(mode, full);
		string hpPart = L.T("здоровье ", "health ") + hp;
		return mode >= 1 ? Describe(mode, false) + " · " + hpPart : hpPart;
	}
	internal static string CountText(int n) {
		if (!L.IsRu) return n + " phases";
		// Russian plural: endings 11–14 take "фаз", a last digit of 1 takes "фаза", 2–4 take
		// "фазы", and the rest take "фаз"; English always says "phases", even for 1.
		int last = n % 10, lastTwo = n % 100;
		string word = lastTwo >= 11 && lastTwo <= 14 ? "фаз" : last == 1 ? "фаза" : last != 0 && last < 5 ? "фазы" : "фаз";
		return n + " " + word;
	}
}
