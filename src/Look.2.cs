/*
 * A Harmony postfix on HDCamera.UpdateVolumeAndPhysicalParameters that edits the volume stack of
 * the player's own cameras. For each stack a Written record remembers the last value this layer
 * wrote to each scaled float, and Scale compares against it so a value is multiplied once and not
 * again every frame. EffectsShowing caches the HUD filter check per frame number, because the
 * postfix can run for several cameras in one frame. The first exception turns the whole layer off.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender.Older;

/// <summary>
/// Per-frame visual layer, run as a postfix on HDCamera.UpdateVolumeAndPhysicalParameters: the lookdev
/// rows (fog thinning, volumetric quality, shadow distance, AO/reflection quality) and the texture filters
/// (film grain, chromatic aberration, depth-of-field blur).
///
/// Each frame's component value is multiplied from the one this layer last wrote; anything else moving
/// the value between frames resets the baseline and the multiply starts over.
///
/// Texture filters are only touched while none of the game's screen effects (HUD filter volumes) is
/// showing, so those effects keep working.
/// </summary>
internal static class Look
{
    private class Written
    {
        /// <summary>
        /// NaN means nothing written yet, so Scale always multiplies the first time.
        /// </summary>
        public float Grain = float.NaN, Chroma = float.NaN, FreePath = float.NaN, ShadowDist = float.NaN;
    }

    /// <summary>
    /// Weak keys: a record does not keep its VolumeStack alive and goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<VolumeStack, Written> _written = new();
    /// <summary>
    /// Set on the first exception and never cleared.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// -1 never equals a frame count, so the first call always computes.
    /// </summary>
    private static int _effectsFrame = -1;
    private static bool _effects;

    internal static void Patch(Harmony h)
    {
        var m = AccessTools.Method(typeof(HDCamera), "UpdateVolumeAndPhysicalParameters");
        // Without the method no postfix is added and the layer never runs; only a warning is
        // logged.
        if (m == null)
        {
            Plugin.Log.LogWarning("HDCamera.UpdateVolumeAndPhysicalParameters not found: grain, aberration, blur, fog and SSAO/SSR rows do nothing.");
            return;
        }
        h.Patch(m, postfix: new HarmonyMethod(typeof(Look), nameof(Postfix)));
    }

    private static void Postfix(HDCamera __instance)
    {
        // IsVanilla is read every frame, so choosing the Vanilla preset stops edits from the next
        // frame on.
        if (_failed || Plugin.IsVanilla || __instance == null) return;
        try { Apply(__instance); }
        catch (Exception e) { _failed = true; Plugin.Log.LogWarning("look layer stopped: " + e.GetType().Name + ": " + e.Message); }
    }

    private static void Apply(HDCamera hd)
    {
        if (!Cameras.IsPlayerView(hd.camera)) return;
        var stack = hd.volumeStack;
        if (stack == null) return;
        var w = _written.GetValue(stack, _ => new Written());
        bool effects = EffectsShowing();

        // Texture filters: left alone while a game effect is on screen.
        var grain = stack.GetComponent<FilmGrain>();
        if (grain != null && !effects)
            Scale(grain.intensity, Plugin.FilmGrain.Value ? Plugin.FilmGrainStrength.Value / 100f : 0f, ref w.Grain);
        var chroma = stack.GetComponent<ChromaticAberration>();
        if (chroma != null && !effects)
            Scale(chroma.intensity, Plugin.Chromatic.Value ? Plugin.ChromaticStrength.Value / 100f : 0f, ref w.Chroma);
        var dof = stack.GetComponent<DepthOfField>();
        // Depth of field is only ever switched off, never back on.
        if (dof != null && !effects && !Plugin.DepthOfField.Value && dof.focusMode.value != DepthOfFieldMode.Off)
            dof.focusMode.value = DepthOfFieldMode.Off;

        // Lookdev rows.
        var fog = stack.GetComponent<Fog>();
        if (fog != null && fog.enabled.value)
        {
            if (Plugin.SoftenFog.Value && (Plugin.SoftenFogIndoors.Value || !ViewInside()))
            {
                // Volumetric extinction is exponential: meanFreePath multiplies by 1/density.
                float d = Mathf.Clamp(Plugin.FogDensity.Value / 100f, 0.25f, 1f);
                Scale(fog.meanFreePath, 1f / d, ref w.FreePath);
            }
            if (Plugin.FogQualityEntry.Value != FogQuality.Game && fog.enableVolumetricFog.value)
                RaiseFogQuality(fog, Plugin.FogQualityEntry.Value == FogQuality.High);
        }
        if (Plugin.Ssao.Value != EffectQuality.Game)
        {
            var ao = stack.GetComponent<ScreenSpaceAmbientOcclusion>();
            // The row's enum value minus one is written as the quality level.
            if (ao != null) ao.quality.value = (int)Plugin.Ssao.Value - 1;
        }
        if (Plugin.Ssr.Value != EffectQuality.Game)
        {
            var ssr = stack.GetComponent<ScreenSpaceReflection>();
            if (ssr != null) ssr.quality.value = (int)Plugin.Ssr.Value - 1;
        }
        var ss = stack.GetComponent<HDShadowSettings>();
        // Shadow distance 150 multiplies the scene's maximum by 1.5; 100 is skipped by Scale.
        if (ss != null) Scale(ss.maxShadowDistance, Plugin.ShadowDistance.Value / 100f, ref w.ShadowDist);
    }

    private static void Scale(VolumeParameter<float> p, float k, ref float last)
    {
        if (p == null || Mathf.Approximately(k, 1f)) return;
        float cur = p.value;
        // Example: cur 100, k 0.5 writes 50 and stores 50; next frame 50 equals last and is
        // skipped; if the value is reset to 100, it no longer matches and 50 is written again.
        if (!float.IsNaN(last) && cur == last && cur != 0f) return;  // unchanged since we wrote: nothing to do
        // A zero stays zero when multiplied.
        float next = cur * k;
        p.value = next;
        // last is read back from the parameter rather than from next, so it matches whatever value
        // the parameter actually holds.
        last = p.value;
    }

    // High/Medium never go below the scene's own values.
    private static void RaiseFogQuality(Fog fog, bool high)
    {
        // The scene's values are read before anything is written, so the comparisons below use
        // them.
        float budget = fog.volumetricFogBudget;
        float depth = fog.resolutionDepthRatio;
        bool manual = fog.fogControlMode == FogControl.Manual;
        float res = fog.screenResolutionPercentage.value;
        int slices = fog.volumeSliceCount.value;
        fog.quality.value = 3; // custom: the values below count

        if (manual)
        {
            // Manual mode only raises floors. Example: High with resolution 12 and 200 slices
            // gives 25 and 200.
            fog.fogControlMode = FogControl.Manual;
            fog.screenResolutionPercentage.value = Mathf.Max(res, high ? 25f : 16.7f);
            fog.volumeSliceCount.value = Mathf.Max(slices, high ? 128 : 96);
            return;
        }
        fog.fogControlMode = FogControl.Balance;
        float floor = high ? 0.666f : 0.333f;
        // Example: High with budget 0.5 raises it to 0.666 and sets depth ratio 0.5; Medium keeps
        // 0.5 and the scene's ratio.
        if (budget < floor)
        {
            fog.volumetricFogBudget = floor;
            fog.resolutionDepthRatio = high ? 0.5f : 0.666f;
        }
        else
        {
            fog.volumetricFogBudget = budget;
            fog.resolutionDepthRatio = depth;
        }
    }

    private static bool EffectsShowing()
    {
        int f = Time.frameCount;
        // Later calls in the same frame reuse the stored answer.
        if (_effectsFrame == f) return _effects;
        _effectsFrame = f;
        var hm = HUDManager.Instance;
        _effects = hm != null && (On(hm.drunknessFilter) || On(hm.poisonFilter) || On(hm.insanityScreenFilter)
                                  || On(hm.flashbangScreenFilter) || On(hm.CadaverBloomFilter) || On(hm.underwaterScreenFilter));
        return _effects;
    }

    /// <summary>
    /// A weight at or below 0.001 counts as faded out.
    /// </summary>
    private static bool On(Volume v) => v != null && v.isActiveAndEnabled && v.weight > 0.001f;

    /// <summary>True when the viewed player is inside the facility (spectating resolves to the target).</summary>
    private static bool ViewInside()
    {
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null) return false;
        // While dead and spectating, the spectated player's location is used.
        if (me.isPlayerDead && me.spectatedPlayerScript != null) me = me.spectatedPlayerScript;
        return me.isInsideFactory;
    }
}
