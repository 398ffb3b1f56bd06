/*
 * Finds the game's posterize full-screen passes in loaded scenes and sets how strongly they apply.
 * Rescan keeps a list of matching passes with their original material and enabled state; it drops
 * entries whose volume or pass is gone and adds new ones. Apply reads Plugin.Effective and, for
 * each listed pass, disables it, restores the original, or swaps in a per-pass material copy with
 * scaled strength properties. A newly found pass keeps its vanilla state until Apply runs after
 * the rescan.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender
{
    internal static class Passes
    {
        // One retained vanilla look pass instance known to be inside its volume.
        private class Found
        {
            public CustomPassVolume Volume;
            public FullScreenCustomPass Pass;
            public Material Orig;
            public Material Copy;          // weakened twin, only while a partial posterize is applied
            public bool OrigEnabled;
            /// <summary>
            /// Starts at -1 so the first partial-strength Apply always writes the copy's strength
            /// values.
            /// </summary>
            public float CopyFor = -1f;    // strength Copy was built for
        }
        private static readonly List<Found> _found = new();

        internal static int Count => _found.Count;

        // Vanilla look = posterization: the sponge posterize pass, or the HDRP
        // Posterization Filter passes authored into vanilla volumes.
        internal static bool IsVanillaLook(Material m)
        {
            if (m == null)
                return false;
            if (m.name.StartsWith("FullScreen_SpongePosterize") || m.name.StartsWith("PosterizationFilterMat"))
                return true;
            // A material with no shader falls back to the empty string, which matches neither
            // shader name.
            string shader = m.shader != null ? m.shader.name : "";
            return shader.StartsWith("FullScreen/SpongePosterize") || shader == "Shader Graphs/PosterizationFilter";
        }

        // Drop missing entries, import newly spawned volumes. True if anything changed.
        internal static bool Rescan()
        {
            int before = _found.Count;
            // An entry stays while its volume and pass exist and the pass is still in that
            // volume's list. Otherwise its copy material is destroyed as the entry is removed.
            _found.RemoveAll(f =>
            {
                if (f.Volume != null && f.Pass != null && f.Volume.customPasses.Contains(f.Pass))
                    return false;
                if (f.Copy != null)
                    Object.Destroy(f.Copy);
                return true;
            });
            bool changed = before != _found.Count;

            // Resources.FindObjectsOfTypeAll: also sees inactive objects.
            foreach (var vol in Resources.FindObjectsOfTypeAll<CustomPassVolume>())
            {
                if (vol == null || !vol.gameObject.scene.IsValid())   // project assets; scene objects only
                    continue;
                foreach (var pass in vol.customPasses)
                {
                    if (pass is not FullScreenCustomPass fs)
                        continue;
                    // Listed passes are skipped, so a rescan never records an applied copy or a
                    // disabled state as the original. The copy's name keeps the original prefix
                    // and would match IsVanillaLook again.
                    if (_found.Exists(f => f.Pass == fs))
                        continue;
                    if (!IsVanillaLook(fs.fullscreenPassMaterial))
                        continue;
                    _found.Add(new Found
                    {
                        Volume = vol, Pass = fs,
                        Orig = fs.fullscreenPassMaterial, OrigEnabled = fs.enabled,
                    });
                    Plugin.Verbose($"found vanilla look pass '{fs.name}' (material {fs.fullscreenPassMaterial.name}, " +
                                   $"shader {fs.fullscreenPassMaterial.shader?.name}) on {vol.name}");
                    changed = true;
                }
            }
            return changed;
        }

        // Posterize strength / 100 on the vanilla look passes. Strength 100 =
        // pristine vanilla (original pass on), in between recolors through a
        // weakened copy of the pass materials. The vanilla materials are never touched.
        private static readonly string[] Strengths = { "_ColorStrength", "_DepthStrength" };

        internal static void Apply()
        {
            var s = Plugin.Effective;
            bool vanilla = s.IsVanilla;
            // The Vanilla preset forces full-strength posterize whatever the Posterize flag says.
            // On any other preset with Posterize off, every pass is disabled.
            bool active = vanilla || s.Posterize;
            // For example, a PosterizeStrength of 40 gives p = 0.4; Clamp01 keeps p within 0 to 1.
            float p = vanilla ? 1f : Mathf.Clamp01(s.PosterizeStrength / 100f);
            foreach (var f in _found)
            {
                if (!active)
                {
                    f.Pass.fullscreenPassMaterial = f.Orig;
                    f.Pass.enabled = false;
                }
                else if (Mathf.Approximately(p, 1f))
                {
                    // Full strength restores the original material and its recorded enabled state.
                    // Any copy is kept for later partial strengths.
                    f.Pass.fullscreenPassMaterial = f.Orig;
                    f.Pass.enabled = f.OrigEnabled;
                }
                else
                {
                    // The copy is built from the original once per entry and reused for every
                    // later partial strength.
                    if (f.Copy == null)
                    {
                        f.Copy = new Material(f.Orig) { name = f.Orig.name + " (HDRender)" };
                        f.CopyFor = -1f;
                    }
                    // Values are rewritten only when p changes, always from Orig, so repeated
                    // changes never compound. With p = 0.4 and an original _ColorStrength of 2,
                    // the copy gets 0.8; properties the material lacks are skipped.
                    if (!Mathf.Approximately(f.CopyFor, p))
                    {
                        foreach (var prop in Strengths)
                            if (f.Orig.HasProperty(prop))
                                f.Copy.SetFloat(prop, f.Orig.GetFloat(prop) * p);
                        f.CopyFor = p;
                    }
                    f.Pass.fullscreenPassMaterial = f.Copy;
                    // A pass that was originally disabled stays disabled even at partial strength.
                    f.Pass.enabled = f.OrigEnabled;
                }
            }
        }
    }
}
