namespace Encore;

using System;
using HutongGames.PlayMaker;
using UnityEngine;

// Общее для помощников фаз: поиск FSM в комнате босса, строка таблицы GoP
// для текущей сложности и вставка своего действия в состояние.

internal static class PhaseFind {
	internal static PlayMakerFSM FindFsm(string objectName, string fsmName, string scene) {
		// Inactive objects count too, so a boss that is not shown yet is still found. The first
		// match in the room wins.
		foreach (PlayMakerFSM f in UnityEngine.Object.FindObjectsByType<PlayMakerFSM>(FindObjectsInactive.Include, FindObjectsSortMode.None))
			if (f.FsmName == fsmName && f.gameObject.name == objectName && f.Fsm != null && Rooms.Same(f.gameObject.scene.name, scene)) return f;
		return null;
	}

	// The phase values and the full health GoP gives the boss at the current difficulty, or null
	// when GoP has no such row.
	internal static int[] Row(string key, out int full) {
		full = 0;
		EnemyHp info;
		string diff = Gods_Of_Pharloom.BossSequence.currentDifficultMode;
		if (key == null || diff == null || !EnemyHp.enemies.TryGetValue(key, out info) || info.phases == null || !info.hpFullDict.TryGetValue(diff, out full)) return null;
		int[] row = new int[info.phases.Length];
		for (int i = 0; i < row.Length; i++) info.phases[i].hpDict.TryGetValue(diff, out row[i]);
		return row;
	}

	// First puts the action ahead of the state's own, so it runs before them; otherwise it goes last.
	internal static void Add(FsmState st, FsmStateAction action, bool first) {
		FsmStateAction[] acts = st.Actions ?? new FsmStateAction[0];
		FsmStateAction[] next = new FsmStateAction[acts.Length + 1];
		Array.Copy(acts, 0, next, first ? 1 : 0, acts.Length);
		next[first ? 0 : acts.Length] = action;
		st.Actions = next;
	}
}
