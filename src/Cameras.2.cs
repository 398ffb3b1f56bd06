/*
 * Finds the local player's gameplay camera and the spectate camera, then sets their HDRP
 * anti-aliasing and LOD bias from the plugin settings, or puts back the camera's own values when a
 * setting returns to the game's. The first time Apply meets a camera it copies that camera's AA
 * and LOD frame settings into a Saved record keyed by its HDAdditionalCameraData. Later calls
 * either write from settings or, if a change flag is set, copy the record back and clear the flag.
 * Apply is built to run again and again: it rebuilds the camera list every call and drops records
 * of destroyed cameras.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender.Older;

/// <summary>
/// Setting-driven camera data: AA mode, LOD bias. Each camera's vanilla values are captured once so
/// toggling any of this back restores the game exactly.
/// </summary>
internal static class Cameras
{
    /// <summary>
    /// Values taken before any write. AAChanged and LodChanged mark which fields Apply has
    /// overwritten, so a restore runs once and only for fields that were really changed.
    /// </summary>
    private class Saved
    {
        public HDAdditionalCameraData.AntialiasingMode AA;
        public HDAdditionalCameraData.SMAAQualityLevel Smaa;
        public HDAdditionalCameraData.TAAQualityLevel Taa;
        public bool AAChanged, LodChanged;
        public bool Custom, MaskMode, MaskBias;
        public LODBiasMode Mode;
        public float Bias;
    }

    /// <summary>
    /// Keyed by the component itself; a record outlives the per-call list and keeps the camera's
    /// own values until that camera is destroyed.
    /// </summary>
    private static readonly Dictionary<HDAdditionalCameraData, Saved> _saved = new();
    /// <summary>
    /// Cameras found in the current Apply call, cleared at its start; AddCam keeps it free of
    /// duplicates.
    /// </summary>
    private static readonly List<HDAdditionalCameraData> _now = new();

    // The player's own cameras only. Other cameras are never touched.
    internal static bool IsPlayerView(Camera cam)
    {
        // Checks the gameplay camera first, then the spectate camera; missing singletons give
        // false.
        if (cam == null) return false;
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me != null && cam == me.gameplayCamera) return true;
        var sor = StartOfRound.Instance;
        return sor != null && cam == sor.spectateCamera;
    }

    internal static void Apply()
    {
        _now.Clear();
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        AddCam(me != null ? me.gameplayCamera : null);
        AddCam(StartOfRound.Instance != null ? StartOfRound.Instance.spectateCamera : null);

        bool vanilla = Plugin.IsVanilla;
        // AA is left to the game when the plugin is in vanilla mode, when OtherHdMod is set, or
        // when the setting is Game; in each case a camera changed earlier is restored below.
        bool aa = !vanilla && !Plugin.OtherHdMod && Plugin.AA.Value != AntiAliasing.Game;
        float bias = vanilla ? 1f : Plugin.LodBias.Value;
        // A bias of 1 counts as no change, so LodBias 1 restores the captured frame settings
        // rather than writing an override of 1.
        bool biasChanged = !Mathf.Approximately(bias, 1f);

        foreach (var hd in _now)
        {
            // The capture must come before the first write so it holds the camera's own values; a
            // camera already recorded keeps its first capture.
            if (!_saved.TryGetValue(hd, out var s)) _saved[hd] = s = Capture(hd);

            if (aa)
            {
                hd.antialiasing = Plugin.AA.Value switch
                {
                    AntiAliasing.Off => HDAdditionalCameraData.AntialiasingMode.None,
                    AntiAliasing.FXAA => HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
                    AntiAliasing.TAA => HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
                    _ => HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing
                };
                // Both quality levels are set whatever mode was picked, and both are restored
                // together below.
                hd.SMAAQuality = HDAdditionalCameraData.SMAAQualityLevel.High;
                hd.TAAQuality = HDAdditionalCameraData.TAAQualityLevel.High;
                s.AAChanged = true;
            }
            else if (s.AAChanged)
            {
                // Back to the captured AA.
                hd.antialiasing = s.AA;
                hd.SMAAQuality = s.Smaa;
                hd.TAAQuality = s.Taa;
                s.AAChanged = false;
            }

            if (biasChanged)
            {
                // The two mask bits make HDRP take this camera's lodBiasMode and lodBias instead
                // of the defaults, and customRenderingSettings turns custom frame settings on.
                // ScaleQualitySettings multiplies the quality setting's bias, so 2 doubles it.
                hd.customRenderingSettings = true;
                hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBiasMode] = true;
                hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias] = true;
                hd.renderingPathCustomFrameSettings.lodBiasMode = LODBiasMode.ScaleQualitySettings;
                hd.renderingPathCustomFrameSettings.lodBias = bias;
                s.LodChanged = true;
            }
            else if (s.LodChanged)
            {
                // Back to the captured frame settings: restore exactly.
                hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBiasMode] = s.MaskMode;
                hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias] = s.MaskBias;
                hd.renderingPathCustomFrameSettings.lodBiasMode = s.Mode;
                hd.renderingPathCustomFrameSettings.lodBias = s.Bias;
                hd.customRenderingSettings = s.Custom;
                s.LodChanged = false;
            }
        }

        // Switching scenes destroys and rebuilds the player cameras: drop captures for dead
        // ones, since a destroyed Unity object compares as null.
        List<HDAdditionalCameraData> dead = null;
        // Dead keys are gathered first and removed afterwards, because a Dictionary cannot change
        // while its keys are enumerated.
        foreach (var hd in _saved.Keys)
        {
            // The list is made only when a dead key turns up, so the usual call allocates nothing
            // here.
            if (hd == null) (dead ??= new List<HDAdditionalCameraData>()).Add(hd);
        }
        if (dead != null)
            foreach (var hd in dead) _saved.Remove(hd);
    }

    /// <summary>
    /// Null cameras and cameras without HDAdditionalCameraData are skipped, which lets Apply pass
    /// null before a player or round exists.
    /// </summary>
    private static void AddCam(Camera cam)
    {
        if (cam == null) return;
        var hd = cam.GetComponent<HDAdditionalCameraData>();
        if (hd != null && !_now.Contains(hd)) _now.Add(hd);
    }

    private static Saved Capture(HDAdditionalCameraData hd) => new()
    {
        AA = hd.antialiasing,
        Smaa = hd.SMAAQuality,
        Taa = hd.TAAQuality,
        Custom = hd.customRenderingSettings,
        MaskMode = hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBiasMode],
        MaskBias = hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias],
        Mode = hd.renderingPathCustomFrameSettings.lodBiasMode,
        Bias = hd.renderingPathCustomFrameSettings.lodBias
    };

    /// <summary>
    /// Reads the mode from the gameplay camera's component, not from settings, so the menu shows
    /// what the camera really uses.
    /// </summary>
    internal static string AAStatus()
    {
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var hd = me != null && me.gameplayCamera != null ? me.gameplayCamera.GetComponent<HDAdditionalCameraData>() : null;
        return hd != null ? hd.antialiasing.ToString() : "no camera yet";
    }
}
