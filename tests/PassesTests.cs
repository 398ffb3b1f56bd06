/*
 * Posterize passes: off disables the game's pass, a partial strength swaps in a scaled copy made
 * from the original each time, full strength puts the original back, other passes are left.
 */
using Example;
using UnityEngine;
using Xunit;

namespace HDRender.Tests
{
    public class PassesTests
    {
        [Fact]
        public void PosterizeIsOffScaledOrOriginalAndOtherPassesAreLeft()
        {
            Game.Start();
            Material other = Host.OtherPass.fullscreenPassMaterial;
            Plugin.PosterizeStrength.Value = 100;
            Host.Run("frames 1");
            Material orig = Host.Posterize.fullscreenPassMaterial;
            Assert.Equal("FullScreen_SpongePosterize 1", orig.name);

            Plugin.PosterizeStrength.Value = 40;
            Host.Run("frames 1");
            Material copy = Host.Posterize.fullscreenPassMaterial;
            Assert.NotSame(orig, copy);
            Assert.Equal(0.4f, copy.GetFloat("_ColorStrength"), 3);
            Assert.Equal(0.8f, copy.GetFloat("_DepthStrength"), 3);
            Assert.Equal(1f, orig.GetFloat("_ColorStrength"));
            Assert.Equal(2f, orig.GetFloat("_DepthStrength"));

            // A second strength is taken from the original, not from the copy's 0.4.
            Plugin.PosterizeStrength.Value = 20;
            Host.Run("frames 1");
            Assert.Equal(0.2f, Host.Posterize.fullscreenPassMaterial.GetFloat("_ColorStrength"), 3);

            Plugin.Posterize.Value = false;
            Host.Run("frames 1");
            Assert.False(Host.Posterize.enabled);
            Assert.Same(orig, Host.Posterize.fullscreenPassMaterial);

            Plugin.Posterize.Value = true;
            Plugin.PosterizeStrength.Value = 100;
            Host.Run("frames 1");
            Assert.True(Host.Posterize.enabled);
            Assert.Same(orig, Host.Posterize.fullscreenPassMaterial);
            Assert.True(Host.OtherPass.enabled);
            Assert.Same(other, Host.OtherPass.fullscreenPassMaterial);
        }
    }
}
