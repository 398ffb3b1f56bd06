/*
 * The choices behind the preset, anti-aliasing, volumetric fog and SSAO/SSR settings. The order
 * of each is fixed: RenderSettings sends them as bytes and checks their upper limits, the menu
 * casts the preset row's index to Preset, and Look writes an EffectQuality minus one as the
 * volume's quality level.
 */
namespace HDRender
{
    internal enum Preset { Vanilla, HD, Ultra, Custom }

    internal enum AntiAliasing { Game, Off, FXAA, SMAA, TAA }

    internal enum FogQuality { Game, Medium, High }

    internal enum EffectQuality { Game, Low, Medium, High }
}
