// Stand-in for Unity's High Definition Render Pipeline types the plug-in touches: the decal projector keeps its
// settings; a camera's frame settings are the defaults (decal layers only where the pipeline asset supports
// them) with the camera's own overrides on top.
namespace UnityEngine.Rendering.HighDefinition
{
    [System.Flags]
    public enum DecalLayerEnum { Nothing = 0, DecalLayerDefault = 1, DecalLayer1 = 2, DecalLayer2 = 4, DecalLayer3 = 8, DecalLayer4 = 16, DecalLayer5 = 32, DecalLayer6 = 64, DecalLayer7 = 128, Everything = 255 }

    public enum FrameSettingsField { None = -1, Decals = 12, DecalLayers = 96 }

    public partial class DecalProjector : Behaviour
    {
        public Material material;
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Vector3 pivot;
        public DecalLayerEnum decalLayerMask = DecalLayerEnum.DecalLayerDefault;
        public float fadeFactor = 1f;
        public float drawDistance = 1000f;
        public Vector2 uvScale = Vector2.one;
        public Vector2 uvBias;
    }

    public struct BitArray128
    {
        ulong low, high;
        public bool this[uint index]
        {
            get => index < 64 ? (low & (1ul << (int)index)) != 0 : (high & (1ul << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) low = value ? low | (1ul << (int)index) : low & ~(1ul << (int)index);
                else high = value ? high | (1ul << (int)(index - 64)) : high & ~(1ul << (int)(index - 64));
            }
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        internal BitArray128 bitDatas;
        public bool IsEnabled(FrameSettingsField field) => bitDatas[(uint)field];
        public void SetEnabled(FrameSettingsField field, bool value) => bitDatas[(uint)field] = value;
    }

    public struct RenderPipelineSettings
    {
        public bool supportDecals;
        public bool supportDecalLayers;
    }

    public partial class HDRenderPipelineAsset : RenderPipelineAsset
    {
        public RenderPipelineSettings currentPlatformRenderPipelineSettings = new RenderPipelineSettings { supportDecals = true };
    }

    public partial class HDAdditionalCameraData : MonoBehaviour
    {
        public bool customRenderingSettings;
        public FrameSettings renderingPathCustomFrameSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
    }

    public partial class HDCamera
    {
        public Camera camera { get; private set; }

        /// <summary>The settings this camera renders with now.</summary>
        public FrameSettings frameSettings
        {
            get
            {
                var settings = (GraphicsSettings.currentRenderPipeline as HDRenderPipelineAsset)?.currentPlatformRenderPipelineSettings ?? default;
                var result = new FrameSettings();
                result.SetEnabled(FrameSettingsField.Decals, settings.supportDecals);
                result.SetEnabled(FrameSettingsField.DecalLayers, settings.supportDecalLayers);
                var data = camera.GetComponent<HDAdditionalCameraData>();
                if (data != null && data.customRenderingSettings)
                    foreach (var f in new[] { FrameSettingsField.Decals, FrameSettingsField.DecalLayers })
                        if (data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f])
                            result.SetEnabled(f, data.renderingPathCustomFrameSettings.IsEnabled(f) && (f != FrameSettingsField.DecalLayers || settings.supportDecalLayers));
                return result;
            }
        }

        /// <summary>
        /// Unlike HDRP, which keeps one HDCamera per camera and returns that same instance on later
        /// calls, this stub builds a new HDCamera on every call, so nothing set on one result
        /// carries over to the next.
        /// </summary>
        public static HDCamera GetOrCreate(Camera camera) => new HDCamera { camera = camera };
    }
}
