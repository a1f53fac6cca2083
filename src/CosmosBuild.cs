/*
 * Builds the glowing decorations as trees of child transforms under a given root: meshes, pulsing
 * glow discs, particle emitters, lights and animation components. Skylight, Hearth, StonePlinth
 * and BeamBase draw single pieces from a glow colour and size values, while LaunchPad and
 * LaunchRamp also look up their colour by kind and add colliders and the components that drive
 * launching. Every builder works the same way: it creates a child with Child, gives it a mesh
 * through Render or RenderGet, then hands the renderer or transform to an animator added on root
 * (Pulse, Spinner, FloatBob, LightPulse and others). Emitters are set up fully and only then
 * started with Play. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Adds the sky-light pieces: a glow pool and crystal shards on the ground, and light
        /// shafts, falling dust, rising wisps and a bobbing, spinning cloud above the pad that sit
        /// under col.
        /// </summary>
        private static void Skylight(GameObject root, Transform col, Color glow)
        {
            Color ray = Color.Lerp(glow, Color.white, 0.55f);
            Transform pool = Child(root.transform, "Pool", new Vector3(0f, 0.04f, 0f), Quaternion.identity);
            pool.localScale = new Vector3(1.6f, 1f, 1.6f);
            // The pool is scaled to 1.6 in x and z, so the disc mesh spreads to that size flat on
            // the ground.
            Pulse(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), glow, 0.35f, 0f, 5f, 0.25f);
            // The fixed seed gives the same layout on every build. Shards, shafts and puffs all
            // draw from this one sequence in turn, so adding, removing or reordering any Rnd call
            // moves every piece drawn after it.
            System.Random rng = new System.Random(41);
            Material glass = CosmosAssets.GemMaterial(ray);
            for (int i = 0; i < 5; i++)
            {
                // Five shards 72° apart, each jittered by up to 15°, so they ring the pool without
                // looking regular.
                float ang = (float)i * 72f + Rnd(rng, -15f, 15f);
                float rad = Rnd(rng, 0.35f, 0.6f);
                Transform shard = Child(root.transform, "Shard" + i, Quaternion.Euler(0f, ang, 0f) * new Vector3(rad, 0.08f, 0f), Quaternion.Euler(0f, ang, Rnd(rng, -30f, -12f)));
                shard.localScale = new Vector3(0.05f, Rnd(rng, 0.12f, 0.2f), 0.05f);
                Render(shard, CosmosAssets.GemMesh, glass);
            }
            for (int j = 0; j < 6; j++)
            {
                float az = (float)j * 30f + Rnd(rng, -6f, 6f);
                // The outer "Shaft" holder sits at 2.5f + 2.5 and carries the random tilt.
                // The inner "Light" is pushed 2.5 down and stretched to 5, so the tilt swings the
                // shaft around that upper point and not around its middle.
                Transform shaft = Child(Child(col, "Shaft" + j, new Vector3(0f, 2.5f + 2.5f, 0f), Quaternion.Euler(Rnd(rng, -4f, 4f), az, Rnd(rng, -4f, 4f))), "Light", new Vector3(0f, -2.5f, 0f), Quaternion.identity);
                shaft.localScale = new Vector3(Rnd(rng, 1.4f, 2.6f), 5f, 1f);
                Pulse(root, RenderGet(shaft, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), ray, Rnd(rng, 0.08f, 0.14f), (float)j * 0.37f, Rnd(rng, 4f, 7f), 0.35f);
            }
            // Dust and wisps share the 5-tall box above 2.5f. Dust drifts down and wisps
            // drift up, so the column fills from both ends.
            ParticleSystem dust = Emitter(col, "Dust", new Vector3(0f, 2.5f, 0f), Quaternion.identity, CosmosAssets.Sparkle0Mat, 60, 8f, R(5f, 8f), R(0.025f, 0.05f), true);
            Box(dust, new Vector3(1.6f, 5f, 1.6f));
            // MainModule is a struct handle on the live system, so setting startColor through this
            // local copy still changes the emitter.
            ParticleSystem.MainModule dustMain = dust.main;
            dustMain.startColor = new ParticleSystem.MinMaxGradient(Color.white, ray);
            Velocity(dust, R(-0.05f, 0.05f), R(-0.35f, -0.12f), R(-0.05f, 0.05f));
            FadeColor(dust, 0.2f, 0.7f);
            // Play runs only after shape, colour, velocity and fade are set, so the first
            // particles already use the final settings.
            dust.Play(true);
            ParticleSystem wisps = Emitter(col, "Wisps", new Vector3(0f, 2.5f, 0f), Quaternion.identity, CosmosAssets.WispMat, 40, 6f, R(4f, 6f), R(0.25f, 0.5f), true);
            Box(wisps, new Vector3(1.4f, 5f, 1.4f));
            ParticleSystem.MainModule wispsMain2 = wisps.main;
            wispsMain2.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(glow, Color.white, 0.4f), glow);
            Velocity(wisps, R(-0.3f, 0.3f), R(0.1f, 0.4f), R(-0.3f, 0.3f));
            FadeColor(wisps, 0.2f, 0.6f);
            wisps.Play(true);
            Transform top = Child(root.transform, "Cloud", new Vector3(0f, 2.5f + 2.5f, 0f), Quaternion.identity);
            root.AddComponent<BeamTop>().Add(top, 2.5f + 2.5f);
            // BeamTop sets the height of top; the FloatBob below bobs cloud, its child, about it.
            Transform cloud = Child(top, "Bob", Vector3.zero, Quaternion.identity);
            List<Pt> puffs = new List<Pt>();
            for (int k = 0; k < 16; k++)
            {
                // Taking the square root of a uniform random number spreads the puffs evenly over
                // the disc's area instead of bunching them at the centre. For example, u = 0.25
                // gives rd = 0.5 × 1.1 = 0.55.
                float th = (float)rng.NextDouble() * (float)Math.PI * 2f;
                float rd = Mathf.Sqrt((float)rng.NextDouble()) * 1.1f;
                // Z is scaled by 0.8, which makes the cloud oval. Height is multiplied by (1 −
                // rd·0.5), so a puff at the rim (rd = 1.1) keeps only 0.45 of its random height
                // and the cloud thins toward its edge.
                Vector3 p = new Vector3(Mathf.Cos(th) * rd, Rnd(rng, -0.1f, 0.35f) * (1f - rd * 0.5f), Mathf.Sin(th) * rd * 0.8f);
                puffs.Add(new Pt(p, Rnd(rng, 0.9f, 1.6f), 0, 1f, Rnd(rng, 0.35f, 0.55f), Rnd(rng, 0f, 360f)).WithColor(Color.Lerp(ray, Color.white, 0.4f)));
            }
            // Puffs sit on their own child of cloud, so the Spinner turns only the puffs while
            // FloatBob moves the whole cloud, underglow and light with them.
            Transform puffsH = Child(cloud, "Puffs", Vector3.zero, Quaternion.identity);
            Points(puffsH, "Puffs", CosmosAssets.NebulaMat, puffs, 1f, null, 1, null);
            root.AddComponent<Spinner>().Add(puffsH, Vector3.up, 90f, 0f);
            root.AddComponent<FloatBob>().Add(cloud, new Vector3(0f, 0.08f, 0f), 6f, 0.5f);
            Transform under = Child(cloud, "Underglow", new Vector3(0f, -0.15f, 0f), Quaternion.identity);
            under.localScale = new Vector3(1.4f, 1f, 1.1f);
            Pulse(root, RenderGet(under, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), ray, 0.45f, 0.2f, 6f, 0.2f);
            DemisterSource.Clone(root.transform, new Vector3(0f, 1.5f, 0f));
            // The light hangs 0.4 below the cloud so it shines down into the shafts.
            Light skyLight = AddLight(cloud, new Vector3(0f, -0.4f, 0f), ray, 9f, 0.8f);
            LightPulse skyPulse = root.AddComponent<LightPulse>();
            skyPulse.Target = skyLight;
            // Base repeats the 0.8 passed to AddLight above, and Period 6 matches the cloud's bob
            // and the underglow pulse. If one changes, change the others with it.
            skyPulse.Base = 0.8f;
            skyPulse.Amplitude = 0.1f;
            skyPulse.Period = 6f;
        }

        /// <summary>
        /// Adds the hearth: three leaning stone fins around a glow disc, and a bobbing core 1.3 up
        /// with halo, star, ember, orbiting sparks, expanding rings and a pulsing warm light.
        /// </summary>
        private static void Hearth(GameObject root, Transform col, Color glow)
        {
            // fin blends the glow colour 45% toward a warm near-white. It tints the halo, embers,
            // sparks and fireflies.
            Color fin = Color.Lerp(glow, new Color(1f, 0.96f, 0.85f), 0.45f);
            Material finMat = CosmosAssets.GemMaterial(glow);
            for (int i = 0; i < 3; i++)
            {
                float ang = (float)i * 120f;
                // Each cradle only holds the yaw (0°, 120°, 240°). The stone inside it sits 0.42
                // out and leans 20°, so all three fins lean the same way around the centre.
                Transform cradle = Child(root.transform, "Fin" + i, Vector3.zero, Quaternion.Euler(0f, ang, 0f));
                Transform slats = Child(cradle, "Stone", new Vector3(0.42f, 0.55f, 0f), Quaternion.Euler(0f, 0f, 20f));
                slats.localScale = new Vector3(0.1f, 0.65f, 0.1f);
                Render(slats, CosmosAssets.GemMesh, finMat);
            }
            Transform under = Child(root.transform, "Glow", new Vector3(0f, 0.04f, 0f), Quaternion.identity);
            under.localScale = new Vector3(1.3f, 1f, 1.3f);
            Pulse(root, RenderGet(under, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), glow, 0.4f, 0f, 3f, 0.2f);
            Transform core = Child(root.transform, "Core", new Vector3(0f, 1.3f, 0f), Quaternion.identity);
            root.AddComponent<BeamTop>().Add(core, 1.3f);
            // Everything placed under bob moves with the FloatBob. BeamTop, the light and
            // col-based emitters stay on core or col and do not bob.
            Transform bob = Child(core, "Bob", Vector3.zero, Quaternion.identity);
            root.AddComponent<FloatBob>().Add(bob, new Vector3(0f, 0.06f, 0f), 3.4f, 0f);
            // Three glow points stack at one spot with sizes 0.18, 0.7 and 2.2, fading from a
            // near-white centre to the plain glow colour at the rim.
            Points(bob, "Halo", CosmosAssets.GlowMat, new List<Pt>
            {
                new Pt(Vector3.zero, 0.18f, 0, 1.8f, 1f).WithColor(Color.Lerp(fin, Color.white, 0.6f)),
                new Pt(Vector3.zero, 0.7f, 0, 1.2f, 0.8f).WithColor(fin),
                new Pt(Vector3.zero, 2.2f, 0, 1f, 0.4f).WithColor(glow)
            });
            SpinParticles(Points(bob, "Star", CosmosAssets.Sparkle4Mat, One(0.8f, 1.5f, 1f, 0f), 0.4f, null, 1, null, 0, new Color?(Color.Lerp(fin, Color.white, 0.3f))), 0.25f);
            ParticleSystem motes = Emitter(bob, "Embers", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat, 20, 6f, R(1.5f, 2.5f), R(0.03f, 0.06f), true);
            Sphere(motes, 0.12f, 0f);
            ParticleSystem.MainModule motesMain = motes.main;
            motesMain.startColor = new ParticleSystem.MinMaxGradient(fin, glow);
            // World simulation space leaves embers where they were emitted, so they trail behind
            // as the bob moves instead of riding along with it.
            motesMain.simulationSpace = ParticleSystemSimulationSpace.World;
            Velocity(motes, R(-0.05f, 0.05f), R(0.2f, 0.45f), R(-0.05f, 0.05f));
            FadeColor(motes, 0.15f, 0.6f);
            motes.Play(true);
            // The orbit plane is tilted 18° about x before the spin, so the six sparks turn on a
            // slanted circle.
            Transform lamps = Child(bob, "Orbit", Vector3.zero, Quaternion.Euler(18f, 0f, 0f));
            root.AddComponent<Spinner>().Add(lamps, Vector3.up, 5f, 0f);
            List<Pt> lampPts = new List<Pt>();
            for (int lamp = 0; lamp < 6; lamp++)
            {
                // Six evenly spaced angles, 60° apart, placed on a 0.32 radius.
                float a = (float)lamp * (float)Math.PI * 2f / 6f;
                lampPts.Add(new Pt(new Vector3(Mathf.Cos(a) * 0.32f, 0f, Mathf.Sin(a) * 0.32f), 0.09f, 0, 1.3f, 1f).WithColor(fin));
            }
            Points(lamps, "Sparks", CosmosAssets.Sparkle0Mat, lampPts, 0.08f);
            RadiateRings rings = root.AddComponent<RadiateRings>();
            rings.MaxRadius = 2.6f;
            rings.Period = 3f;
            rings.Alpha = 0.4f;
            rings.Color = Color.Lerp(glow, Color.white, 0.2f);
            List<Transform> ringT = new List<Transform>();
            List<Renderer> ringR = new List<Renderer>();
            // Each wave holder gets its own tilt (0°, 22°, −22°) and a yaw 60° apart, so the three
            // expanding rings spread on different planes.
            float[] tilt = new float[3] { 0f, 22f, -22f };
            for (int w = 0; w < 3; w++)
            {
                Transform holder = Child(bob, "WaveTilt" + w, Vector3.zero, Quaternion.Euler(tilt[w], (float)w * 60f, 0f));
                Transform wave = Child(holder, "Wave", Vector3.zero, Quaternion.identity);
                ringT.Add(wave);
                // The ring mesh is a thin band from 0.93 to 1 at unit radius.
                ringR.Add(RenderGet(wave, MeshBuilder.Ring(0.93f, 1f, 64), CosmosAssets.SoftRingMat));
            }
            // Rings and Renderers are parallel arrays: entry w in each belongs to the same wave,
            // so they must stay the same length and order.
            rings.Rings = ringT.ToArray();
            rings.Renderers = ringR.ToArray();
            // Fireflies hang from col at the core's height, 1.3, so they stay put while the core
            // bobs.
            ParticleSystem fireflies = Emitter(col, "Motes", new Vector3(0f, 1.3f, 0f), Quaternion.identity, CosmosAssets.Sparkle0Mat, 50, 9f, R(2.5f, 4f), R(0.03f, 0.06f), true);
            Sphere(fireflies, 0.6f, 1f);
            ParticleSystem.MainModule firefliesMain2 = fireflies.main;
            firefliesMain2.startColor = new ParticleSystem.MinMaxGradient(fin, glow);
            Velocity(fireflies, R(-0.1f, 0.1f), R(0.25f, 0.6f), R(-0.1f, 0.1f));
            FadeColor(fireflies, 0.15f, 0.6f);
            fireflies.Play(true);
            AddWarmth(root, new Vector3(0f, 1f, 0f), 5f);
            Light hearthLight = AddLight(core, Vector3.zero, glow, 9f, 1.1f);
            LightPulse hearthPulse = root.AddComponent<LightPulse>();
            hearthPulse.Target = hearthLight;
            // Base matches the 1.1 intensity passed to AddLight.
            hearthPulse.Base = 1.1f;
            hearthPulse.Amplitude = 0.15f;
            hearthPulse.Period = 3.6f;
        }

        /// <summary>
        /// Builds a stone plinth: an octagonal base, a narrower octagonal top turned 22.5°, and
        /// three stacked line meshes on the top face forming a glowing circle with eight ticks.
        /// </summary>
        private static void StonePlinth(GameObject root, Color glow, float radius, float height, float yaw)
        {
            // Returns eight octagon corners at radius r. The half-step offset puts the first
            // corner at 22.5° instead of 0°.
            List<Vector2> Oct(float r)
            {
                List<Vector2> corners = new List<Vector2>();
                for (int o = 0; o < 8; o++)
                {
                    float a = ((float)o + 0.5f) / 8f * (float)Math.PI * 2f;
                    corners.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r);
                }
                return corners;
            }
            Material stone = Grausten(1f);
            // The base takes 38% of the height. For example, height 1 gives baseH 0.38, with the
            // top part filling the rest.
            float baseH = height * 0.38f;
            Render(Child(root.transform, "PlinthBase", Vector3.zero, Quaternion.Euler(0f, yaw, 0f)), Flagstone(Oct(radius * 1.08f), baseH, baseH + 0.1f), stone);
            // Adding 22.5° on top of yaw turns the top octagon by half a side against the base, so
            // its corners sit over the base's edge midpoints.
            Render(Child(root.transform, "PlinthTop", Vector3.zero, Quaternion.Euler(0f, yaw + 22.5f, 0f)), Flagstone(Oct(radius * 0.86f), height, height - baseH - 0.012f), stone);
            List<KeyValuePair<Vector3, Vector3>> lines = new List<KeyValuePair<Vector3, Vector3>>();
            float ringR = radius * 0.58f;
            // The circle is built from 36 straight segments in the XY plane. The 90° x rotation on
            // the line objects below lays it flat on the plinth.
            for (int seg = 0; seg < 36; seg++)
            {
                float a0 = (float)seg / 36f * (float)Math.PI * 2f;
                float a1 = (float)(seg + 1) / 36f * (float)Math.PI * 2f;
                lines.Add(new KeyValuePair<Vector3, Vector3>(new Vector3(Mathf.Cos(a0) * ringR, Mathf.Sin(a0) * ringR, 0f), new Vector3(Mathf.Cos(a1) * ringR, Mathf.Sin(a1) * ringR, 0f)));
            }
            for (int tick = 0; tick < 8; tick++)
            {
                // The eight ticks use the same yaw + 22.5° offset as PlinthTop, and each runs from
                // 1.12 to 1.32 of the circle radius, just outside it.
                float a = (((float)tick + 0.5f) / 8f * 360f + yaw + 22.5f) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                lines.Add(new KeyValuePair<Vector3, Vector3>(dir * (ringR * 1.12f), dir * (ringR * 1.32f)));
            }
            // Line width follows the radius but is held between 0.025 and 0.045. For example,
            // radius 0.5 gives 0.03, radius 1 gives 0.06 capped to 0.045, and radius 0.3 gives
            // 0.018 raised to 0.025.
            float width = Mathf.Clamp(radius * 0.06f, 0.025f, 0.045f);
            // Groove, glow and core lines are stacked 0.006, 0.012 and 0.017 above the top, each
            // narrower than the one below (full, 0.65 and 0.28 of the width), so every layer shows
            // as a band inside the previous one.
            Render(Child(root.transform, "PlinthGroove", new Vector3(0f, height + 0.006f, 0f), Quaternion.Euler(90f, 0f, 0f)), TwoSided(MeshBuilder.Lines(lines, width)), CosmosAssets.GrooveMat);
            Transform glowLines = Child(root.transform, "PlinthGlow", new Vector3(0f, height + 0.012f, 0f), Quaternion.Euler(90f, 0f, 0f));
            Tint(root, RenderGet(glowLines, MeshBuilder.Lines(lines, width * 0.65f), CosmosAssets.LineFlatMat), glow, 0.85f);
            Transform coreLines = Child(root.transform, "PlinthCore", new Vector3(0f, height + 0.017f, 0f), Quaternion.Euler(90f, 0f, 0f));
            Tint(root, RenderGet(coreLines, MeshBuilder.Lines(lines, width * 0.28f), CosmosAssets.LineFlatMat), Color.Lerp(glow, Color.white, 0.5f), 1f);
            Points(root.transform, "InnerGlow", CosmosAssets.GlowMat, new List<Pt>
            {
                new Pt(new Vector3(0f, height + 0.08f, 0f), radius * 0.9f, 0, 1f, 0.25f)
            }, 0.4f, null, 1, null, 0, new Color?(glow));
        }

        /// <summary>
        /// Places two lights along tilt's local +z, a short one at 0.4 and a longer-range one at 5,
        /// and returns them as near then far.
        /// </summary>
        private static Light[] SpillLights(Transform tilt, Color c)
        {
            Light near = AddLight(tilt, new Vector3(0f, 0f, 0.4f), c, 6f, 0.9f);
            Light far = AddLight(tilt, new Vector3(0f, 0f, 5f), c, 10f, 1.1f);
            return new Light[2] { near, far };
        }

        /// <summary>
        /// Builds a beam base from rad: a crystal scaled to 1.2·rad, a glow pool of radius rad, and
        /// a ring band with sparks just outside it.
        /// </summary>
        private static void BeamBase(GameObject root, Color glow, float rad)
        {
            Transform crystal = Child(root.transform, "Emitter", Vector3.zero, Quaternion.identity);
            crystal.localScale = new Vector3(rad * 1.2f, 0.24f, rad * 1.2f);
            Render(crystal, CosmosAssets.CrystalBaseMesh, CosmosAssets.CrystalMaterial(glow));
            Transform pool = Child(root.transform, "Pool", new Vector3(0f, 0.12f, 0f), Quaternion.identity);
            pool.localScale = new Vector3(rad, 1f, rad);
            Pulse(root, RenderGet(pool, CosmosAssets.DiscMesh, CosmosAssets.GlowMat), glow, 0.5f, 0f, 3f, 0.3f);
            Transform rim = Child(root.transform, "Rim", new Vector3(0f, 0.05f, 0f), Quaternion.identity);
            // The rim band runs from rad + 0.05 to rad + 0.35, and the sparks below sit at rad +
            // 0.2, its middle. For example, rad 1 gives a band from 1.05 to 1.35 with sparks at
            // 1.2.
            Pulse(root, RenderGet(rim, MeshBuilder.Ring(rad + 0.05f, rad + 0.35f, 48), CosmosAssets.SoftRingMat), glow, 0.7f, 0.5f, 3f, 0.35f);
            RingSparks(rim, rad + 0.2f, Color.Lerp(glow, Color.white, 0.4f), 8f, -0.8f, 0.05f);
        }

        /// <summary>
        /// Builds a launch pad of radius 1.2 and height 0.25. kind indexes LaunchPads for its
        /// colour, so a kind outside that list throws.
        /// </summary>
        public static void LaunchPad(GameObject root, int kind)
        {
            string hex = LaunchPads[kind].Item3;
            Color glow = ToColor(AlviLin.Procedural.Col.Hex(hex, 1f));
            Material marble = CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat);
            Material brass = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(4f, 1f), CosmosAssets.BrassMat);
            Render(Child(root.transform, "Side", Vector3.zero, Quaternion.identity), CylinderMesh(1.2f, 0.25f, false, 3.7680004f, 0f, 0.125f, 0f, (float)Math.PI * 3f / 2f), marble);
            Transform top = Child(root.transform, "Top", new Vector3(0f, 0.25f, 0f), Quaternion.identity);
            top.localScale = new Vector3(1.2f, 1f, 1.2f);
            Render(top, CosmosAssets.DiscMesh, marble);
            Render(Child(root.transform, "Rim", new Vector3(0f, 0.25f, 0f), Quaternion.identity), MeshBuilder.Torus(1.2f, 0.06f, 64, 8), brass);
            float[] rim = new float[3] { 0.95f, 0.65f, 0.35f };
            for (int i = 0; i < 3; i++)
            {
                // The light rings sit at 0.262, just above the top disc at 0.25.
                Transform disk = Child(root.transform, "Ring" + i, new Vector3(0f, 0.262f, 0f), Quaternion.identity);
                Pulse(root, RenderGet(disk, MeshBuilder.Ring(rim[i] - 0.05f, rim[i] + 0.02f, 64), CosmosAssets.RingLightMat), glow, 0.9f, (float)i / 3f, 1.1f, 0.75f);
            }
            int pl = LayerMask.NameToLayer("piece");
            // Each collider box is 2.4 long and 2.4·tan30° ≈ 1.386 deep. Turned 0°, 60° and 120°,
            // they cover the whole 1.2-radius pad, because every direction lies within 30° of one
            // box's long axis, where the box is half 0.693 deep.
            float boxDepth = (1.2f + 1.2f) * Mathf.Tan((float)Math.PI / 6f);
            for (int face = 0; face < 3; face++)
            {
                GameObject c = new GameObject("Solid") { layer = pl };
                c.transform.SetParent(root.transform, false);
                c.transform.localRotation = Quaternion.Euler(0f, (float)face * 60f, 0f);
                BoxCollider bc = c.AddComponent<BoxCollider>();
                // The centre at 0.125 and height 0.25 make each box fill the pad body from the
                // ground up to the top disc.
                bc.center = new Vector3(0f, 0.125f, 0f);
                bc.size = new Vector3(1.2f + 1.2f, 0.25f, boxDepth);
            }
            // Hoops and chevrons go under Column, and the Column is handed to BeamHeight, so they
            // move as one group.
            Transform column = Child(root.transform, "Column", Vector3.zero, Quaternion.identity);
            root.AddComponent<BeamHeight>().Column = column;
            Material sun = CosmosAssets.SunMaterial(Color.Lerp(glow, Color.white, 0.2f), 1.3f);
            float[] bandY = new float[2] { 1.4f, 2.4f };
            float[] haloRad = new float[2] { 0.9f, 0.65f };
            for (int b = 0; b < 2; b++)
            {
                Transform band = Child(column, "Hoop" + b, new Vector3(0f, bandY[b], 0f), Quaternion.identity);
                Render(Child(band, "Ring", Vector3.zero, Quaternion.identity), MeshBuilder.Torus(haloRad[b], 0.035f, 48, 6), sun);
                Transform glowRing = Child(band, "Halo", Vector3.zero, Quaternion.identity);
                glowRing.localScale = new Vector3(haloRad[b], 1f, haloRad[b]);
                // Each halo ring is a 0.82–1.25 band scaled by its hoop radius, so it sits around
                // the brass torus of the same size.
                Pulse(root, RenderGet(glowRing, MeshBuilder.Ring(0.82f, 1.25f, 48), CosmosAssets.SoftRingMat), glow, 0.5f, (float)b / 2f + 0.5f, 1.1f, 0.5f);
            }
            ParticleSystem stream = Emitter(column, "Chevrons", new Vector3(0f, 0.3f, 0f), Quaternion.identity, CosmosAssets.Sparkle4Mat, 50, 18f, R(0.5f, 0.7f), R(0.12f, 0.2f), true);
            ParticleSystem.ShapeModule streamShape2 = stream.shape;
            streamShape2.enabled = true;
            streamShape2.shapeType = ParticleSystemShapeType.Circle;
            streamShape2.radius = 0.84f;
            streamShape2.rotation = new Vector3(90f, 0f, 0f);
            ParticleSystem.MainModule streamMain = stream.main;
            streamMain.startColor = new ParticleSystem.MinMaxGradient(Color.white, glow);
            // The chevrons get a straight upward speed of 4 to 5.5 with no sideways drift, and the
            // stretch then draws them out along that upward path.
            Velocity(stream, R(0f, 0f), R(4f, 5.5f), R(0f, 0f));
            FadeColor(stream, 0.05f, 0.5f);
            Stretch(stream, 0.08f, 1f);
            stream.Play(true);
            BeamZone zone = root.AddComponent<BeamZone>();
            zone.Effect = BeamZone.Kind.Launch;
            // The zone radius repeats the pad radius, 1.2, as does PadWatch below.
            zone.Radius = 1.2f;
            zone.BaseHeight = 2.5f;
            zone.Icon = CosmosAssets.SkyIcon("launch_buff", () => Procedural.Sky.StarIcon(64, 4, AlviLin.Procedural.Col.Hex("B8FF5A", 1f)));
            AddLight(root.transform, new Vector3(0f, 0.8f, 0f), glow, 6f, 0.9f);
            PadWatch pad = root.AddComponent<PadWatch>();
            pad.Radius = 1.2f;
            pad.Glow = glow;
        }

        /// <summary>
        /// Builds a launch ramp that rises 0.55 over 2.2 forward, with lit chevrons, three hoops
        /// set along a launch arc, colliders and the LaunchRamp component. kind indexes
        /// LaunchRamps.
        /// </summary>
        public static void LaunchRamp(GameObject root, int kind)
        {
            string hex = LaunchRamps[kind].Item3;
            Color glow = ToColor(AlviLin.Procedural.Col.Hex(hex, 1f));
            // Slope angle in degrees (57.29578 converts radians): atan2(0.55, 2.2) ≈ 14.04°. The
            // next line turns it back into radians to get the slope length, 2.2 / cos ≈ 2.268.
            float angle = Mathf.Atan2(0.55f, 2.2f) * 57.29578f;
            float length = 2.2f / Mathf.Cos(angle * (float)Math.PI / 180f);
            Material marble = CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat);
            Material brass = CosmosAssets.VanillaMetal("dvergr_copper", new Vector2(4f, 1f), CosmosAssets.BrassMat);
            // The deck is pitched by −angle, so a point at slope length along its +z lands at
            // height 0.55 and 2.2 forward, the top of the ramp.
            Transform deck = Child(root.transform, "Deck", Vector3.zero, Quaternion.Euler(0f - angle, 0f, 0f));
            // The slab is centred halfway along the deck and dropped by half its 0.3 thickness, so
            // its top face lies on the deck plane.
            Transform slab = Child(deck, "Slab", new Vector3(0f, -0.15f, length * 0.5f), Quaternion.identity);
            slab.localScale = new Vector3(1.6f, 0.3f, length);
            Render(slab, BoxMesh(), marble);
            // The back face box spans y −0.2 to 0.55 and z 1.9 to 2.2, closing the space under the
            // high end of the ramp.
            Transform back = Child(root.transform, "Face", new Vector3(0f, 0.175f, 2.05f), Quaternion.identity);
            back.localScale = new Vector3(1.6f, 0.55f + 0.2f, 0.3f);
            Render(back, BoxMesh(), marble);
            MeshData curbs = new MeshData();
            float[] side = new float[2] { -0.75f, 0.75f };
            foreach (float s in side)
                FloraShapes.AddSolidTube(curbs, new List<Vector3>
                {
                    new Vector3(s, 0.04f, 0.05f),
                    new Vector3(s, 0.04f, length - 0.05f)
                }, 0.05f, 0.05f, 8, false);
            Render(Child(deck, "Curbs", Vector3.zero, Quaternion.identity), curbs.ToMesh("renreren_ramp_curbs"), brass);
            for (int i = 0; i < 3; i++)
            {
                // The chevron rows sit at 25%, 50% and 75% of the slope length (about 0.57, 1.13
                // and 1.70).
                float fa = length * (0.25f + 0.25f * (float)i);
                foreach (float g in new float[2] { -1f, 1f })
                {
                    // Each row is a pair at x ±0.2, yawed ∓40°, so the two bars form a V.
                    Transform gem = Child(deck, "Chevron" + i, new Vector3(g * 0.2f, 0.012f, fa - 0.12f), Quaternion.Euler(0f, 0f - g * 40f, 0f));
                    gem.localScale = new Vector3(0.09f, 0.01f, 0.6f);
                    Pulse(root, RenderGet(gem, BoxMesh(), CosmosAssets.RingLightMat), glow, 0.95f, (float)i / 3f, 1.2f, 0.75f);
                }
            }
            // Uses the live gravity size. If it is almost zero, 9.81 is used instead, which keeps
            // the speed below finite.
            float g2 = Mathf.Abs(Physics.gravity.y) > 0.1f ? Mathf.Abs(Physics.gravity.y) : 9.81f;
            float arc = (float)Math.PI * 2f / 9f;
            // arc is 40°. From the level-ground range formula R = v²·sin(2θ)/g, this speed carries
            // a body 16 units at that angle. With g = 9.81 it is sqrt(156.96 / sin 80°) ≈ 12.62.
            float speed = Mathf.Sqrt(16f * g2 / Mathf.Sin(2f * arc));
            Vector3 origin = new Vector3(0f, RampRise + 0.9f, 2.2f);
            Vector3 dir = new Vector3(0f, Mathf.Sin(arc), Mathf.Cos(arc)) * speed;
            float[] apexT = new float[3] { 0.08f, 0.2f, 0.34f };
            float[] apexRad = new float[3] { 0.85f, 0.68f, 0.52f };
            Material glassy = CosmosAssets.SunMaterial(Color.Lerp(glow, Color.white, 0.2f), 1.3f);
            for (int j = 0; j < 3; j++)
            {
                float t = apexT[j];
                // Hoop positions follow the path p(t) = origin + v·t − ½·g·t². For example, at t =
                // 0.08 with g = 9.81, the hoop sits about 0.62 above and 0.77 ahead of origin.
                Vector3 apex = origin + dir * t + Vector3.down * (0.5f * g2 * t * t);
                // The tangent is the path's velocity at t. Turning the hoop's local up onto it
                // makes the ring face along the flight path.
                Vector3 tangent = (dir + Vector3.down * (g2 * t)).normalized;
                Transform holder = Child(root.transform, "Hoop" + j, apex, Quaternion.FromToRotation(Vector3.up, tangent));
                Render(Child(holder, "Ring", Vector3.zero, Quaternion.identity), MeshBuilder.Torus(apexRad[j], 0.035f, 48, 6), glassy);
                Transform glowRing = Child(holder, "Halo", Vector3.zero, Quaternion.identity);
                glowRing.localScale = new Vector3(apexRad[j], 1f, apexRad[j]);
                Pulse(root, RenderGet(glowRing, MeshBuilder.Ring(0.82f, 1.25f, 48), CosmosAssets.SoftRingMat), glow, 0.5f, (float)j / 3f + 0.5f, 1.2f, 0.5f);
            }
            int pl = LayerMask.NameToLayer("piece");
            // slabs, cen and siz are parallel arrays. The first collider goes under the pitched
            // deck so it takes the slope, and the second under root for the back face. The centres
            // and sizes repeat the render boxes above, so keep both in step.
            Transform[] slabs = new Transform[2] { deck, root.transform };
            Vector3[] cen = new Vector3[2]
            {
                new Vector3(0f, -0.15f, length * 0.5f),
                new Vector3(0f, 0.175f, 2.05f)
            };
            Vector3[] siz = new Vector3[2]
            {
                new Vector3(1.6f, 0.3f, length),
                new Vector3(1.6f, 0.55f + 0.2f, 0.3f)
            };
            for (int s2 = 0; s2 < 2; s2++)
            {
                GameObject c = new GameObject("Solid") { layer = pl };
                c.transform.SetParent(slabs[s2], false);
                BoxCollider bc = c.AddComponent<BoxCollider>();
                bc.center = cen[s2];
                bc.size = siz[s2];
            }
            Transform lip = Child(root.transform, "Lip", new Vector3(0f, RampRise, 2.2f), Quaternion.identity);
            LaunchRamp ramp = root.AddComponent<LaunchRamp>();
            // HalfWidth is half the 1.6 slab width, and Length is the 2.2 horizontal run, not the
            // slope length.
            ramp.HalfWidth = 0.8f;
            ramp.Length = 2.2f;
            // The launch point is 0.1 above the lip at the top of the ramp. BurstAt gets the lip
            // transform itself.
            ramp.LaunchPoint = new Vector3(0f, RampRise + 0.1f, 2.2f);
            ramp.Glow = glow;
            ramp.BurstAt = lip;
            root.AddComponent<BeamHeight>().Label = "distance";
            AddLight(root.transform, new Vector3(0f, 1f, 2.2f), glow, 6f, 0.9f);
        }
    }
}
