/*
 * Runs the plugin's apply steps from Unity's frame update. Net ticks every frame. A settings or
 * scene change triggers a full reapply on the next frame. Otherwise timers recheck resolution and
 * cameras every 0.5 s, passes every 5 s and lights every 10 s.
 */
using UnityEngine;

namespace HDRender
{
    // One instance. Settings changes are handled at once; between those, the resolution
    // and camera checks run every half second and the heavier scans every few.
    internal class Driver : MonoBehaviour
    {
        private static Driver? I;
        /// <summary>
        /// Starts true so the first Update applies everything.
        /// </summary>
        private bool _dirty = true;
        private float _fastT, _passT, _lightT;

        /// <summary>
        /// The last instance to wake becomes the one the static calls flag.
        /// </summary>
        private void Awake() => I = this;

        internal static void SettingsChanged()
        {
            // Calls made before the driver exists do nothing; the initial dirty flag covers them.
            if (I != null) I._dirty = true;
        }

        internal static void SceneChanged()
        {
            if (I == null) return;
            I._dirty = true;
            I._lightT = 2f; // quick look once the world exists
        }

        private void Update()
        {
            Plugin.Safe("net", Net.Tick);

            // Unscaled time keeps the timers running when the game's time scale is changed or
            // zero.
            float dt = Time.unscaledDeltaTime;
            if (_dirty)
            {
                _dirty = false;
                Plugin.Safe("resolution", () => Resolution.Tick(force: true));
                Plugin.Safe("passes", () =>
                {
                    Passes.Rescan();
                    Passes.Apply();
                });
                Plugin.Safe("cameras", Cameras.Apply);
                Plugin.Safe("textures", Quality.Textures);
                Plugin.Safe("lights", Quality.Lights);
                _fastT = 0.5f;
                _passT = 5f;
                // A scene change's 2 s is kept, so lights are scanned again 2 s after the reapply;
                // otherwise the next scan is 10 s away.
                if (_lightT <= 0f) _lightT = 10f;
                return;
            }

            if ((_fastT -= dt) <= 0f)
            {
                _fastT = 0.5f;
                Plugin.Safe("resolution", () => Resolution.Tick(false));
                Plugin.Safe("cameras", Cameras.Apply);
            }
            if ((_passT -= dt) <= 0f)
            {
                _passT = 5f;
                // Reapplies only when the rescan reports true.
                Plugin.Safe("passes", () => { if (Passes.Rescan()) Passes.Apply(); });
            }
            if ((_lightT -= dt) <= 0f)
            {
                _lightT = 10f;
                Plugin.Safe("lights", Quality.Lights);
            }
        }
    }
}
