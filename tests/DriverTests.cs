/*
 * Driver: a scene load brings the game's own objects back, and the next frame applies everything
 * to them.
 */
using Example;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace HDRender.Tests
{
    public class DriverTests
    {
        [Fact]
        public void SceneLoadIsReappliedOnTheNextFrame()
        {
            Game.Start();
            // Right after the load, the objects are the game's fresh ones, so nothing is applied
            // yet: the texture is 860 wide and there is no shadow override.
            Host.Run("scene");
            Assert.Equal(860, Host.GameCamera.targetTexture.width);
            Assert.False(Host.Sun.shadowResolution.useOverride);

            // One frame later, all of it is back: a texture matching the 1920-wide screen, SMAA,
            // posterize at 0.5 and 4096 shadows.
            Host.Run("frames 1");
            Assert.Equal(1920, Host.GameCamera.targetTexture.width);
            Assert.Equal(HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
                Host.GameCamera.GetComponent<HDAdditionalCameraData>().antialiasing);
            Assert.Equal(0.5f, Host.Posterize.fullscreenPassMaterial.GetFloat("_ColorStrength"), 3);
            Assert.Equal(4096, Host.Sun.shadowResolution.@override);
        }
    }
}
