// Stand-in for the host (the other mod): its bindings menu. The display is the menu FSM's bool
// variables named after the bindings; the hero's masks are set one frame later, as a coroutine.
using System.Collections;
using System.Collections.Generic;
using HutongGames.PlayMaker;

namespace Gods_Of_Pharloom
{
    public static class BindingsMenu
    {
        public static PlayMakerFSM menuBindingsFsm;
        public static int maskBindingCount;
        public static bool isHealthIncreasing;

        public static void UpdateMenuBindingsDisplay()
        {
            foreach (KeyValuePair<string, bool> kv in PlayerDataMod.instance.bindings)
            {
                FsmBool shown = menuBindingsFsm.FsmVariables.FindFsmBool(kv.Key);
                if (shown != null) shown.Value = kv.Value;
            }
        }

        public static IEnumerator TrySetHeroHealth(int health)
        {
            isHealthIncreasing = true;
            yield return null;
            PlayerData pd = PlayerData.instance;
            pd.maxHealth = pd.maxHealthBase = pd.health = health;
            isHealthIncreasing = false;
        }
    }
}
