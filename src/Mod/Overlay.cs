/*
 * Runs the plugin's GUI drawing and late-frame work, timing each call between Load.Begin and
 * Load.End; it is disabled at start and Owner must be set.
 */
using UnityEngine;

namespace Encore
{
    // Hosts the plugin's OnGUI and LateUpdate calls, each measured by Load.
    internal sealed class Overlay : MonoBehaviour
    {
        internal Plugin Owner;

        void Awake()
        {
            useGUILayout = false;
            enabled = false;
        }

        void OnGUI()
        {
            long begun = Load.Begin();
            Load.CountDraw();
            Owner.DrawGui();
            Load.End(begun);
        }

        void LateUpdate()
        {
            long begun = Load.Begin();
            Owner.AfterFrame();
            Load.End(begun);
        }
    }
}
