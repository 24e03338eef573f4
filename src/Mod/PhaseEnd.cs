namespace Encore;

using System;
using HutongGames.PlayMaker;
using UnityEngine;

// Конец боя вместе с выбранной фазой (Pool, BellEater, Lanterns): метка на проверке конца
// фазы ловит нужный заход, и бой уходит в состояние смерти.

internal static class PhaseEnd {
	private const float FindEvery = 0.25f;
	private const float WindowSec = 240f;

	private static bool armed, patched, reached;
	private static string boss, scene, target;
	private static int phase, need, seen;
	private static PoolEnd plan;
	private static float nextFind, until;
	private static PlayMakerFSM control;
	private static FsmState check, death;

	private sealed class Mark : FsmStateAction {
		public override void OnEnter() { Entered(); Finish(); }
	}

	internal static void Arm(string bossName, string sceneName, int phaseNo) {
		Disarm();
		// Only a phase with a later one after it gets a plan.
		PoolEnd pe = PhaseLock.EndPlan(bossName, phaseNo);
		if (pe == null) return;
		armed = true;
		plan = pe;
		boss = bossName;
		scene = sceneName;
		phase = phaseNo;
		// Phase k ends at the k-th check. Lanterns repeat one state for every phase, so its
		// entries are counted: phase 2 ends at the second «Broken Pause».
		target = pe.Checks[phaseNo - 1];
		for (int i = 0; i < phaseNo; i++) if (pe.Checks[i] == target) need++;
		nextFind = 0f;
		until = Time.unscaledTime + WindowSec;
	}

	internal static void Disarm() {
		armed = false;
		patched = false;
		reached = false;
		need = 0;
		seen = 0;
		plan = null;
		control = null;
		check = null;
		death = null;
	}

	private static void Entered() {
		if (!armed || ++seen != need) return;
		if (plan.Event == null) { reached = true; return; }
		// With an exit event the check plays out, and that event then leads to the death state.
		foreach (FsmTransition t in check.Transitions)
			if (t.EventName == plan.Event) { t.ToState = death.Name; t.ToFsmState = death; }
		Plugin.Log.LogInfo("Босс " + boss + ": фаза " + phase + " кончилась — после «" + target + "» бой идёт в «" + plan.Death + "».");
		Disarm();
	}

	internal static void Tick() {
		if (!armed) return;
		// A failure warns and disarms, so the work of every later frame still runs.
		try { Step(); }
		catch (Exception e) { Plugin.Log.LogWarning("Босс " + boss + ": бой не кончится вместе с фазой " + phase + ": " + e.Message); Disarm(); }
	}

	private static void Step() {
		if (!Runner.Active) { Disarm(); return; }
		if (reached) {
			control.Fsm.SetState(plan.Death);
			Plugin.Log.LogInfo("Босс " + boss + ": фаза " + phase + " кончилась — бой переведён в «" + plan.Death + "».");
			Disarm();
			return;
		}
		if (patched) return;
		float now = Time.unscaledTime;
		if (now > until) {
			Plugin.Log.LogWarning("Босс " + boss + ": FSM «" + plan.Fsm + "» не нашёлся вовремя — бой не кончится вместе с фазой " + phase + ".");
			Disarm();
			return;
		}
		if (now < nextFind) return;
		nextFind = now + FindEvery;
		control = PhaseFind.FindFsm(plan.Object, plan.Fsm, scene);
		if (control == null) return;
		check = control.Fsm.GetState(target);
		death = control.Fsm.GetState(plan.Death);
		string missing = check == null ? "состояния «" + target + "»" : death == null ? "состояния «" + plan.Death + "»"
			: plan.Event != null && !Array.Exists(check.Transitions, t => t.EventName == plan.Event) ? "выхода «" + plan.Event + "» из «" + target + "»" : null;
		if (missing != null) {
			Plugin.Log.LogWarning("Босс " + boss + ": в FSM «" + plan.Fsm + "» нет " + missing + " — бой не кончится вместе с фазой " + phase + ".");
			Disarm();
			return;
		}
		// The mark goes first, so it counts every entry, even one that leaves the state at once.
		PhaseFind.Add(check, new Mark(), true);
		patched = true;
		Plugin.Log.LogInfo("Босс " + boss + ": бой кончится вместе с фазой " + phase + " («" + target + "», заход " + need + ").");
	}
}
