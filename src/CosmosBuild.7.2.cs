using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---- Effects ----

        static void BiomeWeather(GameObject root, AlviLin.Procedural.SkyLayers.Weather w, float radius, Transform cap)
        {
            if (w == AlviLin.Procedural.SkyLayers.Weather.None) return;
            float liftoff = 3f + radius * 0.7f;
            Transform parented = Child(root.transform, "Weather", new Vector3(0, liftoff * 0.5f, 0), Quaternion.identity);
            var box = new Vector3(radius * 1.3f, liftoff, radius * 1.3f);
            int count = Mathf.RoundToInt(Mathf.Clamp(radius * radius * 2.5f, 40f, 400f));
            ParticleSystem ps;
            switch (w)
            {
                case AlviLin.Procedural.SkyLayers.Weather.Rain:
                    ps = Emitter(parented, "Rain", new Vector3(0, liftoff * 0.45f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count, count / 1.2f, R(1f, 1.4f), R(0.03f, 0.05f));
                    Box(ps, new Vector3(box.x, 0.2f, box.z));
                    Velocity(ps, R(-0.2f, 0.2f), R(-7f, -5f), R(-0.2f, 0.2f));
                    Stretch(ps, 0.05f, 2f);
                    SetColors(ps, new Color(0.7f, 0.8f, 0.9f, 0.5f), new Color(0.6f, 0.7f, 0.8f, 0.4f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Snow:
                    ps = Emitter(parented, "Snow", new Vector3(0, liftoff * 0.45f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count, count / 7f, R(6f, 9f), R(0.04f, 0.08f));
                    Box(ps, new Vector3(box.x, 0.2f, box.z));
                    Velocity(ps, R(-0.2f, 0.2f), R(-0.9f, -0.5f), R(-0.2f, 0.2f));
                    Wander(ps, 0.4f);
                    SetColors(ps, Color.white, new Color(0.85f, 0.92f, 1f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Embers:
                    ps = Emitter(parented, "Embers", new Vector3(0, -liftoff * 0.45f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count / 2, count / 10f, R(4f, 7f), R(0.03f, 0.07f));
                    Box(ps, new Vector3(box.x, 0.2f, box.z));
                    Velocity(ps, R(-0.2f, 0.2f), R(0.4f, 1f), R(-0.2f, 0.2f));
                    Wander(ps, 0.5f);
                    SetColors(ps, new Color(1f, 0.6f, 0.2f), new Color(1f, 0.3f, 0.1f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Wisps:
                    ps = Emitter(parented, "Wisps", Vector3.zero, Quaternion.identity, CosmosAssets.WispMat, count / 6, count / 40f, R(6f, 9f), R(0.2f, 0.4f));
                    Box(ps, box);
                    Velocity(ps, R(-0.1f, 0.1f), R(-0.05f, 0.1f), R(-0.1f, 0.1f));
                    Wander(ps, 0.3f);
                    SetColors(ps, new Color(0.5f, 0.7f, 1f), new Color(0.7f, 0.6f, 1f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Fireflies:
                    ps = Emitter(parented, "Fireflies", new Vector3(0, -liftoff * 0.25f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count / 4, count / 25f, R(4f, 7f), R(0.04f, 0.07f));
                    Box(ps, new Vector3(box.x, liftoff * 0.4f, box.z));
                    Velocity(ps, R(-0.1f, 0.1f), R(-0.05f, 0.1f), R(-0.1f, 0.1f));
                    Wander(ps, 0.6f);
                    SetColors(ps, new Color(0.8f, 1, 0.4f), new Color(1, 0.9f, 0.4f));
                    TwinkleSize(ps);
                    break;
                default:
                    ps = Emitter(parented, "Motes", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat, count / 3, count / 30f, R(6, 10f), R(0.025f, 0.05f));
                    Box(ps, box);
                    Velocity(ps, R(-0.05f, 0.05f), R(-0.04f, 0.06f), R(-0.05f, 0.05f));
                    Wander(ps, 0.2f);
                    SetColors(ps, w == AlviLin.Procedural.SkyLayers.Weather.Pollen ? new Color(1, 0.95f, 0.7f) : new Color(1, 0.85f, 0.6f), new Color(1, 1, 0.9f));
                    break;
            }
            FadeColor(ps, 0.15f, 0.7f);
            ps.Play(true);
        }

        static void SetColors(ParticleSystem ps, Color a, Color b)
        {
            var m = ps.main;
            m.startColor = new ParticleSystem.MinMaxGradient(a, b);
        }

        static void Wander(ParticleSystem ps, float strength)
        {
            var n = ps.noise;
            n.enabled = true; n.strength = strength; n.frequency = 0.4f;
            n.scrollSpeed = 0.2f;
        }

        static void DomeDoorway(GameObject root, float R, float door, Material bronze, Color fill)
        {
            float zf = -Mathf.Sqrt(Mathf.Max(0.01f, R * R - door * door));
            var posts = new MeshData(); var glow = new MeshData();
            foreach (float sx in new[] { -door, door })
            {
                FloraShapes.AddSolidTube(posts, new List<Vector3> { new Vector3(sx, 0, zf), new Vector3(sx, 3f, zf) }, 0.09f, 0.09f, 8, close: false);
                float ix = sx - Mathf.Sign(sx) * 0.1f;
                FloraShapes.AddTube(glow, new List<Vector3> { new Vector3(ix, 0.1f, zf), new Vector3(ix, 2.9f, zf) }, 0.025f, 0.025f, 6);
            }
            Render(Child(root.transform, "DoorPosts", Vector3.zero, Quaternion.identity), posts.ToMesh("renreren_dome_doorposts"), bronze);
            Render(Child(root.transform, "DoorGlow", Vector3.zero, Quaternion.identity), glow.ToMesh("renreren_dome_doorglow"), CosmosAssets.SunMaterial(fill, 1.1f));
        }

        static void DomeRibs(Transform cap, float R, Material bronze, Color fill)
        {
            var ribs = new MeshData();
            float tr = R + 0.12f;
            for (int i = 0; i < 8; i++)
            {
                float az = i / 8f * Mathf.PI * 2f;
                var points = new List<Vector3>();
                for (int k = 0; k <= 16; k++)
                {
                    float lat = Mathf.Lerp(0f, 82f, k / 16f) * Mathf.Deg2Rad;
                    points.Add(new Vector3(Mathf.Cos(az) * Mathf.Cos(lat) * tr, Mathf.Sin(lat) * tr, Mathf.Sin(az) * Mathf.Cos(lat) * tr));
                }
                FloraShapes.AddSolidTube(ribs, points, 0.06f, 0.05f, 6, false);
            }
            Render(Child(cap, "Ribs", Vector3.zero, Quaternion.identity), ribs.ToMesh("renreren_dome_ribs"), bronze);

            float seamLat = 45f * Mathf.Deg2Rad;
            Render(Child(cap, "Seam", new Vector3(0, Mathf.Sin(seamLat) * tr, 0), Quaternion.identity),
                   MeshBuilder.Torus(Mathf.Cos(seamLat) * tr, 0.05f, 96, 6), bronze);
            float oculusLat = 82f * Mathf.Deg2Rad; float oculusMinor = 0.06f;
            Transform oculus = Child(cap, "Oculus", new Vector3(0, Mathf.Sin(oculusLat) * tr, 0), Quaternion.identity);
            Render(oculus, MeshBuilder.Torus(Mathf.Cos(oculusLat) * tr, oculusMinor, 48, 6), CosmosAssets.SunMaterial(fill, 1.2f));
            Points(oculus, "OculusGlow", CosmosAssets.GlowMat,
                   One(Mathf.Cos(oculusLat) * tr * 3f, 1f, 0.45f, 0f), 0.6f, tint: fill);
        }

        static void DomeColliders(GameObject root, float R, float door, bool roof = true)
        {
            int layer = LayerMask.NameToLayer("piece");
            var holder = new GameObject("Solid") { layer = layer };
            void Box(Vector3 pos, Quaternion rot, Vector3 size)
            {
                var b = new GameObject("Box") { layer = layer };
                b.transform.SetParent(holder.transform, false);
                b.transform.localPosition = pos;
                b.transform.localRotation = rot;
                b.AddComponent<BoxCollider>().size = size;
            }
            holder.transform.SetParent(root.transform, false);

            // Walls follow the facade's actual chords, and stop for the doorway.
            var wa = RingAngles(R, door, 12);
            for (int i = 0; i < wa.Count - 1; i++)
            {
                if (InDoorway(wa[i], wa[i + 1], R, door)) continue;
                float mid = (wa[i] + wa[i + 1]) * 0.5f;
                var c = new Vector3(Mathf.Cos(mid), 0, Mathf.Sin(mid));
                float len = 2f * R * Mathf.Sin((wa[i + 1] - wa[i]) * 0.5f) * 1.05f;
                Box(c * R + Vector3.up * 3f * 0.5f, Quaternion.LookRotation(c), new Vector3(len, 3f, 0.25f));
            }
            // Roof: seven latitude bands up to 84 degrees.
            if (roof) for (int i = 0; i < 7; i++)
            {
                float lo = i * 84f / 7f * Mathf.Deg2Rad, hi = (i + 1) * 84f / 7f * Mathf.Deg2Rad;
                float lat = (lo + hi) * 0.5f;
                float ringR = Mathf.Cos(lat) * R;
                int n = Mathf.Max(6, Mathf.RoundToInt(2 * Mathf.PI * ringR / Mathf.Max(1.2f, R * 0.2f)));
                for (int s = 0; s < n; s++)
                {
                    float az = (s + 0.5f) / n * Mathf.PI * 2f;
                    var up = new Vector3(Mathf.Cos(az) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Sin(az) * Mathf.Cos(lat));
                    var tan = new Vector3(-Mathf.Cos(az) * Mathf.Sin(lat), Mathf.Cos(lat), -Mathf.Sin(az) * Mathf.Sin(lat));
                    float w = 2 * Mathf.PI * ringR / n * 1.12f, h = R * (hi - lo) * 1.1f;
                    Box(up * (R + 0.04f) + Vector3.up * 3f, Quaternion.LookRotation(up, tan), new Vector3(w, h, 0.2f));
                }
            }
            float seamAperture = Mathf.Cos(84f * Mathf.Deg2Rad) * R * 2.2f;
            if (roof)
                Box(new Vector3(0, 3 + R * Mathf.Sin(84f * Mathf.Deg2Rad), 0), Quaternion.identity,
                    new Vector3(seamAperture, 0.2f, seamAperture));
            float sq = 2f * R * Mathf.Tan(30f * Mathf.Deg2Rad);
            for (int t = 0; t < 3; t++)
                Box(new Vector3(0, -0.04f, 0), Quaternion.Euler(0, t * 60f, 0), new Vector3(2f * R, 0.14f, sq));
        }

        static void InlayLines(GameObject root, Transform at, float r, Color tint, float alpha)
        {
            var halo = RenderGet(Child(at, "Outer", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(r, r + 0.035f, 128), CosmosAssets.RingLightMat);
            Tint(root, halo, tint, alpha);
            var engraved = RenderGet(Child(at, "Inner", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(r - 0.155f, r - 0.12f, 128), CosmosAssets.RingLightMat);
            Tint(root, engraved, tint, alpha * 0.7f);
        }

        public static void SkyLayer(GameObject root, int kind, int index, float radius)
        {
            Child(root.transform, "_snappoint", Vector3.zero, Quaternion.identity).gameObject.tag = "snappoint";
            DomeSnaps(root, radius);
            root.AddComponent<LayerFit>().BaseRadius = radius;
            Transform layer = Child(root.transform, "Layer", Vector3.zero, Quaternion.identity);
            Render(layer, DomeMesh(radius * LayerShell[kind], 32, 96, true), CosmosAssets.LayerMaterial(kind, index));
            root.AddComponent<CanopyShape>().Kind = kind;
            var night = root.AddComponent<LayerNight>();
            night.Kind = kind; night.Index = index;
            if (kind == 2) root.AddComponent<Spinner>().Add(layer, Vector3.up, 1200f, phase: 0f);
            else if (kind == 0) root.AddComponent<Spinner>().Add(layer, Vector3.up, 3600f, phase: 0f);
        }

        // Inward-facing room shell: a vertical band of height drop, then a hemisphere on top,
        // with the doorway cut out of the band.
        internal static Mesh FittedLayer(float r, float drop, float door, float doorAt)
        {
            var az = RingAngles(r, door, 96, doorAt);
            int n = az.Count;
            const float apex = 0.135f;
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>();
            var tris = new List<int>();
            const int bandGrid = 40; const int flatRows = 8;
            for (int j = 0; j <= bandGrid; j++)
            {
                float up, dist;
                if (j <= flatRows)
                {
                    up = -drop + (drop * j / flatRows);
                    dist = r;                                    // flat until it meets the real sphere
                }
                else
                {
                    float lat = (j - flatRows) / (float)(bandGrid - flatRows) * Mathf.PI * 0.5f;
                    up = r * Mathf.Sin(lat);
                    dist = r * Mathf.Cos(lat);
                }

                float denom = dist;
                float lift = Mathf.Atan2(up + drop, Mathf.Max(denom, 1e-4f));
                float h = apex + (1f - apex) * Mathf.Clamp01(lift / (Mathf.PI * 0.5f));
                foreach (float a in az)
                {
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 v = dir * dist + Vector3.up * up;
                    verts.Add(v);
                    normals.Add(j <= flatRows ? -dir : -v.normalized);
                    uv.Add(new Vector2(a / (Mathf.PI * 2f), h));
                }
            }
            for (int j = 0; j < bandGrid; j++)
            {
                bool flat = j < flatRows;
                for (int i = 0; i < n - 1; i++)
                {
                    if (flat && InDoorway(az[i], az[i + 1], r, door, doorAt)) continue;
                    int a = j * n + i, b = a + 1, c = a + n, d = c + 1;
                    Vector3 at = (verts[a] + verts[d]) * 0.5f;
                    var away = flat ? -new Vector3(at.x, 0f, at.z).normalized : -at.normalized;
                    AddFacing(tris, verts, away, a, c, b);
                    AddFacing(tris, verts, away, b, c, d);
                }
            }
            var m = new Mesh { name = "renreren_layer_room" };
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts); m.SetNormals(normals); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateBounds(); return m;
        }

        // Wide enough to walk without grazing, capped at a metre.
        internal static float DoorHalfWidth(float R) => Mathf.Min(1f, R * 0.35f);

        static void Drum(Transform parent, float radius, float height, Material outer, Material inner, Material trim, float door = 0f)
        {
            Render(Child(parent, "DrumOuter", Vector3.zero, Quaternion.identity), CylinderMesh(radius + 0.08f, height, false, radius * 3.14f, 0f, height * 0.5f, door), outer);
            if (inner)
                Render(Child(parent, "DrumInner", Vector3.zero, Quaternion.identity), CylinderMesh(radius, height, true, 1f, 0f, 0.08f, door), inner);
            Render(Child(parent, "DrumFoot", new Vector3(0, 0.05f, 0), Quaternion.identity), MeshBuilder.Torus(radius + 0.1f, 0.08f, 96, 8), trim);
        }

        // Longitude samples for a ring at this radius, at most 0.8 m of arc apart. The doorway gets
        // two samples of its own, at exactly its jambs, so a wall can stop there.
        static List<float> RingAngles(float radius, float door, int minSeg, float doorAt = FrontAngle)
        {
            int seg = Mathf.Max(minSeg, Mathf.CeilToInt(2 * Mathf.PI * radius / 0.8f));
            var a = new List<float>(seg + 3);
            for (int i = 0; i <= seg; i++) a.Add(i / (float)seg * Mathf.PI * 2f);
            if (door > 0f && door < radius)
            {
                float half = Mathf.Asin(door / radius);
                const float tau = Mathf.PI * 2f;
                a.Add(Mathf.Repeat(doorAt - half, tau));
                a.Add(Mathf.Repeat(doorAt + half, tau));
                a.Sort();
            }
            return a;
        }

        static bool InDoorway(float a0, float a1, float radius, float door, float doorAt = FrontAngle)
        {
            if (door <= 0f || door >= radius) return false;
            float half = Mathf.Asin(door / radius);
            return Mathf.Abs(Mathf.DeltaAngle((a0 + a1) * 0.5f * Mathf.Rad2Deg, doorAt * Mathf.Rad2Deg)) < half * Mathf.Rad2Deg;
        }

        static Mesh CylinderMesh(float radius, float height, bool inward, float uScale, float v0, float vScale, float door = 0, float doorAt = FrontAngle)
        {
            var az = RingAngles(radius, door, 64, doorAt);
            int n = az.Count - 1;
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>();
            for (int i = 0; i <= n; i++)
            {
                float a = az[i];
                var dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                verts.Add(dir * radius); verts.Add(dir * radius + Vector3.up * height);
                normals.Add(inward ? -dir : dir); normals.Add(inward ? -dir : dir);
                float av = a / (Mathf.PI * 2f) * uScale;
                uv.Add(new Vector2(av, v0)); uv.Add(new Vector2(av, v0 + vScale));
            }
            var tris = new List<int>();
            for (int i = 0; i < n; i++)
            {
                int a = i * 2;
                if (InDoorway(az[i], az[i + 1], radius, door, doorAt)) continue;
                Vector3 away = inward ? -(verts[a] + verts[a + 2]).normalized : (verts[a] + verts[a + 2]).normalized;
                away.y = 0;
                AddFacing(tris, verts, away, a, a + 1, a + 3);
                AddFacing(tris, verts, away, a, a + 3, a + 2);
            }
            var m = new Mesh { name = inward ? "renreren_drum_in" : "renreren_drum_out" };
            m.SetVertices(verts); m.SetNormals(normals); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateBounds(); return m;
        }

        // ---- Night sky effects ----

        static void ShellGlints(GameObject root, Transform cap, float radius, int seed)
        {
            Transform holder = Child(cap, "Glints", Vector3.zero, Quaternion.Euler(-90, 0, 0));
            int count = Mathf.RoundToInt(Mathf.Clamp(radius * radius * 1.2f, 20f, 240f));
            var glints = Emitter(holder, "Glints", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat,
                                 count, count / 4.5f, R(2.5f, 5.5f), R(0.06f, 0.14f));
            var shape = glints.shape; shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = radius; shape.radiusThickness = 0f;
            var mg = glints.main;
            mg.startColor = new ParticleSystem.MinMaxGradient(new Color(0.7f, 0.82f, 1f), new Color(1f, 0.9f, 0.7f));
            mg.startRotation = R(0f, Mathf.PI * 0.5f);
            FadeColor(glints, 0.25f, 0.6f);
            TwinkleSize(glints);
            glints.Play(true);
        }

        static void DomeEffects(GameObject root, AlviLin.Procedural.SkyStyle s, float radius, Transform sky, Transform stars, Light light)
        {
            if (s.RotatePeriod > 0f)
            {
                var spin = root.AddComponent<Spinner>();
                spin.Add(sky, Vector3.up, s.RotatePeriod, 0f);
                spin.Add(stars, Vector3.up, s.RotatePeriod, 0f);
            }

            // Shooting stars: short bright streaks that flare and die.
            var meteors = Emitter(sky.parent, "ShootingStars", new Vector3(0, radius * 0.6f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat,
                                  6, s.ShootingStars ? 0.35f : 0.1f, R(0.7f, 1.1f), R(0.05f, 0.08f));
            Box(meteors, new Vector3(radius * 0.7f, radius * 0.15f, radius * 0.7f));
            var m = meteors.main; m.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(0.8f, 0.9f, 1));
            float dv = radius * 0.6f; Velocity(meteors, R(-dv, dv), R(-dv * 0.35f, -dv * 0.1f), R(-dv, dv));
            FadeColor(meteors, 0.05f, 0.5f);
            Trails(meteors, 0.25f, 0.06f * radius / 4f + 0.02f);
            meteors.Play(true);

            // Dust drifting in the night sky.
            if (s.Motes.A > 0)
            {
                var dust = Emitter(sky.parent, "Dust", Vector3.zero, Quaternion.Euler(-90, 0, 0), CosmosAssets.Sparkle0Mat,
                                   80, 10f, R(5f, 8f), R(0.04f, 0.08f));
                var shape2 = dust.shape; shape2.enabled = true; shape2.shapeType = ParticleSystemShapeType.Hemisphere;
                shape2.radius = radius * 0.8f; shape2.radiusThickness = 1f;
                var md = dust.main; var c = ToColor(s.Motes);
                md.startColor = new ParticleSystem.MinMaxGradient(c, Color.Lerp(c, new Color(0.6f, 1, 0.95f), 0.6f));
                var nz = dust.noise; nz.enabled = true; nz.strength = 0.25f; nz.frequency = 0.3f; nz.scrollSpeed = 0.15f;
                FadeColor(dust, 0.2f, 0.7f);
                TwinkleSize(dust);
                dust.Play(true);
            }

            if (s.Breathe || s.Storm) { var b = root.AddComponent<SkyGlow>(); b.Sky = sky.GetComponent<Renderer>(); b.Light = light; b.Storm = s.Storm; b.LightBase = light.intensity; }

        }

        public static void SkyCeiling(GameObject root, int style) => SkyCeiling(root, style, 4f);

        public static void SkyCeiling(GameObject root, int style, float S)
        {
            var sky = Child(root.transform, "Sky", Vector3.zero, Quaternion.Euler(-90, 0, 0));
            sky.localScale = new Vector3(S, S, 1);
            Render(sky, CosmosAssets.QuadMesh, CosmosAssets.SkyMaterial(style, false));

            var rng = new System.Random(style * 17 + 3);
            var stars = new List<Pt>();
            for (int i = 0; i < 40; i++)
                stars.Add(new Pt(new Vector3(((float)rng.NextDouble() - 0.5f) * S * 0.95f, -0.05f - (float)rng.NextDouble() * 0.35f, ((float)rng.NextDouble() - 0.5f) * S * 0.95f),
                                 0.04f + 0.05f * (float)rng.NextDouble(), 0, 1.3f, 0.9f, 0f));
            var starTr = Child(root.transform, "Stars", Vector3.zero, Quaternion.identity);
            Points(starTr, "Twinkle", CosmosAssets.Sparkle4Mat, stars, 0.05f);
            var cool = root.AddComponent<Twinkle>();
            cool.Target = starTr; cool.Period = 2.4f; cool.Depth = 0.3f;
            SquareSnaps(root, S * 0.5f);
        }

        // Flat, at Y=0: these sit on the ground in the cap's own space, not on its dome.
        static void SquareSnaps(GameObject root, float h, float y = 0f)
        {
            var pt = new HashSet<Vector3>();
            for (float t = -h; t <= h + 0.01f; t += 2f) { pt.Add(new Vector3(t, y, -h)); pt.Add(new Vector3(t, y, h)); pt.Add(new Vector3(-h, y, t)); pt.Add(new Vector3(h, y, t)); }
            foreach (var p in pt) Child(root.transform, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint";
        }

        static void DomeSnaps(GameObject root, float h)
        {
            float diag = h * 0.7071f;
            var pt = new[]
            {
                new Vector3(-h, 0, -h), new Vector3(h, 0, -h), new Vector3(h, 0, h), new Vector3(-h, 0, h),
                new Vector3(0, 0, -h), new Vector3(h, 0, 0), new Vector3(0, 0, h), new Vector3(-h, 0, 0),
                new Vector3(diag, 0, diag), new Vector3(-diag, 0, diag), new Vector3(diag, 0, -diag), new Vector3(-diag, 0, -diag),
            };
            foreach (var p in pt) Child(root.transform, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint";
        }
    }
}
