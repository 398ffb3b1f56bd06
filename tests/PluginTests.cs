/*
 * Load and presets: a fresh config is the HD preset, a preset writes every setting, a single
 * change makes it Custom, and a value out of range in the file is clamped.
 */
using System.IO;
using Example;
using Xunit;

namespace HDRender.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadsAtHdThenUltraThenCustomAndClampsTheFile()
        {
            Game.Start();
            Assert.Equal(Preset.HD, Plugin.PresetEntry.Value);
            Assert.Equal(100, Plugin.RenderScale.Value);
            Assert.Equal(AntiAliasing.SMAA, Plugin.AA.Value);
            Assert.Equal(75, Plugin.FogDensity.Value);
            Assert.Equal(1.5f, Plugin.LodBias.Value);
            Assert.Contains("Preset = HD", File.ReadAllText(Game.ConfigFile));

            Host.Run("pick Preset 2");
            Assert.Equal(Preset.Ultra, Plugin.PresetEntry.Value);
            Assert.Equal(150, Plugin.RenderScale.Value);
            Assert.False(Plugin.Posterize.Value);
            Assert.Equal(FogQuality.High, Plugin.FogQualityEntry.Value);
            Assert.Equal(2.5f, Plugin.LodBias.Value);

            Plugin.FogDensity.Value = 90;
            Assert.Equal(Preset.Custom, Plugin.PresetEntry.Value);
            Assert.Equal(150, Plugin.RenderScale.Value);

            string cfg = File.ReadAllText(Game.ConfigFile).Replace("Render scale = 150", "Render scale = 900");
            File.WriteAllText(Game.ConfigFile, cfg);
            Game.Start(Game.ConfigDir);
            Assert.Equal(200, Plugin.RenderScale.Value);
            Assert.Equal(Preset.Custom, Plugin.PresetEntry.Value);
        }
    }
}
