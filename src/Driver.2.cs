using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender.Older;

/// <summary>
/// Reapplies the settings when they change or a scene loads, and polls for HD objects that can show up
/// late (the passes, the scene's lights) on slow timers.
/// </summary>
internal class Driver : MonoBehaviour
{
    private static Driver I;
    /// <summary>
    /// Starts true so the first Update does a full pass.
    /// </summary>
    private bool _dirty = true;
    /// <summary>
    /// Countdowns in seconds, run on unscaled time so they keep going when the time scale is zero.
    /// </summary>
    private float _fastT, _passT, _lightT;

    private void Awake() => I = this;

    // Setting changed: reapply on the next frame.
    internal static void SettingsChanged()
    {
        if (I != null) I._dirty = true;
    }

    // A scene loaded: settings re-applied, passes and lights get rebuilt.
    internal static void SceneChanged()
    {
        if (I == null) return;
        I._dirty = true;
        I._lightT = 2f; // scene lights may rebuild shortly after the load
    }

    private void Update()
    {
        float dt = Time.unscaledDeltaTime;

        if (_dirty)
        {
            _dirty = false;
            Plugin.Safe("resolution", () => Resolution.Tick(true));
            Plugin.Safe("passes", () => { Passes.Rescan(); Passes.Apply(); });
            Plugin.Safe("cameras", Cameras.Apply);
            Plugin.Safe("textures", Quality.Textures);
            Plugin.Safe("lights", Quality.Lights);
            // The full pass returns early and resets the timers, so the periodic checks restart
            // from this frame.
            _fastT = 0.5f;
            _passT = 5f;     // pick up late passes within 5 s
            if (_lightT <= 0f) _lightT = 10f;  // pick up late shadow rebuilds within 10 s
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
            // Apply runs only when Rescan returns true.
            Plugin.Safe("passes", () => { if (Passes.Rescan()) Passes.Apply(); });
        }
        if ((_lightT -= dt) <= 0f)
        {
            _lightT = 10f;
            Plugin.Safe("lights", Quality.Lights);
        }
    }
}
