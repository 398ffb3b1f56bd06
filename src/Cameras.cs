/*
 * Overrides anti-aliasing and LOD bias on the local player's first-person and spectate cameras,
 * and puts back each camera's own values when the override turns off. Apply rebuilds the list of
 * current cameras and snapshots each camera the first time it is seen. It then writes either the
 * effective settings or that snapshot, using per-camera flags so a restore happens once and only
 * for what was changed. Entries for destroyed cameras are dropped at the end of each pass.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender
{
    // Two jobs: anti-aliasing and the per-camera LOD bias. Each camera keeps its own
    // values while the override is off and gets ours while it's on.
    internal static class Cameras
    {
        /// <summary>
        /// Snapshot of one camera taken before any write, plus two flags recording whether its AA
        /// and LOD values currently hold ours.
        /// </summary>
        private class Saved
        {
            public HDAdditionalCameraData.AntialiasingMode AA;
            public HDAdditionalCameraData.SMAAQualityLevel Smaa;
            public HDAdditionalCameraData.TAAQualityLevel Taa;
            public bool AAChanged;
            public bool LodChanged;
            public bool Custom;
            /// <summary>
            /// Whether the two LOD fields were already in the override mask, restored so an
            /// untouched mask ends as it was.
            /// </summary>
            public bool MaskMode, MaskBias;
            public LODBiasMode Mode;
            public float Bias;
        }

        /// <summary>
        /// A snapshot is taken once per camera and never retaken, so it keeps the camera's own
        /// values however many passes run.
        /// </summary>
        private static readonly Dictionary<HDAdditionalCameraData, Saved> _saved = new();
        /// <summary>
        /// Scratch list for one pass, cleared at its start; holds at most the two player cameras,
        /// without duplicates.
        /// </summary>
        private static readonly List<HDAdditionalCameraData> _now = new();

        /// <summary>
        /// True only for the local player's gameplay camera or the round's spectate camera; false
        /// for null.
        /// </summary>
        internal static bool IsPlayerView(Camera cam)
        {
            if (cam == null) return false;
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && cam == local.gameplayCamera) return true;
            StartOfRound sor = StartOfRound.Instance;
            return sor != null && cam == sor.spectateCamera;
        }

        // Whichever of the first-person and spectate cameras exist right now.
        internal static void Apply()
        {
            _now.Clear();
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            AddCam(local != null ? local.gameplayCamera : null);
            AddCam(StartOfRound.Instance != null ? StartOfRound.Instance.spectateCamera : null);

            RenderSettings e = Plugin.Effective;
            bool vanilla = e.IsVanilla;
            // AA is taken over only when the preset isn't vanilla, Plugin.OtherHdMod is false and
            // AA isn't Game; otherwise cameras we changed get their own mode back.
            bool takeOver = !vanilla && !Plugin.OtherHdMod && e.AA != AntiAliasing.Game;
            // Vanilla leaves the bias at 1.
            float bias = vanilla ? 1f : e.LodBias;
            // Example: LodBias 2 gives biasOn true and scales the quality settings' bias by 2; a
            // value of 1, or the vanilla preset, leads to the restore branch.
            bool biasOn = !Mathf.Approximately(bias, 1f);

            foreach (HDAdditionalCameraData hd in _now)
            {
                // Capture runs before anything is written, so the first sight of a camera records
                // its untouched state.
                if (!_saved.TryGetValue(hd, out Saved s)) _saved[hd] = s = Capture(hd);

                if (takeOver)
                {
                    // Any AA value other than Off, FXAA and TAA falls to SMAA; both quality levels
                    // are set to High whichever mode is chosen.
                    hd.antialiasing = e.AA switch
                    {
                        AntiAliasing.Off => HDAdditionalCameraData.AntialiasingMode.None,
                        AntiAliasing.FXAA => HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
                        AntiAliasing.TAA => HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
                        _ => HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
                    };
                    hd.SMAAQuality = HDAdditionalCameraData.SMAAQualityLevel.High;
                    hd.TAAQuality = HDAdditionalCameraData.TAAQualityLevel.High;
                    s.AAChanged = true;
                }
                else if (s.AAChanged)
                {
                    // Restores only if an earlier pass changed AA, so a camera never taken over
                    // keeps whatever the game sets.
                    hd.antialiasing = s.AA;
                    hd.SMAAQuality = s.Smaa;
                    hd.TAAQuality = s.Taa;
                    s.AAChanged = false;
                }

                // Custom frame settings scale the quality settings' LOD bias; turning the
                // bias back to 1 puts the camera's own setting back.
                if (biasOn)
                {
                    // Both LOD fields must be in the override mask, and custom settings on, for
                    // these custom values to take effect.
                    hd.customRenderingSettings = true;
                    hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBiasMode] = true;
                    hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias] = true;
                    hd.renderingPathCustomFrameSettings.lodBiasMode = LODBiasMode.ScaleQualitySettings;
                    hd.renderingPathCustomFrameSettings.lodBias = bias;
                    s.LodChanged = true;
                }
                else if (s.LodChanged)
                {
                    // Mask bits, values and the custom flag all return to the snapshot, undoing
                    // every write of the branch above.
                    hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBiasMode] = s.MaskMode;
                    hd.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias] = s.MaskBias;
                    hd.renderingPathCustomFrameSettings.lodBiasMode = s.Mode;
                    hd.renderingPathCustomFrameSettings.lodBias = s.Bias;
                    hd.customRenderingSettings = s.Custom;
                    s.LodChanged = false;
                }
            }
            // Destroyed components compare equal to null under Unity's operator; they are
            // collected first because removing keys while enumerating them would throw.
            List<HDAdditionalCameraData> dead = null;
            foreach (HDAdditionalCameraData hd in _saved.Keys)
            {
                if (hd == null) (dead ??= new List<HDAdditionalCameraData>()).Add(hd);
            }
            if (dead != null) foreach (HDAdditionalCameraData hd in dead) _saved.Remove(hd);
        }

        private static void AddCam(Camera? cam)
        {
            if (cam == null) return;
            HDAdditionalCameraData hd = cam.GetComponent<HDAdditionalCameraData>();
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
        /// Reads only the gameplay camera, so it shows that camera's mode even while spectating.
        /// </summary>
        internal static string AAStatus()
        {
            PlayerControllerB local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            HDAdditionalCameraData hd = local != null && local.gameplayCamera != null
                ? local.gameplayCamera.GetComponent<HDAdditionalCameraData>() : null;
            return hd != null ? hd.antialiasing.ToString() : "no camera yet";
        }
    }
}
