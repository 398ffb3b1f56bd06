/*
 * Stand-in for Unity's Rendering core and the High Definition Render Pipeline: volumes and their
 * profiles, the volume stack each camera refills every frame, the volume components HDRender
 * scales, camera and light data, custom passes and the pipeline asset's shadow limits. The stack
 * is refilled from the scene's authored volume values, blended by weight in priority order, in
 * HDCamera.UpdateVolumeAndPhysicalParameters, the method HDRender's postfix follows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine.Rendering
{
    public abstract class VolumeParameter
    {
        public bool overrideState;
        internal abstract void Reset();
        internal abstract void Blend(VolumeParameter from, float weight);
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        private readonly T _default;
        public T value;

        public VolumeParameter(T value, bool overrideState = false)
        {
            this.value = _default = value;
            this.overrideState = overrideState;
        }

        internal override void Reset() => value = _default;

        // Floats are interpolated by the volume's weight; other values switch at any weight.
        internal override void Blend(VolumeParameter from, float weight)
        {
            var f = (VolumeParameter<T>)from;
            if (!f.overrideState || weight <= 0f) return;
            value = value is float a && f.value is float b ? (T)(object)(a + (b - a) * Math.Min(weight, 1f)) : f.value;
        }
    }

    public abstract class VolumeComponent
    {
        // Each component type's parameter fields, looked up once: the stack is refilled every frame.
        private static readonly Dictionary<Type, FieldInfo[]> _fields = new();

        internal VolumeParameter[] parameters
        {
            get
            {
                Type t = GetType();
                if (!_fields.TryGetValue(t, out FieldInfo[] fields))
                    _fields[t] = fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .Where(f => typeof(VolumeParameter).IsAssignableFrom(f.FieldType)).ToArray();
                return Array.ConvertAll(fields, f => (VolumeParameter)f.GetValue(this));
            }
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new();

        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var c = new T();
            foreach (var p in c.parameters) p.overrideState = overrides;
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    public class VolumeStack
    {
        // One instance of every volume component type, as in HDRP.
        internal readonly Dictionary<Type, VolumeComponent> components = typeof(VolumeComponent).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(VolumeComponent)) && !t.IsAbstract)
            .ToDictionary(t => t, t => (VolumeComponent)Activator.CreateInstance(t));

        public T GetComponent<T>() where T : VolumeComponent => (T)components[typeof(T)];

        internal void Refill(IEnumerable<Volume> volumes)
        {
            foreach (var c in components.Values)
                foreach (var p in c.parameters) p.Reset();
            foreach (var v in volumes.Where(v => v.isActiveAndEnabled && v.sharedProfile != null).OrderBy(v => v.priority))
                foreach (var authored in v.sharedProfile.components)
                {
                    VolumeParameter[] to = components[authored.GetType()].parameters, from = authored.parameters;
                    for (int i = 0; i < to.Length; i++) to[i].Blend(from[i], v.weight);
                }
        }
    }

    public struct BitArray128
    {
        private ulong _lo, _hi;
        public bool this[uint index]
        {
            get => ((index < 64 ? _lo : _hi) & (1UL << (int)(index % 64))) != 0;
            set
            {
                ulong bit = 1UL << (int)(index % 64);
                if (index < 64) _lo = value ? _lo | bit : _lo & ~bit;
                else _hi = value ? _hi | bit : _hi & ~bit;
            }
        }
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDCamera
    {
        private static readonly Dictionary<Camera, HDCamera> _cameras = new();
        public Camera camera;
        public VolumeStack volumeStack { get; } = new();

        public static HDCamera GetOrCreate(Camera camera)
        {
            if (!_cameras.TryGetValue(camera, out HDCamera hd)) _cameras[camera] = hd = new HDCamera { camera = camera };
            return hd;
        }

        // Kept out of line so a Harmony postfix on it runs.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateVolumeAndPhysicalParameters() => volumeStack.Refill(Object.FindObjectsOfType<Volume>());
    }

    public enum DepthOfFieldMode { Off, UsePhysicalCamera, Manual }
    public enum FogControl { Balance, Manual }

    public class FilmGrain : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);
    }

    public class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(0f);
    }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> focusMode = new(DepthOfFieldMode.Off);
    }

    public class Fog : VolumeComponent
    {
        public VolumeParameter<bool> enabled = new(false);
        public VolumeParameter<float> meanFreePath = new(400f);
        public VolumeParameter<bool> enableVolumetricFog = new(false);
        public VolumeParameter<int> quality = new(1);
        public VolumeParameter<float> screenResolutionPercentage = new(12.5f);
        public VolumeParameter<int> volumeSliceCount = new(64);
        private VolumeParameter<FogControl> m_FogControlMode = new(FogControl.Balance);
        private VolumeParameter<float> m_VolumetricFogBudget = new(0.33f);
        private VolumeParameter<float> m_ResolutionDepthRatio = new(0.666f);

        public FogControl fogControlMode { get => m_FogControlMode.value; set => m_FogControlMode.value = value; }
        public float volumetricFogBudget { get => m_VolumetricFogBudget.value; set => m_VolumetricFogBudget.value = value; }
        public float resolutionDepthRatio { get => m_ResolutionDepthRatio.value; set => m_ResolutionDepthRatio.value = value; }
    }

    public class ScreenSpaceAmbientOcclusion : VolumeComponent
    {
        public VolumeParameter<int> quality = new(1);
    }

    public class ScreenSpaceReflection : VolumeComponent
    {
        public VolumeParameter<int> quality = new(1);
    }

    public class HDShadowSettings : VolumeComponent
    {
        public VolumeParameter<float> maxShadowDistance = new(500f);
    }

    public enum LODBiasMode { FromQualitySettings, ScaleQualitySettings, OverrideQualitySettings }
    public enum FrameSettingsField { LODBiasMode = 60, LODBias = 61 }

    public struct FrameSettings
    {
        public LODBiasMode lodBiasMode;
        public float lodBias;
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public class HDAdditionalCameraData : MonoBehaviour
    {
        public enum AntialiasingMode { None, FastApproximateAntialiasing, TemporalAntialiasing, SubpixelMorphologicalAntiAliasing }
        public enum SMAAQualityLevel { Low, Medium, High }
        public enum TAAQualityLevel { Low, Medium, High }

        public AntialiasingMode antialiasing;
        public SMAAQualityLevel SMAAQuality = SMAAQualityLevel.High;
        public TAAQualityLevel TAAQuality = TAAQualityLevel.Medium;
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings = new() { lodBias = 1f };
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public class CustomPass
    {
        public string name = "Custom Pass";
        public bool enabled = true;
    }

    public class FullScreenCustomPass : CustomPass
    {
        public Material fullscreenPassMaterial;
    }

    public class CustomPassVolume : MonoBehaviour
    {
        public List<CustomPass> customPasses = new();
    }

    public enum HDLightType { Spot, Directional, Point, Area }

    public class IntScalableSettingValue
    {
        public bool useOverride;
        public int @override;
        public int level;
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public HDLightType type { get; set; } = HDLightType.Point;
        public IntScalableSettingValue shadowResolution = new();

        public void SetShadowResolutionOverride(bool useOverride) => shadowResolution.useOverride = useOverride;
        public void SetShadowResolution(int resolution) => shadowResolution.@override = resolution;
        public void SetShadowResolutionLevel(int level) => shadowResolution.level = level;
    }

    public class IntScalableSetting
    {
        private readonly int[] _values;
        public IntScalableSetting(int[] values) => _values = values;

        public bool TryGet(int index, out int value)
        {
            bool ok = index >= 0 && index < _values.Length;
            value = ok ? _values[index] : 0;
            return ok;
        }
    }

    public struct HDShadowAtlasInitParams
    {
        public int shadowAtlasResolution;
    }

    public struct HDShadowInitParameters
    {
        public int maxDirectionalShadowMapResolution, maxPunctualShadowMapResolution;
        public HDShadowAtlasInitParams punctualLightShadowAtlas;
        public IntScalableSetting shadowResolutionDirectional, shadowResolutionPunctual;
    }

    public struct RenderPipelineSettings
    {
        public HDShadowInitParameters hdShadowInitParams;
    }

    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings;
    }
}
