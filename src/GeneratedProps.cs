/*
 * Turns each name listed in props.txt into a CosmosPieceDef. Defs reads the merged register and
 * loads each prop's mesh JSON, and Def measures that mesh and returns a Build callback. When a
 * piece is built, BuildModel gets the mesh from MeshOf and paints it with Painted or the shared
 * Rock material. It adds a crystal core where the JSON has crystal triangles, and Glow adds
 * emission, a point light and a star. Meshes and materials are kept per prop name in static
 * dictionaries, so every placed copy of a prop shares them, and ShippedFromDll decides whether the
 * embedded or the bench copy of each file wins.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Data-driven props: the props listed by props.txt, one JSON each, cut into the catalogue.
    /// The JSON and the picture come from the asset gallery's [Export prop]. While ShippedFromDll
    /// is set, the copy shipped inside the mod is used where there is one, so every player gets
    /// the same one; otherwise the bench's copy comes first. Ship the prop after editing it with
    /// python scripts/ship_props.py &lt;name&gt;. props.txt is read from both copies.
    /// </summary>
    internal static class GeneratedProps
    {
        public const string Category = "Cosmos Props";
        public const string Register = "props.txt";
        /// <summary>
        /// Prefix of the embedded resource names; the bare file name is appended as it stands, so
        /// the register is looked up as this prefix followed by props.txt.
        /// </summary>
        private const string Embedded = "AlviLin.Props.";

        public static bool ShippedFromDll { get; set; } = true;
        private static readonly ManualLogSource Log = Logger.CreateLogSource("Cosmos props");
        private static readonly Dictionary<string, Mesh> Meshes = new Dictionary<string, Mesh>();
        private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();
        /// <summary>
        /// ImageConversion.LoadImage is found by reflection; if the type or method is absent this
        /// stays null, every picture then fails to load, and props fall back to stone and no glow.
        /// </summary>
        private static readonly MethodInfo LoadImage = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        private const float FireRadius = 3.0f;

        private static byte[] ReadDev(string file)
        {
            return null;
        }

        private static byte[] ReadShipped(string file)
        {
            // A missing resource gives a null stream and so null, which every caller treats as no
            // shipped copy.
            using (Stream stream = typeof(GeneratedProps).Assembly.GetManifestResourceStream(Embedded + file))
            {
                if (stream == null) return null;
                using (MemoryStream buffer = new MemoryStream())
                {
                    stream.CopyTo(buffer);
                    return buffer.ToArray();
                }
            }
        }

        private static byte[] ReadPicture(string file)
        {
            // Only the file name counts, so a path such as Assets/art/totem.png written in the
            // JSON looks for totem.png.
            file = Path.GetFileName(file);
            byte[] shipped = ReadShipped(file);
            // The shipped copy wins only when ShippedFromDll is set and it exists; otherwise the
            // bench copy is tried, and the shipped one is the last resort.
            byte[] bench = ShippedFromDll && shipped != null ? shipped : ReadDev(file);
            return bench != null ? bench : shipped;
        }

        private static string ReadJson(string name)
        {
            // The shipped JSON is stored gzipped and is unpacked here, so it can be compared byte
            // for byte with the bench's plain copy.
            byte[] shipped = ReadShipped("prop_" + name + ".json.gz");
            if (shipped != null)
            {
                using (GZipStream gz = new GZipStream(new MemoryStream(shipped), CompressionMode.Decompress))
                using (MemoryStream text = new MemoryStream())
                {
                    gz.CopyTo(text);
                    shipped = text.ToArray();
                }
            }

            // the bench's copy is the editable one, the shipped one is what the other computers
            // download — tell when they differ
            byte[] bench = ReadDev("prop_" + name + ".json");
            if (bench != null && shipped != null && !bench.SequenceEqual(shipped))
                Log.LogInfo(name + ": the bench's copy differs from the shipped one, showing the " +
                    (ShippedFromDll ? "shipped" : "bench's") + " one (python scripts/ship_props.py " + name + " to ship the bench's)");

            // Same order as ReadPicture; after UTF-8 decoding a leading byte order mark, which
            // GetString keeps as a character, is trimmed so JsonUtility sees the opening brace
            // first.
            byte[] json = ShippedFromDll && shipped != null ? shipped : (bench != null ? bench : shipped);
            return json == null ? null : Encoding.UTF8.GetString(json).TrimStart('\uFEFF');
        }

        private static List<string> RegisterLines()
        {
            List<string> lines = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shipped register first, then the bench's: a name found in both keeps the shipped
            // line, so the bench can only add names.
            foreach (byte[] file in new[] { ReadShipped(Register), ReadDev(Register) })
            {
                if (file == null) continue;
                // Splitting on line feed and trimming also removes a carriage return, so Windows
                // line endings work.
                foreach (string raw in Encoding.UTF8.GetString(file).Split('\n'))
                {
                    string line = raw.Trim().TrimStart('\uFEFF');
                    if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                    // Duplicates are judged on the name field alone, ignoring case: a later line
                    // for totem after one for Totem is dropped whatever its other fields say.
                    if (!seen.Add(line.Split('|')[0].Trim())) continue;
                    lines.Add(line);
                }
            }
            return lines;
        }

        internal static List<CosmosPieceDef> Defs()
        {
            List<CosmosPieceDef> defs = new List<CosmosPieceDef>();
            Stopwatch clock = Stopwatch.StartNew();
            foreach (string raw in RegisterLines())
            {
                // Fields are name, display name, description, then flags; any field from the
                // fourth on that reads retired or fire, in any case, sets that flag.
                string[] parts = raw.Split('|').Select(p => p.Trim()).ToArray();
                string name = parts[0];
                // The name becomes part of resource and prefab names, so any character other than
                // a letter, digit or underscore rejects the whole line.
                if (!name.All(c => char.IsLetterOrDigit(c) || c == '_'))
                {
                    Log.LogWarning("props.txt: '" + name + "' is not a prop name (letters and digits only), line skipped");
                    continue;
                }

                PropData data;
                try
                {
                    string json = ReadJson(name);
                    if (json == null) { Log.LogWarning("props.txt names " + name + ", but there is no prop_" + name + ".json (Unity: Renreren > Asset gallery > View the prop once)"); continue; }
                    // A failure to read or parse skips only this prop, so one bad file does not
                    // stop the rest of the catalogue.
                    data = JsonUtility.FromJson<PropData>(json);
                }
                catch (Exception e) { Log.LogWarning("prop_" + name + ".json could not be read: " + e.Message); continue; }
                // Fewer than nine floats is fewer than three vertices, not even one triangle; the
                // rock triangles, which fill the first submesh, are required too.
                if (data?.vertices == null || data.vertices.Length < 9 || data.rock == null)
                { Log.LogWarning("prop_" + name + ".json has no mesh in it"); continue; }

                // An empty or absent display field falls back to the name split into words.
                string display = parts.Length > 1 && parts[1].Length > 0 ? parts[1] : Pretty(name);
                string description = parts.Length > 2 ? parts[2] : "";
                bool retired = parts.Skip(3).Any(p => string.Equals(p, "retired", StringComparison.OrdinalIgnoreCase));
                bool fire = parts.Skip(3).Any(p => string.Equals(p, "fire", StringComparison.OrdinalIgnoreCase));
                defs.Add(Def(name, display, description, retired, fire, data));
            }
            Log.LogInfo(defs.Count + " props read in " + clock.ElapsedMilliseconds + " ms");
            return defs;
        }

        private static string Pretty(string name)
        {
            // A space goes in only where a lowercase letter meets an uppercase one: StoneTotem
            // becomes Stone Totem, while Totem2B stays unchanged.
            return Regex.Replace(name, "(?<=[a-z])(?=[A-Z])", " ");
        }

        private static CosmosPieceDef Def(string name, string display, string description, bool retired, bool fire, PropData data)
        {
            Vector3 floor_ = Vector3.positiveInfinity;
            Vector3 ceiling = Vector3.negativeInfinity;
            // Bounds are taken after the same scale and lift BuildModel gives the model, so the
            // box fits what is drawn; a trailing incomplete triple is ignored.
            for (int i = 0; i + 2 < data.vertices.Length; i += 3)
            {
                Vector3 p = new Vector3(data.vertices[i], data.vertices[i + 1], data.vertices[i + 2]) * data.scale + Vector3.up * data.lift;
                floor_ = Vector3.Min(floor_, p);
                ceiling = Vector3.Max(ceiling, p);
            }
            Vector3 size = ceiling - floor_;
            // For vertices spanning x and z from -0.5 to 0.5 and y from 0 to 2, with scale 2 and
            // lift 0.1, size is (2, 4, 2) and center (0, 2.1, 0). FocusRadius is then about 2.45,
            // BaseAcross 2 and BaseTall 4.
            Vector3 center = (floor_ + ceiling) * 0.5f;

            return new CosmosPieceDef
            {
                Prefab = "renreren_prop_" + name.ToLowerInvariant(),
                Name = display,
                Description = description,
                Category = Category,
                Anchored = true,
                Retired = retired,
                BoxSize = size,
                ColliderCenter = center,
                Focus = center,
                FocusRadius = size.magnitude * 0.5f,
                BaseAcross = Mathf.Max(size.x, size.z),
                BaseTall = size.y,
                Icon = () => CosmosAssets.StarIcon,
                Build = go =>
                {
                    // Build runs for every placed object; the mesh and painted material come from
                    // the caches, so they are made only on a prop's first build.
                    BuildModel(go, name, data);

                    if (fire)
                    {
                        // The fire sits at the JSON light position when there are three numbers
                        // for it, else at the box center; the light position is used unscaled, in
                        // the piece's own space.
                        Vector3 mouth = data.light != null && data.light.Length >= 3
                            ? new Vector3(data.light[0], data.light[1], data.light[2]) : center;
                        // Warmth is added on every build, but the flame only while
                        // CosmosAssets.Headless is false. The flame is raised 0.1 above that point
                        // and sized at 0.22 of the wider footprint side, so a prop 2 across gets
                        // 0.44.
                        CosmosBuild.AddWarmth(go, mouth, FireRadius);
                        if (!CosmosAssets.Headless)
                            CosmosBuild.StarFire(go.transform, mouth + Vector3.up * 0.10f, Mathf.Max(size.x, size.z) * 0.22f);
                    }
                },
            };
        }

        private static void BuildModel(GameObject go, string name, PropData data)
        {
            Mesh mesh = MeshOf(name, data);
            // The model child carries the scale and lift, so the root keeps its own transform and
            // the cached mesh stays in the JSON's raw units.
            GameObject model = new GameObject("model") { layer = go.layer };
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = Vector3.one * data.scale;
            model.transform.localPosition = Vector3.up * data.lift;
            model.AddComponent<MeshFilter>().sharedMesh = mesh;

            // A prop with no texture name, or whose picture cannot be loaded, gets the shared Rock
            // material; Unity's bool test on painted covers the null return.
            Material painted = string.IsNullOrEmpty(data.texture) ? null : Painted(data.texture, name);
            Material[] crystal = data.crystal != null && data.crystal.Length > 0
                ? CosmosApi.CrystalMaterials(new Color(0.86f, 0.76f, 1.0f)) : null;
            Material rock = painted ? painted : Rock();
            // Submesh 0 is the rock shell; the second submesh, present only with crystal
            // triangles, takes the first crystal material.
            model.AddComponent<MeshRenderer>().sharedMaterials = mesh.subMeshCount > 1
                ? new[] { rock, crystal != null ? crystal[0] : rock } : new[] { rock };

            // Glow is tried only on painted props, because it writes its emission into the painted
            // material.
            if (painted) Glow(go, name, data, painted);

            // the cosmic rock: the crystal lighted up inside the same shell
            if (crystal == null || data.crystal.Length == 0) return;
            GameObject core = new GameObject("core") { layer = go.layer };
            core.transform.SetParent(model.transform, false);
            // Mesh.vertices returns a copy, so pulling each vertex 6% toward the bounds center
            // shrinks only the core. A vertex 1 from the center ends up 0.94 from it, just inside
            // the shell.
            if (!Meshes.TryGetValue(name + "|core", out Mesh piece) || !piece)
            {
            Vector3[] verts = mesh.vertices;
            Vector3 center = mesh.bounds.center;
            for (int i = 0; i < verts.Length; i++) verts[i] = Vector3.Lerp(verts[i], center, 0.06f);
            // The core keeps the shell's uv, holds only the crystal triangles and draws with the
            // second crystal material; it is cached per prop name like the shell.
            piece = new Mesh { name = mesh.name + " core", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = verts, uv = mesh.uv, triangles = data.crystal };
            piece.RecalculateNormals();
            Meshes[name + "|core"] = piece;
            }
            core.AddComponent<MeshFilter>().sharedMesh = piece;
            core.AddComponent<MeshRenderer>().sharedMaterial = crystal[1];
        }

        // the lit parts: the glow picture becomes the material's emission map, and where the
        // prop names a light, a point light with a twinkling star sits there.
        private static void Glow(GameObject go, string name, PropData data, Material mat)
        {
            // Without a glow picture, emission is switched off on the shared painted material and
            // no light or star is added.
            byte[] picture = string.IsNullOrEmpty(data.glow) ? null : ReadPicture(data.glow);
            if (picture == null) { mat.DisableKeyword("_EMISSION"); return; }

            // The painted material is itself cached per prop, so once its emission is set it is
            // stored again under name|glow and later builds skip loading the texture; a destroyed
            // entry fails Unity's bool test and is redone.
            if (!Materials.TryGetValue(name + "|glow", out Material glow) || !glow)
            {
                Texture2D emission = new Texture2D(2, 2) { name = "renreren_prop_" + name + "_glow" };
                // LoadImage resizes the 2x2 placeholder to the picture's real size and returns
                // false on bad data; a missing method also counts as failure.
                bool loaded = LoadImage?.Invoke(null, new object[] { emission, picture }) is bool ok && ok;
                if (!loaded) { UnityEngine.Object.Destroy(emission); Log.LogWarning(name + ": its glow picture could not be read"); return; }
                emission.filterMode = FilterMode.Point;
                mat.EnableKeyword("_EMISSION");
                mat.SetTexture("_EmissionMap", emission);
                mat.SetColor("_EmissionColor", Color.white * 1.2f);
                Materials[name + "|glow"] = mat;
            }

            // A light needs at least three numbers; its position is used as it stands, without the
            // model's scale or lift.
            if (data.light == null || data.light.Length < 3) return;
            Vector3 at = new Vector3(data.light[0], data.light[1], data.light[2]);
            Color tint = data.lightColor != null && data.lightColor.Length >= 3
                ? new Color(data.lightColor[0], data.lightColor[1], data.lightColor[2]) : new Color(0.62f, 0.72f, 1.0f);
            GameObject lit = new GameObject("glow light") { layer = go.layer };
            lit.transform.SetParent(go.transform, false);
            lit.transform.localPosition = at;
            Light source = lit.AddComponent<Light>();
            source.type = LightType.Point;
            source.color = tint;
            // A range of zero or less, which includes one the JSON leaves out, falls back to 4.
            source.range = data.lightRange > 0 ? data.lightRange : 4.0f;
            source.intensity = 1.3f;
            source.shadows = LightShadows.None;
            source.renderMode = LightRenderMode.Auto;

            GameObject twinkle = new GameObject("star") { layer = go.layer };
            twinkle.transform.SetParent(lit.transform, false);
            ParticleSystem particles = twinkle.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared before its main module is set, since Unity
            // will not change duration while a system plays; Play at the end starts it again.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = particles.main;
            main.loop = true;
            main.prewarm = true;
            main.duration = 8f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(5f, 8f);
            main.startSpeed = 0f;
            // Star size follows the light range but is clamped: range 4 gives 0.24, range 10 gives
            // 0.6 held to 0.5, and range 1 gives 0.06 raised to 0.12.
            float size = Mathf.Clamp(source.range * 0.06f, 0.12f, 0.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, Color.Lerp(tint, Color.white, 0.5f));
            // One particle every two seconds, living 5 to 8 seconds, keeps about three alive under
            // this cap of 4; prewarm starts the loop already populated.
            main.maxParticles = 4;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;
            ParticleSystem.EmissionModule emission_ = particles.emission;
            emission_.enabled = true;
            emission_.rateOverTime = 0.5f;
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = size * 0.25f;
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            Gradient pulse = new Gradient();
            // Each particle fades in over its first quarter, holds full alpha, then fades out over
            // its last quarter, which gives the twinkle.
            pulse.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(pulse);
            ParticleSystemRenderer shown = particles.GetComponent<ParticleSystemRenderer>();
            shown.sharedMaterial = CosmosAssets.StarMat;
            shown.renderMode = ParticleSystemRenderMode.Billboard;
            shown.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            shown.receiveShadows = false;
            particles.Play(true);
        }

        private static Mesh MeshOf(string name, PropData data)
        {
            // Cached per prop name; a mesh destroyed since fails Unity's bool test and is rebuilt.
            if (Meshes.TryGetValue(name, out Mesh cached) && cached) return cached;
            // n counts whole xyz triples; uvs are used only when there are exactly two per vertex,
            // otherwise every vertex gets (0, 0).
            int n = data.vertices.Length / 3;
            Vector3[] verts = new Vector3[n];
            Vector2[] uvs = new Vector2[n];
            bool hasUvs = data.uvs != null && data.uvs.Length == n * 2;
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(data.vertices[i * 3], data.vertices[i * 3 + 1], data.vertices[i * 3 + 2]);
                uvs[i] = hasUvs ? new Vector2(data.uvs[i * 2], data.uvs[i * 2 + 1]) : Vector2.zero;
            }
            bool crystal = data.crystal != null && data.crystal.Length > 0;
            // 32-bit indices allow more than 65535 vertices; the mesh stays in the JSON's units,
            // unscaled.
            Mesh mesh = new Mesh { name = "renreren_prop_" + name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32,
                vertices = verts, uv = uvs, subMeshCount = crystal ? 2 : 1 };
            mesh.SetTriangles(data.rock, 0);
            // Rock triangles fill submesh 0 and crystal ones submesh 1, the order BuildModel's
            // material array follows.
            if (crystal) mesh.SetTriangles(data.crystal, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            Meshes[name] = mesh;
            return mesh;
        }

        // the picture over a copy of the game's own material
        private static Material Painted(string file, string name)
        {
            // Cached under the prop name, not the picture file, so two props sharing a picture
            // still get separate materials.
            if (Materials.TryGetValue(name, out Material cached) && cached) return cached;
            byte[] picture = ReadPicture(file);
            if (picture == null) { Log.LogWarning(name + ": its picture " + Path.GetFileName(file) + " is missing, stone instead"); return null; }

            // The base is the Greydwarf's skinned mesh material; if the prefab or its renderer is
            // missing, the image is never loaded and the prop falls back to stone.
            GameObject greydwarf = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Greydwarf");
            Material stone = greydwarf ? greydwarf.GetComponentInChildren<SkinnedMeshRenderer>(true)?.sharedMaterial : null;
            Texture2D tex = new Texture2D(2, 2) { name = "renreren_prop_" + name + "_tex" };
            bool loaded = stone && LoadImage?.Invoke(null, new object[] { tex, picture }) is bool ok && ok;
            if (!loaded) { UnityEngine.Object.Destroy(tex); Log.LogWarning(name + ": its picture could not be read, stone instead"); return null; }
            tex.filterMode = FilterMode.Point;
            Material mat = new Material(stone) { name = "renreren_prop_" + name, mainTexture = tex };
            // Every texture slot but the main one is cleared, so the creature's other maps do not
            // show through the picture.
            foreach (string slot in mat.GetTexturePropertyNames()) if (slot != "_MainTex") mat.SetTexture(slot, null);
            // taking the stone material's own tint would colour the picture; the picture is the colour
            if (mat.HasProperty("_Color")) mat.color = Color.white;
            Materials[name] = mat;
            return mat;
        }

        // a night-sky stone shared by every prop without a picture
        private static Material Rock()
        {
            // Built once and shared by all stone props; if it was destroyed it is rebuilt.
            if (Materials.TryGetValue("", out Material cached) && cached) return cached;
            GameObject rock = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Rock_4");
            Material stone = rock ? rock.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial : null;
            // The base is Rock_4's material when that prefab has a renderer, else a new Standard
            // shader material.
            Material mat = new Material(stone ? stone : new Material(Shader.Find("Standard"))) { name = "renreren_prop_rock" };
            // A small repeating, point-filtered texture, so the pattern tiles across the prop.
            Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat, name = "renreren_prop_rock_tex" };
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // soft banded clouds plus coarse grain
                    float g = Mathf.PerlinNoise(x * 0.18f + 3f, y * 0.18f + 7f);
                    // An integer hash of x and y gives per-pixel grain; its low 16 bits are scaled
                    // to the range 0 to 0.08.
                    uint n = (uint)(x * 374761393 + y * 668265263);
                    n = (n ^ (n >> 13)) * 1274126177u;
                    float noise = ((n ^ (n >> 16)) & 0xFFFF) / 65535f * 0.08f;
                    // Where a second Perlin field passes within 0.025 of 0.5, a thin dark vein
                    // lowers the value by 0.09.
                    float vein = Mathf.Abs(Mathf.PerlinNoise(x * 0.11f + 40f, y * 0.11f) - 0.5f) < 0.025f ? -0.09f : 0f;
                    // Brightness runs from 0.07 to 0.36; for v of 0.2 the colour is (0.21, 0.196,
                    // 0.236), a grey leaning slightly blue.
                    float v = 0.16f + 0.12f * g + noise + vein;
                    tex.SetPixel(x, y, new Color(v * 1.05f, v * 0.98f, v * 1.18f, 1f));
                }
            }
            // Apply uploads the pixels; without it the SetPixel changes would not show.
            tex.Apply(false);
            mat.mainTexture = tex;
            // the stone material's own tint would tint the rock with it
            if (mat.HasProperty("_Color")) mat.color = Color.white;
            Materials[""] = mat;
            return mat;
        }

        // one prop's JSON as exported by the asset gallery
        [Serializable]
        private sealed class PropData
        {
            /// <summary>
            /// JsonUtility fills these public fields by name; keys the JSON lacks leave null arrays
            /// and zero numbers.
            /// </summary>
            public string name;
            /// <summary>
            /// Scale multiplies the mesh and lift raises it, both on the model child and in the
            /// measured box.
            /// </summary>
            public float scale;
            public float lift;
            /// <summary>
            /// Vertices is a flat list of x, y, z triples and uvs of u, v pairs; rock and crystal
            /// are triangle index lists into those vertices for submeshes 0 and 1.
            /// </summary>
            public float[] vertices;
            public float[] uvs;
            public int[] rock;
            public int[] crystal;
            public string texture;
            public string glow;
            /// <summary>
            /// Light is an x, y, z position in the piece's space, and lightColor an r, g, b tint
            /// that defaults to pale blue.
            /// </summary>
            public float[] light;
            public float[] lightColor;
            public float lightRange;
        }
    }
}
