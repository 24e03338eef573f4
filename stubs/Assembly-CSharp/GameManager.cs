// Stand-in for the host (the game): scene transitions (the scene loads at once, through Unity's
// SceneManager) and the hero's death, after which the hero stands again at full health.
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;
using UnityEngine.SceneManagement;

public class GameManager : MonoBehaviour
{
    public class SceneLoadInfo
    {
        public string SceneName;
    }

    public static GameManager SilentInstance { get; private set; }

    public GameState GameState = GameState.PLAYING;
    public bool IsInSceneTransition { get; private set; }

    void Awake()
    {
        SilentInstance = this;
        DontDestroyOnLoad(gameObject);
    }

    public bool IsGamePaused() { return GameState == GameState.PAUSED; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginSceneTransition(SceneLoadInfo info)
    {
        IsInSceneTransition = true;
        GameState = GameState.LOADING;
        try { SceneManager.LoadScene(info.SceneName); }
        finally
        {
            IsInSceneTransition = false;
            GameState = GameState.PLAYING;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDead()
    {
        HeroController hero = HeroController.SilentInstance;
        if (hero == null) return;
        hero.cState.dead = false;
        hero.MaxHealth();
    }
}
