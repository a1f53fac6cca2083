using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // Armillary: brass base and pole, a tilted spinning globe inside three counter-rotating
        // brass rings.
        public static void Armillary(GameObject root)
        {
            Render(Child(root.transform, "Base"), MeshBuilder.Cylinder(0.28f, 0.05f, 48), CosmosAssets.BrassMat);
            Render(Child(root.transform, "Pole"), MeshBuilder.Cylinder(0.025f, 0.57f, 16), CosmosAssets.BrassMat);
            Transform centre = Child(root.transform, "Center", new Vector3(0f, ArmillaryY, 0f));
            Transform globe = Child(centre, "Globe", Vector3.zero, Quaternion.Euler(0f, 0f, 23f));
            globe.localScale = Vector3.one * 0.12f;
            Render(globe, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Terra).Body);
            Spinner spin = root.AddComponent<Spinner>();
            spin.Add(globe, Vector3.up, 30f, 0f);
            Render(Child(centre, "Horizon"), MeshBuilder.Torus(0.58f, 0.016f, 96, 10), CosmosAssets.BrassMat);

            float[] radii = { 0.52f, 0.44f, 0.36f };
            float[] tilts = { 90f, 62f, 28f };
            float[] speeds = { 36f, 26f, 17f };
            for (int i = 0; i < radii.Length; i++)
            {
                Transform pivot = Child(centre, "Pivot" + i, Vector3.zero, Quaternion.Euler(0f, i * 40f, 0f));
                Render(Child(pivot, "Ring" + i, Vector3.zero, Quaternion.Euler(tilts[i], 0f, 0f)),
                    MeshBuilder.Torus(radii[i], 0.013f, 96, 10), CosmosAssets.BrassMat);
                spin.Add(pivot, i % 2 == 0 ? Vector3.up : Vector3.down, speeds[i], 0f);
            }
            AddLight(centre, Vector3.zero, new Color(0.7f, 0.85f, 1f), 4f, 0.6f);
        }

        // World map: a brass pedestal carrying the map disc, a rim and a "you are here" marker.
        public static void WorldMap(GameObject root)
        {
            Render(Child(root.transform, "Pedestal"), MeshBuilder.Cylinder(0.18f, 0.88f, 32), CosmosAssets.BrassMat);
            Transform disc = Child(root.transform, "Disc", new Vector3(0f, MapY, 0f));
            Transform face = Child(disc, "Face");
            face.localScale = new Vector3(1.1f, 1f, 1.1f);
            Render(face, CosmosAssets.DiscMesh, CosmosAssets.MapMat);
            Render(Child(disc, "Rim"), MeshBuilder.Torus(1.12f, 0.025f, 128, 10), CosmosAssets.BrassMat);
            Transform marker = Child(disc, "YouAreHere", new Vector3(0f, 0.04f, 0f));
            marker.localScale = Vector3.one * 0.035f;
            Render(marker, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Sun).Body);

            WorldMapDisplay display = root.AddComponent<WorldMapDisplay>();
            display.Renderer = face.GetComponent<MeshRenderer>();
            display.Marker = marker;
            display.Radius = 1.1f;
            AddLight(root.transform, new Vector3(0f, 1.4f, 0f), new Color(0.75f, 0.85f, 1f), 5f, 0.6f);
        }

        // Constellations panel: the figures side by side with their connecting lines, over a
        // scatter of faint background stars.
        public static void Constellations(GameObject root)
        {
            Transform panel = Child(root.transform, "Panel", new Vector3(0f, 1.6f, 0f));
            var stars = new List<Star>();
            var lines = new List<KeyValuePair<Vector3, Vector3>>();
            float[] centers = { -1.2f, 0f, 1.2f };
            for (int k = 0; k < Shapes.Constellations.Length; k++)
            {
                Constellation con = Shapes.Constellations[k];
                Func<V3, Vector3> place = p => new Vector3(centers[k] + (p.X - 0.5f) * 1f, (p.Y - 0.5f) * 1.5f, 0f);
                foreach (V3 s in con.Stars)
                {
                    Vector3 at = place(s);
                    stars.Add(new Star { P = new V3(at.x, at.y, at.z), C = new Col(0.92f, 0.95f, 1f, 1f), Size = 0.09f });
                }
                for (int n = 0; n < con.Lines.Length; n += 2)
                {
                    lines.Add(new KeyValuePair<Vector3, Vector3>(place(con.Stars[con.Lines[n]]), place(con.Stars[con.Lines[n + 1]])));
                }
            }

            var rng = new System.Random(5);
            for (int i = 0; i < 140; i++)
            {
                stars.Add(new Star
                {
                    P = new V3(((float)rng.NextDouble() - 0.5f) * 3.6f, ((float)rng.NextDouble() - 0.5f) * 2f, ((float)rng.NextDouble() - 0.5f) * 0.1f),
                    C = Col.Lerp(new Col(0.7f, 0.8f, 1f, 0.7f), new Col(1f, 0.95f, 0.85f, 0.7f), (float)rng.NextDouble()),
                    Size = 0.02f + 0.03f * (float)rng.NextDouble()
                });
            }
            FixedSystem(panel, "Stars", CosmosAssets.StarMat, stars, 1f, 0.1f);
            Render(Child(panel, "Lines"), MeshBuilder.Lines(lines, 0.014f), CosmosAssets.LineMat);
        }

        // Binary: two planets circling a common centre, each spinning and lit in its own colour.
        public static void Binary(GameObject root)
        {
            Transform centre = Child(root.transform, "Center", new Vector3(0f, BinaryY, 0f));
            Transform pivot = Child(centre, "Pivot");
            Spinner spin = root.AddComponent<Spinner>();
            spin.Add(pivot, Vector3.up, 22f, 0f);
            foreach ((PlanetSpec spec, float offset, float size) in new[] { (PlanetSpec.Ice, -0.22f, 0.16f), (PlanetSpec.Desert, 0.38f, 0.11f) })
            {
                Transform holder = Child(pivot, spec.Id, new Vector3(offset, 0f, 0f), Quaternion.Euler(0f, 0f, spec.TiltDeg));
                Transform body = Child(holder, "Body");
                body.localScale = Vector3.one * size;
                Render(body, CosmosAssets.Sphere, CosmosAssets.Look(spec).Body);
                spin.Add(body, Vector3.up, spec.SpinSeconds / 8f, 0f);
                AddLight(holder, Vector3.zero, ToColor(spec.LightColor), 4f, 0.7f);
            }
            Render(Child(centre, "Orbit"), MeshBuilder.Ring(0.375f, 0.383f, 96), CosmosAssets.OrbitMat);
        }

        private static FixedParticles FixedSystem(Transform parent, string name, Material mat,
            List<Star> stars, float scale, float maxScreen)
        {
            var go = Child(parent, name).gameObject;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.prewarm = false;
            main.startLifetime = 1e6f;
            main.startSpeed = 0f;
            main.maxParticles = stars.Count + 16;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.playOnAwake = true;

            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = false;

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            pr.maxParticleSize = maxScreen;

            var fixedPs = go.AddComponent<FixedParticles>();
            fixedPs.System = ps;
            fixedPs.Positions = new Vector3[stars.Count];
            fixedPs.Colors = new Color[stars.Count];
            fixedPs.Sizes = new float[stars.Count];
            for (int i = 0; i < stars.Count; i++)
            {
                fixedPs.Positions[i] = new Vector3(stars[i].P.X, stars[i].P.Y, stars[i].P.Z) * scale;
                fixedPs.Colors[i] = new Color(stars[i].C.R, stars[i].C.G, stars[i].C.B, stars[i].C.A);
                fixedPs.Sizes[i] = stars[i].Size * scale;
            }
            ps.Play(true);
            return fixedPs;
        }

        private static Quaternion Random3(System.Random rng)
        {
            return Quaternion.Euler((float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * 360f);
        }

        // Opacity over a 0..1 lifetime: in by inEnd, hold, out after outStart.
        private static Gradient Fade(float inEnd, float outStart)
        {
            var g = new Gradient();
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, inEnd), new GradientAlphaKey(1f, outStart), new GradientAlphaKey(0f, 1f) });
            return g;
        }

        // ------------------------- sky dome ---------------------------------

        public static void SkyDome(GameObject root, int style)
        {
            SkyDome(root, style, 4f);
        }

        public static void SkyDome(GameObject root, int style, float R)
        {
            SkyStyle sk = SkyDomePainter.Styles[style];
            Color glow = sk.Cloud.Length > 0 ? ToColor(sk.Cloud[1])
                           : sk.Aurora ? new Color(0.30f, 1.00f, 0.60f)
                           : sk.Galaxy ? new Color(0.70f, 0.60f, 1.00f)
                           : sk.GlowAmount > 0f ? ToColor(sk.HorizonGlow) : new Color(0.60f, 0.70f, 1.00f);
            SkyDomeBody(root, R, CosmosAssets.SkyMaterial(style, true), glow, style, true, delegate(Transform sky, Transform stars, Light light)
            {
                DomeEffects(root, sk, R, sky, stars, light);
            });
        }

        // Biome render set: sky + celestial clusters, twinkle stars and weather particles sharing the
        // authored world radius. Fill and colliders match the full dome.
        public static void BiomeDome(GameObject root, int biome, float R)
        {
            SkyLayers.BiomeSky b = SkyLayers.Biomes[biome];
            SkyDomeBody(root, R, CosmosAssets.BiomeSkyMaterial(biome), ToColor(b.Fill), 200 + biome, b.Night,
                delegate(Transform sky, Transform stars, Light light)
                {
                    BiomeWeather(root, b.Weather, R, sky.parent);
                });
        }

        // Stone dome: a rough-hewn grotto. Vanilla Grausten roof slab in place of the painted sky,
        // under a pool of sunshine.
        public static void StoneDome(GameObject root, float R)
        {
            float arc = 2f * Mathf.PI * R;
            Material stone = CosmosAssets.VanillaMetal("Grausten_RoofSlab_mat", new Vector2(Mathf.Round(arc / 2f), Mathf.Max(1f, Mathf.Round(Mathf.PI * R * 0.25f))), CosmosAssets.DarkMarbleMat);
            SkyDomeBody(root, R, stone, new Color(1.00f, 0.86f, 0.62f), 300, false, null);
        }

        // Open dome: no sky, no roof geometry — stone drum, rim and lights only.
        public static void OpenDome(GameObject root, float R)
        {
            SkyDomeBody(root, R, null, new Color(1.00f, 0.88f, 0.70f), 500, false, null, false, true);
        }

        // Panorama room: a wide equirectangular band around the walls and ceiling, seen from eye
        // height, with the doorway hole kept open.
        public static void PanoramaDome(GameObject root, int scene, float R)
        {
            Panorama.Scene sc = Panorama.Scenes[scene];
            SkyDomeBody(root, R, CosmosAssets.PanoramaPlaceholder, ToColor(sc.Fill), 400 + scene, false,
                delegate(Transform sky, Transform stars, Light light)
                {
                    BiomeWeather(root, sc.Weather, R, sky);
                }, true, false);
            PanoramaSkin skin = root.AddComponent<PanoramaSkin>();
            skin.Scene = scene;
            skin.Target = root.transform.Find("Panorama")?.GetComponent<Renderer>();

            // Second sky pass for night scenes: a twinkle field riding the ceiling's lower edge,
            // right above the walls. Its rate is handed to the time-of-day driver.
            Transform nightStars = Child(root.transform, "NightStars", new Vector3(0f, PadHeight + 0.5f, 0f), Quaternion.Euler(-90f, 0f, 0f));
            float density = Mathf.Clamp(R / 4f, 0.6f, 1.3f);
            var stars2 = Emitter(nightStars, "Stars", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat,
                120, 0f, CosmosBuild.R(3f, 6f), CosmosBuild.R(0.05f * density, 0.12f * density), worldSpace: true);
            ParticleSystem.ShapeModule sh = stars2.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Hemisphere;
            sh.radius = (R - 0.4f) * 0.97f;
            sh.radiusThickness = 0f; // surface only
            FadeColor(stars2, 0.25f, 0.60f);
            TwinkleSize(stars2);
            stars2.Play(true);
            PanoramaTime time = root.AddComponent<PanoramaTime>();
            time.Target = skin.Target;
            time.Stars = stars2;
            time.StarRate = 0.8f * 20f * density;
        }

        // PanoramaMesh: the dome's wall and cap rings (using the shell's own angle list). UVs are
        // equirectangular around the room's yaw origin; V is the elevation seen from eye height,
        // clamped to the band, so the horizon line is continuous all the way around.
        private static Mesh PanoramaMesh(float R, float door)
        {
            // Number of geometric slices around.
            const int N = 128;
            float rShell = R - 0.12f;
            float eye = PanoramaEye;

            // Shell rings for every slice, doorway gap open.
            List<float> ang = RingAngles(rShell, door, N, FrontAngle);
            int n = ang.Count - 1;

            // Profile rings from the wall foot up to the crown, as (radius, height, kind).
            var prof = new List<(float r, float y, int v)>();
            for (int s = 0; s <= 12; s++)
            {
                prof.Add((rShell, Mathf.Lerp(-0.3f, 3f, s / 12f), 1)); // wall band
            }
            for (int s = 1; s <= 32; s++) // cap rim up to the crown
            {
                float a = s / 32f * Mathf.PI * 0.5f;
                prof.Add((Mathf.Cos(a) * rShell, 3f + Mathf.Sin(a) * rShell, 2)); // cap
            }

            // Vertices: U is the angle around the room; V is the elevation as seen from the eye,
            // mapped from topAng..90 degrees and clamped.
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            float topAng = -30f;
            foreach ((float r, float y, int v) in prof)   // (radius, height, vertical-kind)
            {
                float vv = Mathf.Clamp01((Mathf.Atan2(y - eye, Mathf.Max(1e-3f, r)) * Mathf.Rad2Deg - topAng) / (90f - topAng));
                for (int j = 0; j <= n; j++)
                {
                    float a = ang[j];
                    verts.Add(new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r));
                    uvs.Add(new Vector2(a / (2f * Mathf.PI), vv));
                }
            }
            var eyePt = new Vector3(0f, eye, 0f);

            // Quads per step of each band, wound to face the eye. A quad is dropped only when it is
            // a wall step spanning the doorway; cap steps always draw.
            for (int s = 0; s < prof.Count - 1; s++)
            {
                for (int j = 0; j < n; j++)
                {
                    int p00 = s * (n + 1) + j, p01 = p00 + 1;
                    int p10 = p00 + n + 1, p11 = p10 + 1;
                    Vector3 mid = (verts[p00] + verts[p11]) * 0.5f;
                    if (!(prof[s].v == 1 && prof[s + 1].v == 1
                          && InDoorway(ang[j], ang[j + 1], rShell, door, FrontAngle)))
                    {
                        Vector3 look = (eyePt - mid).normalized;
                        AddFacing(tris, verts, look, p00, p10, p01);
                        AddFacing(tris, verts, look, p01, p10, p11);
                    }
                }
            }

            var mesh = new Mesh { name = "renreren_panorama_room", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // SkyDomeBody: shared shell — drum, doorway, inner stone and trim, cap with sky, shell, rim,
        // ribs and glints, floor with inlay, twinkle stars and lights. Effects let a style add its
        // own particles.
        private static void SkyDomeBody(GameObject root, float R, Material skyMat, Color fill, int seed, bool twinkleStars,
            Action<Transform, Transform, Light> effects, bool panorama = false, bool open = false)
        {
            DomeSnaps(root, R);
            float door = DoorHalfWidth(R);
            float arc = 2f * Mathf.PI * R; // circumference, for uniform texture density
            Material stone = CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat);
            Material slab = CosmosAssets.VanillaMetal("Grausten_RoofSlab_mat", new Vector2(Mathf.Round(arc / 2f), Mathf.Max(1f, Mathf.Round(Mathf.PI * R * 0.25f))), CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(Mathf.Round(R * 3f), Mathf.Round(R * 0.8f)), CosmosAssets.DarkMarbleMat));
            Material trim = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(8f, 1f), CosmosAssets.BrassMat);
            Material floor = CosmosAssets.VanillaMetal("blackmarble", Vector2.one, CosmosAssets.DarkMarbleMat);

            Drum(root.transform, R, 3f, stone, null, trim, door);
            if (!panorama)
            {
                // Inner drum surface: the wall seen from inside.
                Render(Child(root.transform, "DrumInnerStone"), CylinderMesh(R - 0.02f, 3f, true, R * 3.14f, 0f, 1.5f, door, FrontAngle), stone);
                // Trim ring at the top of the inner wall.
                Render(Child(root.transform, "InnerRim", new Vector3(0f, 2.97f, 0f)), MeshBuilder.Torus(R - PlanetariumThickness, PlanetariumThickness, 96, 6), trim);
                // Four low fill lights on the diagonals, near the wall.
                for (int k = 0; k < 4; k++)
                {
                    float ang = (45f + k * 90f) * Mathf.Deg2Rad;
                    AddLight(root.transform, new Vector3(Mathf.Sin(ang) * (R - 0.5f), 0.25f, Mathf.Cos(ang) * (R - 0.5f)),
                        fill, radius: Mathf.Max(PadHeight, R * 0.9f), intensity: 0.7f);
                }
                // Cove: a soft ring just inside the drum, tinted with the fill colour.
                var cove = Child(root.transform, "Cove", new Vector3(0f, 0.09f, 0f));
                Tint(root, RenderGet(cove, MeshBuilder.Ring(R - BeaconTableY, R - 0.03f, 96), CosmosAssets.SoftRingMat), fill, RampRise);
            }

            DomeDoorway(root, R, door, trim, fill);
            root.AddComponent<DomeWeather>();
            DomeGrassClear grassClear = root.AddComponent<DomeGrassClear>();
            root.AddComponent<WeatherFx>();
            grassClear.Radius = R + 0.3f;
            grassClear.Roofed = !open;
            grassClear.Panorama = panorama;
            grassClear.ClearGrass = !panorama;
            grassClear.MarbleRadius = panorama ? R * 0.56f : R;
            Render(Child(root.transform, "Foundation", new Vector3(0f, -PadHeight * 0.6f, 0f)), CylinderMesh(R + 0.08f, PadHeight * 0.6f, false, R * 3.14f, 0f, 0.75f, 0f, FrontAngle), stone);

            // Sky cap: dome, a brass seam ring at its edge, ribs and glints — unless open.
            var cap = Child(root.transform, "Cap", new Vector3(0f, 3f, 0f));
            Transform sky = Child(cap, "Sky");
            if (panorama) Render(Child(root.transform, "Panorama"), PanoramaMesh(R, door), skyMat);
            else if (!open) Render(sky, DomeMesh(R, 24, 64, true), skyMat);
            if (!open) Render(Child(cap, "Shell"), DomeMesh(R + 0.08f, 24, 64, false), slab);
            Render(Child(cap, "Rim", new Vector3(0f, 0.04f, 0f)), MeshBuilder.Torus(R + 0.1f, 0.1f, 96, 10), trim);
            if (!open) DomeRibs(cap, R, trim, fill);
            if (!open) ShellGlints(root, cap, R + 0.14f, seed);

            // Floor: dark marble and a ring inlay in the sky's own fill colour.
            Transform floorT = Child(root.transform, "Floor", new Vector3(0f, 0.03f, 0f));
            floorT.localScale = panorama ? new Vector3(R * 0.56f, 1f, R * 0.56f) : new Vector3(R, 1f, R);
            Render(floorT, CosmosAssets.DiscMesh, floor);
            var floorRing = Child(root.transform, "FloorRing", new Vector3(0f, 0.09f, 0f));
            InlayLines(root, floorRing, panorama ? R * 0.53f : R * 0.58f, fill, panorama ? 0.3f : BlackHoleR);
            if (panorama)
            {
                // Full-width ring, hidden until switched on.
                Transform ringFull = Child(root.transform, "FloorRingFull", new Vector3(0f, 0.09f, 0f));
                InlayLines(root, ringFull, R * 0.58f, fill, 0.3f);
                ringFull.gameObject.SetActive(false);
                DomeFloor df = root.AddComponent<DomeFloor>();
                df.Floor = floorT; df.RingCentre = floorRing.gameObject; df.RingFull = ringFull.gameObject; df.Radius = R;
            }

            // Stars: twinkles instead of the constellation lattice.
            var starsTr = Child(cap, "Stars");
            if (twinkleStars)
            {
                // Star rate and size scale with the dome radius.
                float density = Mathf.Clamp(R / 4f, 0.6f, 1.3f);
                var twink = Emitter(starsTr, "Twinkle", Vector3.zero, Quaternion.Euler(-90f, 0f, 0f), CosmosAssets.Sparkle4Mat,
                    90, 16f * density, CosmosBuild.R(2.5f, 5.5f), CosmosBuild.R(0.05f * density, 0.13f * density), worldSpace: true);
                ParticleSystem.ShapeModule sh = twink.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Hemisphere;
                sh.radius = R * 0.86f;
                sh.radiusThickness = 0f; // surface only
                ParticleSystem.MainModule main = twink.main;
                main.startColor = new ParticleSystem.MinMaxGradient(Color.white, Color.Lerp(fill, Color.white, 0.6f));
                main.startRotation = CosmosBuild.R(0f, Mathf.PI / 2f);
                FadeColor(twink, 0.25f, 0.6f);
                TwinkleSize(twink);
                twink.Play(true);
            }

            // Lights: a sun under the cap (unless open) and a low wash near the floor.
            Light sun = open ? null : AddLight(cap, new Vector3(0f, R * 0.30f, 0f), fill, (R + 3f) * 1.8f, 1.0f);
            AddLight(root.transform, new Vector3(0f, 1.2f, 0f), Color.Lerp(fill, Color.white, 0.5f),
                radius: R * 1.8f, intensity: open ? 0.3f : 0.5f);

            // Per-style effects (weather emitter etc.) with the sky, stars and sun light.
            effects?.Invoke(sky, starsTr, sun);

            DomeColliders(root, R, door, !open);
            KeepSunOut(root);
        }

        // Shadow pass: the outer drum, foundation and shell cast two-sided shadows; the floor and
        // the inner stone wall receive shadows.
        private static void KeepSunOut(GameObject root)
        {
            foreach (var mr in root.GetComponentsInChildren<MeshRenderer>(true)) // includes inactive children
            {
                switch (mr.gameObject.name)
                {
                    case "DrumOuter":
                    case "Foundation": case "Shell":
                        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided; break;
                    case "Floor": case "DrumInnerStone":
                        mr.receiveShadows = true; break;
                }
            }
        }
    }
}
