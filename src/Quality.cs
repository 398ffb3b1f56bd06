/*
 * Raises texture and shadow detail from the settings and puts the game's values back when those
 * settings are turned off or Vanilla is chosen. The texture settings are global: the first
 * override stores the original in a nullable field, where null means nothing is overridden, so the
 * original is captured and restored only once. Shadow resolution is set per light, and each raised
 * light's original resolution settings stay in _lights until that light is restored or destroyed.
 * Both methods can be called repeatedly because the originals are captured only once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender
{
    internal static class Quality
    {
        // ---- texture detail ----
        private static int? _origMip;
        private static AnisotropicFiltering? _origAniso;

        internal static void Textures()
        {
            bool v = Plugin.IsVanilla;
            // A value of -1, from Vanilla or from the setting, means the game's limit: a stored
            // original is written back and cleared.
            int mip = v ? -1 : Plugin.MipLimit.Value;
            if (mip >= 0)
            {
                // Captured before the first write, so a restore returns the game's value rather
                // than an earlier override.
                if (_origMip == null) _origMip = QualitySettings.globalTextureMipmapLimit;
                if (QualitySettings.globalTextureMipmapLimit != mip) QualitySettings.globalTextureMipmapLimit = mip;
            }
            else if (_origMip != null)
            {
                QualitySettings.globalTextureMipmapLimit = _origMip.Value;
                _origMip = null;
            }
            if (!v && Plugin.Anisotropic.Value)
            {
                if (_origAniso == null) _origAniso = QualitySettings.anisotropicFiltering;
                QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            }
            else if (_origAniso != null)
            {
                QualitySettings.anisotropicFiltering = _origAniso.Value;
                _origAniso = null;
            }
        }

        // ---- shadow resolution (sun + lamps) ----
        private struct LightOrig
        {
            public bool UseOverride;
            public int Override, Level;
        }
        /// <summary>
        /// Only lights this class raised are keys; each value holds that light's settings from
        /// before the first override.
        /// </summary>
        private static readonly Dictionary<HDAdditionalLightData, LightOrig> _lights = new Dictionary<HDAdditionalLightData, LightOrig>();

        /// <summary>
        /// Multipliers from the previous call; a change forces lights that were already raised to
        /// be recalculated.
        /// </summary>
        private static int _lastSun = 1, _lastLamp = 1;

        internal static void Lights()
        {
            // Under Vanilla or with the other resolution mod both multipliers are 1, which
            // restores every tracked light.
            bool leaveToGame = Plugin.IsVanilla || Plugin.OtherHdMod;
            int sun = leaveToGame ? 1 : Plugin.SunShadowRes.Value;
            int lamp = leaveToGame ? 1 : Plugin.LampShadowRes.Value;
            bool changed = sun != _lastSun || lamp != _lastLamp;
            _lastSun = sun;
            _lastLamp = lamp;

            List<HDAdditionalLightData> dead = null;
            // Destroyed lights compare equal to null under Unity's equality, so they are dropped
            // without being restored.
            foreach (var k in _lights.Keys) if (k == null) (dead ??= new List<HDAdditionalLightData>()).Add(k);
            if (dead != null) foreach (var k in dead) _lights.Remove(k);

            if (sun == 1 && lamp == 1)
            {
                if (_lights.Count == 0) return;
                foreach (var kv in _lights) Restore(kv.Key, kv.Value);
                _lights.Clear();
                Plugin.Verbose("shadow resolutions back to the game's");
                return;
            }

            var rp = GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset;
            if (rp == null) return;
            var init = rp.currentPlatformRenderPipelineSettings.hdShadowInitParams;
            int dirMax = init.maxDirectionalShadowMapResolution > 0 ? init.maxDirectionalShadowMapResolution : 2048;
            int punctMax = init.maxPunctualShadowMapResolution > 0 ? init.maxPunctualShadowMapResolution : 2048;
            int atlas = init.punctualLightShadowAtlas.shadowAtlasResolution;
            // Lamps are also capped at a quarter of the punctual atlas, but never below 256: a
            // 4096 atlas allows 1024, and a 512 atlas allows 256.
            if (atlas > 0) punctMax = Mathf.Min(punctMax, Mathf.Max(256, atlas / 4));

            int count = 0;
            foreach (var l in UnityEngine.Object.FindObjectsOfType<HDAdditionalLightData>())
            {
                var unity = l.GetComponent<Light>();
                if (unity == null || unity.shadows == LightShadows.None) continue;
                var t = l.type;
                if (t == HDLightType.Area) continue;
                bool dir = t == HDLightType.Directional;
                int mul = dir ? sun : lamp;

                // A tracked light keeps the original stored earlier, and an untracked one has its
                // current values captured before anything changes.
                bool found = _lights.TryGetValue(l, out var o);
                if (!found) o = new LightOrig {
                    UseOverride = l.shadowResolution.useOverride,
                    Override = l.shadowResolution.@override,
                    Level = l.shadowResolution.level,
                };
                if (mul <= 1)
                {
                    if (found) { Restore(l, o); _lights.Remove(l); }
                    continue;
                }
                // Already raised and the multipliers are unchanged, so there is nothing to redo.
                if (found && !changed) continue;

                var curve = dir ? init.shadowResolutionDirectional : init.shadowResolutionPunctual;
                // The base is the old override when one was set, otherwise the pipeline's value
                // for the light's level clamped to 0 to 3, otherwise 512. Example: a lamp at a
                // level worth 1024, with multiplier 2 and a cap of 1024, wants 1024, which is not
                // above the base, so it stays at the game's value.
                int cur = o.UseOverride ? o.Override
                    : curve != null && curve.TryGet(Mathf.Clamp(o.Level, 0, 3), out int g) ? g : 512;
                int want = Mathf.Clamp(cur * mul, 64, dir ? dirMax : punctMax);
                if (want <= cur)
                {
                    if (found) { Restore(l, o); _lights.Remove(l); }
                    continue;
                }
                _lights[l] = o;
                l.SetShadowResolutionOverride(true);
                l.SetShadowResolution(want);
                count++;
            }
            if (count > 0) Plugin.Verbose($"raised shadow resolution on {count} lights (sun x{sun} up to {dirMax}, lamps x{lamp} up to {punctMax})");
        }

        private static void Restore(HDAdditionalLightData l, LightOrig o)
        {
            if (l == null) return;
            // Resolution and level are written back first and the override flag last.
            l.SetShadowResolution(o.Override);
            l.SetShadowResolutionLevel(o.Level);
            l.SetShadowResolutionOverride(o.UseOverride);
        }
    }
}
