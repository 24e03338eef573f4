// Stand-in for the host (the game): an enemy's health. A NonLethal hit leaves at least 1; at 0 the
// enemy dies.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HealthManager : MonoBehaviour
{
    public int hp;
    int initHp;
    public bool isDead;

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

    // The hit as it lands: the stand-in scales no damage.
    HitInstance ApplyDamageScaling(HitInstance hit) { return hit; }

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
    }
}
