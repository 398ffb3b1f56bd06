/*
 * Textures and lights: mip limit and anisotropic filtering forced and the game's values put back
 * by Vanilla; sun and lamp shadow resolution raised up to the pipeline's caps, area lights left.
 */
using Example;
using UnityEngine;
using Xunit;

namespace HDRender.Tests
{
    public class QualityTests
    {
        [Fact]
        public void TexturesAndShadowsAreRaisedWithinCapsAndRestoredByVanilla()
        {
            Game.Start();
            Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
            Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
            // The sun's level 2 is 2048 in the pipeline; x2 is 4096, its cap.
            Assert.True(Host.Sun.shadowResolution.useOverride);
            Assert.Equal(4096, Host.Sun.shadowResolution.@override);
            Assert.False(Host.Lamp.shadowResolution.useOverride);

            Plugin.SunShadowRes.Value = 4;
            Plugin.LampShadowRes.Value = 4;
            Host.Run("frames 1");
            Assert.Equal(4096, Host.Sun.shadowResolution.@override);
            // A lamp is capped at a quarter of the 4096 punctual atlas.
            Assert.Equal(1024, Host.Lamp.shadowResolution.@override);
            Assert.False(Host.AreaLight.shadowResolution.useOverride);

            Host.Run("pick Preset 0");
            Host.Run("frames 1");
            Assert.Equal(1, QualitySettings.globalTextureMipmapLimit);
            Assert.Equal(AnisotropicFiltering.Enable, QualitySettings.anisotropicFiltering);
            Assert.False(Host.Sun.shadowResolution.useOverride);
            Assert.Equal(2, Host.Sun.shadowResolution.level);
            Assert.False(Host.Lamp.shadowResolution.useOverride);
        }
    }
}
