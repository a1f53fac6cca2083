/*
 * Caches painted textures and sprites as gzip files in Dir, one file per tag and name, so a later
 * start can rebuild them instead of repainting. Save calls capture the exact bytes of an
 * uncompressed texture, reading locked textures back from the GPU. They write those bytes with the
 * format, the sampler settings and optional sprite geometry. Load calls read the same fields in
 * the same order and return null on any miss or mismatch, which leaves the caller to paint.
 * Loaded, Saved and Unsaved count the outcomes for Stats.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Renreren.Shared
{
    /// <summary>
    /// The disk texture cache. A hit rebuilds the texture and its sprite out of one read instead
    /// of painting it again at start. All failures drop back to painting; no Dir means off.
    /// </summary>
    internal static class TextureDisk
    {
        private const int Magic = 0x58455443;  // "CTEX" on disk
        private const int Version = 1;

        /// <summary>
        /// Null or empty turns the whole cache off: loads return null, saves do nothing and Prune
        /// removes nothing.
        /// </summary>
        public static string Dir;
        public static int Loaded, Saved, Unsaved;
        public static string Stats => $"disk textures {Loaded} loaded, {Saved} saved, {Unsaved} not cacheable";

        private static bool On => !string.IsNullOrEmpty(Dir);

        private static string PathFor(string tag, string name)
        {
            var safe = new StringBuilder(name.Length);
            // Every character other than letters, digits, '_', '-' and '.' becomes '_', so tag
            // plus name "Iron Sword(1)" maps to tag_Iron_Sword_1_.tex.
            foreach (char c in name) safe.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' ? c : '_');
            return Path.Combine(Dir, tag + "_" + safe + ".tex");
        }

        /// <summary>Delete every file in the cache folder except the .tex entries whose tag is kept.</summary>
        public static int Prune(params string[] keepTags)
        {
            if (!On || !Directory.Exists(Dir)) return 0;
            int removed = 0;
            foreach (var f in Directory.GetFiles(Dir))
            {
                var fn = Path.GetFileName(f);
                // A file survives only if it ends in .tex and starts with a kept tag followed by
                // '_'; leftover .tmp files and other tags are deleted. A delete that throws is
                // skipped and not counted.
                if (fn.EndsWith(".tex", StringComparison.Ordinal) && Array.Exists(keepTags, t => fn.StartsWith(t + "_", StringComparison.Ordinal))) continue;
                try { File.Delete(f); removed++; } catch (Exception) { }
            }
            return removed;
        }

        public static Texture2D LoadTexture(string tag, string name)
        {
            // The sprite block, if the file has one, is ignored here.
            return On && Read(PathFor(tag, name), out var tex, out _) ? tex : null;
        }

        public static void SaveTexture(string tag, string name, Texture2D tex)
        {
            Write(tag, name, tex, null);
        }

        /// <summary>Sprite and texture together: the sprite references the texture object, so the two are rebuilt as a pair.</summary>
        public static Sprite LoadSprite(string tag, string name)
        {
            // A file written by SaveTexture has no sprite block, so this returns null for it.
            if (!On || !Read(PathFor(tag, name), out var tex, out var info)) return null;
            if (info == null) { UnityEngine.Object.Destroy(tex); Loaded--; return null; }
            var s = Sprite.Create(tex, info.Value.Rect, info.Value.Pivot, info.Value.PixelsPerUnit);
            s.name = name;
            return s;
        }

        public static void SaveSprite(string tag, string name, Sprite s)
        {
            if (!s || !s.texture) return;
            var r = s.rect;
            // Sprite.pivot is in pixels, while Sprite.Create takes a pivot relative to the rect,
            // so the pivot is stored divided by the rect size: a 64×32 rect with pivot (32, 16)
            // stores (0.5, 0.5).
            Write(tag, name, s.texture, new SpriteInfo { Rect = r, Pivot = new Vector2(s.pivot.x / r.width, s.pivot.y / r.height), PixelsPerUnit = s.pixelsPerUnit });
        }

        private static void Write(string tag, string name, Texture2D tex, SpriteInfo? sprite)
        {
            if (!On || !tex) return;
            byte[] raw = RawData(tex);
            if (raw == null) { Unsaved++; return; }  // compressed, or no read-back for a locked texture
            var file = PathFor(tag, name);
            // The file is written under a random temporary name and moved into place only after
            // the streams close, so a failed write never leaves a partial .tex under the real
            // name. File.Move does not overwrite, hence the delete just before it.
            var tmp = file + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                Directory.CreateDirectory(Dir);
                using (var fs = File.Create(tmp))
                using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
                using (var w = new BinaryWriter(gz))
                {
                    // This field order is the file format, and Read consumes exactly the same
                    // sequence, so a change here needs the matching change there and a new
                    // Version.
                    w.Write(Magic);
                    w.Write(Version);
                    w.Write(tex.width);
                    w.Write(tex.height);
                    w.Write((int)tex.graphicsFormat);
                    w.Write(tex.mipmapCount);
                    w.Write((int)tex.filterMode);
                    w.Write((int)tex.wrapModeU);
                    w.Write((int)tex.wrapModeV);
                    w.Write(tex.anisoLevel);
                    w.Write(tex.isReadable);
                    w.Write(sprite != null);
                    if (sprite != null)
                    {
                        var i = sprite.Value;
                        w.Write(i.Rect.x); w.Write(i.Rect.y); w.Write(i.Rect.width); w.Write(i.Rect.height);
                        w.Write(i.Pivot.x); w.Write(i.Pivot.y);
                        w.Write(i.PixelsPerUnit);
                    }
                    w.Write(raw.Length);
                    w.Write(raw);
                }
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                Saved++;
            }
            catch (Exception)
            {
                // Any I/O failure counts as not cached and removes the temporary file; the
                // exception is swallowed.
                Unsaved++;
                try { File.Delete(tmp); } catch (Exception) { }
            }
        }

        /// <summary>In-session proof that a locked sRGB texture with mips reads back byte for byte. A failure says plainly that this GPU/engine combination cannot be cached.</summary>
        public static string SelfTest()
        {
            var probe = new Texture2D(8, 8, TextureFormat.RGBA32, true);
            try
            {
                var px = new Color32[64];
                for (int i = 0; i < 64; i++) px[i] = new Color32((byte)(i * 4), (byte)(255 - i * 3), (byte)(i * 37 % 256), (byte)(128 + i));
                probe.SetPixels32(px);
                probe.Apply();
                // Captured while the texture is still readable. Apply() has built the mip chain,
                // so this is the full CPU layout, mips included, that the GPU read-back must
                // equal.
                var expect = probe.GetRawTextureData();
                probe.Apply(false, true);  // mirror the locked texture exactly: readable turned off
                // With the CPU copy dropped, RawData has to take the GPU read-back path.
                var got = RawData(probe);
                if (got == null) return "texture disk self-test: FAIL (no GPU read-back; locked textures will be painted every start)";
                if (got.Length != expect.Length) return $"texture disk self-test: FAIL (read back {got.Length} bytes, expected {expect.Length})";
                for (int i = 0; i < got.Length; i++)
                    if (got[i] != expect[i]) return $"texture disk self-test: FAIL (byte {i}: {got[i]} instead of {expect[i]})";
                return $"texture disk self-test: PASS ({got.Length} bytes, sRGB with mips, exact)";
            }
            finally { UnityEngine.Object.Destroy(probe); }
        }

        /// <summary>The exact byte layout of an uncompressed texture, mips included. Compressed formats are not cached.</summary>
        private static byte[] RawData(Texture2D tex)
        {
            if (GraphicsFormatUtility.IsCompressedFormat(tex.graphicsFormat)) return null;
            if (tex.isReadable) return tex.GetRawTextureData();
            if (!SystemInfo.supportsAsyncGPUReadback) return null;  // no way to read a locked texture back
            var all = new System.Collections.Generic.List<byte>();
            // Mips are read one at a time, largest first, and appended in that order, giving the
            // same layout GetRawTextureData gives for a readable texture. WaitForCompletion blocks
            // until each request is done, and one failed mip abandons the whole texture.
            for (int mip = 0; mip < tex.mipmapCount; mip++)
            {
                var request = AsyncGPUReadback.Request(tex, mip);
                request.WaitForCompletion();
                if (request.hasError) return null;
                all.AddRange(request.GetData<byte>(0).ToArray());
            }
            return all.ToArray();
        }

        private static bool Read(string file, out Texture2D tex, out SpriteInfo? sprite)
        {
            tex = null;
            sprite = null;
            if (!File.Exists(file)) return false;
            try
            {
                using (var fs = File.OpenRead(file))
                using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                using (var r = new BinaryReader(gz))
                {
                    // A wrong magic or version reads as a miss. A truncated stream throws inside
                    // the BinaryReader and lands in the catch.
                    if (r.ReadInt32() != Magic || r.ReadInt32() != Version) return false;
                    int width = r.ReadInt32(), height = r.ReadInt32();
                    var fmt = (GraphicsFormat)r.ReadInt32();
                    int mips = r.ReadInt32();
                    var filter = (FilterMode)r.ReadInt32();
                    var wrapU = (TextureWrapMode)r.ReadInt32();
                    var wrapV = (TextureWrapMode)r.ReadInt32();
                    int aniso = r.ReadInt32();
                    bool readable = r.ReadBoolean();
                    if (r.ReadBoolean())
                        sprite = new SpriteInfo { Rect = new Rect(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Pivot = new Vector2(r.ReadSingle(), r.ReadSingle()), PixelsPerUnit = r.ReadSingle() };
                    var raw = r.ReadBytes(r.ReadInt32());
                    // MipChain is requested only when the saved texture had more than one mip, so
                    // the texture's layout matches the bytes captured for it.
                    var w = new Texture2D(width, height, fmt, mips, mips > 1 ? TextureCreationFlags.MipChain : TextureCreationFlags.None);
                    w.filterMode = filter;
                    w.wrapModeU = wrapU;
                    w.wrapModeV = wrapV;
                    w.anisoLevel = aniso;
                    tex = w;
                    tex.LoadRawTextureData(raw);
                    // The raw data already holds every mip, so the mips are not rebuilt. A texture
                    // saved as locked is made non-readable again, which drops its CPU copy.
                    tex.Apply(false, !readable);
                    Loaded++;
                    return true;
                }
            }
            catch (Exception)
            {
                // A texture created before the failure is destroyed, so a half-loaded one is never
                // returned.
                if (tex) UnityEngine.Object.Destroy(tex);
                tex = null;
                return false;
            }
        }

        private struct SpriteInfo
        {
            public Rect Rect;
            public Vector2 Pivot;
            public float PixelsPerUnit;
        }
    }
}
