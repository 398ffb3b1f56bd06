/*
 * Starts the example host with a fresh config folder, so each test loads HDRender as the game
 * would: through the stand-in BepInEx, with the level built and frames run by the stand-in engine.
 * The plug-in keeps its state in statics, so the tests run one at a time.
 */
using System.IO;
using System.Linq;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HDRender.Tests
{
    internal static class Game
    {
        internal static string ConfigDir;

        /// <summary>Loads the plug-in with an empty config folder (or the one given) and runs a frame.</summary>
        internal static void Start(string configDir = null, params string[] options)
        {
            ConfigDir = configDir ?? Directory.CreateTempSubdirectory("hdrender").FullName;
            Host.Start(options.Concat(new[] { "--config", ConfigDir }).ToArray());
            Host.Run("frames 1");
        }

        internal static string ConfigFile => Path.Combine(ConfigDir, Plugin.Guid + ".cfg");
    }
}
