// Stand-in for the host (the other mod): its table of the health it gives each boss and summon, per
// difficulty and per phase.
using System.Collections.Generic;
using HutongGames.PlayMaker;

public class EnemyHp
{
    public class Phase
    {
        public int hp;
        public Dictionary<string, int> hpDict = new Dictionary<string, int>();
    }

    public static Dictionary<string, EnemyHp> enemies = new Dictionary<string, EnemyHp>();

    public Phase[] phases = new Phase[0];
    public Dictionary<string, int> hpFullDict = new Dictionary<string, int>();

    // What the mod does when the enemy appears: the phases and the full health of the difficulty,
    // and the second phase's threshold on its "Control" FSM.
    public void Give(HealthManager enemy, string difficulty)
    {
        foreach (Phase p in phases) p.hp = p.hpDict[difficulty];
        enemy.hp = hpFullDict[difficulty];
        if (phases.Length < 2) return;
        foreach (PlayMakerFSM fsm in enemy.GetComponents<PlayMakerFSM>())
        {
            FsmInt p2 = fsm.FsmName == "Control" ? fsm.FsmVariables.FindFsmInt("P2 HP") : null;
            if (p2 != null) p2.Value = enemy.hp - phases[0].hp;
        }
    }
}
