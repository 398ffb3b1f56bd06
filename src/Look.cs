/*
 * Scales HDRP volume values for the local player's views every frame: grain, chromatic aberration,
 * depth of field, fog free path and volumetric quality, SSAO and SSR quality, and shadow distance.
 * Patch adds a postfix to HDCamera's per-frame volume update. Postfix drops the vanilla preset,
 * and Apply drops non-player cameras before writing into the freshly blended stack. A per-stack
 * record of the last written values keeps a value that wasn't refilled from being scaled twice.
 * Any exception switches this layer off, and it stays off.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender
{
    // The world-look rows. A postfix on HDCamera.UpdateVolumeAndPhysicalParameters, where
    // HDRP refills each camera's volume stack every frame, scales the scene's own values,
    // so every row can turn its effect off as well as on without a scene reload.
    internal static class Look
    {
        private class Written
        {
            // The last value this layer wrote, so a value refilled by the volume blending
            // is read as the new scene value.
            public float Grain = float.NaN, Chroma = float.NaN, FreePath = float.NaN, ShadowDist = float.NaN;
        }

        /// <summary>
        /// _failed latches after the first exception; _effects caches the HUD check for the frame
        /// stored in _effectsFrame.
        /// </summary>
        private static bool _failed, _effects;
        /// <summary>
        /// Keyed weakly by stack, so each camera's stack has its own record and records go away
        /// with their stacks.
        /// </summary>
        private static readonly ConditionalWeakTable<VolumeStack, Written> _written = new();
        private static int _effectsFrame = -1;

        internal static void Patch(HarmonyLib.Harmony h)
        {
            System.Reflection.MethodInfo m = HarmonyLib.AccessTools.Method(typeof(HDCamera), "UpdateVolumeAndPhysicalParameters");
            // Without the method these rows stay inert, but the rest of the plugin still loads.
            if (m == null)
            {
                Plugin.Log.LogWarning("HDCamera.UpdateVolumeAndPhysicalParameters not found: grain, aberration, blur, fog and SSAO/SSR rows do nothing.");
                return;
            }
            h.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(Look), nameof(Postfix)));
        }

        // HDRP calls this for every camera; only the player's view is changed.
        private static void Postfix(HDCamera __instance)
        {
            // Under the vanilla preset nothing is written, so the scene's blended values reach the
            // renderer unchanged.
            if (_failed || Plugin.IsVanilla || __instance == null) return;
            try { Apply(__instance); }
            catch (Exception e)
            {
                _failed = true; // turn this layer off, keep the rest
                Plugin.Log.LogWarning("look layer stopped: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Scales each of the scene's values by the setting's factor. The scene's own
        // values are kept, so a factor of 1 leaves them as they are.
        private static void Apply(HDCamera hd)
        {
            if (!Cameras.IsPlayerView(hd.camera)) return;
            VolumeStack stack = hd.volumeStack;
            if (stack == null) return;
            RenderSettings r = Plugin.Effective;
            Written w = _written.GetValue(stack, _ => new Written());

            bool effects = EffectsShowing();
            FilmGrain? grain = stack.GetComponent<FilmGrain>();
            // Grain and aberration are left alone while a HUD effect volume shows. Example: grain
            // on at strength 60 multiplies intensity by 0.6; off multiplies it by 0.
            if (grain != null && !effects)
                Scale(grain.intensity, r.FilmGrain ? r.FilmGrainStrength / 100f : 0f, ref w.Grain);
            ChromaticAberration? chroma = stack.GetComponent<ChromaticAberration>();
            if (chroma != null && !effects)
                Scale(chroma.intensity, r.Chromatic ? r.ChromaticStrength / 100f : 0f, ref w.Chroma);
            DepthOfField? dof = stack.GetComponent<DepthOfField>();
            // Depth of field is switched rather than scaled: with the row off, a focus mode that
            // isn't Off is set to Off in this frame's stack.
            if (dof != null && !effects && !r.DepthOfField && dof.focusMode.value != DepthOfFieldMode.Off)
            {
                dof.focusMode.value = DepthOfFieldMode.Off;
            }
            Fog? fog = stack.GetComponent<Fog>();
            if (fog != null && fog.enabled.value)
            {
                // Thinning applies outdoors always, and indoors only with the indoors row on.
                // Example: density 50 gives strength 0.5 and doubles the mean free path; density
                // 10 clamps to 0.25, so the path grows at most fourfold.
                if (r.SoftenFog && (r.SoftenFogIndoors || !ViewInside()))
                {
                    // Less density is a longer mean free path.
                    float strength = Mathf.Clamp(r.FogDensity / 100f, 0.25f, 1f);
                    Scale(fog.meanFreePath, 1f / strength, ref w.FreePath);
                }
                // Quality is raised only where the scene already uses volumetric fog; Game leaves
                // it alone.
                if (r.FogQuality != FogQuality.Game && fog.enableVolumetricFog.value)
                    RaiseFogQuality(fog, r.FogQuality == FogQuality.High);
            }
            if (r.Ssao != EffectQuality.Game) // Game leaves the scene's quality alone
            {
                var ao = stack.GetComponent<ScreenSpaceAmbientOcclusion>();
                // The enum value minus one becomes the volume's quality index, so a value of 3
                // writes 2.
                if (ao != null) ao.quality.value = (int)r.Ssao - 1;
            }
            if (r.Ssr != EffectQuality.Game)
            {
                var ssr = stack.GetComponent<ScreenSpaceReflection>();
                if (ssr != null) ssr.quality.value = (int)r.Ssr - 1;
            }

            HDShadowSettings? shadows = stack.GetComponent<HDShadowSettings>();
            // Example: ShadowDistance 150 multiplies the scene's max shadow distance by 1.5; 100
            // gives k = 1 and writes nothing.
            if (shadows != null)
                Scale(shadows.maxShadowDistance, r.ShadowDistance / 100f, ref w.ShadowDist);
        }

        // Multiplies the value by k unless it still holds what this layer last wrote.
        // k = 1 writes nothing.
        private static void Scale(VolumeParameter<float> p, float k, ref float last)
        {
            if (p == null || Mathf.Approximately(k, 1f)) return;
            // A stack not refilled since the last write still holds last and is skipped; after a
            // refill the value differs and is scaled again. Zero is always rescaled, and stays
            // zero.
            if (!float.IsNaN(last) && p.value == last && p.value != 0f) return;
            p.value *= k;
            last = p.value;
        }

        // Raises volumetric fog to custom quality: in Manual mode the screen resolution
        // and slice count get a floor, otherwise the fog budget does.
        private static void RaiseFogQuality(Fog fog, bool high)
        {
            float budget = fog.volumetricFogBudget;
            float ratio = fog.resolutionDepthRatio;
            bool forced = fog.fogControlMode == FogControl.Manual;
            float pct = fog.screenResolutionPercentage.value;
            int slices = fog.volumeSliceCount.value;
            fog.quality.value = 3;
            if (forced)
            {
                // Manual keeps the scene's resolution and slice count unless they fall below the
                // floor: a 12% resolution becomes 16.7% at Medium or 25% at High.
                fog.fogControlMode = FogControl.Manual;
                fog.screenResolutionPercentage.value = Mathf.Max(pct, high ? 25f : 16.7f);
                fog.volumeSliceCount.value = Mathf.Max(slices, high ? 128 : 96);
            }
            else
            {
                fog.fogControlMode = FogControl.Balance;
                float floor = high ? 0.666f : 0.333f;
                // Example at High: a budget of 0.5 is below 0.666, so the budget becomes 0.666 and
                // the depth ratio 0.5; a budget of 0.8 keeps both scene values.
                if (budget < floor)
                {
                    fog.volumetricFogBudget = floor;
                    fog.resolutionDepthRatio = high ? 0.5f : 0.666f;
                }
                else
                {   // The scene asks for more than the floor: keep what it chose.
                    fog.volumetricFogBudget = budget;
                    fog.resolutionDepthRatio = ratio;
                }
            }
        }

        // Cached per frame: true while one of the HUD's screen-effect volumes is showing.
        private static bool EffectsShowing()
        {
            // Computed once per frame, however many cameras call it.
            if (_effectsFrame == Time.frameCount) return _effects;
            _effectsFrame = Time.frameCount;
            HUDManager h = HUDManager.Instance;
            _effects = h != null && (On(h.drunknessFilter) || On(h.poisonFilter)
                || On(h.insanityScreenFilter) || On(h.flashbangScreenFilter)
                || On(h.CadaverBloomFilter) || On(h.underwaterScreenFilter));
            return _effects;
        }

        /// <summary>
        /// A volume counts only while active, enabled and weighted above 0.001, so a filter fading
        /// out stops counting near zero.
        /// </summary>
        private static bool On(Volume v) => v != null && v.isActiveAndEnabled && v.weight > 0.001f;

        private static bool ViewInside()
        {
            PlayerControllerB p = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (p == null) return false;
            // A dead player who is spectating uses the spectated player, so the indoors check
            // follows what the screen shows.
            if (p.isPlayerDead && p.spectatedPlayerScript != null) p = p.spectatedPlayerScript;
            return p.isInsideFactory;
        }
    }
}
