// Stand-in for the host (Unity): the host's side of the player loop. Not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine.StandIn
{
    public static class Loop
    {
        /// <summary>Builds a scene's objects when it loads, before sceneLoaded is raised.</summary>
        public static event Action<Scene> SceneBuilt;
        /// <summary>The GUI passes of a frame (set by the IMGUI stand-in).</summary>
        public static event Action Gui;
        /// <summary>Raised last in a frame (the input stand-in clears its key edges).</summary>
        public static event Action FrameEnded;

        // The input and GUI stand-ins hook themselves in here when they are loaded.
        static Loop()
        {
            foreach (string name in new[] { "UnityEngine.StandIn.Keys, UnityEngine.InputLegacyModule", "UnityEngine.StandIn.Gui, UnityEngine.IMGUIModule" })
            {
                Type t = Type.GetType(name, false);
                if (t != null) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
            }
        }

        internal static void Build(Scene scene) => SceneBuilt?.Invoke(scene);

        public static void LoadScene(string name) => SceneManager.LoadScene(name);

        /// <summary>
        /// One frame: clocks move by seconds (scaled ones by Time.timeScale), then Start for
        /// behaviours not yet started, Update, coroutines, the GUI passes, LateUpdate.
        /// </summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds;
            Time.realtimeSinceStartup += seconds;
            Time.deltaTime = seconds * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour b in Running())
                if (!b.Started && b.isActiveAndEnabled) { b.Started = true; b.Send("Start"); }
            Each("Update");
            foreach (MonoBehaviour b in Running())
            {
                foreach (Coroutine c in b.Routines.ToArray()) c.Step();
                b.Routines.RemoveAll(c => c.Done);
            }
            Gui?.Invoke();
            Each("LateUpdate");
            FrameEnded?.Invoke();
        }

        public static void Frames(int count, float seconds = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(seconds);
        }

        /// <summary>Enabled behaviours on active objects, oldest first.</summary>
        public static List<MonoBehaviour> Running() => Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();

        /// <summary>Calls a parameterless message (e.g. "OnGUI") on a component if its class has it.</summary>
        public static bool Send(Component target, string message) => target.Send(message);

        private static void Each(string message)
        {
            foreach (MonoBehaviour b in Running())
                if (b.isActiveAndEnabled && !b.destroyed) b.Send(message);
        }
    }
}
