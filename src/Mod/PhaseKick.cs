namespace Encore;

using System;
using UnityEngine;

// Запертая фаза без ожидания удара (KickPhaseChange): каждая пропущенная фаза кончается на
// первой проверке, а проверку запускает урон — его и наносит мод, по единице на фазу.

internal static class PhaseKick {
	private const float FindEvery = 0.25f;
	private const float KickEvery = 0.5f;
	private const float WindowSec = 240f;

	private static bool armed, ready;
	private static string boss, scene, objectName, key;
	private static int phase, left;
	private static float next, until;
	private static HealthManager hm;

	internal static void Arm(string bossName, string sceneName, int phaseNo) {
		Disarm();
		if (!Plugin.KickPhaseChange) return;
		BossDef d = PhaseLock.Find(bossName);
		// Cumulative and Pool tables put the phases before the chosen one at -1, so each ends on
		// its first check. The boss object comes from the pool end or from the attack table.
		if (d == null || phaseNo < 2 || (d.Rule != PhaseRule.Cumulative && d.Rule != PhaseRule.Pool)) return;
		AttackSpec spec = AttackData.Spec(bossName);
		string obj = d.End != null ? d.End.Object : spec != null ? spec.Object : null;
		if (obj == null) return;
		armed = true;
		boss = bossName;
		scene = sceneName;
		objectName = obj;
		key = d.Keys[0];
		phase = phaseNo;
		left = phaseNo - 1;
		next = 0f;
		until = Time.unscaledTime + WindowSec;
	}

	internal static void Disarm() {
		armed = false;
		ready = false;
		left = 0;
		hm = null;
	}

	internal static void Tick() {
		if (!armed) return;
		// A failure warns and disarms, so the work of every later frame still runs.
		try { Step(); }
		catch (Exception e) { Plugin.Log.LogWarning("Босс " + boss + ": смена фаз до фазы " + phase + " не запущена: " + e.Message); Disarm(); }
	}

	private static void Step() {
		if (!Runner.Active) { Disarm(); return; }
		float now = Time.unscaledTime;
		if (now < next) return;
		if (!ready) {
			if (now > until) {
				Plugin.Log.LogWarning("Босс " + boss + ": не дождался здоровья из таблицы GoP — фаза " + phase + " начнётся с первого удара.");
				Disarm();
				return;
			}
			next = now + FindEvery;
			int full;
			hm = BossFx.FindBoss(objectName, scene);
			// The kick waits until GoP has given the boss the table's health.
			if (hm == null || PhaseFind.Row(key, out full) == null || hm.hp != full) return;
			ready = true;
		}
		if (hm == null) { Disarm(); return; }
		next = now + KickEvery;
		hm.ApplyExtraDamage(1);
		if (--left > 0) return;
		Plugin.Log.LogInfo("Босс " + boss + ": смена фаз до фазы " + phase + " запущена без удара.");
		Disarm();
	}
}
