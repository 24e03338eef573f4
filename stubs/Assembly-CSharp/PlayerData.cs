// Stand-in for the host (the game): the save's player data.
using System;
using System.Runtime.CompilerServices;

public class PlayerData
{
    public static PlayerData instance { get; set; }

    public bool hasDash, hasHarpoonDash, HasBoundCrestUpgrader, hasSuperJump, hasWalljump, hasNeedolin,
        hasChargeSlash, hasBrolly, hasDoubleJump;
    public int nailUpgrades, maxHealth, maxHealthBase, health, silkMax, silkRegenMax, ToolPouchUpgrades, ToolKitUpgrades;
    public string CurrentCrestID = "";
    public ToolCrestsData ToolEquips = new ToolCrestsData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeHealth(int amount, bool hasBlueHealth, bool allowFracturedMaskBreak)
    {
        health = Math.Max(0, health - amount);
    }
}
