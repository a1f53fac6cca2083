using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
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
            Transform nightStars = Child(root.transform, "NightStars", new Vector3(0f, 2.5f + 0.5f, 0f), Quaternion.Euler(-90f, 0f, 0f));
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
        private static void SkyDomeBody(GameObject root, float R, Material skyMat, Color fill, int seed, bool night,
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
                Render(Child(root.transform, "InnerRim", new Vector3(0f, 2.97f, 0f)), MeshBuilder.Torus(R - 0.06f, 0.06f, 96, 6), trim);
                // Four low fill lights on the diagonals, near the wall.
                for (int k = 0; k < 4; k++)
                {
                    float ang = (45f + k * 90f) * Mathf.Deg2Rad;
                    AddLight(root.transform, new Vector3(Mathf.Sin(ang) * (R - 0.5f), 0.25f, Mathf.Cos(ang) * (R - 0.5f)),
                        fill, range: Mathf.Max(2.5f, R * 0.9f), intensity: 0.7f);
                }
                // Cove: a soft ring just inside the drum, tinted with the fill colour.
                var cove = Child(root.transform, "Cove", new Vector3(0f, 0.09f, 0f));
                Tint(root, RenderGet(cove, MeshBuilder.Ring(R - 0.45f, R - 0.03f, 96), CosmosAssets.SoftRingMat), fill, 0.55f);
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
            Render(Child(root.transform, "Foundation", new Vector3(0f, -2.5f * 0.6f, 0f)), CylinderMesh(R + 0.08f, 2.5f * 0.6f, false, R * 3.14f, 0f, 0.75f, 0f, FrontAngle), stone);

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
            InlayLines(root, floorRing, panorama ? R * 0.53f : R * 0.58f, fill, panorama ? 0.3f : 0.35f);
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
            if (night)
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
                range: R * 1.8f, intensity: open ? 0.3f : 0.5f);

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
