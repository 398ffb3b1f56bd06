/*
 * Builds the in-game settings tab through the menu API: a preset choice, on/off rows tied to
 * plugin config entries, a verbose-log toggle, then anti-aliasing, a status button and a tuning
 * group. Every row writes straight into a ConfigEntry and returns the message shown after the
 * change; no row here calls Driver directly. Calls to ModMenu types are what load that assembly,
 * so Register must run only when the menu mod is present. AllSettings sits in its own non-inlined
 * method inside a try, so its failure leaves the rows already added.
 */
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;

namespace HDRender.Older;

/// <summary>
/// Registers the in-game rows with ModMenu. The registration lives behind [MethodImpl(NoInlining)]:
/// ModMenu's assembly only loads when this method actually runs.
/// </summary>
internal static class MenuHooks
{
    internal const string ModMenuGuid = "zenlebex.lethalcompany.modmenu";
    private const string Tab = "HD Render";
    /// <summary>
    /// Shared suffix for most row descriptions.
    /// </summary>
    private const string Mine = "live; only you, never synced";

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        // The index is cast straight to Preset, so the label order must match the enum's order.
        ModMenu.MenuApi.Choice(Tab, "Preset", new[] { "Vanilla", "HD", "Ultra" }, i =>
        {
            var p = (Preset)i;
            Plugin.PresetEntry.Value = p;
            // Any value other than Vanilla or Ultra, HD included, gets the HD message.
            return p switch
            {
                Preset.Vanilla => "preset Vanilla: the game exactly as it is, HD Render does nothing",
                Preset.Ultra => "preset Ultra: 150% resolution, no posterize, more shadow and fog detail",
                _ => "preset HD: native resolution, softer filters, SMAA, sharper textures"
            };
        }, description: "sets every row below; changing any row afterwards makes it Custom; " + Mine);

        // The description is picked once, at registration, from OtherHdMod.
        Switch("HD resolution", Plugin.HDResolution, "native-resolution player view",
            "the game's 860x520 view", Plugin.OtherHdMod
                ? "HDLethalCompany is installed and owns the resolution, so this does nothing"
                : "replaces the game's Pixel resolution setting while on; follows window size and ultrawide; " + Mine);
        Switch("Posterize filter", Plugin.Posterize, "posterize/outline pass on (Tuning > Posterize strength)",
            "posterize/outline pass off", "only the game's own pass; other mods' passes untouched; " + Mine);
        Switch("Film grain", Plugin.FilmGrain, "film grain on", "film grain off", Mine);
        Switch("Chromatic aberration", Plugin.Chromatic, "chromatic aberration on", "chromatic aberration off", Mine);
        Switch("Depth of field blur", Plugin.DepthOfField, "depth-of-field blur on", "depth-of-field blur off", Mine);
        Switch("Soften fog", Plugin.SoftenFog, "outdoor fog thinned to Tuning > Fog density", "fog as vanilla",
            "fog always stays on; " + Mine);
        Switch("Soften fog indoors", Plugin.SoftenFogIndoors, "fog thinned inside facilities too",
            "facility fog as vanilla", "off keeps interiors as dark and murky as vanilla; " + Mine);
        Switch("Anisotropic filtering", Plugin.Anisotropic, "anisotropic filtering forced on",
            "anisotropic filtering as the game has it", Mine);
        // The getter reads the entry each time, so the row follows changes made elsewhere.
        ModMenu.MenuApi.Toggle(Tab, "Verbose log", () => Plugin.VerboseLog.Value,
            on => { Plugin.VerboseLog.Value = on; return "verbose log " + (on ? "on" : "off"); },
            description: "Testing > Verbose log: logs the render size, passes and lights HD Render finds; only your log");

        // Sliders and dropdowns; harmless if a signature moved.
        try { AllSettings(); }
        catch (System.Exception) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void AllSettings()
    {
        ModMenu.MenuApi.Setting(Tab, Plugin.AA, "Anti-aliasing", description: Plugin.OtherHdMod
            ? "HDLethalCompany is installed and owns anti-aliasing"
            : "Game / Off / FXAA / SMAA / TAA; SMAA is the clean one with the game's passes; " + Mine);
        // The text comes from a lambda, so it reads the live status when the menu calls it, not at
        // registration.
        ModMenu.MenuApi.Button(Tab, "Now rendering",
            () => $"{Resolution.Status}, AA {Cameras.AAStatus()}, {Passes.Count} look pass(es) found",
            description: "shows what HD Render is doing right now");
        ModMenu.MenuApi.Tuning(() =>
        {
            ModMenu.MenuApi.Setting(Tab, Plugin.RenderScale, "Render scale %",
                description: "50 to 200; 100 = native, more supersamples (costs GPU); " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.PosterizeStrength, "Posterize strength %",
                description: "0 to 100% of vanilla while the filter is on; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.FilmGrainStrength, "Film grain strength %",
                description: "0 to 100% of vanilla while it's on; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.ChromaticStrength, "Chromatic aberration strength %",
                description: "0 to 100% of vanilla while it's on; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.FogDensity, "Fog density %",
                description: "25 to 100% of vanilla while Soften fog is on; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.FogQualityEntry, "Volumetric fog quality",
                description: "Game / Medium / High, never below the scene's own; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.ShadowDistance, "Shadow distance %",
                description: "50 to 300% of the scene's; " + Mine);
            // The ten-second wait matches Driver's lights timer.
            ModMenu.MenuApi.Setting(Tab, Plugin.SunShadowRes, "Sun shadow resolution x",
                description: "1 to 4 times the game's, capped; live, new lights within 10 s; only you");
            ModMenu.MenuApi.Setting(Tab, Plugin.LampShadowRes, "Lamp shadow resolution x",
                description: "1 to 4 times the game's, capped; live, new lights within 10 s; only you");
            ModMenu.MenuApi.Setting(Tab, Plugin.MipLimit, "Texture mip limit",
                description: "-1 = game, 0 = full size, 1 = half, 2 = quarter, 3 = eighth; live (textures reload); only you");
            ModMenu.MenuApi.Setting(Tab, Plugin.LodBias, "LOD bias x",
                description: "0.5 to 4 times the game's model detail distance; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.Ssao, "SSAO quality",
                description: "Game / Low / Medium / High where the scene uses it; " + Mine);
            ModMenu.MenuApi.Setting(Tab, Plugin.Ssr, "SSR quality",
                description: "Game / Low / Medium / High where the scene uses it; " + Mine);
        });
    }

    /// <summary>
    /// Getter reads the entry; setter writes it and returns onText or offText as the row's message.
    /// </summary>
    private static void Switch(string label, ConfigEntry<bool> e, string onText, string offText, string note)
        => ModMenu.MenuApi.Toggle(Tab, label, () => e.Value, on => { e.Value = on; return on ? onText : offText; },
            description: note);
}
