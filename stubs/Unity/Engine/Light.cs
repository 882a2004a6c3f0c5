// Stand-in for the engine's Light: every setting held, nothing lit.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4, Pyramid = 5, Box = 6, Tube = 7 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public enum LightmapBakeType { Realtime = 4, Baked = 2, Mixed = 1 }

    public enum LightShadowResolution { FromQualitySettings = -1, Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

    public enum LightShape { Cone = 0, Pyramid = 1, Box = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public LightShape shape { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public float colorTemperature { get; set; } = 6570f;
        public bool useColorTemperature { get; set; }
        public LightShadows shadows { get; set; } = LightShadows.None;
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public float shadowNormalBias { get; set; } = 0.4f;
        public float shadowNearPlane { get; set; } = 0.2f;
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
        public int shadowCustomResolution { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public LightmapBakeType lightmapBakeType { get; set; } = LightmapBakeType.Realtime;
        public int cullingMask { get; set; } = -1;
        public int renderingLayerMask { get; set; } = 1;
        public Texture cookie { get; set; }
        public float cookieSize { get; set; } = 10f;
        public Vector2 areaSize { get; set; } = Vector2.one;
        public bool useBoundingSphereOverride { get; set; }
        public Vector4 boundingSphereOverride { get; set; }
        public bool useViewFrustumForShadowCasterCull { get; set; } = true;
        public LightShadowCasterMode lightShadowCasterMode { get; set; }
        public bool isBaked => lightmapBakeType != LightmapBakeType.Realtime;
        public float[] layerShadowCullDistances { get; set; }

        /// <summary>
        /// Only six settings are restored, unlike Unity, whose Reset reverts every light setting to
        /// its default.
        /// </summary>
        public void Reset()
        {
            type = LightType.Point; color = Color.white; intensity = 1f; range = 10f; spotAngle = 30f; shadows = LightShadows.None;
        }

        public void SetLightDirty() { }
        public void AddCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
        public void RemoveCommandBuffer(LightEvent evt, CommandBuffer buffer) { }
        public void RemoveAllCommandBuffers() { }
    }


    public enum LightShadowCasterMode { Default = 0, NonLightmappedOnly = 1, Everything = 2 }
}

namespace UnityEngine.Rendering
{
    public enum LightEvent { BeforeShadowMap = 0, AfterShadowMap = 1, BeforeScreenspaceMask = 2, AfterScreenspaceMask = 3, BeforeShadowMapPass = 4, AfterShadowMapPass = 5 }
}
