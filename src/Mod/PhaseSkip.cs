namespace Encore;

using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;

// Пропуск пауз при сменах фаз до выбранной (SkipPhaseAnimations): шаг — состояние и его
// событие выхода; войдя в шаг, FSM сразу получает это событие.

internal static class PhaseSkip {
	private const float FindEvery = 0.25f;
	private const float WindowSec = 240f;

	private static bool armed, patched;
	private static string boss, scene;
	private static int phase, left, skipped;
	private static PoolEnd plan;
	private static SkipStep[] steps;
	private static float nextFind, until;
	private static PlayMakerFSM control;

	private sealed class Mark : FsmStateAction {
		internal SkipStep Step;
		internal int Left;
		public override void OnEnter() {
			Finish();
			if (!armed || Left <= 0) return;
			// Skipped may disarm, which clears control.
			PlayMakerFSM fsm = control;
			Left--;
			Skipped();
			fsm.SendEvent(Step.Event);
		}
	}

	// A fight end with an exit event names one step per phase (Lanterns: «Broken Pause», left by
	// FINISHED). The steps of the phases before the chosen one are skipped; other bosses have none.
	internal static SkipStep[] Steps(string bossName, int phaseNo) {
		BossDef d = PhaseLock.Find(bossName);
		if (d == null || d.End == null || d.End.Event == null || d.End.Checks == null || phaseNo < 2 || phaseNo > d.End.Checks.Length) return new SkipStep[0];
		SkipStep[] r = new SkipStep[phaseNo - 1];
		for (int i = 0; i < r.Length; i++) r[i] = new SkipStep { State = d.End.Checks[i], Event = d.End.Event };
		return r;
	}

	internal static void Arm(string bossName, string sceneName, int phaseNo) {
		Disarm();
		if (!Plugin.SkipAnimations) return;
		SkipStep[] s = Steps(bossName, phaseNo);
		if (s.Length == 0) return;
		armed = true;
		steps = s;
		plan = PhaseLock.Find(bossName).End;
		boss = bossName;
		scene = sceneName;
		phase = phaseNo;
		left = s.Length;
		nextFind = 0f;
		until = Time.unscaledTime + WindowSec;
	}

	internal static void Disarm() {
		if (armed && skipped > 0)
			Plugin.Log.LogInfo("Босс " + boss + ": пропущено пауз смены фаз: " + skipped + ".");
		armed = false;
		patched = false;
		left = 0;
		skipped = 0;
		steps = null;
		plan = null;
		control = null;
	}

	private static void Skipped() {
		skipped++;
		if (--left <= 0) Disarm();
	}

	internal static void Tick() {
		if (!armed) return;
		// A failure warns and disarms, so the work of every later frame still runs.
		try { Step(); }
		catch (Exception e) { Plugin.Log.LogWarning("Босс " + boss + ": паузы смены фаз не пропущены: " + e.Message); Disarm(); }
	}

	private static void Step() {
		if (!Runner.Active) { Disarm(); return; }
		if (patched) return;
		float now = Time.unscaledTime;
		if (now > until) {
			Plugin.Log.LogWarning("Босс " + boss + ": FSM «" + plan.Fsm + "» не нашёлся вовремя — паузы смены фаз не пропущены.");
			Disarm();
			return;
		}
		if (now < nextFind) return;
		nextFind = now + FindEvery;
		control = PhaseFind.FindFsm(plan.Object, plan.Fsm, scene);
		if (control == null) return;
		patched = true;
		// One mark per state, counting its steps, since Lanterns repeat one state. It goes last, so
		// a check that runs first (PhaseEnd's) still sees the entry.
		var marks = new Dictionary<string, Mark>();
		foreach (SkipStep step in steps) {
			Mark m;
			if (!marks.TryGetValue(step.State, out m)) {
				FsmState st = control.Fsm.GetState(step.State);
				if (st == null) {
					Plugin.Log.LogWarning("Босс " + boss + ": в FSM «" + plan.Fsm + "» нет состояния «" + step.State + "» — паузы смены фаз не пропущены.");
					Disarm();
					return;
				}
				marks[step.State] = m = new Mark { Step = step };
				PhaseFind.Add(st, m, false);
			}
			m.Left++;
		}
		Plugin.Log.LogInfo("Босс " + boss + ": до фазы " + phase + " пропускаются паузы смены фаз (" + steps.Length + ").");
	}
}
