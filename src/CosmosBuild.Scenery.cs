/*
 * Assembles decorative space scenery under a caller-supplied root GameObject. Each public method
 * builds a small hierarchy of child transforms, gives them meshes and materials, registers the
 * moving parts with a single Spinner added to the root, and adds lights. Particle effects come
 * from two helpers. Tail makes a continuously emitting world-space trail. FixedSystem makes a
 * non-emitting system whose star positions, colors and sizes are handed to a FixedParticles
 * component. The dome methods only pick a material, an ambient color, an integer id and an
 * optional effects callback, then delegate to SkyDomeBody. Crystal cluster meshes are cached by
 * seed across calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        #region Space entities

        /// <summary>
        /// Builds the black hole at tabletop size or, when scale is above one, as a large panorama;
        /// every part is sized in multiples of the horizon radius.
        /// </summary>
        public static void BlackHole(GameObject root, float scale, bool voidColors)
        {
            // The 1.01 threshold keeps a scale of exactly 1 on the tabletop path; a scale of 2 or
            // more takes the panorama path.
            bool panorama = scale > 1.01f;

            float horizonR = BlackHoleR * scale;

            // Only the tabletop version is lifted by BlackHoleY; the panorama sits on the root
            // origin.
            Vector3 center = panorama ? Vector3.zero : new Vector3(0, BlackHoleY, 0);

            // The Unity object truth test means the void material is used only when it was both
            // requested and loaded; otherwise the normal disk material is the fallback.
            Material diskMat = voidColors && CosmosAssets.VoidDiskMat ? CosmosAssets.VoidDiskMat : CosmosAssets.DiskMat;

            Material photonMat = voidColors && CosmosAssets.VoidPhotonMat ? CosmosAssets.VoidPhotonMat : CosmosAssets.PhotonMat;

            // All visible parts hang under Tilt, so this one rotation (8° on X, 14° on Z) tilts
            // the horizon, the disk and the rings together.
            Transform tilt = Child(root.transform, "Tilt", center, Quaternion.Euler(8f, 0, 14f));

            Transform horizon = Child(tilt, "Horizon", Vector3.zero, Quaternion.identity);

            horizon.localScale = Vector3.one * horizonR;

            Render(horizon, CosmosAssets.Sphere, CosmosAssets.BlackMat);

            Spinner spinner = root.AddComponent<Spinner>();

            Transform disk = Child(tilt, "Disk", Vector3.zero, Quaternion.identity);

            disk.localScale = Vector3.one * horizonR;

            // The ring spans 1.25 to 3.4 in local units, so after the horizon scale it starts a
            // quarter radius outside the black sphere.
            Render(disk, MeshBuilder.Ring(1.25f, 3.4f, 128), diskMat);

            // Spin grows with the square root of scale: scale 4 gives 9 × 2 = 18, so large
            // panoramas turn faster without scaling linearly.
            spinner.Add(disk, Vector3.up, 9f * Mathf.Sqrt(scale));

            // Rotated 90° about X so this ring stands across the flat disk; the 0.02 Z offset
            // separates it from the other rings at the center.
            Transform lensed = Child(tilt, "Lensed", new Vector3(0, 0, 0.02f), Quaternion.Euler(90, 0, 0));

            lensed.localScale = Vector3.one * horizonR;

            Render(lensed, MeshBuilder.Ring(1.05f, 1.7f, 128), diskMat);

            // In the panorama the upright ring follows the camera, sitting 5% of the horizon
            // radius behind, instead of spinning; the tabletop ring spins at a fixed 9.
            if (panorama)
            {
                lensed.gameObject.AddComponent<FaceCameraRing>().Behind = horizonR * 0.05f;
            }
            else
            {
                spinner.Add(lensed, Vector3.up, 9f);
            }

            Transform photons = Child(tilt, "PhotonRing", Vector3.zero, Quaternion.identity);

            photons.localScale = Vector3.one * horizonR;

            // A thin band from 1.02 to 1.1 radii that hugs the edge of the black sphere.
            Render(photons, MeshBuilder.Ring(1.02f, 1.1f, 128), photonMat);

            // The lensing shell is skipped when its material is missing and in the panorama;
            // otherwise it is scaled to 2.2 horizon radii.
            if (CosmosAssets.ForceFieldMat && !panorama)
            {
                Transform lens = Child(tilt, "Lensing", Vector3.zero, Quaternion.identity);

                lens.localScale = Vector3.one * (horizonR * 2.2f);

                Render(lens, CosmosAssets.Sphere, CosmosAssets.ForceFieldMat);
            }

            // Panorama light range is capped: with scale 3 it is the smaller of 24 and six horizon
            // radii. Tabletop range is a flat 8, and intensity is 0.7 versus 1.2.
            AddLight(root.transform, center, voidColors ? new Color(1f, 0.45f, 0.85f) : new Color(1f, 0.62f, 0.3f), panorama ? Mathf.Min(8f * scale, horizonR * 6f) : 8f, panorama ? 0.7f : 1.2f);
        }

        /// <summary>
        /// The nucleus sits 1 unit out on X under a spinning pivot, so it circles the central star,
        /// and its world-space tails trail behind it.
        /// </summary>
        public static void Comet(GameObject root)
        {
            Transform center = Child(root.transform, "Center", new Vector3(0, 1.6f, 0), Quaternion.identity);

            Points(center, "Star", CosmosAssets.GlowMat, One(0.35f, 1f, 0.45f, 0f), 0.3f, null, 1, null, 0, new Color(1f, 0.92f, 0.75f));

            Points(center, "StarCore", CosmosAssets.Sparkle4Mat, One(0.18f, 1.3f, 1f, 0f), 0.2f, null, 1, null, 0, new Color(1f, 0.95f, 0.85f));

            Transform pivot = Child(center, "Pivot", Vector3.zero, Quaternion.identity);

            root.AddComponent<Spinner>().Add(pivot, Vector3.up, 24f);

            Transform nucleus = Child(pivot, "Nucleus", new Vector3(1, 0, 0), Quaternion.identity);

            Transform body = Child(nucleus, "Body", Vector3.zero, Quaternion.identity);

            body.localScale = Vector3.one * 0.1f;

            Render(body, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Ice).Body);

            // Two tails share one emitter point. The gas tail is slow-spawning but grows to four
            // times its size; the dust tail keeps a constant size.
            Tail(nucleus, "GasTail", CosmosAssets.NebulaMat, 70f, spin: 2.4f, speed: 1.7f, size: 0.12f, grow: 4, color: new Color(0.6f, 0.85f, 1f, 0.22f));

            Tail(nucleus, "DustTail", CosmosAssets.StarMat, 30f, spin: 2f, speed: 1.1f, size: 0.04f, grow: 1, color: new Color(1f, 0.92f, 0.78f, 0.9f));

            // Parented to the nucleus, so the light orbits with it.
            AddLight(nucleus, Vector3.zero, new Color(0.6f, 0.85f, 1f), 4f, 0.8f);
        }

        /// <summary>
        /// The argument named spin is used as particle lifetime in seconds, and speed sets the X
        /// velocity range.
        /// </summary>
        static void Tail(Transform parent, string name, Material mat, float rate, float spin, float speed, float size, float grow, Color color)
        {
            ParticleSystem iceTail = Child(parent, name, Vector3.zero, Quaternion.identity).gameObject.AddComponent<ParticleSystem>();

            // The freshly added system is stopped and cleared before any module is configured;
            // Play at the end restarts it with the final settings.
            iceTail.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = iceTail.main;

            main.loop = true;

            main.prewarm = true;

            main.startLifetime = spin;

            main.startSpeed = 0.0f;

            main.startSize = size;

            main.startColor = color;

            // Sized for steady state, which is rate × lifetime live particles plus 10 spare: the
            // gas tail gets 70 × 2.4 + 10 = 178, the dust tail 30 × 2 + 10 = 70.
            main.maxParticles = (int) (rate * spin) + 10;

            // World simulation leaves emitted particles where they were born while the nucleus
            // moves on, which is what draws the trail.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            main.playOnAwake = true;

            ParticleSystem.EmissionModule emission = iceTail.emission;

            emission.rateOverTime = rate;

            ParticleSystem.ShapeModule shape = iceTail.shape;

            shape.shapeType = ParticleSystemShapeType.Sphere;

            shape.radius = 0.06f;

            ParticleSystem.VelocityOverLifetimeModule velocity = iceTail.velocityOverLifetime;

            velocity.enabled = true;

            // Velocity is in the emitter's local space, so the X push follows the orbiting
            // nucleus' orientation even though particles simulate in world space.
            velocity.space = ParticleSystemSimulationSpace.Local;

            velocity.x = new ParticleSystem.MinMaxCurve(speed * 0.8f, speed);

            velocity.y = new ParticleSystem.MinMaxCurve(-0.05f, 0.12f);

            velocity.z = new ParticleSystem.MinMaxCurve(-0.08f, 0.08f);

            ParticleSystem.SizeOverLifetimeModule sizeOverLife = iceTail.sizeOverLifetime;

            sizeOverLife.enabled = true;

            // The size multiplier rises linearly from 1 at birth to grow at death; with grow 1 the
            // size stays constant.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1, 1, grow));

            ParticleSystem.ColorOverLifetimeModule colorOverLife = iceTail.colorOverLifetime;

            colorOverLife.enabled = true;

            // Alpha fades in over the first 5% of life, holds, then fades out from 40% to the end.
            colorOverLife.color = new ParticleSystem.MinMaxGradient(Fade(0.05f, 0.4f));

            ParticleSystemRenderer renderer = iceTail.GetComponent<ParticleSystemRenderer>();

            renderer.sharedMaterial = mat;

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            renderer.receiveShadows = false;

            // Caps each particle at the full viewport size so close-up puffs can't grow past the
            // screen.
            renderer.maxParticleSize = 1.0f;

            iceTail.Play(true);
        }

        /// <summary>
        /// One rock mesh, which needs at least two entries in Rocks, tumbling about a skewed axis
        /// so all three faces show.
        /// </summary>
        public static void Asteroid(GameObject root)
        {
            Transform body = Child(root.transform, "Tumble", new Vector3(0, 1f, 0), Quaternion.Euler(20, 40, 10));

            body.localScale = new Vector3(0.55f, 0.45f, 0.5f);

            Render(body, CosmosAssets.Rocks[1], CosmosAssets.RockMat);

            root.AddComponent<Spinner>().Add(body, new Vector3(0.4f, 1, 0.25f), 50f);
        }

        /// <summary>
        /// A lit star with 56 rocks placed on a jittered circle. The whole ring spins slowly while
        /// each rock also tumbles on its own.
        /// </summary>
        public static void AsteroidBelt(GameObject root)
        {
            Transform center = Child(root.transform, "Center", new Vector3(0, 1.2f, 0), Quaternion.identity);

            Points(center, "Star", CosmosAssets.GlowMat, One(0.5f, 1f, 0.5f, 0f), 0.4f, null, 1, null, 0, new Color(1f, 0.85f, 0.6f));

            Points(center, "StarCore", CosmosAssets.Sparkle4Mat, One(0.25f, 1.3f, 1f, 0f), 0.2f, null, 1, null, 0, new Color(1f, 0.92f, 0.75f));

            AddLight(center, Vector3.zero, new Color(1f, 0.85f, 0.6f), 6f, 0.8f);

            Spinner spinner = root.AddComponent<Spinner>();

            Transform ring = Child(center, "Ring", Vector3.zero, Quaternion.identity);

            spinner.Add(ring, Vector3.up, 140f);

            // The fixed seed gives every belt the same layout. The draws inside the loop must keep
            // their order, or every later rock changes.
            System.Random rng = new System.Random(99);

            for (int i = 0; i < 56; i++)
            {
                // Evenly spaced slots plus up to 0.6 of a slot of jitter: i = 10 with a draw of
                // 0.5 gives 10.3 / 56 × 2π ≈ 1.16 rad.
                float angle = (i + (float) rng.NextDouble() * 0.6f) / 56f * Mathf.PI * 2f;

                // Radius falls in 1.7 to 2.3 and height in ±0.1, so the belt is a thin band.
                float radius = 2f + (((float) rng.NextDouble() - 0.5f) * 0.6f);

                float height = ((float) rng.NextDouble() - 0.5f) * 0.2f;

                // Squaring the draw biases rocks toward small sizes: a draw of 0.5 gives 0.04 +
                // 0.13 × 0.25 ≈ 0.07, within a range of 0.04 to 0.17.
                float size = (0.04f + 0.13f * Mathf.Pow((float) rng.NextDouble(), 2f));

                Transform rock = Child(ring, "Rock" + i, new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius), Random3(rng));

                rock.localScale = new Vector3(size, size * (0.7f + 0.3f * (float) rng.NextDouble()), size * (0.8f + 0.2f * (float) rng.NextDouble()));

                // Cycles through the available rock meshes, so any non-empty Rocks array works.
                Render(rock, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length], CosmosAssets.RockMat);

                spinner.Add(rock, new Vector3((float) rng.NextDouble(), 1f, (float) rng.NextDouble()), 15f + 25f * (float) rng.NextDouble(), i * 31f);
            }
        }

        public static void Meteorite(GameObject root)
        {
            Transform rock = Child(root.transform, "Rock", new Vector3(0, 0.32f, 0), Quaternion.Euler(10, 25, -8));

            rock.localScale = new Vector3(0.75f, 0.5f, 0.6f);

            // Needs at least four rock meshes. The light sits at a fixed 0.6 height rather than on
            // the rock.
            Render(rock, CosmosAssets.Rocks[3], CosmosAssets.Look(PlanetSpec.Ember).Body);

            AddLight(root.transform, new Vector3(0, 0.6f, 0), new Color(1f, 0.48f, 0.16f), 5f, 1.2f);
        }

        public static void Galaxy(GameObject root)
        {
            Transform tilt = Child(root.transform, "Tilt", new Vector3(0, 1.1f, 0), Quaternion.Euler(18f, 0, 0));

            Transform disk = Child(tilt, "Disk", Vector3.zero, Quaternion.identity);

            root.AddComponent<Spinner>().Add(disk, Vector3.up, 120f);

            // Shapes.Galaxy returns the star list and fills the nebula list through the out
            // parameter; both go under the spinning disk so they rotate as one.
            List<Star> stars = Shapes.Galaxy(7, 1500, out List<Star> nebula);

            FixedSystem(disk, "Stars", CosmosAssets.StarMat, stars, 1.6f, 0.1f);

            // Both lists use the same 1.6 spread. Dust may reach a full screen per particle, while
            // stars are capped at a tenth.
            FixedSystem(disk, "Dust", CosmosAssets.NebulaMat, nebula, 1.6f, 1f);

            Points(disk, "CoreGlow", CosmosAssets.GlowMat, One(0.7f, 1f, 0.55f, 0f), 0.5f, null, 1, null, 0, new Color(1f, 0.85f, 0.62f));

            Points(disk, "CoreFlare", CosmosAssets.Sparkle8Mat, One(0.35f, 1.3f, 1f, 0f), 0.3f, null, 1, null, 0, new Color(1f, 0.92f, 0.75f));

            AddLight(tilt, Vector3.zero, new Color(1f, 0.85f, 0.65f), 6f, 0.9f);
        }

        public static void Aurora(GameObject root)
        {
            // The mesh components are added by hand rather than through Render because AuroraWave
            // needs direct references to the filter and the renderer.
            Component component = Child(root.transform, "Curtain", new Vector3(0, 1, 0), Quaternion.identity);

            MeshFilter filter = component.gameObject.AddComponent<MeshFilter>();

            filter.sharedMesh = CosmosAssets.RibbonMesh;

            MeshRenderer meshRenderer = component.gameObject.AddComponent<MeshRenderer>();

            meshRenderer.sharedMaterial = CosmosAssets.AuroraMat;

            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            meshRenderer.receiveShadows = false;

            AuroraWave wave = root.AddComponent<AuroraWave>();

            wave.Filter = filter;

            wave.Renderer = meshRenderer;

            AddLight(root.transform, new Vector3(0, 2.2f, 0), new Color(0.4f, 1f, 0.75f), 8f, 0.8f);
        }

        #endregion

        #region Crystal

        /// <summary>
        /// kind indexes CrystalKinds, Crystals and CrystalMats in parallel, so it must be in range
        /// for all three.
        /// </summary>
        public static void Crystal(GameObject root, int kind)
        {
            Color tint = ToColor(CosmosAssets.CrystalKinds[kind].Item3);

            Transform core = Child(root.transform, "Core", new Vector3(0, 0.02f, 0), Quaternion.identity);

            core.localScale = new Vector3(0.5f, 0.8f, 0.5f);

            // The same mesh is drawn twice: squeezed to half width and 0.8 height as an inner
            // core, then at full size with the tinted facet material.
            Render(core, CosmosAssets.Crystals[kind], CosmosAssets.CrystalMats[kind]);

            Render(Child(root.transform, "Cluster", Vector3.zero, Quaternion.identity), CosmosAssets.Crystals[kind], CosmosAssets.CrystalFacetMaterial(tint));

            TwinkleField(root.transform, new Vector3(0, 0.55f, 0), new Vector3(0.6f, 0.8f, 0.6f), 6, CosmosAssets.Sparkle4Mat, 0.05f, 0.09f);

            AddLight(root.transform, new Vector3(0, 0.6f, 0), tint, 6f, 1.1f);
        }

        public static void CrystalClusterLook(GameObject root, Color tint, int seed)
        {
            // The cache is keyed by seed. It rebuilds when the entry is missing or when the stored
            // mesh has been destroyed, which the Unity truth test detects.
            if (!ClusterMeshes.TryGetValue(seed, out Mesh mesh) || !mesh)
            {
                mesh = MeshBuilder.CrystalCluster(seed);

                // The seed is part of the name, so each cached mesh has its own identifiable name.
                mesh.name = "renreren_crystals_seed_" + seed;

                ClusterMeshes[seed] = mesh;
            }

            Transform core = Child(root.transform, "Core", new Vector3(0, 0.02f, 0), Quaternion.identity);

            core.localScale = new Vector3(0.5f, 0.8f, 0.5f);

            Render(core, mesh, CosmosAssets.CrystalCoreMaterial(tint));

            Render(Child(root.transform, "Cluster", Vector3.zero, Quaternion.identity), mesh, CosmosAssets.CrystalFacetMaterial(tint));
        }

        #endregion

        #region Orrery and map

        public static void Armillary(GameObject root)
        {
            Render(Child(root.transform, "Base", Vector3.zero, Quaternion.identity), MeshBuilder.Cylinder(0.28f, 0.05f, 48), CosmosAssets.BrassMat);

            Render(Child(root.transform, "Pole", Vector3.zero, Quaternion.identity), MeshBuilder.Cylinder(0.025f, 0.57f, 16), CosmosAssets.BrassMat);

            Transform center = Child(root.transform, "Center", new Vector3(0, ArmillaryY, 0), Quaternion.identity);

            // The globe is tilted 23° on Z and spins about its own tilted up axis.
            Transform globe = Child(center, "Globe", Vector3.zero, Quaternion.Euler(0, 0, 23));

            globe.localScale = Vector3.one * 0.12f;

            Render(globe, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Terra).Body);

            Spinner spinner = root.AddComponent<Spinner>();

            spinner.Add(globe, Vector3.up, 30f);

            Render(Child(center, "Horizon", Vector3.zero, Quaternion.identity), MeshBuilder.Torus(0.58f, 0.016f, 96, 10), CosmosAssets.BrassMat);

            // These three arrays are read in parallel by index and must stay the same length. Ring
            // i has radius radii[i], tilt tilts[i] and speed speeds[i].
            float[] radii = { 0.52f, 0.44f, 0.36f };

            float[] tilts = { 90f, 62f, 28f };

            float[] speeds = { 36f, 26f, 17f };

            for (int i = 0; i < radii.Length; i++)
            {
                // Each pivot is yawed by 40° more than the last (0, 40, 80), so the rings start
                // out of line.
                Transform pivot = Child(center, "Pivot" + i, Vector3.zero, Quaternion.Euler(0, i * 40f, 0));

                Render(Child(pivot, "Ring" + i, Vector3.zero, Quaternion.Euler(tilts[i], 0, 0)), MeshBuilder.Torus(radii[i], 0.013f, 96, 10), CosmosAssets.BrassMat);

                // Direction alternates by index: rings 0 and 2 turn about up, ring 1 about down.
                spinner.Add(pivot, i % 2 == 0 ? Vector3.up : Vector3.down, speeds[i]);
            }

            AddLight(center, Vector3.zero, new Color(0.7f, 0.85f, 1f), 4f, 0.6f);
        }

        public static void WorldMap(GameObject root)
        {
            Render(Child(root.transform, "Pedestal", Vector3.zero, Quaternion.identity), MeshBuilder.Cylinder(0.18f, 0.88f, 32), CosmosAssets.BrassMat);

            Transform mapRoot = Child(root.transform, "Disc", new Vector3(0, MapY, 0), Quaternion.identity);

            Transform face = Child(mapRoot, "Face", Vector3.zero, Quaternion.identity);

            // The display radius below matches this 1.1 X/Z scale, so marker placement covers the
            // whole disc face.
            face.localScale = new Vector3(1.1f, 1f, 1.1f);

            Render(face, CosmosAssets.DiscMesh, CosmosAssets.MapMat);

            Render(Child(mapRoot, "Rim", Vector3.zero, Quaternion.identity), MeshBuilder.Torus(1.12f, 0.025f, 128, 10), CosmosAssets.BrassMat);

            Transform marker = Child(mapRoot, "YouAreHere", new Vector3(0, 0.04f, 0), Quaternion.identity);

            marker.localScale = Vector3.one * 0.035f;

            Render(marker, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Sun).Body);

            WorldMapDisplay display = root.AddComponent<WorldMapDisplay>();

            // Reads the renderer that Render put on the face, so this must come after that Render
            // call.
            display.Renderer = face.GetComponent<MeshRenderer>();

            display.Marker = marker;

            display.Radius = 1.1f;

            AddLight(root.transform, new Vector3(0, 1.4f, 0), new Color(0.75f, 0.85f, 1f), 5f, 0.6f);
        }

        /// <summary>
        /// Lays the constellations side by side on a flat panel and scatters background stars
        /// around them; line segments link the chosen star pairs.
        /// </summary>
        public static void Constellations(GameObject root)
        {
            Transform panel = Child(root.transform, "Panel", new Vector3(0, 1.6f, 0), Quaternion.identity);

            List<Star> stars = new List<Star>();

            List<KeyValuePair<Vector3, Vector3>> lines = new List<KeyValuePair<Vector3, Vector3>>();

            // One horizontal center per constellation, 1.2 apart, so the layout holds at most
            // three constellations.
            float[] centers = { -1.2f, 0f, 1.2f };

            for (int i = 0; i < Shapes.Constellations.Length; i++)
            {
                Constellation constellation = Shapes.Constellations[i];

                // Maps unit coordinates into a 1 × 1.5 cell: the point (1, 1) in the middle
                // constellation lands at (0.5, 0.75, 0). The lambda runs only within the same
                // iteration, so it sees the current i.
                Func<V3, Vector3> project = p => new Vector3(centers[i] + ((p.X - 0.5f) * 1f), (p.Y - 0.5f) * 1.5f, 0f);

                foreach (V3 unit in constellation.Stars)
                {
                    Vector3 vector = project(unit);

                    stars.Add(new Star { P = new V3(vector.x, vector.y, vector.z), C = new Col(0.92f, 0.95f, 1f, 1f), Size = 0.09f });
                }

                // Lines is a flat list of star-index pairs read two at a time, so its length must
                // be even and every index must be valid in Stars.
                for (int pair = 0; pair < constellation.Lines.Length; pair += 2)
                {
                    lines.Add(new KeyValuePair<Vector3, Vector3>(project(constellation.Stars[constellation.Lines[pair]]), project(constellation.Stars[constellation.Lines[pair + 1]])));
                }
            }

            // Fixed seed, so the 140 background stars are the same every time. They spread 3.6
            // wide, 2 tall and only 0.1 deep, which keeps the panel flat.
            System.Random rng = new System.Random(5);

            for (int i = 0; i < 140; i++)
            {
                stars.Add(new Star { P = new V3(((float) rng.NextDouble() - 0.5f) * 3.6f, ((float) rng.NextDouble() - 0.5f) * 2f, ((float) rng.NextDouble() - 0.5f) * 0.1f), C = Col.Lerp(new Col(0.7f, 0.8f, 1f, 0.7f), new Col(1f, 0.95f, 0.85f, 0.7f), (float) rng.NextDouble()), Size = 0.02f + 0.03f * (float) rng.NextDouble() });
            }

            FixedSystem(panel, "Stars", CosmosAssets.StarMat, stars, 1f, 0.1f);

            Render(Child(panel, "Lines", Vector3.zero, Quaternion.identity), MeshBuilder.Lines(lines, 0.014f), CosmosAssets.LineMat);
        }

        #endregion

        #region Binary

        public static void Binary(GameObject root)
        {
            Transform center = Child(root.transform, "Center", new Vector3(0, BinaryY, 0), Quaternion.identity);

            Transform pivot = Child(center, "Pivot", Vector3.zero, Quaternion.identity);

            Spinner spinner = root.AddComponent<Spinner>();

            spinner.Add(pivot, Vector3.up, 22);

            (PlanetSpec spec, float orbitR, float bodySize)[] entries = { (PlanetSpec.Ice, -0.22f, 0.16f), (PlanetSpec.Desert, 0.38f, 0.11f) };

            foreach (var (spec, orbitR, bodySize) in entries)
            {
                Transform star = Child(pivot, spec.Id, new Vector3(orbitR, 0, 0), Quaternion.Euler(0, 0, spec.TiltDeg));

                Transform body = Child(star, "Body", Vector3.zero, Quaternion.identity);

                body.localScale = Vector3.one * bodySize;

                Render(body, CosmosAssets.Sphere, CosmosAssets.Look(spec).Body);

                // Self-spin rate is derived from the spec's SpinSeconds divided by 8.
                spinner.Add(body, Vector3.up, spec.SpinSeconds / 8f);

                AddLight(star, Vector3.zero, ToColor(spec.LightColor), 4f, 0.7f);
            }

            // A ring only 0.008 wide at about the average of the two offsets, drawn as a thin
            // orbit line.
            Render(Child(center, "Orbit", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(0.375f, 0.383f, 96), CosmosAssets.OrbitMat);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Builds a particle system that never spawns on its own. The stars become FixedParticles'
        /// position, color and size arrays, with positions and sizes multiplied by the same scale
        /// so proportions hold.
        /// </summary>
        static FixedParticles FixedSystem(Transform parent, string name, Material mat, List<Star> stars, float scale, float maxScreen)
        {
            Component component = Child(parent, name, Vector3.zero, Quaternion.identity);

            ParticleSystem particleSystem = component.gameObject.AddComponent<ParticleSystem>();

            particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = particleSystem.main;

            main.loop = true;

            main.prewarm = false;

            // A lifetime of a million seconds keeps particles from expiring during play.
            main.startLifetime = 1000000;

            main.startSpeed = 0;

            // Room for every star plus 16 spare.
            main.maxParticles = stars.Count + 16;

            // Local simulation makes the stars move with their parent, for example the spinning
            // galaxy disk.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            main.playOnAwake = true;

            ParticleSystem.EmissionModule emission = particleSystem.emission;

            // Emission and shape are both off, so no particles appear except those driven from the
            // arrays below.
            emission.enabled = false;

            ParticleSystem.ShapeModule shape = particleSystem.shape;

            shape.enabled = false;

            ParticleSystemRenderer renderer = particleSystem.GetComponent<ParticleSystemRenderer>();

            renderer.sharedMaterial = mat;

            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            renderer.receiveShadows = false;

            renderer.maxParticleSize = maxScreen;

            FixedParticles fixedParticles = component.gameObject.AddComponent<FixedParticles>();

            fixedParticles.System = particleSystem;

            fixedParticles.Positions = new Vector3[stars.Count];

            fixedParticles.Colors = new Color[stars.Count];

            fixedParticles.Sizes = new float[stars.Count];

            for (int i = 0; i < stars.Count; i++)
            {
                fixedParticles.Positions[i] = new Vector3(stars[i].P.X, stars[i].P.Y, stars[i].P.Z) * scale;

                fixedParticles.Colors[i] = new Color(stars[i].C.R, stars[i].C.G, stars[i].C.B, stars[i].C.A);

                fixedParticles.Sizes[i] = stars[i].Size * scale;
            }

            particleSystem.Play(true);

            return fixedParticles;
        }

        /// <summary>
        /// Three draws in X, Y, Z order, which advances the shared generator by three per call.
        /// </summary>
        static Quaternion Random3(System.Random rng)
        {
            return Quaternion.Euler((float) rng.NextDouble() * 360f, (float) rng.NextDouble() * 360f, (float) rng.NextDouble() * 360f);
        }

        /// <summary>
        /// White throughout; alpha is 0 at birth, reaches 1 at inEnd, holds until outStart, then
        /// returns to 0 at death.
        /// </summary>
        static Gradient Fade(float inEnd, float outStart)
        {
            Gradient gradient = new Gradient();

            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, inEnd), new GradientAlphaKey(1, outStart), new GradientAlphaKey(0, 1) });

            return gradient;
        }

        #endregion

        #region Domes

        /// <summary>
        /// Defaults the dome radius to 4.
        /// </summary>
        public static void SkyDome(GameObject root, int style) => SkyDome(root, style, 4f);

        public static void SkyDome(GameObject root, int style, float R)
        {
            SkyStyle look = SkyDomePainter.Styles[style];

            // Ambient color is picked in priority order: the second cloud color when any clouds
            // exist (so a non-empty Cloud needs at least two entries), then aurora green, galaxy
            // violet, the horizon glow when it is positive, and otherwise a default blue.
            Color ambient = look.Cloud.Length > 0 ? ToColor(look.Cloud[1]) : look.Aurora ? new Color(0.3f, 1f, 0.6f) : look.Galaxy ? new Color(0.7f, 0.6f, 1f) : look.GlowAmount > 0 ? ToColor(look.HorizonGlow) : new Color(0.6f, 0.7f, 1f);

            // The style index doubles as the id, and the callback adds this style's effects once
            // SkyDomeBody supplies the sky, star and light transforms.
            SkyDomeBody(root, R, CosmosAssets.SkyMaterial(style, true), ambient, style, true, (sky, stars, light) => DomeEffects(root, look, R, sky, stars, light), false, false);
        }

        public static void BiomeDome(GameObject root, int biome, float R)
        {
            SkyLayers.BiomeSky look = SkyLayers.Biomes[biome];

            // The id is offset by 200, keeping biome ids apart from style indices as long as those
            // stay below 200. Weather attaches to the sky's parent.
            SkyDomeBody(root, R, CosmosAssets.BiomeSkyMaterial(biome), ToColor(look.Fill), 200 + biome, look.Night, (sky, stars, light) => BiomeWeather(root, look.Weather, R, sky.parent), false, false);
        }

        public static void StoneDome(GameObject root, float R)
        {
            // The circumference sets the horizontal texture tiling so slabs keep roughly a
            // constant width.
            float length = 2f * Mathf.PI * R;

            // Tiling is round(circumference / 2) across by at least one row down: R = 4 gives 25.1
            // / 2 ≈ 12.6, which rounds to 13, and π × 4 × 0.25 ≈ 3.1, which rounds to 3.
            Material mat = CosmosAssets.VanillaMetal("Grausten_RoofSlab_mat", new Vector2(Mathf.Round(length / 2f), Mathf.Max(1, Mathf.Round(Mathf.PI * R * 0.25f))), CosmosAssets.DarkMarbleMat);

            // Id 300 keeps the stone dome apart from style and biome ids. Passing null skips any
            // extra effects.
            SkyDomeBody(root, R, mat, new Color(1f, 0.86f, 0.62f), 300, night: false, null, false, false);
        }

        #endregion
    }
}
