// Stand-in for UnityEngine.Texture, Texture2D and their enums (pixels held in memory, mips included).
using System;
using UnityEngine.Experimental.Rendering;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("UnityEngine.ImageConversionModule")]

namespace UnityEngine
{
    /// <summary>
    /// Texture keeps one byte array holding every mip level back to back from level 0, sized by
    /// LevelOffset at the mip count. Read and Write turn a pixel index into bytes in the format's
    /// own order. Texture2D checks that it is readable before each pixel access. Apply and
    /// ReadPixels can rebuild the lower levels by 2x2 averaging, and Blit resamples through
    /// CopyFrom.
    /// </summary>
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    // Shared by Texture2D and RenderTexture: width x height pixels in a byte layout per format, mip levels one after another.
    public class Texture : Object
    {
        internal int _width, _height, _mips = 1, _bpp = 4;
        internal TextureFormat _format = TextureFormat.RGBA32;
        internal bool _linear;
        internal byte[] _data = new byte[0];

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public int mipmapCount => _mips;
        public virtual bool isReadable => true;

        public GraphicsFormat graphicsFormat => _format switch
        {
            TextureFormat.RGB24 => _linear ? GraphicsFormat.R8G8B8_UNorm : GraphicsFormat.R8G8B8_SRGB,
            TextureFormat.Alpha8 => GraphicsFormat.R8_UNorm,
            TextureFormat.ARGB32 => _linear ? GraphicsFormat.B8G8R8A8_UNorm : GraphicsFormat.B8G8R8A8_SRGB,
            _ => _linear ? GraphicsFormat.R8G8B8A8_UNorm : GraphicsFormat.R8G8B8A8_SRGB,
        };

        internal static int BytesPerPixel(TextureFormat f) => f switch { TextureFormat.RGB24 => 3, TextureFormat.Alpha8 => 1, _ => 4 };
        internal static int MaxMips(int w, int h) { int n = 1; while (w > 1 || h > 1) { w = Math.Max(1, w >> 1); h = Math.Max(1, h >> 1); n++; } return n; }

        internal void Allocate(int w, int h, TextureFormat f, int mips, bool linear)
        {
            if (w <= 0 || h <= 0) throw new ArgumentException($"Texture has out of range width / height ({w} x {h})");
            _width = w; _height = h; _format = f; _bpp = BytesPerPixel(f); _linear = linear;
            _mips = Math.Clamp(mips, 1, MaxMips(w, h));
            _data = new byte[LevelOffset(_mips)];
        }

        internal int LevelWidth(int mip) => Math.Max(1, _width >> mip);
        internal int LevelHeight(int mip) => Math.Max(1, _height >> mip);
        internal int LevelOffset(int mip) { int o = 0; for (int m = 0; m < mip; m++) o += LevelWidth(m) * LevelHeight(m) * _bpp; return o; }
        internal int LevelSize(int mip) => LevelWidth(mip) * LevelHeight(mip) * _bpp;

        internal Color32 Read(int index, int mip = 0)
        {
            int o = LevelOffset(mip) + index * _bpp;
            switch (_format)
            {
                case TextureFormat.RGB24: return new Color32(_data[o], _data[o + 1], _data[o + 2], 255);
                case TextureFormat.Alpha8: return new Color32(255, 255, 255, _data[o]);
                case TextureFormat.ARGB32: return new Color32(_data[o + 1], _data[o + 2], _data[o + 3], _data[o]);
                default: return new Color32(_data[o], _data[o + 1], _data[o + 2], _data[o + 3]);
            }
        }

        internal void Write(int index, Color32 c, int mip = 0)
        {
            int o = LevelOffset(mip) + index * _bpp;
            switch (_format)
            {
                case TextureFormat.RGB24: _data[o] = c.r; _data[o + 1] = c.g; _data[o + 2] = c.b; break;
                case TextureFormat.Alpha8: _data[o] = c.a; break;
                case TextureFormat.ARGB32: _data[o] = c.a; _data[o + 1] = c.r; _data[o + 2] = c.g; _data[o + 3] = c.b; break;
                default: _data[o] = c.r; _data[o + 1] = c.g; _data[o + 2] = c.b; _data[o + 3] = c.a; break;
            }
        }

        // Bilinear read of level 0 at normalised coordinates, clamped at the edges (used by blits).
        internal Color SampleClamped(float u, float v)
        {
            float fx = u * _width - 0.5f, fy = v * _height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color At(int x, int y) => Read(Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1));
            Color a = Color.Lerp(At(x0, y0), At(x0 + 1, y0), tx), b = Color.Lerp(At(x0, y0 + 1), At(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        // Copies another texture's level 0 into this one's, resampling when the sizes differ.
        internal void CopyFrom(Texture src)
        {
            int n = _width * _height;
            if (src._width == _width && src._height == _height)
                for (int i = 0; i < n; i++) Write(i, src.Read(i));
            else
                for (int y = 0; y < _height; y++)
                    for (int x = 0; x < _width; x++)
                        Write(y * _width + x, src.SampleClamped((x + 0.5f) / _width, (y + 0.5f) / _height));
        }

        // Each level is the 2x2 box average of the level above it.
        internal void BuildMips()
        {
            for (int m = 1; m < _mips; m++)
            {
                int pw = LevelWidth(m - 1), ph = LevelHeight(m - 1), w = LevelWidth(m), h = LevelHeight(m);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int r = 0, g = 0, b = 0, a = 0, k = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                int sx = Math.Min(pw - 1, x * 2 + dx), sy = Math.Min(ph - 1, y * 2 + dy);
                                Color32 c = Read(sy * pw + sx, m - 1);
                                r += c.r; g += c.g; b += c.b; a += c.a; k++;
                            }
                        Write(y * w + x, new Color32((byte)((r + k / 2) / k), (byte)((g + k / 2) / k), (byte)((b + k / 2) / k), (byte)((a + k / 2) / k)), m);
                    }
            }
        }
    }

    public enum TextureCreationFlags { None = 0, MipChain = 1 }

    public class Texture2D : Texture
    {
        bool _readable = true;
        static Texture2D _white, _black;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            name = "";
            Allocate(width, height, textureFormat, mipChain ? MaxMips(width, height) : 1, linear);
        }
        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            name = "";
            TextureFormat f = GraphicsFormatUtility.ToTextureFormat(format, out bool linear)
                ?? throw new ArgumentException($"Texture format {format} is not held by this stand-in");
            Allocate(width, height, f, (flags & TextureCreationFlags.MipChain) != 0 ? mipCount : 1, linear);
        }

        public TextureFormat format => _format;
        public override bool isReadable => _readable;

        public static Texture2D whiteTexture => _white ? _white : _white = Filled("UnityWhite", new Color32(255, 255, 255, 255));
        public static Texture2D blackTexture => _black ? _black : _black = Filled("UnityBlack", new Color32(0, 0, 0, 255));
        static Texture2D Filled(string name, Color32 c)
        {
            var t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            for (int i = 0; i < 16; i++) t.Write(i, c);
            return t;
        }

        void CheckReadable()
        {
            // This stub throws InvalidOperationException, where Unity throws UnityException.
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
        }

        internal void Reinit(int w, int h, TextureFormat f, bool mips)
        {
            Allocate(w, h, f, mips ? MaxMips(w, h) : 1, _linear);
            _readable = true;
        }

        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            // Out-of-range coordinates are ignored here, unlike Unity, which clamps or repeats
            // them according to the wrap mode.
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            Write(y * _width + x, color);
        }

        public Color[] GetPixels()
        {
            CheckReadable();
            var px = new Color[_width * _height];
            for (int i = 0; i < px.Length; i++) px[i] = Read(i);
            return px;
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            var px = new Color32[_width * _height];
            for (int i = 0; i < px.Length; i++) px[i] = Read(i);
            return px;
        }

        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < _width * _height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _width * _height; i++) Write(i, colors[i]);
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < _width * _height) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < _width * _height; i++) Write(i, colors[i]);
        }

        public byte[] GetRawTextureData()
        {
            CheckReadable();
            return (byte[])_data.Clone();
        }

        public void LoadRawTextureData(byte[] data)
        {
            CheckReadable();
            if (data == null || data.Length < _data.Length) throw new InvalidOperationException("LoadRawTextureData: not enough data provided (will result in overread).");
            Array.Copy(data, _data, _data.Length);
        }

        // Raw bytes in the texture's own layout into one mip level.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
        {
            CheckReadable();
            if (!(data is byte[] bytes)) throw new ArgumentException("SetPixelData takes bytes here");
            if (mipLevel < 0 || mipLevel >= _mips) throw new ArgumentException($"SetPixelData: mip level {mipLevel} is out of range");
            int size = LevelSize(mipLevel);
            if (bytes.Length - sourceDataStartIndex < size) throw new ArgumentException($"SetPixelData: {bytes.Length - sourceDataStartIndex} bytes given, {size} needed for mip {mipLevel}");
            Array.Copy(bytes, sourceDataStartIndex, _data, LevelOffset(mipLevel), size);
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            CheckReadable();
            if (updateMipmaps) BuildMips();
            if (makeNoLongerReadable) _readable = false;
        }

        // No block compressor here: the pixels stay as they are, in their own format.
        public void Compress(bool highQuality) => CheckReadable();

        // Copies a block of the active render target (nothing when none is active) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            // With no active target nothing is copied, unlike Unity, which then reads from the
            // screen.
            if (rt == null) return;
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt._width || sy >= rt._height || dx < 0 || dy < 0 || dx >= _width || dy >= _height) continue;
                    Write(dy * _width + dx, rt.Read(sy * rt._width + sx));
                }
            if (recalculateMipMaps) BuildMips();
        }
    }
}
