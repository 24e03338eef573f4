/*
 * Keeps an immortal boss alive. Floor picks the HP threshold, IsBoss tells the boss apart from
 * summons with the same HP, and Allowed trims damage so that 1 HP is left.
 */
namespace Encore
{
    internal static class ImmortalMath
    {
        internal const int BossFloor = 50;

        internal static int Floor(int customHp)
        {
            if (customHp <= 0 || customHp >= BossFloor) return BossFloor;
            return customHp;
        }

        internal static bool IsBoss(int hp, int floor, int[] summonHp)
        {
            if (hp < floor) return false;
            if (summonHp != null)
                for (int i = 0; i < summonHp.Length; i++)
                    if (summonHp[i] > 0 && summonHp[i] == hp) return false;
            return true;
        }

        internal static int Allowed(int hp, int damage)
        {
            if (damage <= 0 || hp <= 1) return 0;
            int max = hp - 1;
            // E.g. hp 10 and damage 25 give 9, leaving 1 HP; hp 10 and damage 4 stays 4.
            return damage >= max ? max : damage;
        }
    }
}
