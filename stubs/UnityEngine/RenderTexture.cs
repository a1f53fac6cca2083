// Stand-in for UnityEngine.RenderTexture (a render target whose pixels are held in memory), Sprite, GL and Graphics (nothing drawn; Blit copies).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Render targets keep their pixels in Texture's byte store. GetTemporary reuses a pooled
    /// target only on an exact match of size, depth, format and linear flag. Pooled targets are
    /// never freed, unlike Unity, which destroys temporaries left unused for a few frames.
    /// </summary>
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class RenderTexture : Texture
    {
        static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            name = "";
            this.depth = depth;
            this.format = format;
            // Default counts as sRGB here, unlike Unity, where Default follows the project's
            // colour space.
            Allocate(width, height, TextureFormat.ARGB32, 1, readWrite == RenderTextureReadWrite.Linear);
        }

        public static RenderTexture active { get; set; }

        public int depth { get; set; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        public bool sRGB => !_linear;
        public override bool isReadable => false;

        public bool Create() => true;
        // Drops the target's contents: it reads back as cleared.
        public void Release() => System.Array.Clear(_data, 0, _data.Length);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            lock (Pool)
                for (int i = 0; i < Pool.Count; i++)
                {
                    var rt = Pool[i];
                    if (rt != null && rt.width == width && rt.height == height && rt.depth == depthBuffer && rt.format == format && rt._linear == (readWrite == RenderTextureReadWrite.Linear))
                    { Pool.RemoveAt(i); return rt; }
                }
            return new RenderTexture(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (Pool) if (!Pool.Contains(temp)) Pool.Add(temp);
        }

        // Fills the whole target with one colour (what a camera clear does).
        internal void Fill(Color c)
        {
            for (int i = 0; i < _width * _height; i++) Write(i, c);
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        // In pixels from the rect's lower left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new System.ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new System.ArgumentException("Could not create sprite: the rect lies outside the texture.");
            return new Sprite { name = "", texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    // Immediate-mode drawing: the calls are accepted and nothing is drawn.
    public static class GL
    {
        public const int LINES = 1;
        public const int QUADS = 7;
        public static void PushMatrix() { }
        public static void PopMatrix() { }
        public static void MultMatrix(Matrix4x4 m) { }
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Vertex(Vector3 v) { }
    }

    public static class Graphics
    {
        // Copies the source's pixels into the target (resampled to its size); no shader runs.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            dest.CopyFrom(source);
        }
    }
}
