/*
 * Holds the material caches and background painting jobs that the sky and panorama builders in the
 * other parts share, and makes the dome or ceiling sky material for each painted style. BuildSky
 * empties all four dictionaries.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using BepInEx;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosAssets
    {
        /// <summary>
        /// Dome and ceiling skies, keyed style·2 + dome.
        /// </summary>
        private static readonly Dictionary<int, Material> Skies = new Dictionary<int, Material>();
        private static readonly Dictionary<int, Material> Panoramas = new Dictionary<int, Material>();
        /// <summary>
        /// One background painting task per panorama scene, created by StartPanoramas.
        /// </summary>
        private static readonly Dictionary<int, Task<byte[]>> PanoramaJobs = new Dictionary<int, Task<byte[]>>();
        private static readonly Dictionary<int, Material> BiomeSkies = new Dictionary<int, Material>();

        // A painted sky for a dome or a flat ceiling, per style.
        public static Material SkyMaterial(int style, bool dome)
        {
            // Style 3 as a dome gives key 7, and as a ceiling key 6.
            int key = style * 2 + (dome ? 1 : 0);
            if (Skies.TryGetValue(key, out Material cached) && cached) return cached;
            SkyStyle def = SkyDomePainter.Styles[style];
            string texName = "renreren_sky_" + def.Id + (dome ? "_dome" : "_ceiling");
            // Domes repeat horizontally and ceilings clamp. Both take the dithered 8-bit path;
            // headless gets a blank 8x4.
            Texture2D tex = PaintCache.Texture(texName, () =>
                ToTexture(Headless ? new Image(8, 4) : PaintCatalog.Sky(style, dome), texName, dome, false, true, true, false));
            tex.filterMode = FilterMode.Bilinear;
            // Emission-only on a black albedo, so the sky shows at full painted brightness
            // regardless of lighting.
            var mat = PlainMaterial("alvilin_sky_" + def.Id + (dome ? "_dome" : "_ceiling"), Color.black, 0f, 0f, Color.white);
            SetTex(mat, "_EmissionMap", tex);
            Skies[key] = mat;
            return mat;
        }
    }
}
