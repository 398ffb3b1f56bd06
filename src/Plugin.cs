/*
 * Binds every setting, creates a persistent hidden object that hosts the Driver component, applies
 * the Harmony patches, and keeps the preset and the individual settings consistent. Choosing a
 * preset writes every individual setting under the _applyingPreset guard, while changing any
 * individual setting from anywhere flips the preset to Custom. Both paths end in a single
 * Driver.SettingsChanged call, so a preset takes effect as one refresh rather than one per
 * setting. Passes and Quality read the static entries bound here and the IsVanilla flag.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Logger = BepInEx.Logging.Logger;

namespace HDRender
{
    /// <summary>
    /// The menu plugin is a soft dependency: BepInEx loads it first when it is present, and this
    /// plugin still loads when it is absent.
    /// </summary>
    [BepInPlugin(Guid, "HDRender", Version)]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "zenlebex.lethalcompany.hdrender";
        internal const string Version = "0.1.0";
        /// <summary>
        /// Only looked up as a key in the loaded plugin list; when it is found, Quality.Lights
        /// keeps both shadow multipliers at 1.
        /// </summary>
        internal const string HDLethalCompanyGuid = "HDLethalCompany";

        internal static BepInEx.Logging.ManualLogSource Log;
        internal static Plugin Instance;

        internal static ConfigEntry<Preset> PresetEntry;
        internal static ConfigEntry<bool> HDResolution, Posterize, FilmGrain, Chromatic, DepthOfField, SoftenFog, SoftenFogIndoors;
        internal static ConfigEntry<bool> Anisotropic, VerboseLog;
        internal static ConfigEntry<int> RenderScale, PosterizeStrength, FilmGrainStrength, ChromaticStrength, FogDensity;
        internal static ConfigEntry<int> ShadowDistance, SunShadowRes, LampShadowRes, MipLimit;
        internal static ConfigEntry<float> LodBias;
        internal static ConfigEntry<AntiAliasing> AA;
        internal static ConfigEntry<FogQuality> FogQualityEntry;
        internal static ConfigEntry<EffectQuality> Ssao, Ssr;
        /// <summary>
        /// Host sync switches; they are not render settings, so no preset writes them.
        /// </summary>
        internal static ConfigEntry<bool> SyncToClients, AcceptHostSettings;

        /// <summary>
        /// Set once in Awake, from the plugins loaded at that moment.
        /// </summary>
        internal static bool OtherHdMod;
        /// <summary>
        /// True while this class writes settings on its own behalf; it stops the preset subscriber
        /// and the file watcher from reacting to those writes, which would otherwise re-enter
        /// ApplyPreset or turn every preset into Custom.
        /// </summary>
        private static bool _applyingPreset;

        private void Awake()
        {
            Log = Logger;
            Instance = this;
            BindConfig();
            OtherHdMod = Chainloader.PluginInfos.ContainsKey(HDLethalCompanyGuid);
            if (OtherHdMod) Log.LogWarning("HDLethalCompany is installed: HD Render leaves the render resolution, anti-aliasing and shadow resolution to it.");

            // The object is kept across scene loads and flagged to stay hidden and unsaved, so its
            // Driver component lives for the whole session.
            var root = new GameObject("HDRender");
            DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            root.AddComponent<Driver>();

            // PatchAll applies the attribute patches in this assembly, and Look.Patch then gets
            // the same Harmony instance.
            var h = new Harmony(Guid);
            h.PatchAll(typeof(Plugin).Assembly);
            Look.Patch(h);

            // Every scene load, additive or single, calls Driver.SceneChanged.
            SceneManager.sceneLoaded += (s, m) => Driver.SceneChanged();

            // Menu hooks are registered only when the menu plugin is actually loaded.
            if (Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();

            Log.LogInfo($"HDRender {Version} loaded (preset {PresetEntry.Value}).");
        }

        private void BindConfig()
        {
            // Every default in this method equals the HD branch of ApplyPreset, so a fresh config
            // already matches the HD preset it names.
            PresetEntry = Config.Bind("Preset", "Preset", Preset.HD,
                "Vanilla: the game exactly as it is (HD Render does nothing). HD: native resolution, softer filters, SMAA and sharper textures. Ultra: 150% resolution, no posterize filter, more shadow and fog detail (needs a strong GPU). Changing any other setting makes this Custom.");
            HDResolution = Config.Bind("Resolution", "HD resolution", true,
                "Draw the player view at the screen's own resolution (times Render scale) instead of the game's 860x520 texture.");
            // BepInEx clamps values to the acceptable range, so an out-of-range value in the file
            // is pulled back inside it.
            RenderScale = Config.Bind("Resolution", "Render scale", 100, new ConfigDescription(
                "Percent of the on-screen size of the player view. 100 = native, above 100 supersamples.", new AcceptableValueRange<int>(50, 200)));
            Posterize = Config.Bind("Filters", "Posterize filter", true,
                "The game's posterize/outline screen pass. Off removes it.");
            PosterizeStrength = Config.Bind("Filters", "Posterize strength", 50, new ConfigDescription(
                "Percent of the vanilla posterize/outline strength while the filter is on.", new AcceptableValueRange<int>(0, 100)));
            FilmGrain = Config.Bind("Filters", "Film grain", false,
                "The game's film grain. Off removes it.");
            FilmGrainStrength = Config.Bind("Filters", "Film grain strength", 100, new ConfigDescription(
                "Percent of the vanilla film grain while it is on.", new AcceptableValueRange<int>(0, 100)));
            Chromatic = Config.Bind("Filters", "Chromatic aberration", false,
                "The colour fringing at the edges of the view. Off removes it.");
            ChromaticStrength = Config.Bind("Filters", "Chromatic aberration strength", 100, new ConfigDescription(
                "Percent of the vanilla chromatic aberration while it is on.", new AcceptableValueRange<int>(0, 100)));
            DepthOfField = Config.Bind("Filters", "Depth of field blur", true,
                "The game's depth-of-field blur. Off keeps everything in focus.");
            SoftenFog = Config.Bind("Filters", "Soften fog", true,
                "Thin the outdoor fog to Fog density. Fog always stays on.");
            FogDensity = Config.Bind("Filters", "Fog density", 75, new ConfigDescription(
                "Percent of the vanilla fog density while Soften fog is on.", new AcceptableValueRange<int>(25, 100)));
            SoftenFogIndoors = Config.Bind("Filters", "Soften fog indoors", false,
                "Also thin the fog inside facilities. Off keeps interiors exactly as dark and murky as vanilla.");

            AA = Config.Bind("Quality", "Anti-aliasing", AntiAliasing.SMAA,
                "Game: leave it as the game has it. SMAA is the clean choice with the game's screen passes; TAA is smoother but can ghost.");
            Anisotropic = Config.Bind("Quality", "Anisotropic filtering", true,
                "Sharper textures on floors and walls seen at an angle.");
            FogQualityEntry = Config.Bind("Quality", "Volumetric fog quality", FogQuality.Game,
                "Game, or Medium/High volumetric fog detail (High costs GPU time).");
            ShadowDistance = Config.Bind("Quality", "Shadow distance", 125, new ConfigDescription(
                "Percent of the scene's shadow distance.", new AcceptableValueRange<int>(50, 300)));
            SunShadowRes = Config.Bind("Quality", "Sun shadow resolution", 2, new ConfigDescription(
                "Times the game's sun shadow resolution (capped by the render pipeline).", new AcceptableValueRange<int>(1, 4)));
            LampShadowRes = Config.Bind("Quality", "Lamp shadow resolution", 1, new ConfigDescription(
                "Times the game's shadow resolution for lamps, flashlights and other local lights (capped; the atlas shrinks them if it fills).", new AcceptableValueRange<int>(1, 4)));
            // Quality.Textures reads -1 as the signal to leave the game's own mip limit in place.
            MipLimit = Config.Bind("Quality", "Texture mip limit", 0, new ConfigDescription(
                "-1 = game, 0 = full-size textures, 1 = half, 2 = quarter, 3 = eighth.", new AcceptableValueRange<int>(-1, 3)));
            LodBias = Config.Bind("Quality", "LOD bias", 1.5f, new ConfigDescription(
                "Times the game's LOD distance: higher keeps detailed models further away. 1 = game.", new AcceptableValueRange<float>(0.5f, 4f)));
            Ssao = Config.Bind("Quality", "SSAO quality", EffectQuality.High,
                "Ambient occlusion quality where the scene uses it (it only ever darkens). Game leaves it.");
            Ssr = Config.Bind("Quality", "SSR quality", EffectQuality.Medium,
                "Screen-space reflection quality where the scene uses it. Game leaves it.");
            VerboseLog = Config.Bind("Testing", "Verbose log", false,
                "Log what HD Render finds and changes (render textures, passes, lights).");
            SyncToClients = Config.Bind("Sync", "Sync my settings to all players", false,
                "Host only: send your render settings to every player with HD Render when they join and whenever you change them.");
            AcceptHostSettings = Config.Bind("Sync", "Sync with host render settings", true,
                "Render with the settings a host sends while in their lobby; off always keeps your own.");

            // A preset chosen anywhere is applied here, except when ApplyPreset or the Custom
            // switch in OnSettingChanged is the one setting it.
            PresetEntry.SettingChanged += (_, _) => {
                if (!_applyingPreset) ApplyPreset(PresetEntry.Value);
            };
            SyncToClients.SettingChanged += (_, _) => Net.OnHostSyncToggled(SyncToClients.Value);
            AcceptHostSettings.SettingChanged += (_, _) => Net.OnClientAcceptToggled(AcceptHostSettings.Value);
            // All of these entries share one ConfigFile, so this loop ends with a single
            // subscription to its file-wide event. The handler therefore also fires for
            // PresetEntry, VerboseLog and the two sync switches and has to filter them out.
            foreach (var e in new ConfigEntryBase[] {
                HDResolution, RenderScale, Posterize, PosterizeStrength, FilmGrain, FilmGrainStrength,
                Chromatic, ChromaticStrength, DepthOfField, SoftenFog, FogDensity, SoftenFogIndoors, AA, Anisotropic,
                FogQualityEntry, ShadowDistance, SunShadowRes, LampShadowRes, MipLimit, LodBias, Ssao, Ssr })
                Watch(e);
        }

        /// <summary>Hooks each setting's file so changes made anywhere (menu, manager, direct
        /// file edit) refresh the world. Unhooks first so a re-bind never doubles up.</summary>
        private static void Watch(ConfigEntryBase entry)
        {
            entry.ConfigFile.SettingChanged -= OnSettingChanged;
            entry.ConfigFile.SettingChanged += OnSettingChanged;
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Preset changes and the sync switches have their own subscribers, and the verbose
            // flag changes nothing visible.
            if (e.ChangedSetting == PresetEntry || e.ChangedSetting == VerboseLog
                || e.ChangedSetting == SyncToClients || e.ChangedSetting == AcceptHostSettings) return;
            // A manual change made while a named preset is active switches to Custom; the guard
            // stops that write from re-entering ApplyPreset through the preset subscriber.
            if (!_applyingPreset && PresetEntry.Value != Preset.Custom)
            {
                _applyingPreset = true;
                try { PresetEntry.Value = Preset.Custom; } finally { _applyingPreset = false; }
            }
            // Skipped while a preset is being written, because ApplyPreset refreshes once at the
            // end: choosing Ultra writes twenty-two settings, each raising this event, yet only
            // one refresh happens.
            if (!_applyingPreset) { Driver.SettingsChanged(); Net.OnLocalRenderSettingsChanged(); }
        }

        internal static void ApplyPreset(Preset p)
        {
            // Custom keeps the current values and only refreshes.
            if (p == Preset.Custom) { Driver.SettingsChanged(); Net.OnLocalRenderSettingsChanged(); return; }
            _applyingPreset = true;
            try
            {
                // Each value is picked from three cases: Vanilla, Ultra, or HD for any other
                // preset. FogDensity, for example, becomes 100, 65 or 75, and ShadowDistance 100,
                // 150 or 125.
                bool v = p == Preset.Vanilla, u = p == Preset.Ultra;
                HDResolution.Value = !v;
                RenderScale.Value = u ? 150 : 100;
                Posterize.Value = !u;
                PosterizeStrength.Value = v ? 100 : 50;
                FilmGrain.Value = v;
                FilmGrainStrength.Value = 100;
                Chromatic.Value = v;
                ChromaticStrength.Value = 100;
                DepthOfField.Value = true;
                SoftenFog.Value = !v;
                FogDensity.Value = v ? 100 : (u ? 65 : 75);
                SoftenFogIndoors.Value = false;
                AA.Value = v ? AntiAliasing.Game : AntiAliasing.SMAA;
                Anisotropic.Value = !v;
                FogQualityEntry.Value = u ? FogQuality.High : FogQuality.Game;
                ShadowDistance.Value = v ? 100 : (u ? 150 : 125);
                SunShadowRes.Value = v ? 1 : 2;
                LampShadowRes.Value = u ? 2 : 1;
                MipLimit.Value = v ? -1 : 0;
                LodBias.Value = v ? 1f : (u ? 2.5f : 1.5f);
                Ssao.Value = v ? EffectQuality.Game : EffectQuality.High;
                Ssr.Value = v ? EffectQuality.Game : (u ? EffectQuality.High : EffectQuality.Medium);
            }
            finally { _applyingPreset = false; }
            // Runs after the guard is cleared. If a write throws, the finally still clears the
            // guard but this refresh is skipped.
            Driver.SettingsChanged();
            Net.OnLocalRenderSettingsChanged();
        }

        /// <summary>
        /// This player's own settings, read from the entries.
        /// </summary>
        internal static RenderSettings LocalSettings() => new RenderSettings
        {
            Preset = PresetEntry.Value,
            HDResolution = HDResolution.Value,
            Posterize = Posterize.Value,
            FilmGrain = FilmGrain.Value,
            Chromatic = Chromatic.Value,
            DepthOfField = DepthOfField.Value,
            SoftenFog = SoftenFog.Value,
            SoftenFogIndoors = SoftenFogIndoors.Value,
            Anisotropic = Anisotropic.Value,
            RenderScale = RenderScale.Value,
            PosterizeStrength = PosterizeStrength.Value,
            FilmGrainStrength = FilmGrainStrength.Value,
            ChromaticStrength = ChromaticStrength.Value,
            FogDensity = FogDensity.Value,
            AA = AA.Value,
            FogQuality = FogQualityEntry.Value,
            ShadowDistance = ShadowDistance.Value,
            SunShadowRes = SunShadowRes.Value,
            LampShadowRes = LampShadowRes.Value,
            MipLimit = MipLimit.Value,
            LodBias = LodBias.Value,
            Ssao = Ssao.Value,
            Ssr = Ssr.Value,
        };

        /// <summary>
        /// What the world renders with: the host's settings while following a host, else our own.
        /// </summary>
        internal static RenderSettings Effective => Net.IsFollowingHost ? Net.HostSettings : LocalSettings();

        /// <summary>
        /// Passes and Quality test this before the individual settings, so Vanilla wins whatever
        /// values those settings hold.
        /// </summary>
        internal static bool IsVanilla => PresetEntry.Value == Preset.Vanilla;

        internal static void Verbose(string msg)
        {
            // The null check lets this be called before BindConfig has run.
            if (VerboseLog != null && VerboseLog.Value) Log.LogInfo(msg);
        }

        /// <summary>
        /// Runs the action and turns any exception into a warning prefixed with what, so one
        /// failing step does not throw into its caller.
        /// </summary>
        internal static void Safe(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { Log.LogWarning($"{what}: {e.GetType().Name}: {e.Message}"); }
        }
    }
}
