/*
 * Builds several props under a given root: a star tile, a three-ring chandelier, a falling-star
 * panel, a nebula rift and a showcase footprint. Moving parts register with one Spinner on the
 * root. Each particle system is created, stopped and cleared, configured, and then played with
 * Play(true). NebulaRift either keeps the default rift materials or takes palette materials and
 * colours from RiftColours, and passes two of those colours to RiftMotes for its drifting
 * particles.
 */
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---------------------------------------------------------------
        // Star Tile
        // ---------------------------------------------------------------
        public static void StarTile(GameObject root)
        {
            // The tile is turned 45° about Y.
            Render(Child(root.transform, "Tile", Vector3.zero, Quaternion.Euler(0f, 45f, 0f)), TileMesh, CosmosAssets.VeinMat);
        }

        // ---------------------------------------------------------------
        // Celestial Chandelier
        // ---------------------------------------------------------------
        public static void CelestialChandelier(GameObject root)
        {
            var spin = root.AddComponent<Spinner>();
            // The three arrays are indexed together by ring, from top to bottom: height, radius
            // and orb count.
            var ringY = new[] { -1f, -1.15f, -1.3f };
            var ringR = new[] { 0.8f, 0.6f, 0.4f };
            var counts = new[] { 12, 9, 6 };

            // Chains from the mount down to the top ring.
            foreach (float a in new float[] { 0f, 120f, 240f })
            {
                float rad = a * Mathf.Deg2Rad;
                // Chains stand at 0°, 120° and 240° on the top ring's radius. Their cylinder
                // height is −ringY[0] = 1, the top ring's drop below the mount.
                Render(Child(root.transform, "Chain",
                    new Vector3(Mathf.Cos(rad) * ringR[0], ringY[0], Mathf.Sin(rad) * ringR[0]),
                    Quaternion.identity),
                    MeshBuilder.Cylinder(0.012f, -ringY[0], 6), CosmosAssets.BrassMat);
            }

            for (int r = 0; r < 3; r++)
            {
                var ring = Child(root.transform, "Ring" + r, new Vector3(0f, ringY[r], 0f), Quaternion.identity);
                Render(ring, MeshBuilder.Torus(ringR[r], 0.025f, 48, 8), CosmosAssets.BrassMat);
                for (int i = 0; i < counts[r]; i++)
                {
                    // Orbs are evenly spaced, and every third one uses the ice look. Ring 0 has 12
                    // orbs, so 4 are ice and 8 sun.
                    float a = i * Mathf.PI * 2f / counts[r];
                    var orb = Child(ring,
                        "Orb", new Vector3(Mathf.Cos(a) * ringR[r], 0.06f, Mathf.Sin(a) * ringR[r]), Quaternion.identity);
                    orb.localScale = Vector3.one * 0.06f;
                    Render(orb, CosmosAssets.Sphere,
                        CosmosAssets.Look(i % 3 == 0 ? Procedural.PlanetSpec.Ice : Procedural.PlanetSpec.Sun).Body);
                }

                // Rings alternate direction and speed up going down: ring 0 up at 40, ring 1 down
                // at 55, ring 2 up at 70.
                spin.Add(ring, r % 2 == 0 ? Vector3.up : Vector3.down, 40f + r * 15f, 0f);
            }

            // Burning core: the chandelier glows as well as shines.
            var core = Child(root.transform, "Core", new Vector3(0f, ringY[1], 0f), Quaternion.identity);
            core.localScale = Vector3.one * 0.12f;
            Render(core, CosmosAssets.Sphere, CosmosAssets.Look(Procedural.PlanetSpec.Sun).Body);
            AddLight(root.transform, new Vector3(0f, ringY[1], 0f), new Color(1f, 0.85f, 0.65f), 8f, 1.2f);
        }

        // ---------------------------------------------------------------
        // Starfall - a star-map panel with a column of falling stars
        // and a cool light beneath it.
        // ---------------------------------------------------------------
        public static void Starfall(GameObject root)
        {
            // The star map panel.
            var panel = Child(root.transform,
                "Panel", new Vector3(0f, -0.02f, 0f), Quaternion.identity);
            // Scaling only X and Z widens the disc to twice its size without thickening it.
            panel.localScale = new Vector3(2f, 1f, 2f);
            Render(panel, CosmosAssets.DiscMesh, CosmosAssets.StarMapMat);

            // Falling stars.
            // Stop() before configuring, then Play(true) once everything is set.
            var psFall = Child(root.transform, "Fall", new Vector3(0f, -0.1f, 0f), Quaternion.identity)
                .gameObject.AddComponent<ParticleSystem>();
            // A freshly added system may already be running, so it is stopped and cleared first
            // and the settings below start from a clean state.
            psFall.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = psFall.main;
            main.loop = true;
            main.prewarm = true;
            // At 28 per second and up to 1.9 s of life, about 53 stars are alive at once, within
            // the cap of 80.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.10f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.75f, 0.85f, 1f), new Color(1f, 0.95f, 0.85f));
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = psFall.emission;
            em.rateOverTime = 28f;

            var shape = psFall.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Stars spawn across a thin 3.6 × 3.6 slab just under the panel.
            shape.scale = new Vector3(1.8f * 2f, 0.05f, 1.8f * 2f);

            var vel = psFall.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
            // At 2.2–2.8 units per second for 1.2–1.9 s, a star falls about 2.6–5.3 units while
            // drifting sideways in +X.
            vel.y = new ParticleSystem.MinMaxCurve(-2.8f, -2.2f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            // Fade in then out over each star's life.
            var col = psFall.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.1f, 0.6f));

            var pr = psFall.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = CosmosAssets.StarMat;
            // Stretch mode draws each star as a streak along its velocity.
            pr.renderMode = ParticleSystemRenderMode.Stretch;
            pr.lengthScale = 3f;
            pr.velocityScale = 0.12f;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            psFall.Play(true);

            // Cool light from beneath the panel.
            AddLight(root.transform, new Vector3(0f, -1.5f, 0f), new Color(0.6f, 0.7f, 1f), 6f, 0.5f);
        }

        // ---------------------------------------------------------------
        // Nebula Rift - a spinning nebula disc with a counter-rotating
        // overlay, halo, frame, drifting motes and a pulsing light.
        // ---------------------------------------------------------------
        public static void NebulaRift(GameObject root) => NebulaRift(root, -1);

        /// <summary>colour indexes RiftColours; a negative value keeps the default materials.</summary>
        public static void NebulaRift(GameObject root, int colour)
        {
            // The default materials and colours apply when colour is negative and are replaced
            // wholesale otherwise.
            var layers = CosmosAssets.RiftMat;
            var flow = CosmosAssets.RiftOverlayMat;
            var halo = CosmosAssets.HaloMat;
            var brightC = new Color(0.8f, 0.5f, 1f);
            var ember = new Color(1f, 0.6f, 0.95f);
            var haze = new Color(0.6f, 0.75f, 1f);
            if (colour >= 0)
            {
                // For a palette entry, Item3 is a colour list that needs at least three entries
                // (indices 1 and 2 are read), and Item4 is the bright light colour.
                var p = RiftColours[colour];
                var m = CosmosAssets.RiftColours(colour, p.Item3);
                layers = m.Item1;
                flow = m.Item2;
                halo = m.Item3;
                brightC = ToColor(Procedural.Col.Hex(p.Item4, 1f));
                ember = ToColor(Procedural.Col.Hex(p.Item3[2], 1f));
                haze = ToColor(Procedural.Col.Hex(p.Item3[1], 1f));
            }

            // Standing upright above the base.
            var oval = Child(root.transform, "Oval", new Vector3(0f, 1.6f, 0f), Quaternion.Euler(-90f, 0f, 0f));
            oval.localScale = new Vector3(1.1f, 1f, 1.6f);

            // Swirl disc, spinning about its own up axis.
            var swirl = Child(oval, "Swirl", Vector3.zero, Quaternion.identity);
            Render(swirl, CosmosAssets.DiscMesh, layers);
            // The only Spinner is added here, so the overlay below registers with the same
            // component.
            root.AddComponent<Spinner>().Add(swirl, Vector3.up, 40f, 0f);

            // The overlay, counter-rotating against the swirl.
            var spin = root.GetComponent<Spinner>();
            // Small offsets along the disc's up axis stack the layers: overlay slightly in front,
            // halo behind. The overlay starts turned 90° and spins the other way at 65 against the
            // swirl's 40.
            var edges = Child(oval, "Overlay", new Vector3(0f, 0.015f, 0f), Quaternion.Euler(0f, 90f, 0f));
            edges.localScale = Vector3.one * 0.96f;
            Render(edges, CosmosAssets.DiscMesh, flow);
            spin.Add(edges, Vector3.down, 65f, 0f);

            // Halo behind the swirl.
            var rim = Child(oval, "Halo", new Vector3(0f, -0.02f, 0f), Quaternion.identity);
            rim.localScale = Vector3.one * 1.7f;
            Render(rim, CosmosAssets.DiscMesh, halo);

            Render(Child(oval, "Frame", Vector3.zero, Quaternion.identity),
                MeshBuilder.Torus(1.04f, 0.06f, 64, 8), CosmosAssets.VeinMat);
            Render(Child(oval, "Glow", new Vector3(0f, 0.01f, 0f), Quaternion.identity),
                MeshBuilder.Ring(0.97f, 1f, 96), CosmosAssets.OrbitMat);       // soft rim glow

            // Motes drifting around the panel.
            RiftMotes(root.transform, ember, haze);

            // Light tinted by the palette.
            var light = AddLight(root.transform, new Vector3(0f, 1.6f, 0.3f), brightC, 8f, 1f);

            // A slow pulse on the light.
            var pulse = root.AddComponent<LightPulse>();
            pulse.Target = light;
            pulse.Base = 1.0f;
            pulse.Amplitude = 0.35f;
            pulse.Period = 3.2f;
        }

        // ---------------------------------------------------------------
        // Showcase Marker - self-describing footprint
        // ---------------------------------------------------------------
        /// <summary>
        /// Footprint ring plus a marker disc, with a <see cref="CosmosShowcase"/>
        /// that carries the layout name.
        /// </summary>
        public static void ShowcaseMarker(GameObject root, string layout, float radius)
        {
            Render(Child(root.transform, "Footprint", new Vector3(0f, 0.05f, 0f), Quaternion.identity),
                MeshBuilder.Ring(radius - 0.08f, radius, 128),
                CosmosAssets.OrbitMat);
            // The marker is a disc scaled to 0.6 in the plane, lying just below the footprint
            // ring.
            var marker = Child(root.transform,
                "Marker", new Vector3(0f, 0.02f, 0f), Quaternion.identity);
            marker.localScale = new Vector3(0.6f, 1f, 0.6f);
            Render(marker, CosmosAssets.DiscMesh, CosmosAssets.StarMapMat);
            // The showcase component on the root keeps the layout name.
            root.AddComponent<CosmosShowcase>().Layout = layout;
        }

        // ---------------------------------------------------------------
        // Motes: starlight drifting around the panel, fading as they spend their life
        // ---------------------------------------------------------------
        private static void RiftMotes(Transform root, Color a, Color b)
        {
            // Stop() before configuring, then Play(true) once everything is set.
            var ps = Child(root, "Motes", new Vector3(0f, 1.6f, 0f), Quaternion.identity)
                .gameObject.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.prewarm = true;
            // At 40 per second for 2–3 s, about 80–120 motes are alive, which reaches the cap of
            // 120 at the long end.
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            main.maxParticles = 120;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;

            var em = ps.emission;
            em.rateOverTime = 40f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // The spawn box is flat in depth (2.4 × 3.4 × 0.05), matching the upright panel rather
            // than the ground.
            shape.scale = new Vector3(1.2f * 2f, 1.7f * 2f, 0.05f);

            // Motes pull inward while orbiting about the depth axis.
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // A negative radial speed pulls each mote toward the centre, and orbitalZ turns it
            // about the depth axis, so motes spiral inward.
            vel.radial = new ParticleSystem.MinMaxCurve(-0.45f, -0.25f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);

            // Fade in, hold, fade out - over each mote's life.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(Fade(0.15f, 0.7f));

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each mote shrinks linearly to 30% of its start size by the end of its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = CosmosAssets.StarMat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play(true);
        }

    }
}
