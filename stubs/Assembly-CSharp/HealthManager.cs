// Stand-in for the host (the game): an enemy's health. A NonLethal hit leaves at least 1; at 0 the
// enemy dies and OnDeath is raised.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HealthManager : MonoBehaviour
{
    public int hp;
    int initHp;
    public float damageScale = 1f;
    public bool isDead;

    public event Action OnDeath;

    void Start() { initHp = hp; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(HitInstance hitInstance)
    {
        HitInstance hit = ApplyDamageScaling(hitInstance);
        Damage(hit.DamageDealt, hit.NonLethal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDamage(int damageAmount)
    {
        Damage(damageAmount, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyExtraDamage(HitInstance hitInstance)
    {
        HitInstance hit = ApplyDamageScaling(hitInstance);
        Damage(hit.DamageDealt, hit.NonLethal);
    }

    HitInstance ApplyDamageScaling(HitInstance hit)
    {
        hit.DamageDealt = (int)Math.Round(hit.DamageDealt * damageScale);
        return hit;
    }

    void Damage(int amount, bool nonLethal)
    {
        if (isDead || amount <= 0) return;
        hp -= nonLethal ? Math.Min(amount, hp - 1) : amount;
        if (hp <= 0) Die();
    }

    public void Die()
    {
        if (isDead) return;
        isDead = true;
        hp = 0;
        if (OnDeath != null) OnDeath();
    }
}
