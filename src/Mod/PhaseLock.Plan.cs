namespace Encore;

// План для боссов, которых настраивают на живом бою: здоровье и порог «P2 HP», с которого
// начинается вторая фаза.

internal static partial class PhaseLock {
	// phaseHp is the two-phase split {phase 1, phase 2}. hp is the boss health to set, and phase 2
	// starts once hp falls to secondPhaseAt. False means there is nothing to do.
	internal static bool Plan(int mode, bool full, int custom, int[] phaseHp, out int hp, out int secondPhaseAt) {
		hp = 0; secondPhaseAt = 0;
		if (custom < 0 || custom > HpMax || phaseHp == null || phaseHp.Length != 2 || mode > 2) return false;
		foreach (int h in phaseHp) if (h <= 0) return false;
		if (mode < 1) {
			// All phases with a custom HP keep the fight's proportions: 100 over {600, 400} gives
			// hp 100 with phase 2 from 40. Without a custom HP the fight stays as it is.
			int[] d = custom > 0 ? Distribute(custom, phaseHp) : null;
			if (d == null) return false;
			hp = custom;
			secondPhaseAt = d[1];
			return true;
		}
		// As in TablePlan, a custom HP plays as "this phase only" and overrides full.
		int total = custom > 0 ? custom : full ? phaseHp[0] + phaseHp[1] : phaseHp[mode - 1];
		if (mode == 1) {
			// A threshold of 0 is only reached by the death blow.
			hp = total;
		} else {
			// The first hit enters phase 2 with total left, like DirectFirst's [total + 1, total].
			hp = total + 1;
			secondPhaseAt = total;
		}
		return true;
	}
}
