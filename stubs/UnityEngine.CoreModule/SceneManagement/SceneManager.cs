// Stand-in for the host (Unity): scenes by name; loading one replaces the objects of the last.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single }

    public struct Scene
    {
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public int handle { get; }
        public string name { get; }
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
        public override bool Equals(object other) => other is Scene s && s.handle == handle;
        public override int GetHashCode() => handle;
        public override string ToString() => name;
    }

    public static class SceneManager
    {
        private static int lastHandle = 2;
        private static Scene active = new Scene(1, "");
        // Where DontDestroyOnLoad puts root objects.
        internal static readonly Scene Kept = new Scene(2, "DontDestroyOnLoad");

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => active;

        // At once (Unity waits for the end of the frame): the old scene's root objects are
        // destroyed, the new scene becomes active, the host builds its objects
        // (StandIn.Loop.SceneBuilt), then activeSceneChanged and sceneLoaded are raised.
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            var made = new Scene(++lastHandle, sceneName);
            foreach (GameObject go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && g.OwnScene == old).ToArray())
                go.DestroyTree();
            sceneUnloaded?.Invoke(old);
            active = made;
            StandIn.Loop.Build(made);
            activeSceneChanged?.Invoke(old, made);
            sceneLoaded?.Invoke(made, LoadSceneMode.Single);
        }
    }
}
