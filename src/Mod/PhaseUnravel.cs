namespace Encore;

using System;
using HutongGames.PlayMaker;
using UnityEngine;

// Распутыватель: GoP ставит в FSM только порог второй фазы («P2 HP»). Когда бой до него дошёл,
// та же переменная получает порог третьей — P2 HP минус здоровье второй фазы.

internal static class PhaseUnravel {
	private const string Boss = "The Unravelled";
	private const float FindEvery = 0.25f;
	private const float WindowSec = 240f;

	private static bool armed, ready;
	private static string scene, objectName, key;
	private static int p2, p3, startHp;
	private static float nextFind, until;
	private static HealthManager hm;
	private static FsmInt p2Var;

	// Phase 0 (own health only) and a chosen phase work alike: both read the split from the table.
	internal static void Arm(string bossName, string sceneName, int phaseNo) {
		Disarm();
		AttackSpec spec = AttackData.Spec(bossName);
		BossDef d = PhaseLock.Find(bossName);
		if (bossName != Boss || spec == null || d == null) return;
		armed = true;
		scene = sceneName;
		objectName = spec.Object;
		key = d.Keys[0];
		nextFind = 0f;
		until = Time.unscaledTime + WindowSec;
	}

	internal static void Disarm() {
		armed = false;
		ready = false;
		hm = null;
		p2Var = null;
	}

	internal static void Tick() {
		if (!armed) return;
		// A failure warns and disarms, so the work of every later frame still runs.
		try { Step(); }
		catch (Exception e) { Plugin.Log.LogWarning("Босс " + Boss + ": порог третьей фазы не поставлен: " + e.Message); Disarm(); }
	}

	private static void Step() {
		if (!Runner.Active) { Disarm(); return; }
		float now = Time.unscaledTime;
		if (now < nextFind) return;
		nextFind = now + FindEvery;
		if (!ready) {
			if (now > until) {
				Plugin.Log.LogWarning("Босс " + Boss + ": «P2 HP» из таблицы GoP не появилась вовремя — порог третьей фазы не поставлен.");
				Disarm();
				return;
			}
			if (!Ready()) return;
		}
		// Phase 2 has begun once a hit has landed and hp is at its threshold or below.
		if (hm == null || hm.hp >= startHp || hm.hp > p2) return;
		p2Var.Value = p3;
		Plugin.Log.LogInfo("Босс " + Boss + ": вторая фаза, порог третьей " + p3 + ".");
		Disarm();
	}

	private static bool Ready() {
		hm = BossFx.FindBoss(objectName, scene);
		if (hm == null) return false;
		p2Var = null;
		foreach (PlayMakerFSM f in hm.GetComponents<PlayMakerFSM>())
			if (f.FsmName == "Control") { p2Var = f.FsmVariables.FindFsmInt("P2 HP"); break; }
		int full;
		int[] row = PhaseFind.Row(key, out full);
		if (p2Var == null || row == null || row.Length != 3) return false;
		// GoP sets hp to the full value and «P2 HP» to what is left after phase 1; PhaseKick, which
		// ticks first, may already have taken its point off.
		if (hm.hp > full || p2Var.Value != full - row[0]) return false;
		ready = true;
		startHp = full;
		p2 = p2Var.Value;
		p3 = PhaseLock.UnravelP3(p2, row[1]);
		// A threshold of 0 or less is never crossed (phase 1 only), so there is nothing to move.
		if (p2 <= 0) Disarm();
		return true;
	}
}
