/*
 * Look layer: the player view's volume values after a frame, scaled from the scene's own values
 * once a frame however many frames run, and left alone while a HUD effect shows.
 */
using Example;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace HDRender.Tests
{
    public class LookTests
    {
        /// <summary>
        /// The view is the game camera's HDCamera volume stack, so each value is what the frame's
        /// blending left there, not a profile's setting.
        /// </summary>
        private static VolumeStack View => HDCamera.GetOrCreate(Host.GameCamera).volumeStack;
        private static float Grain => View.GetComponent<FilmGrain>().intensity.value;
        private static float FreePath => View.GetComponent<Fog>().meanFreePath.value;

        /// <summary>
        /// The fresh HD config has film grain off, so the start reads 0. At 60% the scene's 0.5
        /// (read back under Vanilla below) becomes 0.3. Ten frames still give 0.3, not 0.5 scaled
        /// ten times, so each frame scales from the scene's value. With the HUD effect on, 1 is
        /// read unscaled.
        /// </summary>
        [Fact]
        public void GrainIsScaledOnceAndLeftWhileAHudEffectShows()
        {
            Game.Start();
            Assert.Equal(0f, Grain);
            Plugin.FilmGrain.Value = true;
            Plugin.FilmGrainStrength.Value = 60;
            Host.Run("frames 10");
            Assert.Equal(0.3f, Grain, 3);
            Host.Run("hud on");
            Host.Run("frames 1");
            Assert.Equal(1f, Grain);
        }

        /// <summary>
        /// A 50% density doubles the scene's mean free path, 100 to 200. Indoors it stays at the
        /// scene's 100 until SoftenFogIndoors is on.
        /// </summary>
        [Fact]
        public void FogIsThinnedOutdoorsAndIndoorsOnlyWithItsRow()
        {
            Game.Start();
            Plugin.FogDensity.Value = 50;
            Host.Run("frames 1");
            Assert.Equal(200f, FreePath, 3);
            Host.Run("inside on");
            Host.Run("frames 1");
            Assert.Equal(100f, FreePath, 3);
            Plugin.SoftenFogIndoors.Value = true;
            Host.Run("frames 1");
            Assert.Equal(200f, FreePath, 3);
        }

        /// <summary>
        /// High SSAO is written as quality 2. A shadow distance of 150% takes the scene's 200 to
        /// 300. Preset 0 puts back 1, 200 and the scene's grain of 0.5.
        /// </summary>
        [Fact]
        public void QualityAndShadowDistanceAreWrittenAndVanillaLeavesTheScene()
        {
            Game.Start();
            Plugin.Ssao.Value = EffectQuality.High;
            Plugin.ShadowDistance.Value = 150;
            Host.Run("frames 1");
            Assert.Equal(2, View.GetComponent<ScreenSpaceAmbientOcclusion>().quality.value);
            Assert.Equal(300f, View.GetComponent<HDShadowSettings>().maxShadowDistance.value, 3);

            Host.Run("pick Preset 0");
            Host.Run("frames 1");
            Assert.Equal(1, View.GetComponent<ScreenSpaceAmbientOcclusion>().quality.value);
            Assert.Equal(200f, View.GetComponent<HDShadowSettings>().maxShadowDistance.value, 3);
            Assert.Equal(0.5f, Grain);
        }
    }
}
