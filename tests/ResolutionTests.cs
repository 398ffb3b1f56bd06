/*
 * HD resolution: the player view follows the screen times the render scale, and gets the game's
 * 860x520 back when HD resolution is off or the preset is Vanilla.
 */
using Example;
using Xunit;

namespace HDRender.Tests
{
    public class ResolutionTests
    {
        private static string Size() => $"{Host.GameCamera.targetTexture.width}x{Host.GameCamera.targetTexture.height}";

        [Fact]
        public void PlayerViewFollowsScreenAndScaleAndGoesBack()
        {
            Game.Start();
            Assert.Equal("1920x1080", Size());
            Assert.Equal("render 1920x1080 (HD, 100%)", Resolution.Status);

            Host.Run("set \"Render scale %\" 150");
            Host.Run("frames 1");
            Assert.Equal("2880x1620", Size());

            Host.Run("toggle \"HD resolution\"");
            Host.Run("frames 1");
            Assert.Equal("860x520", Size());
            Assert.Equal("render 860x520 (game)", Resolution.Status);

            Host.Run("toggle \"HD resolution\"");
            Host.Run("frames 1");
            Assert.Equal("2880x1620", Size());
            Host.Run("pick Preset 0");
            Host.Run("frames 1");
            Assert.Equal("860x520", Size());
        }
    }
}
