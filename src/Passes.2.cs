/*
 * Tracks the game's own posterize/outline full-screen passes and switches, scales or restores them
 * from the settings. Rescan drops entries whose volume or pass has gone, destroying their material
 * copies, then adds each unseen FullScreenCustomPass whose material IsVanillaLook accepts,
 * recording its original material and enabled flag. Apply works only on that list, so a pass is
 * touched only after a Rescan has found it. Original materials are never edited: scaling goes into
 * a per-pass copy, and turning the filter off or back to full strength puts the original back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace HDRender.Older
{
    /// <summary>
    /// Keeps the scene's full-screen screen passes
    /// and applies the posterize/outline pass setting.
    /// </summary>
    internal static class Passes
    {
        /// <summary>
        /// CopyFor is the strength factor the copy was last written for; -1 means it was never
        /// written, so the first scaled Apply always fills the copy.
        /// </summary>
        private class Found
        {
            public CustomPassVolume Volume;
            public FullScreenCustomPass Pass;
            public Material Orig;
            public Material Copy;
            public bool OrigEnabled;
            public float CopyFor = -1f;
        }

        private static readonly List<Found> _found = new List<Found>();
        /// <summary>
        /// A property the shader lacks is skipped and keeps the value copied from the original.
        /// </summary>
        private static readonly string[] Strengths = { "_ColorStrength", "_DepthStrength" };

        internal static int Count => _found.Count;

        /// <summary>The game's posterize/outline screen pass, and no other mod's: an effect or quality
        /// mod's screen pass has its own material.</summary>
        internal static bool IsVanillaLook(Material m)
        {
            if (m == null) return false;
            // Material name prefixes are tested first, then the shader name, so either one is
            // enough to match.
            if (m.name.StartsWith("FullScreen_SpongePosterize") || m.name.StartsWith("PosterizationFilterMat")) return true;
            string sh = m.shader != null ? m.shader.name : "";
            return sh.StartsWith("FullScreen/SpongePosterize") || sh == "Shader Graphs/PosterizationFilter";
        }

        /// <summary>Re-scans for screen passes; true when the found set changed.</summary>
        internal static bool Rescan()
        {
            int before = _found.Count;
            // An entry stays only while its volume and pass exist and the pass is still in that
            // volume's list; otherwise its copy is destroyed along with the entry.
            _found.RemoveAll(f => {
                if (f.Volume != null && f.Pass != null && f.Volume.customPasses.Contains(f.Pass)) return false;
                if (f.Copy != null) Object.Destroy(f.Copy);
                return true;
            });
            bool changed = before != _found.Count;

            // FindObjectsOfTypeAll also returns assets and hidden objects; the scene check keeps
            // only volumes that live in a loaded scene.
            foreach (var v in Resources.FindObjectsOfTypeAll<CustomPassVolume>())
            {
                if (v == null || !v.gameObject.scene.IsValid()) continue;
                foreach (var cp in v.customPasses)
                {
                    if (cp is not FullScreenCustomPass fs) continue;
                    // A pass that is already tracked is skipped, so repeated scans never add it
                    // twice.
                    if (_found.Exists(f => f.Pass == fs)) continue;
                    // Interception is by full-screen material SHADER: the game's posterize/outline
                    // effect draws with a FullScreen/SpongePosterize* material, while mods that own
                    // their own screen passes (an effect mod drawing through its own material, or a
                    // quality mod) arrive with a different shader, so their pass is left running.
                    if (!IsVanillaLook(fs.fullscreenPassMaterial)) continue;
                    _found.Add(new Found {
                        Volume = v, Pass = fs, Orig = fs.fullscreenPassMaterial,
                        OrigEnabled = fs.enabled,
                    });
                    Plugin.Verbose($"found vanilla look pass '{fs.name}' (material {fs.fullscreenPassMaterial.name}, shader {fs.fullscreenPassMaterial.shader?.name}) on {v.name}");
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Maintains the game's posterize/outline screen pass: on (the game's own behaviour) or off,
        /// with its strength scaled through a material copy.
        /// </summary>
        internal static void Apply()
        {
            bool vanilla = Plugin.IsVanilla;
            bool postOn = vanilla || Plugin.Posterize.Value;
            // Percent becomes a fraction: 50 gives 0.5. Vanilla forces 1, so the pass runs
            // untouched.
            float f = vanilla ? 1f : Mathf.Clamp01(Plugin.PosterizeStrength.Value / 100f);
            foreach (var x in _found)
            {
                // The original material goes back before the pass is disabled, so switching it on
                // again starts from the game's material.
                if (!postOn)
                {
                    x.Pass.fullscreenPassMaterial = x.Orig;
                    x.Pass.enabled = false;
                    continue;
                }
                if (Mathf.Approximately(f, 1f))
                {
                    x.Pass.fullscreenPassMaterial = x.Orig;
                    x.Pass.enabled = x.OrigEnabled;
                    continue;
                }
                if (x.Copy == null)
                {
                    x.Copy = new Material(x.Orig) { name = x.Orig.name + " (HDRender)" };
                    x.CopyFor = -1f;
                }
                // The copy is rewritten only when f changes, and always from the original's
                // values, so scaling never compounds: with _ColorStrength 2 and f 0.5 the copy
                // holds 1, and a move to f 0.25 gives 0.5.
                if (!Mathf.Approximately(x.CopyFor, f))
                {
                    foreach (var pname in Strengths)
                    {
                        if (x.Orig.HasProperty(pname)) x.Copy.SetFloat(pname, x.Orig.GetFloat(pname) * f);
                    }
                    x.CopyFor = f;
                }
                x.Pass.fullscreenPassMaterial = x.Copy;
                x.Pass.enabled = x.OrigEnabled;
            }
        }
    }
}
