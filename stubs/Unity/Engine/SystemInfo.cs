// Stand-in for the engine's SystemInfo: the machine's facts come from .NET; there is no graphics
// device (type Null), so no compute, ray tracing or compressed texture formats are supported.
using System;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum DeviceType { Unknown = 0, Handheld = 1, Console = 2, Desktop = 3 }

    public static class SystemInfo
    {
        public const string unsupportedIdentifier = "n/a";

        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Unity Technologies";
        public static int graphicsDeviceVendorID => 0;
        public static int graphicsDeviceID => 0;
        public static string graphicsDeviceVersion => "NULL 1.0 [1.0]";
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;
        public static bool graphicsMultiThreaded => false;
        public static bool graphicsUVStartsAtTop => false;
        public static int maxTextureSize => 16384;
        public static int maxCubemapSize => 16384;
        public static int maxTexture3DSize => 2048;
        public static int maxComputeBufferInputsVertex => 0;
        public static bool supportsComputeShaders => false;
        public static bool supportsRayTracing => false;
        public static bool supportsRayTracingShaders => false;
        public static bool supportsInlineRayTracing => false;
        public static bool supports3DTextures => true;
        public static bool supports2DArrayTextures => true;
        public static bool supportsAsyncGPUReadback => false;
        public static bool supportsInstancing => false;
        public static bool supportsShadows => false;
        public static bool supportsMotionVectors => false;
        public static NPOTSupport npotSupport => NPOTSupport.Full;
        public static int supportedRenderTargetCount => 8;

        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>
        /// Always 0 in this stub; Unity reports the processor frequency in MHz.
        /// </summary>
        public static int processorFrequency => 0;
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static string operatingSystem => System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        public static OperatingSystemFamily operatingSystemFamily =>
            OperatingSystem.IsWindows() ? OperatingSystemFamily.Windows : OperatingSystem.IsMacOS() ? OperatingSystemFamily.MacOSX
            : OperatingSystem.IsLinux() ? OperatingSystemFamily.Linux : OperatingSystemFamily.Other;
        public static string deviceName => Environment.MachineName;
        public static string deviceModel => "PC";
        public static DeviceType deviceType => DeviceType.Desktop;
        /// <summary>
        /// Always "n/a" in this stub; on desktop platforms Unity returns an identifier for the
        /// device.
        /// </summary>
        public static string deviceUniqueIdentifier => unsupportedIdentifier;
        public static bool supportsAudio => true;

        public static bool SupportsTextureFormat(TextureFormat format) => !TexelCodec.IsCompressed(format);
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
        public static bool IsFormatSupported(GraphicsFormat format, FormatUsage usage) => format != GraphicsFormat.None && !TexelCodec.IsCompressed(TexelCodec.FromGraphicsFormat(format));
    }

    public enum OperatingSystemFamily { Other = 0, MacOSX = 1, Windows = 2, Linux = 3 }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGL2 = 0, Direct3D9 = 1, Direct3D11 = 2, PlayStation3 = 3, Null = 4, Xbox360 = 6, OpenGLES2 = 8, OpenGLES3 = 11,
        PlayStationVita = 12, PlayStation4 = 13, XboxOne = 14, PlayStationMobile = 15, Metal = 16, OpenGLCore = 17,
        Direct3D12 = 18, N3DS = 19, Vulkan = 21, Switch = 22, XboxOneD3D12 = 23, GameCoreXboxOne = 24, GameCoreXboxSeries = 25,
        PlayStation5 = 26, PlayStation5NGGC = 27, WebGPU = 28,
    }
}
