// Stand-in for UnityEngine.Screen, Cursor and SystemInfo.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => EngineLoop.Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        // The stand-in's graphics device reads textures back (AsyncGPUReadback); a headless server has none.
        public static bool supportsAsyncGPUReadback => !EngineLoop.Headless;
    }
}
