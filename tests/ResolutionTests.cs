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
        // Runs the menu command and a frame, then reads the player view's size.
        private static string SizeAfter(string command)
        {
            Host.Run(command);
            Host.Run("frames 1");
            return $"{Host.GameCamera.targetTexture.width}x{Host.GameCamera.targetTexture.height}";
        }

        [Fact]
        public void PlayerViewFollowsScreenAndScaleAndGoesBack()
        {
            Game.Start();
            Assert.Equal("1920x1080", SizeAfter("show"));
            Assert.Equal("render 1920x1080 (HD, 100%)", Resolution.Status);
            Assert.Equal("2880x1620", SizeAfter("set \"Render scale %\" 150"));
            Assert.Equal("860x520", SizeAfter("toggle \"HD resolution\""));
            Assert.Equal("render 860x520 (game)", Resolution.Status);
            Assert.Equal("2880x1620", SizeAfter("toggle \"HD resolution\""));
            Assert.Equal("860x520", SizeAfter("pick Preset 0"));
        }
    }
}
