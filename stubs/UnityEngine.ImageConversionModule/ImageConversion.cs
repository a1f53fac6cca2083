// Stand-in for UnityEngine.ImageConversion (PNG/JPG into a Texture2D), handing the decoding on to StbImageSharp.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        // Resizes the texture to the picture: RGBA32 when the picture has alpha, RGB24 otherwise; rows bottom-up.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            try { img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            if (img == null || img.Width <= 0 || img.Height <= 0) return false;
            bool alpha = img.SourceComp == ColorComponents.RedGreenBlueAlpha || img.SourceComp == ColorComponents.GreyAlpha;
            tex.Reinit(img.Width, img.Height, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, tex.mipmapCount > 1);
            int w = img.Width, h = img.Height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = ((h - 1 - y) * w + x) * 4;
                    tex.Write(y * w + x, new Color32(img.Data[o], img.Data[o + 1], img.Data[o + 2], img.Data[o + 3]));
                }
            tex.BuildMips();
            return true;
        }
    }
}
