// Stand-in for the UnityEngine.Rendering and UnityEngine.Experimental.Rendering enums and helpers that src/ uses, and Unity.Collections.NativeArray.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Read-back copies a mip level's bytes at the moment it is requested. The format mapping knows
    /// only the plain 8-bit layouts that Texture stores.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Vulkan = 21 }
    public enum RenderQueue { Geometry = 2000, AlphaTest = 2450, Transparent = 3000 }
    public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, Texture = 4, Int = 5 }

    // GPU read-back of one mip level of a texture; the stand-in's texture memory answers at once.
    public struct AsyncGPUReadbackRequest
    {
        internal byte[] _bytes;
        public bool hasError => _bytes == null;
        public void WaitForCompletion() { }
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (typeof(T) != typeof(byte)) throw new NotSupportedException("only byte read-back is held");
            return new NativeArray<T>((T[])(object)(byte[])_bytes.Clone());
        }
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0)
        {
            if (src == null || mipIndex < 0 || mipIndex >= src._mips) return new AsyncGPUReadbackRequest();
            var bytes = new byte[src.LevelSize(mipIndex)];
            Array.Copy(src._data, src.LevelOffset(mipIndex), bytes, 0, bytes.Length);
            return new AsyncGPUReadbackRequest { _bytes = bytes };
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8_UNorm = 5, R8G8B8_SRGB = 22, R8G8B8_UNorm = 23, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4, B8G8R8A8_SRGB = 88, B8G8R8A8_UNorm = 87 }

    public static class GraphicsFormatUtility
    {
        // The stand-in keeps pixels in plain 8-bit layouts only; any other format counts as block-compressed.
        public static bool IsCompressedFormat(GraphicsFormat format) => ToTextureFormat(format, out _) == null;

        internal static TextureFormat? ToTextureFormat(GraphicsFormat f, out bool linear)
        {
            linear = f == GraphicsFormat.R8G8B8_UNorm || f == GraphicsFormat.R8G8B8A8_UNorm || f == GraphicsFormat.B8G8R8A8_UNorm || f == GraphicsFormat.R8_UNorm;
            switch (f)
            {
                case GraphicsFormat.R8G8B8_SRGB: case GraphicsFormat.R8G8B8_UNorm: return TextureFormat.RGB24;
                case GraphicsFormat.R8G8B8A8_SRGB: case GraphicsFormat.R8G8B8A8_UNorm: return TextureFormat.RGBA32;
                case GraphicsFormat.B8G8R8A8_SRGB: case GraphicsFormat.B8G8R8A8_UNorm: return TextureFormat.ARGB32;
                case GraphicsFormat.R8_UNorm: return TextureFormat.Alpha8;
                default: return null;
            }
        }
    }
}

namespace Unity.Collections
{
    // Stand-in for Unity.Collections.NativeArray<T>: here a managed array.
    public struct NativeArray<T> where T : struct
    {
        /// <summary>
        /// This managed wrapper has no Dispose, unlike Unity's NativeArray, which must be disposed.
        /// </summary>
        readonly T[] _items;
        internal NativeArray(T[] items) { _items = items; }
        public int Length => _items?.Length ?? 0;
        /// <summary>
        /// The indexer is read-only here, unlike Unity's NativeArray, whose indexer can also be
        /// set.
        /// </summary>
        public T this[int index] => _items[index];
        public T[] ToArray() => (T[])_items.Clone();
    }
}
