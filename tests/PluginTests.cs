/*
 * Load and presets: a fresh config is the HD preset, a preset writes every setting, a single
 * change makes it Custom, and a value out of range in the file is clamped. The other HD mod keeps
 * resolution, anti-aliasing and shadows; the verbose log tells what is found.
 */
using System;
using System.IO;
using Example;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace HDRender.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// A fresh folder loads at HD, and the file is written at load with "Preset = HD".
        /// </summary>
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

            // Picking Ultra rewrites each setting checked here.
            Host.Run("pick Preset 2");
            Assert.Equal(Preset.Ultra, Plugin.PresetEntry.Value);
            Assert.Equal(150, Plugin.RenderScale.Value);
            Assert.False(Plugin.Posterize.Value);
            Assert.Equal(FogQuality.High, Plugin.FogQualityEntry.Value);
            Assert.Equal(2.5f, Plugin.LodBias.Value);

            // One changed setting turns the preset into Custom, yet leaves the Ultra values in
            // place, as the 150 shows.
            Plugin.FogDensity.Value = 90;
            Assert.Equal(Preset.Custom, Plugin.PresetEntry.Value);
            Assert.Equal(150, Plugin.RenderScale.Value);

            // The file is edited to 900 and reloaded from the same folder. The value is clamped to
            // 200, and Custom survives the reload.
            string cfg = File.ReadAllText(Game.ConfigFile).Replace("Render scale = 150", "Render scale = 900");
            File.WriteAllText(Game.ConfigFile, cfg);
            Game.Start(Game.ConfigDir);
            Assert.Equal(200, Plugin.RenderScale.Value);
            Assert.Equal(Preset.Custom, Plugin.PresetEntry.Value);
        }

        [Fact]
        public void OtherHdModKeepsResolutionAntiAliasingAndShadows()
        {
            // With the other HD mod loaded, the view keeps the game's 860 width and FXAA, and the
            // sun gets no resolution override.
            Game.Start(null, "--other-hd");
            Assert.Equal(860, Host.GameCamera.targetTexture.width);
            Assert.Equal(HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
                Host.GameCamera.GetComponent<HDAdditionalCameraData>().antialiasing);
            Assert.False(Host.Sun.shadowResolution.useOverride);
        }

        [Fact]
        public void VerboseLogTellsWhatIsFound()
        {
            // Console output is captured to read the log. The finally puts the old writer back, so
            // later tests write to the console again.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Game.Start();
                // With verbose off, no pass is logged.
                Assert.DoesNotContain("found vanilla look pass", log.ToString());
                // After the toggle, the scene command and a frame produce the size and pass lines.
                Host.Run("toggle \"Verbose log\"");
                Host.Run("scene");
                Host.Run("frames 1");
                Assert.Contains("player view render size 1920x1080", log.ToString());
                Assert.Contains("found vanilla look pass 'Posterize'", log.ToString());
            }
            finally { Console.SetOut(console); }
        }
    }
}
