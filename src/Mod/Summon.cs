namespace Encore
{
    // A summon a player can ask a count for.
    sealed class SummonKind
    {
        internal string Ru;
        internal string En;
        // How many of them a fight can make.
        internal int Max;
        // When set, the highest count a wish may point at.
        internal int Above;

        // The highest count a wish may point at: Above when set, otherwise Max - 1.
        internal int Top { get { return Above > 0 ? Above : Max - 1; } }
        internal string Name { get { return L.IsRu ? Ru : En; } }
    }

    // A summon whose health can be set; Key names it.
    sealed class SummonHpKind
    {
        internal string Ru;
        internal string En;
        internal string Key;
        internal string Name { get { return L.IsRu ? Ru : En; } }
    }

    // Chances of a boss's attack types, with their vanilla values, and one extra call.
    sealed class ChanceSpec
    {
        /// <summary>
        /// Ru, En and Vanilla are parallel, with one slot per attack type. Types counts Vanilla, so
        /// TypeName(i) needs Ru and En at least that long.
        /// </summary>
        internal string[] Ru;
        internal string[] En;
        internal int[] Vanilla;        // the vanilla value of each type
        internal int CallVanilla;
        internal int CallMax;
        internal string CallRu, CallEn;

        internal int Types { get { return Vanilla.Length; } }
        internal string TypeName(int i) { return L.IsRu ? Ru[i] : En[i]; }
        internal string CallName { get { return L.IsRu ? CallRu : CallEn; } }
    }
}
