namespace Encore;

using System;
using System.Collections.Generic;
using UnityEngine;

// Отец пламени: фонари, которым новая таблица не дала здоровья, ломаются сами, а не ждут
// удара — GoP ставит им 0, и живой объект с нулём в комнате босса и есть такой фонарь.

internal static class PhaseFather {
	private const float FindEvery = 0.25f;
	private const float WindowSec = 240f;

	private static bool armed;
	private static string boss, scene;
	private static int phase, want;
	private static float nextFind, until;
	private static readonly HashSet<int> broken = new HashSet<int>();

	internal static void Arm(string bossName, string sceneName, int phaseNo, int[] oldPhases, int[] newPhases) {
		Disarm();
		bool[] was = PhaseLock.LanternsBroken(oldPhases), now = PhaseLock.LanternsBroken(newPhases);
		int n = 0;
		// Only lanterns the swap took to 0 or less; one already broken in the fight's own table is
		// left as it is.
		for (int i = 0; i < now.Length; i++) if (now[i] && !was[i]) n++;
		if (n == 0) return;
		armed = true;
		boss = bossName;
		scene = sceneName;
		phase = phaseNo;
		want = n;
		nextFind = 0f;
		until = Time.unscaledTime + WindowSec;
	}

	internal static void Disarm() {
		armed = false;
		want = 0;
		broken.Clear();
	}

	internal static void Tick() {
		if (!armed) return;
		// A failure warns and disarms, so the work of every later frame still runs.
		try { Step(); }
		catch (Exception e) { Plugin.Log.LogWarning("Босс " + boss + ": фонари без здоровья не сломаны: " + e.Message); Disarm(); }
	}

	private static void Step() {
		if (!Runner.Active) { Disarm(); return; }
		float now = Time.unscaledTime;
		if (now > until) {
			Plugin.Log.LogWarning("Босс " + boss + ": сломано фонарей " + broken.Count + " из " + want + " — остальные ждут удара (" + PhaseLock.Describe(phase, false) + ").");
			Disarm();
			return;
		}
		if (now < nextFind) return;
		nextFind = now + FindEvery;
		// Active objects only: a lantern breaks once it is in the fight.
		foreach (HealthManager hm in UnityEngine.Object.FindObjectsByType<HealthManager>(FindObjectsSortMode.None)) {
			if (hm.hp > 0 || !Rooms.Same(hm.gameObject.scene.name, scene) || !broken.Add(hm.GetInstanceID())) continue;
			// One point of damage takes it below 0, the way a hit would.
			hm.ApplyExtraDamage(1);
			if (broken.Count >= want) break;
		}
		if (broken.Count < want) return;
		Plugin.Log.LogInfo("Босс " + boss + ": фонарей без здоровья сломано: " + want + ".");
		Disarm();
	}
}
