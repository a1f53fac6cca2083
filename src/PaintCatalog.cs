/*
 * The painting behind the sky materials of CosmosAssets: which painter draws a dome or ceiling sky,
 * a biome panorama, a sky layer, and the pixels of a full panorama scene (read from the disk cache
 * when it holds a copy for the current painter, otherwise painted, dithered to bytes and written
 * back). CosmosAssets wraps these images into textures and materials; nothing here touches the GPU,
 * so the panorama pixels can be painted on the thread pool.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using AlviLin.Procedural;
using Renreren.Shared;

namespace AlviLin
{
    internal static class PaintCatalog
    {
        /// <summary>The sky of one style: a 1024x256 strip for a dome, a 512x512 panel for a ceiling.</summary>
        public static Image Sky(int style, bool dome)
        {
            SkyStyle s = SkyDomePainter.Styles[style];
            return dome ? SkyDomePainter.PaintDome(1024, 256, s)
                : SkyDomePainter.PaintCeiling(512, 512, s);
        }

        /// <summary>RGB bytes of one panorama, from the on-disk cache when it holds a
        /// complete copy for this painter version, otherwise painted and written back.</summary>
        public static byte[] PanoramaPixels(Panorama.Scene sc, string dir, string key, int threads)
        {
            string path = Path.Combine(dir, "panorama_" + sc.Id + "_" + key + ".bin");
            int expected = CosmosAssets.PanoramaW * CosmosAssets.PanoramaH * 3;
            try
            {
                if (File.Exists(path))
                {
                    using (var file = File.OpenRead(path))
                    using (var gzip = new GZipStream(file, CompressionMode.Decompress))
                    using (var buffer = new MemoryStream(expected))
                    {
                        gzip.CopyTo(buffer);
                        if (buffer.Length == expected)
                        {
                            Interlocked.Increment(ref ImageCache.Loaded);
                            return buffer.ToArray();
                        }
                    }
                }
            }
            catch (Exception)
            {
                // An unreadable cache is simply painted again.
            }

            var img = Panorama.PaintEquirect(CosmosAssets.PanoramaW, CosmosAssets.PanoramaH, sc, CosmosAssets.PanoramaElMin, threads);
            var bytes = new byte[img.Px.Length * 3];
            var rng = new System.Random(sc.Seed * 7349 + 11);
            for (int i = 0; i < img.Px.Length; i++)
            {
                Col c = img.Px[i];
                bytes[i * 3] = Dither(c.R, rng);
                bytes[i * 3 + 1] = Dither(c.G, rng);
                bytes[i * 3 + 2] = Dither(c.B, rng);
            }
            Interlocked.Increment(ref ImageCache.Painted);

            try
            {
                Directory.CreateDirectory(dir);
                foreach (string stale in Directory.GetFiles(dir, "panorama_" + sc.Id + "_*.bin"))
                    File.Delete(stale);
                using (var file = File.Create(path))
                using (var gzip = new GZipStream(file, CompressionLevel.Fastest))
                    gzip.Write(bytes, 0, bytes.Length);
            }
            catch (Exception)
            {
                // The cache is optional; the painted pixels are still returned.
            }
            return bytes;
        }

        static byte Dither(float v, System.Random rng)
        {
            float noise = (float)(rng.NextDouble() + rng.NextDouble() - 1d);
            int value = (int)Math.Round(Math.Min(1f, Math.Max(0f, v)) * 255f + noise);
            return (byte)(value < 0 ? 0 : value > 255 ? 255 : value);
        }

        /// <summary>The sky of one biome dome, a 1024x256 strip.</summary>
        public static Image Biome(int index)
        {
            return SkyLayers.PaintBiome(1024, 256, SkyLayers.Biomes[index]);
        }

        /// <summary>The id a sky layer's texture and material are named by: kind 0 planets, 1 atmosphere, otherwise clouds.</summary>
        public static string LayerId(int kind, int index)
        {
            return kind == 0 ? "planets_" + SkyLayers.Planetaries[index].Id
                : kind == 1 ? "sky_" + SkyLayers.Skies[index].Id
                : "cloud_" + SkyLayers.Clouds[index].Id;
        }

        /// <summary>A transparent sky layer, before its fade: planets at panorama size, the others 1024x256.</summary>
        public static Image Layer(int kind, int index)
        {
            bool planets = kind == 0;
            int w = planets ? CosmosAssets.PanoramaW : 1024;
            int h = planets ? CosmosAssets.PanoramaH : 256;
            switch (kind)
            {
                case 0: return SkyLayers.PaintPlanetary(w, h, SkyLayers.Planetaries[index]);
                case 1: return SkyLayers.PaintAtmosphere(w, h, SkyLayers.Skies[index]);
                default: return SkyLayers.PaintCloud(w, h, SkyLayers.Clouds[index]);
            }
        }
    }
}
