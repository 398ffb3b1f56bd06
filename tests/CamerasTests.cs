/*
 * Cameras: anti-aliasing and LOD bias on the player's gameplay and spectate cameras, each camera's
 * own values back when the setting returns to Game or 1.
 */
using Example;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Mode = UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData.AntialiasingMode;

namespace HDRender.Tests
{
    public class CamerasTests
    {
        [Fact]
        public void AntiAliasingAndLodBiasAreSetAndRestored()
        {
            Game.Start();
            var play = Host.GameCamera.GetComponent<HDAdditionalCameraData>();
            var spectate = Host.SpectateCamera.GetComponent<HDAdditionalCameraData>();
            // At start both cameras carry SMAA, which the steps below replace with each camera's
            // own mode.
            Assert.Equal(Mode.SubpixelMorphologicalAntiAliasing, play.antialiasing);
            Assert.Equal(Mode.SubpixelMorphologicalAntiAliasing, spectate.antialiasing);

            // With Game, each camera gets back its own mode, and the two differ: FXAA on the
            // gameplay camera and none on spectate.
            Plugin.AA.Value = AntiAliasing.Game;
            Plugin.LodBias.Value = 2f;
            Host.Run("frames 1");
            Assert.Equal(Mode.FastApproximateAntialiasing, play.antialiasing);
            Assert.Equal(Mode.None, spectate.antialiasing);
            Assert.True(play.customRenderingSettings);
            // A bias of 2 goes in through the camera's custom frame settings: the LODBias mask bit
            // is on, and the mode scales the quality settings' bias by 2 rather than replacing it.
            Assert.True(play.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias]);
            Assert.Equal(LODBiasMode.ScaleQualitySettings, spectate.renderingPathCustomFrameSettings.lodBiasMode);
            Assert.Equal(2f, spectate.renderingPathCustomFrameSettings.lodBias);

            // At 1 the override is lifted entirely: custom settings off, both mask bits cleared,
            // and the mode and bias back to their defaults.
            Plugin.LodBias.Value = 1f;
            Host.Run("frames 1");
            Assert.False(play.customRenderingSettings);
            Assert.False(play.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBias]);
            Assert.False(play.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.LODBiasMode]);
            Assert.Equal(default(LODBiasMode), play.renderingPathCustomFrameSettings.lodBiasMode);
            Assert.Equal(1f, play.renderingPathCustomFrameSettings.lodBias);
        }
    }
}
