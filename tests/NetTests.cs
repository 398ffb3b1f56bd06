/*
 * Host sync: the 46-byte settings payload read back equal, refused when short or out of range and
 * clamped in its numbers; and a lobby across two processes, the host being a second example.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Example;
using Unity.Netcode;
using Xunit;

namespace HDRender.Tests
{
    public class NetTests
    {
        /// <summary>
        /// ToArray is taken inside the using, before the Temp-allocated writer is disposed. Its
        /// 64-byte size leaves room for the 46-byte payload.
        /// </summary>
        private static byte[] Bytes(RenderSettings s)
        {
            using var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            s.Write(w);
            return w.ToArray();
        }

        private static bool Read(byte[] payload, out RenderSettings s) => RenderSettings.TryRead(new FastBufferReader(payload), out s);

        /// <summary>
        /// Most fields get values off zero and enums off their first member. A field that Write or
        /// TryRead drops or misplaces then shows up as an inequality in the round trip.
        /// </summary>
        private static readonly RenderSettings Sample = new RenderSettings
        {
            Preset = Preset.Custom, HDResolution = true, FilmGrain = true, SoftenFogIndoors = true, Anisotropic = true,
            RenderScale = 175, PosterizeStrength = 40, FilmGrainStrength = 60, ChromaticStrength = 10, FogDensity = 50,
            AA = AntiAliasing.TAA, FogQuality = FogQuality.Medium, ShadowDistance = 150, SunShadowRes = 4, LampShadowRes = 2,
            MipLimit = -1, LodBias = 2.5f, Ssao = EffectQuality.High, Ssr = EffectQuality.Low,
        };

        /// <summary>
        /// The length check pins the payload at 46 bytes, so a change to the wire layout fails here
        /// before the equality check.
        /// </summary>
        [Fact]
        public void SettingsReadBackEqual()
        {
            Assert.Equal(46, Bytes(Sample).Length);
            Assert.True(Read(Bytes(Sample), out RenderSettings back));
            Assert.Equal(Sample, back);
        }

        [Fact]
        public void ShortOrOutOfRangePayloadIsRefusedAndNumbersAreClamped()
        {
            byte[] payload = Bytes(Sample);
            // One byte short of the 46 is refused outright.
            Assert.False(Read(payload[..45], out _));
            payload[22] = 5; // the AA byte, past TAA
            // An enum byte out of range refuses the whole payload rather than being clamped like
            // the numbers.
            Assert.False(Read(payload, out _));

            RenderSettings wild = Sample;
            // 250 comes back as 200 and NaN as 1, so TryRead still succeeds with the values pulled
            // into range.
            wild.RenderScale = 250;
            wild.LodBias = float.NaN;
            Assert.True(Read(Bytes(wild), out RenderSettings clamped));
            Assert.Equal(200, clamped.RenderScale);
            Assert.Equal(1f, clamped.LodBias);
        }

        // The example in a second process, fed commands on standard input; Run returns what a
        // command printed, up to the reply of a "frames 0" sent after it.
        private sealed class OtherGame : IDisposable
        {
            private readonly Process _p;

            /// <summary>
            /// The second process runs example.dll from the test output folder with its own config
            /// folder, so its plug-in statics and settings file are apart from this process's.
            /// </summary>
            internal OtherGame(string configDir)
            {
                var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
                start.ArgumentList.Add("--config");
                start.ArgumentList.Add(configDir);
                _p = Process.Start(start);
            }

            /// <summary>
            /// "frames 0" is a marker: reading stops at its "ran 0 frame(s)" reply, and every line
            /// before it is the command's output. A null line means the output ended, and the text
            /// read so far goes into the EndOfStreamException.
            /// </summary>
            internal string Run(string command)
            {
                _p.StandardInput.WriteLine(command);
                _p.StandardInput.WriteLine("frames 0");
                var said = new StringBuilder();
                for (string line; (line = _p.StandardOutput.ReadLine()) != "ran 0 frame(s)";)
                    said.AppendLine(line ?? throw new EndOfStreamException(said.ToString()));
                return said.ToString();
            }

            /// <summary>
            /// Closing input first, then WaitForExit, keeps the test from returning while the
            /// second process still runs.
            /// </summary>
            public void Dispose()
            {
                _p.StandardInput.Close();
                _p.WaitForExit();
            }
        }

        [Fact]
        public void ClientFollowsTheSyncingHostUntilItStops()
        {
            // Listening on port 0 lets the system pick a free port. It is read and then released,
            // so the second process can host on it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using var host = new OtherGame(Directory.CreateTempSubdirectory("hdrender").FullName);
            // Preset 2 is Ultra. Sync is turned on before hosting, so the first client is answered
            // with it.
            host.Run("pick Preset 2");
            host.Run("toggle \"Sync my settings to all players\"");
            Assert.Contains("host 127.0.0.1", host.Run($"host {port}"));
            Game.Start();
            Assert.Contains("join 127.0.0.1", Host.Run($"join {port}"));

            // The client's hello and the host's answer each reach the other in one of its frames.
            for (int i = 0; i < 200 && !Net.IsFollowingHost; i++)
            {
                Host.Run("frames 1");
                host.Run("frames 1");
            }
            // The client uses the host's Ultra and its 150% scale, while its own preset entry
            // stays HD. Following the host changes the effective settings, not the client's
            // config.
            Assert.Equal(Preset.Ultra, Plugin.Effective.Preset);
            Assert.Equal(150, Plugin.Effective.RenderScale);
            Assert.Equal(Preset.HD, Plugin.PresetEntry.Value);
            Assert.Contains("syncing to 1 player(s)", host.Run("show"));

            // Once sync is off, the client frames until it stops following, then falls back to its
            // own HD at 100%.
            host.Run("toggle \"Sync my settings to all players\"");
            for (int i = 0; i < 200 && Net.IsFollowingHost; i++) Host.Run("frames 1");
            Assert.Equal(Preset.HD, Plugin.Effective.Preset);
            Assert.Equal(100, Plugin.Effective.RenderScale);
            // Leaving ends the lobby for this process before the next test starts.
            Host.Run("leave");
        }
    }
}
