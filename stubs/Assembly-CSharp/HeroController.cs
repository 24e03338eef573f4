// Stand-in for the host (the game): the hero. A hit takes health from PlayerData; at none left the
// hero dies and the GameManager is told.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HeroController : MonoBehaviour
{
    readonly List<object> inputBlockers = new List<object>();

    public static HeroController SilentInstance { get; private set; }

    public HeroControllerStates cState = new HeroControllerStates();
    public bool acceptingInput = true;
    public bool controlReqlinquished;

    void Awake()
    {
        SilentInstance = this;
        DontDestroyOnLoad(gameObject);
    }

    public void AddInputBlocker(object blocker) { if (!inputBlockers.Contains(blocker)) inputBlockers.Add(blocker); }

    public void RemoveInputBlocker(object blocker) { inputBlockers.Remove(blocker); }

    public void MaxHealth() { PlayerData.instance.health = PlayerData.instance.maxHealth; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(GameObject go, int damageSide, int damageAmount, int hazardType, int damagePropertyFlags)
    {
        Hurt(damageAmount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSpecialDamage(int damageAmount)
    {
        Hurt(damageAmount);
    }

    void Hurt(int amount)
    {
        if (cState.dead || amount <= 0) return;
        PlayerData pd = PlayerData.instance;
        pd.TakeHealth(amount, false, true);
        if (pd.health > 0) return;
        cState.dead = true;
        GameManager gm = GameManager.SilentInstance;
        if (gm != null) gm.PlayerDead();
    }
}

public class HeroControllerStates
{
    public bool dead;
    public bool hazardDeath;
    public bool hazardRespawning;
    public bool transitioning;
}
