/*
 * Builds the HD Render tab of the mod options menu through MenuApi. Most rows read and write a
 * configuration entry directly and return the status text for their new state. The two sync
 * toggles and the push button hand their work to Net, and the preset choice writes the preset
 * entry. Register adds the core rows first, then calls AllSettings inside a try. If AllSettings
 * fails, the rows already added stay in place.
 */
using BepInEx.Configuration;
using System;
using System.Runtime.CompilerServices;
using ModMenu;

namespace HDRender
{
    // The whole Mod Options page. Every row reads and writes the configuration itself;
    // the plugin only has to apply what it reads.
    internal static class MenuHooks
    {
        internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
        private const string Tab = "HD Render";
        /// <summary>
        /// Appended to the notes of rows whose value the host's pushed settings can replace.
        /// </summary>
        private const string Mine = "live; yours unless host sync is on";

        /// <summary>
        /// Not inlined, so its MenuApi references are compiled only when this method itself is
        /// called.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            MenuApi.Choice(Tab, "Preset", new[] { "Vanilla", "HD", "Ultra" },
                i =>
                {
                    // The choice index is cast straight to Preset, so the three labels must stay
                    // in the enum's order.
                    Preset p = (Preset)i;
                    Plugin.PresetEntry.Value = p;
                    // The returned text is the row's status; any preset other than Vanilla and
                    // Ultra gets the HD text.
                    return p switch
                    {
                        Preset.Vanilla => "preset Vanilla: the game exactly as it is, HD Render does nothing",
                        Preset.Ultra => "preset Ultra: 150% resolution, no posterize, more shadow and fog detail",
                        _ => "preset HD: native resolution, softer filters, SMAA, sharper textures",
                    };
                },
                note: "sets every row below; changing any row afterwards makes it Custom; " + Mine);
            MenuApi.Button(Tab, "Apply my render settings to all players",
                Net.PushNow, host: true,
                note: "host only: pushes your current HD Render settings to every player in the lobby with HD Render and sync on; players without the mod are unaffected");
            MenuApi.Toggle(Tab, "Sync my settings to all players",
                () => Plugin.SyncToClients.Value,
                on =>
                {
                    // The entry is saved first, then Net.HostSyncReply turns the new state into
                    // the row's status text.
                    Plugin.SyncToClients.Value = on;
                    return Net.HostSyncReply(on);
                },
                host: true,
                note: "host only: automatically pushes your render settings on join and whenever you change a row; off lets everyone go back to their own");
            MenuApi.Toggle(Tab, "Sync with host render settings",
                () => Plugin.AcceptHostSettings.Value,
                on =>
                {
                    // Same pattern on the client side: save the entry, then take the text from
                    // Net.ClientAcceptReply.
                    Plugin.AcceptHostSettings.Value = on;
                    return Net.ClientAcceptReply(on);
                },
                note: "on: take the host's pushed render settings while in their lobby; off: always keep your own settings (leaving the lobby also restores yours)");
            // The note is chosen once at registration from Plugin.OtherHdMod, so it reflects that
            // flag as it was when the menu was built.
            Switch("HD resolution", Plugin.HDResolution,
                "native-resolution player view", "the game's 860x520 view",
                Plugin.OtherHdMod ? "HDLethalCompany is installed and owns the resolution, so this does nothing"
                : "replaces the game's Pixel resolution setting while on; follows window size and ultrawide; " + Mine);
            Switch("Posterize filter", Plugin.Posterize,
                "posterize/outline pass on (Tuning > Posterize strength)", "posterize/outline pass off",
                "only the game's own pass; other mods' passes untouched; " + Mine);
            Switch("Film grain", Plugin.FilmGrain, "film grain on", "film grain off", Mine);
            Switch("Chromatic aberration", Plugin.Chromatic, "chromatic aberration on", "chromatic aberration off", Mine);
            Switch("Depth of field blur", Plugin.DepthOfField, "depth-of-field blur on", "depth-of-field blur off", Mine);
            Switch("Soften fog", Plugin.SoftenFog,
                "outdoor fog thinned to Tuning > Fog density", "fog as vanilla",
                "fog always stays on; " + Mine);
            Switch("Soften fog indoors", Plugin.SoftenFogIndoors,
                "fog thinned inside facilities too", "facility fog as vanilla",
                "off keeps interiors as dark and murky as vanilla; " + Mine);
            Switch("Anisotropic filtering", Plugin.Anisotropic, "anisotropic filtering forced on", "anisotropic filtering as the game has it", Mine);
            // Written out rather than through Switch because its status text is built from the new
            // state.
            MenuApi.Toggle(Tab, "Verbose log", () => Plugin.VerboseLog.Value,
                on => { Plugin.VerboseLog.Value = on; return "verbose log " + (on ? "on" : "off"); },
                note: "Testing > Verbose log: logs the render size, passes and lights HD Render finds; only your log");
            // If these rows fail, every row above still works.
            try { AllSettings(); }
            catch (Exception) { }
        }

        // Kept in its own method so losing it costs only these rows, never the switches above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AllSettings()
        {
            // As with the resolution row, this note is fixed at registration by Plugin.OtherHdMod.
            MenuApi.Setting(Tab, Plugin.AA, "Anti-aliasing",
                note: Plugin.OtherHdMod ? "HDLethalCompany is installed and owns anti-aliasing"
                    : "Game / Off / FXAA / SMAA / TAA; SMAA is the clean one with the game's passes; " + Mine);
            // The lambda runs on each press, so the text reflects the current resolution status,
            // the gameplay camera's AA mode, the pass count and the network status.
            MenuApi.Button(Tab, "Now rendering", () =>
                $"{Resolution.Status}, AA {Cameras.AAStatus()}, {Passes.Count} look pass(es) found ({Net.Status})",
                note: "shows what HD Render is doing right now");
            // The rows added in this callback are the ones other notes refer to as Tuning > name.
            MenuApi.Tuning(() =>
            {
                MenuApi.Setting(Tab, Plugin.RenderScale, "Render scale %", note: "50 to 200; 100 = native, more supersamples (costs GPU); " + Mine);
                MenuApi.Setting(Tab, Plugin.PosterizeStrength, "Posterize strength %", note: "0 to 100% of vanilla while the filter is on; " + Mine);
                MenuApi.Setting(Tab, Plugin.FilmGrainStrength, "Film grain strength %", note: "0 to 100% of vanilla while it's on; " + Mine);
                MenuApi.Setting(Tab, Plugin.ChromaticStrength, "Chromatic aberration strength %", note: "0 to 100% of vanilla while it's on; " + Mine);
                MenuApi.Setting(Tab, Plugin.FogDensity, "Fog density %", note: "25 to 100% of vanilla while Soften fog is on; " + Mine);
                MenuApi.Setting(Tab, Plugin.FogQualityEntry, "Volumetric fog quality", note: "Game / Medium / High, never below the scene's own; " + Mine);
                MenuApi.Setting(Tab, Plugin.ShadowDistance, "Shadow distance %", note: "50 to 300% of the scene's; " + Mine);
                // These two rows and the mip limit row carry no Mine suffix; their notes say only
                // you instead.
                MenuApi.Setting(Tab, Plugin.SunShadowRes, "Sun shadow resolution x", note: "1 to 4 times the game's, capped; live, new lights within 10 s; only you");
                MenuApi.Setting(Tab, Plugin.LampShadowRes, "Lamp shadow resolution x", note: "1 to 4 times the game's, capped; live, new lights within 10 s; only you");
                MenuApi.Setting(Tab, Plugin.MipLimit, "Texture mip limit", note: "-1 = game, 0 = full size, 1 = half, 2 = quarter, 3 = eighth; live (textures reload); only you");
                MenuApi.Setting(Tab, Plugin.LodBias, "LOD bias x", note: "0.5 to 4 times the game's model detail distance; live; " + Mine);
                MenuApi.Setting(Tab, Plugin.Ssao, "SSAO quality",
                    note: "Game / Low / Medium / High where the scene uses it; live; " + Mine);
                MenuApi.Setting(Tab, Plugin.Ssr, "SSR quality",
                    note: "Game / Low / Medium / High where the scene uses it; live; " + Mine);
            });
        }

        /// <summary>
        /// Shared toggle helper: reads the entry for the row's state, writes it on change and
        /// returns the matching text; one note serves both states.
        /// </summary>
        private static void Switch(string label, ConfigEntry<bool> e, string onText, string offText, string note)
        {
            MenuApi.Toggle(Tab, label, () => e.Value, on =>
            {
                e.Value = on;
                return on ? onText : offText;
            }, note: note);
        }
    }
}
