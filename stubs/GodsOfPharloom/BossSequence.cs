// Stand-in for the host (the other mod): a run of boss rooms. It keeps the very array it is given,
// moves on when a boss is beaten and goes back to the start gate's room when it ends. Hits and the
// hero's death are counted by the host into hitCounter and isHeroDead.
using System.Runtime.CompilerServices;

namespace Gods_Of_Pharloom
{
    public static class BossSequence
    {
        public enum SequenceType { BOSS_PANTHEON }

        public static BossScene[] bossSequence;
        public static bool isInSequence;
        public static int currentSequenceSceneIndex;
        public static int hitCounter;
        public static bool isHeroDead;
        public static string backEntry, backScene;
        public static string currentDifficultMode;

        public static void SetSequence(BossScene[] sequence, string entry, string scene, SequenceType type,
            string difficulty, string title, bool resetCounters)
        {
            bossSequence = sequence;
            isInSequence = true;
            currentSequenceSceneIndex = 0;
            currentDifficultMode = difficulty;
            backEntry = entry;
            backScene = scene;
            if (resetCounters)
            {
                hitCounter = 0;
                isHeroDead = false;
            }
            Load(sequence[0].sceneName);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void NextBoss()
        {
            if (!isInSequence) return;
            currentSequenceSceneIndex++;
            if (currentSequenceSceneIndex < bossSequence.Length) Load(bossSequence[currentSequenceSceneIndex].sceneName);
            else EndSequence();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndSequence()
        {
            if (!isInSequence) return;
            bossSequence = null;
            isInSequence = false;
            Load(backScene);
        }

        static void Load(string scene)
        {
            GameManager gm = GameManager.SilentInstance;
            if (gm != null && !string.IsNullOrEmpty(scene)) gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = scene });
        }
    }
}
