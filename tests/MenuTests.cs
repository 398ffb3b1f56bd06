/*
 * Menu tab: registered only when the menu mod is loaded; a row writes its setting and returns its
 * text; "Now rendering" reports resolution, anti-aliasing, passes and sync.
 */
using Example;
using ModMenu;
using Xunit;

namespace HDRender.Tests
{
    public class MenuTests
    {
        [Fact]
        public void RowsWriteTheirSettingsAndReport()
        {
            Game.Start();
            Assert.Equal("render 1920x1080 (HD, 100%), AA SubpixelMorphologicalAntiAliasing, 1 look pass(es) found (your settings)",
                Host.Run("press \"Now rendering\""));
            Assert.Equal("film grain on", Host.Run("toggle \"Film grain\""));
            Assert.True(Plugin.FilmGrain.Value);
            Host.Run("set \"Fog density %\" 40");
            Assert.Equal(40, Plugin.FogDensity.Value);
            Assert.Equal("host a lobby first", Host.Run("press \"Apply my render settings to all players\""));
        }

        [Fact]
        public void NoRowsWithoutTheMenuMod()
        {
            Game.Start(null, "--no-menu");
            Assert.Empty(MenuApi.Rows);
        }
    }
}
