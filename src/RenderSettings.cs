/*
 * Holds one full set of render options and turns it into a fixed 46-byte network payload and back.
 * Write packs the eight feature flags into one byte and each enum into one byte, then writes
 * everything in field order. TryRead reads the same sequence, checks the whole length up front,
 * rejects out-of-range enum bytes and clamps every number into a set range. Any field added,
 * removed or reordered in one method has to be matched in the other and in PayloadBytes.
 */
using Unity.Netcode;
using UnityEngine;

namespace HDRender
{
    // One complete snapshot of every setting, in wire layout order.
    internal struct RenderSettings
    {
        // ---- Preset + features (bitfield 0) ----
        public Preset Preset;
        public bool HDResolution;
        public bool Posterize;
        public bool FilmGrain;
        public bool Chromatic;
        public bool DepthOfField;
        public bool SoftenFog;
        public bool SoftenFogIndoors;
        public bool Anisotropic;

        // ---- Strengths ----
        public int RenderScale;
        public int PosterizeStrength;
        public int FilmGrainStrength;
        public int ChromaticStrength;
        public int FogDensity;

        // ---- Rendering ----
        public AntiAliasing AA;
        public FogQuality FogQuality;
        public int ShadowDistance;
        public int SunShadowRes;
        public int LampShadowRes;
        public int MipLimit;
        public float LodBias;
        public EffectQuality Ssao;
        public EffectQuality Ssr;

        /// <summary>
        /// Byte count of what Write emits. There are six single bytes (preset, flag byte and four
        /// enums) and ten 4-byte values (nine ints and the LodBias float), so 6 + 40 = 46.
        /// </summary>
        private const int PayloadBytes = 1 + 1 + 4 + 4 + 4 + 4 + 4 + 1 + 1 + 4 + 4 + 4 + 4 + 4 + 1 + 1;

        public bool IsVanilla => Preset == Preset.Vanilla;

        public void Write(FastBufferWriter w)
        {
            // Bit i holds the i-th bool in declaration order, and TryRead tests the same
            // positions. For example, Posterize and FilmGrain on with the rest off gives
            // 0b0000_0110 = 6.
            byte bits = 0;
            if (HDResolution) bits |= 1 << 0;
            if (Posterize) bits |= 1 << 1;
            if (FilmGrain) bits |= 1 << 2;
            if (Chromatic) bits |= 1 << 3;
            if (DepthOfField) bits |= 1 << 4;
            if (SoftenFog) bits |= 1 << 5;
            if (SoftenFogIndoors) bits |= 1 << 6;
            if (Anisotropic) bits |= 1 << 7;

            // Each enum goes out as a single byte, so its underlying values must fit 0 to 255.
            // TryRead casts each byte back to the same enum.
            w.WriteValueSafe((byte)Preset);
            w.WriteValueSafe(bits);
            w.WriteValueSafe(RenderScale);
            w.WriteValueSafe(PosterizeStrength);
            w.WriteValueSafe(FilmGrainStrength);
            w.WriteValueSafe(ChromaticStrength);
            w.WriteValueSafe(FogDensity);
            w.WriteValueSafe((byte)AA);
            w.WriteValueSafe((byte)FogQuality);
            w.WriteValueSafe(ShadowDistance);
            w.WriteValueSafe(SunShadowRes);
            w.WriteValueSafe(LampShadowRes);
            w.WriteValueSafe(MipLimit);
            w.WriteValueSafe(LodBias);
            w.WriteValueSafe((byte)Ssao);
            w.WriteValueSafe((byte)Ssr);
        }

        // False = short or malformed packet.
        public static bool TryRead(FastBufferReader r, out RenderSettings s)
        {
            s = default;
            // A single length check covers all 46 bytes. A short packet fails here with s still
            // default, instead of being partly filled.
            if (!r.TryBeginRead(PayloadBytes))
                return false;
            r.ReadValueSafe(out byte preset);
            r.ReadValueSafe(out byte bits);
            r.ReadValueSafe(out int renderScale);
            r.ReadValueSafe(out int postStrength);
            r.ReadValueSafe(out int grainStrength);
            r.ReadValueSafe(out int chromStrength);
            r.ReadValueSafe(out int fogDensity);
            r.ReadValueSafe(out byte aa);
            r.ReadValueSafe(out byte fogQuality);
            r.ReadValueSafe(out int shadowDistance);
            r.ReadValueSafe(out int sunShadowRes);
            r.ReadValueSafe(out int lampShadowRes);
            r.ReadValueSafe(out int mipLimit);
            r.ReadValueSafe(out float lodBias);
            r.ReadValueSafe(out byte ssao);
            r.ReadValueSafe(out byte ssr);

            // Enum bytes above each enum's last value reject the whole packet rather than being
            // clamped, so no unmatched number is cast to an enum.
            if (preset > (byte)Preset.Custom || aa > (byte)AntiAliasing.TAA || fogQuality > (byte)FogQuality.High
                || ssao > (byte)EffectQuality.High || ssr > (byte)EffectQuality.High)
                return false;

            // Numbers are clamped rather than rejected, so a RenderScale of 250 becomes 200 and a
            // FogDensity of 10 becomes 25. LodBias is checked for NaN and infinity first and falls
            // back to 1, because Mathf.Clamp passes NaN through unchanged.
            s = new RenderSettings
            {
                Preset = (Preset)preset,
                HDResolution = (bits & (1 << 0)) != 0,
                Posterize = (bits & (1 << 1)) != 0,
                FilmGrain = (bits & (1 << 2)) != 0,
                Chromatic = (bits & (1 << 3)) != 0,
                DepthOfField = (bits & (1 << 4)) != 0,
                SoftenFog = (bits & (1 << 5)) != 0,
                SoftenFogIndoors = (bits & (1 << 6)) != 0,
                Anisotropic = (bits & (1 << 7)) != 0,
                RenderScale = Mathf.Clamp(renderScale, 50, 200),
                PosterizeStrength = Mathf.Clamp(postStrength, 0, 100),
                FilmGrainStrength = Mathf.Clamp(grainStrength, 0, 100),
                ChromaticStrength = Mathf.Clamp(chromStrength, 0, 100),
                FogDensity = Mathf.Clamp(fogDensity, 25, 100),
                AA = (AntiAliasing)aa,
                FogQuality = (FogQuality)fogQuality,
                ShadowDistance = Mathf.Clamp(shadowDistance, 50, 300),
                SunShadowRes = Mathf.Clamp(sunShadowRes, 1, 4),
                LampShadowRes = Mathf.Clamp(lampShadowRes, 1, 4),
                MipLimit = Mathf.Clamp(mipLimit, -1, 3),
                LodBias = (float.IsNaN(lodBias) || float.IsInfinity(lodBias)) ? 1f : Mathf.Clamp(lodBias, 0.5f, 4f),
                Ssao = (EffectQuality)ssao,
                Ssr = (EffectQuality)ssr,
            };
            return true;
        }
    }
}
