/*
 * Lets a Dancers boss fight skip every phase before the chosen one. Arm looks up the plan and
 * starts a time window. Tick, called repeatedly, first polls for the main control FSM and its
 * dancer FSM in the planned scene. It then patches the control FSM once: each "Start Phase k"
 * state up to the chosen phase gets a Mark action at its front, and for skipped phases the
 * SendEventByName actions sending "START Pk" are disabled. After that, each Mark that fires for a
 * lower phase is queued and kicked with an event on a later tick. All state is static and shared,
 * and Disarm resets it.
 */
namespace Encore;

using System;
using System.Collections.Generic;
using HutongGames.PlayMaker;
using HutongGames.PlayMaker.Actions;
using UnityEngine;

// Пропуск фазы у Dancers: вход в фазу k отмечается меткой (OnEnter) на состоянии
// «Start Phase k»; пропускаемые фазы добиваются событием главному FSM или танцору.

internal static class PhaseDancers {
	/// <summary>
	/// Seconds of unscaled time between searches, so the scan over every PlayMakerFSM (inactive
	/// ones included) runs at most four times a second.
	/// </summary>
	private const float FindEvery = 0.25f;
	/// <summary>
	/// Budget in seconds, counted from Arm, for finding the FSMs and reaching the chosen phase;
	/// once it passes, Tick logs a warning and disarms.
	/// </summary>
	private const float WindowSec = 240f;

	/// <summary>
	/// armed gates Tick and Entered; patched stops the search once Setup has run; reachedEnd is set
	/// when the chosen phase or a later one is entered.
	/// </summary>
	private static bool armed, patched, reachedEnd;
	private static string boss;
	/// <summary>
	/// kicks is only used for the summary in Disarm; deathAt is 0 when the stun state has no usable
	/// IntCompare, which turns off the stun path in Kick.
	/// </summary>
	private static int phase, kicks, deathAt;
	private static DancersPlan plan;
	private static float nextFind, until;
	private static PlayMakerFSM control, dancer;
	/// <summary>
	/// pending holds entered phases still to kick; kicked remembers handled phases, so re-entering
	/// a start state never sends a second event.
	/// </summary>
	private static readonly HashSet<int> pending = new HashSet<int>();
	private static readonly HashSet<int> kicked = new HashSet<int>();

	/// <summary>
	/// Placed first in a start state's action list; it reports its phase and finishes at once, so
	/// the state's own actions still run.
	/// </summary>
	private sealed class Mark : FsmStateAction {
		internal int No;
		public override void OnEnter() { Entered(No); Finish(); }
	}

	/// <summary>
	/// Disarm runs first, so nothing from an earlier fight survives even when no plan exists.
	/// Resetting nextFind to 0 makes the first Tick search at once.
	/// </summary>
	internal static void Arm(string bossName, int phaseNo) {
		Disarm();
		DancersPlan dp = PhaseLock.DancersFor(bossName, phaseNo);
		if (dp == null) return;
		armed = true;
		plan = dp;
		boss = bossName;
		phase = phaseNo;
		nextFind = 0f;
		until = Time.unscaledTime + WindowSec;
	}

	/// <summary>
	/// The patched FSM states are left as they are; once armed is false, their Mark actions are
	/// simply ignored.
	/// </summary>
	internal static void Disarm() {
		if (armed && kicks > 0)
			Plugin.Log.LogInfo("Босс " + boss + ": фаз пропущено: " + kicks + ".");
		armed = false;
		patched = false;
		reachedEnd = false;
		kicks = 0;
		deathAt = 0;
		plan = null;
		control = null;
		dancer = null;
		pending.Clear();
		kicked.Clear();
	}

	/// <summary>
	/// Example with chosen phase 3: entering phases 1 and 2 queues them, and entering phase 3 sets
	/// reachedEnd.
	/// </summary>
	private static void Entered(int no) {
		if (!armed) return;
		if (no >= phase) reachedEnd = true;
		else if (!kicked.Contains(no)) pending.Add(no);
	}

	internal static void Tick() {
		if (!armed) return;
		float now = Time.unscaledTime;
		// A false Runner.Active drops the mode right away, before the timeout check.
		if (!Runner.Active) { Disarm(); return; }
		if (now > until) {
			Plugin.Log.LogWarning("Босс " + boss + ": " + (patched ? "бой не дошёл до фазы " + phase + " вовремя" : "FSM «" + plan.Object + "» не нашёлся вовремя") + " — режим «" + PhaseLock.Describe(phase, false) + "» мог не сработать.");
			Disarm();
			return;
		}
		if (!patched) {
			// Throttles the search; the timeout above still applies while it waits.
			if (now < nextFind) return;
			nextFind = now + FindEvery;
			// Any exception from Find or Setup disarms with a warning instead of retrying.
			try {
				if (!Find()) return;
				Setup();
			} catch (Exception e) {
				Plugin.Log.LogWarning("Босс " + boss + ": режим «" + PhaseLock.Describe(phase, false) + "» не настроен: " + e.Message);
				Disarm();
			}
			// Returning here means kicks start on the next tick at the earliest.
			return;
		}
		// Kick empties pending, so when the chosen phase was already reached, the lower phases
		// queued in the same tick are kicked before the disarm that follows.
		if (pending.Count > 0) Kick();
		if (reachedEnd && pending.Count == 0) Disarm();
	}

	private static bool Find() {
		// The first control FSM whose FSM name, object name and scene name all match wins; it must
		// also have a child named after the dancer.
		foreach (PlayMakerFSM f in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None)) {
			if (f.FsmName != plan.Fsm || f.gameObject.name != plan.Object) continue;
			if (f.gameObject.scene.name != plan.Scene) continue;
			if (f.Fsm == null || f.FsmStates == null) continue;
			Transform d = f.transform.Find(plan.Dancer);
			if (d == null) continue;
			PlayMakerFSM df = null;
			// If the dancer has several FSMs with the wanted name, the last one wins.
			foreach (PlayMakerFSM fsm in d.GetComponents<PlayMakerFSM>())
				if (fsm.FsmName == plan.Fsm) df = fsm;
			if (df == null) continue;
			control = f; dancer = df;
			return true;
		}
		return false;
	}

	private static void Setup() {
		patched = true;
		int marked = 0, muted = 0;
		// States that are missing are skipped and counted as unmarked; the chosen phase itself is
		// marked but its events are kept.
		for (int k = 1; k <= phase; k++) {
			FsmState st = control.Fsm.GetState(plan.StartPrefix + k);
			FsmStateAction[] acts = st == null ? null : st.Actions;
			if (acts == null) continue;
			if (k < phase) {
				foreach (FsmStateAction a in acts) {
					SendEventByName see = a as SendEventByName;
					if (see == null || see.sendEvent == null) continue;
					if (see.sendEvent.Value != "START P" + k) continue;
					see.Enabled = false;
					muted++;
				}
			}
			// The Mark goes at index 0 so Entered runs before any of the state's own actions.
			FsmStateAction[] withMark = new FsmStateAction[acts.Length + 1];
			withMark[0] = new Mark { No = k };
			Array.Copy(acts, 0, withMark, 1, acts.Length);
			st.Actions = withMark;
			marked++;
		}
		if (marked < phase) Plugin.Log.LogWarning("Босс " + boss + ": у главного FSM нашлись не все состояния «" + plan.StartPrefix + "k» (" + marked + " из " + phase + ").");
		// Must come before EndHere, which overwrites the same IntCompare value with the phase
		// number.
		deathAt = ReadDeathAt();
		string endInfo = "";
		// Only applies when the chosen phase is below the last one.
		if (PhaseLock.DancersEndEarly(boss, phase)) endInfo = EndHere() ? ", бой кончится вместе с фазой " + phase : ", конец боя после фазы не настроен";
		Plugin.Log.LogInfo("Босс " + boss + ": режим «" + PhaseLock.Describe(phase, false) + "» настроен (меток входа в фазу: " + marked + ", музыка пропускаемых фаз отключена: " + muted + endInfo + ").");
	}

	/// <summary>
	/// Returns the integer2 value of the first IntCompare in the stun state that has one, or 0.
	/// </summary>
	private static int ReadDeathAt() {
		FsmState st = control.Fsm.GetState(plan.StunState);
		if (st == null || st.Actions == null) return 0;
		foreach (FsmStateAction a in st.Actions) {
			IntCompare ic = a as IntCompare;
			if (ic != null && ic.integer2 != null) return ic.integer2.Value;
		}
		return 0;
	}

	/// <summary>
	/// Sets the killed counter to 1 and the first IntCompare's integer2 in the stun state to the
	/// chosen phase. Example: chosen phase 2 of Cogwork Dancers gives a threshold of 2. Returns
	/// false and changes nothing if either piece is missing.
	/// </summary>
	private static bool EndHere() {
		FsmInt killed = control.FsmVariables.FindFsmInt(plan.KilledVar);
		FsmState st = control.Fsm.GetState(plan.StunState);
		IntCompare ic = null;
		if (st != null && st.Actions != null)
			foreach (FsmStateAction a in st.Actions) { IntCompare x = a as IntCompare; if (x != null) { ic = x; break; } }
		if (killed == null || ic == null || ic.integer2 == null) {
			Plugin.Log.LogWarning("Босс " + boss + ": нет счётчика «" + plan.KilledVar + "» или проверки в «" + plan.StunState + "» — конец боя после фазы " + phase + " не настроен.");
			return false;
		}
		killed.Value = 1;
		ic.integer2.Value = phase;
		return true;
	}

	private static void Kick() {
		// Takes a snapshot and clears pending, then sorts it so lower phases get their events
		// first.
		List<int> list = new List<int>(pending);
		pending.Clear();
		list.Sort();
		foreach (int no in list) {
			if (kicked.Contains(no)) continue;
			// The phase is marked kicked before the dancer check, so a phase lost because the
			// dancer vanished is never retried.
			kicked.Add(no);
			if (dancer == null || dancer.Fsm == null) {
				Plugin.Log.LogWarning("Босс " + boss + ": танцор «" + plan.Dancer + "» пропал — фаза " + no + " не пропущена.");
				continue;
			}
			// The stun event to the control FSM is used only for phases below deathAt. Example:
			// with deathAt 2, phase 1 takes the stun path and phase 2 or later gets the kick event
			// on the dancer.
			bool stunPath = deathAt > 0 && no < deathAt && !string.IsNullOrEmpty(plan.StunEvent) &&
				control != null && control.Fsm != null;
			if (stunPath) control.SendEvent(plan.StunEvent);
			else dancer.SendEvent(plan.KickEvent);
			kicks++;
			Plugin.Log.LogInfo("Босс " + boss + ": фаза " + no + " пропущена (" + (stunPath ? "главному FSM послано «" + plan.StunEvent + "», без стана танцора" : "танцору «" + plan.Dancer + "» послано «" + plan.KickEvent + "»") + ").");
		}
	}
}
