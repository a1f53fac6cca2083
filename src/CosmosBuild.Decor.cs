/*
 * Builds each decorative piece by adding named child transforms under the given root, drawing
 * procedural or shared meshes with shared materials, and attaching Spinner, FloatBob, LightPulse
 * or LightFlicker components that animate those children. Each public method is a self-contained
 * builder for one piece and fills the root it is handed. Several builders first gather positions
 * into lists and then pass them to particle or line helpers in a single call. Particle systems are
 * stopped and cleared, configured, then restarted. The asteroid field draws every random choice
 * from one seeded generator, so the order of those draws fixes the layout.
 */
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;
using static AlviLin.MeshBuilder;

namespace AlviLin
{
    static partial class CosmosBuild
    {
        // ----- Living Constellation --------------------------------------

        public static void LivingConstellation(GameObject root)
        {
            // All figure geometry hangs under this child, while the light at the end is parented
            // to the root itself.
            Transform figure = Child(root.transform, "Figure");
            // Maps a unit-square point to local space: x in 0..1 becomes -1.3..1.3, y becomes
            // 0.2..2.8, and z stays 0, so (0.5, 0.5) gives (0, 1.5, 0).
            System.Func<float, float, Vector3> P = (x, y) =>
                new Vector3((x - 0.5f) * 2.6f, y * 2.6f + 0.2f, 0f);

            // Points are gathered first and turned into particle systems and one line mesh only at
            // the end, so each list becomes a single renderer.
            var stars = new List<Star>();
            var lines = new List<KeyValuePair<Vector3, Vector3>>();
            var nebula = new List<Star>();

            // One bright star per named point; only the coordinate pair is needed here, not the
            // key.
            foreach (var kv in CelestialConcepts.Warrior.Values)
            {
                Vector3 p = P(kv.Item1, kv.Item2);
                stars.Add(new Star { P = new V3(p.x, p.y, p.z),
                    C = new Col(0.95f, 0.97f, 1f, 1f), Size = 0.13f });
            }

            // Read as consecutive name pairs, so entries 0 and 1 form a segment, 2 and 3 the next;
            // an odd count would index past the end, and every name must be a key of Warrior.
            string[] bones = CelestialConcepts.WarriorBones;
            for (int i = 0; i < bones.Length; i += 2)
            {
                var a = CelestialConcepts.Warrior[bones[i]];
                var b = CelestialConcepts.Warrior[bones[i + 1]];
                Vector3 pa = P(a.Item1, a.Item2), pb = P(b.Item1, b.Item2);
                lines.Add(new KeyValuePair<Vector3, Vector3>(pa, pb));
                // nebula gas along the bones of the constellation
                for (int k = 1; k <= 2; k++)
                {
                    // k = 1 and 2 place two soft blobs at one third and two thirds of each
                    // segment, leaving the endpoints to the stars.
                    Vector3 w = Vector3.Lerp(pa, pb, k / 3f);
                    nebula.Add(new Star { P = new V3(w.x, w.y, w.z),
                        C = new Col(0.35f, 0.42f, 1f, 0.13f), Size = 0.6f });
                }
            }
            // a ring of stars round the "lha" point
            var lha = CelestialConcepts.Warrior["lha"];
            // The 0.03 shift in the unit square becomes 0.078 in local space once P stretches it
            // by 2.6.
            Vector3 L = P(lha.Item1 - 0.03f, lha.Item2);
            Vector3 sp = Vector3.zero;
            // Nine points give eight segments: i = 8 lands back on 2π and closes the loop, so the
            // star is skipped there to avoid a duplicate at angle 0.
            for (int i = 0; i <= 8; i++)
            {
                float ang = i / 8f * Mathf.PI * 2f;
                Vector3 q = L + new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0) * 0.2f;
                // sp holds the previous point; on i = 0 there is none yet, so no segment is added.
                if (i > 0) lines.Add(new KeyValuePair<Vector3, Vector3>(sp, q));
                if (i < 8) stars.Add(new Star { P = new V3(q.x, q.y, q.z),
                    C = new Col(0.8f, 0.88f, 1f, 1f), Size = 0.07f });
                sp = q;
            }
            // the axe: a short arc beside its point
            var axe = CelestialConcepts.Warrior["axe"];
            Vector3 A = P(axe.Item1 + 0.03f, axe.Item2 - 0.02f);
            // The arc starts at -1.2 radians and the loop walks to +1.2 in four 0.6-radian steps
            // at radius 0.15, giving four segments and no extra stars.
            sp = A + new Vector3(Mathf.Cos(-1.2f), Mathf.Sin(-1.2f), 0) * 0.15f;
            for (int i = 1; i <= 4; i++)
            {
                float ang = -1.2f + i / 4f * 2.4f;
                Vector3 q = A + new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0) * 0.15f;
                lines.Add(new KeyValuePair<Vector3, Vector3>(sp, q));
                sp = q;
            }

            FixedSystem(figure, "Body", CosmosAssets.NebulaMat, nebula, 1f, 1f);
            FixedSystem(figure, "Stars", CosmosAssets.StarMat, stars, 1f, 0.1f);
            Render(Child(figure, "Lines"), Lines(lines, 0.03f), CosmosAssets.LineMat);
            // P(0.5, 0.62) places the light at (0, 1.812, 0), centred across the figure's width.
            AddLight(root.transform, P(0.5f, 0.62f),
                new Color(0.5f, 0.6f, 1f), 6f, 0.7f);
        }

        // ----- Observer's Dais -------------------------------------------
        // A dark-marble drum with a spinning rune disc. A beam rises to a
        // small sun circled by three brass rings at different inclinations,
        // turning in alternating directions.

        public static void ObserversDais(GameObject root)
        {
            // One Spinner on the root drives every turning part; each Add registers a transform,
            // an axis, a third value (taken from the period table for the rings) and a zero fourth
            // value.
            Spinner spin = root.AddComponent<Spinner>();
            Render(Child(root.transform, "Drum"),
                   ScaleUV(Cylinder(1.4f, 0.3f, 48), 2.2f, 0.6f), CosmosAssets.DarkMarbleMat);
            Transform runes = Child(root.transform, "Runes", new Vector3(0f, 0.325f, 0f));
            // Scaled in x and z only, so the disc spreads to 1.32 times its size without
            // thickening; it sits 0.325 up on the drum.
            runes.localScale = new Vector3(1.32f, 1f, 1.32f);
            Render(runes, CosmosAssets.DiscMesh, CosmosAssets.RuneMat);
            spin.Add(runes, Vector3.up, 60f, 0f);
            Render(Child(root.transform, "Beam", new Vector3(0f, 0.3f, 0f)),
                Cylinder(0.05f, 1.4999999f, 12), CosmosAssets.PhotonMat);
            Transform star = Child(root.transform, "Star", new Vector3(0f, DaisStarY, 0f));
            Transform sun = Child(star, "Body");
            sun.localScale = Vector3.one * 0.35f;
            Render(sun, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Sun).Body);
            spin.Add(sun, Vector3.up, 40f, 0f);
            // three strata, planetary inclinations, opposite rotations
            float[] radius = { 0.75f, 0.62f, 0.5f };
            float[] incl = { 90f, 55f, 20f };
            float[] period = { 30f, 21f, 14f };
            for (int i = 0; i < radius.Length; i++)
            {
                // Each ring gets its own pivot yawed by i * 50 degrees (0, 50, 100), with the ring
                // tilted by incl[i] inside it, so turning the pivot about its up axis sweeps the
                // tilted ring round.
                Transform pivot = Child(star, "Pivot" + i, Vector3.zero, Quaternion.Euler(0f, i * 50f, 0f));
                Transform ring = Child(pivot, "Ring" + i, Vector3.zero, Quaternion.Euler(incl[i], 0f, 0f));
                // The tube radius stays 0.018 while ring radii shrink 0.75, 0.62, 0.5, so the
                // rings nest inside one another.
                Render(ring, Torus(radius[i], 0.018f, 64, 8), CosmosAssets.BrassMat);
                // Even-indexed rings turn about Vector3.up and odd ones about Vector3.down, which
                // gives the alternating directions.
                spin.Add(pivot, i % 2 == 0 ? Vector3.up : Vector3.down, period[i], 0f);
            }
            AddLight(star, Vector3.zero, new Color(1f, 0.8f, 0.55f), 10f, 1.3f);
        }

        // ----- Star Pillar / Star Tile -----------------------------------

        public static void StarPillar(GameObject root)
        {
            Render(Child(root.transform, "Shaft"), PillarMesh, CosmosAssets.VeinMat);
            // Two collars: one at the base (y = 0) and one near the head (y = 3.82).
            foreach (float y in new[] { 0f, 3.82f })
            {
                Render(Child(root.transform, "Band", new Vector3(0, y, 0)),
                    ScaleUV(Cylinder(0.46f, 0.18f, 24), 1.45f, 0.09f), CosmosAssets.VeinMat);
                // The trim is raised 0.18 on the base collar and placed exactly at y on the upper
                // one, giving trims at 0.18 and 3.82.
                Render(Child(root.transform, "Trim", new Vector3(0, y + (y > 0 ? 0 : 0.18f), 0)),
                    Torus(0.46f, 0.02f, 32, 6), CosmosAssets.BrassMat);
            }
        }

        public static void StarTile(GameObject root)
        {
            // Turned 45 degrees about the vertical so the tile mesh sits diamond-wise relative to
            // the root.
            Render(Child(root.transform, "Tile",
                    new Vector3(0f, 0f, 0), Quaternion.Euler(0f, 45f, 0f)),
                TileMesh, CosmosAssets.VeinMat);
        }

        // ----- Celestial Chandelier --------------------------------------

        public static void CelestialChandelier(GameObject root)
        {
            Spinner spin = root.AddComponent<Spinner>();
            // Index i describes ring i: ring 0 hangs at -1 with radius 0.8 and 12 orbs, ring 1 at
            // -1.15 with radius 0.6 and 9, and ring 2 at -1.3 with radius 0.4 and 6.
            float[] drop = { -1f, -1.15f, -1.3f };
            float[] radius = { 0.8f, 0.6f, 0.4f };
            int[] beads = { 12, 9, 6 };
            // three brass chains hold the assembly
            foreach (float a in new float[] { 0f, 120f, 240f })
            {
                // Chains sit at 0, 120 and 240 degrees on the outer ring's circle and at its
                // height, each with a length of -drop[0], that is 1.
                float r = a * Mathf.Deg2Rad;
                Render(Child(root.transform, "Chain", new Vector3(Mathf.Cos(r) * radius[0], drop[0], Mathf.Sin(r) * radius[0])),
                    Cylinder(0.012f, -drop[0], 6), CosmosAssets.BrassMat);
            }
            for (int i = 0; i < 3; i++)
            {
                Transform ring = Child(root.transform, "Ring" + i, new Vector3(0, drop[i], 0f));
                Render(ring, Torus(radius[i], 0.025f, 48, 8), CosmosAssets.BrassMat);
                for (int j = 0; j < beads[i]; j++)
                {
                    // Orbs are evenly spaced, so 12 orbs are 30 degrees apart; every third orb (j
                    // = 0, 3, 6, 9 for 12) takes the Ice look and the rest the Sun look.
                    float ang = j * Mathf.PI * 2f / beads[i];
                    Transform bead = Child(ring, "Orb",
                        new Vector3(Mathf.Cos(ang) * radius[i], 0.06f, Mathf.Sin(ang) * radius[i]));
                    bead.localScale = Vector3.one * 0.06f;
                    Render(bead, CosmosAssets.Sphere, CosmosAssets.Look(j % 3 == 0 ? PlanetSpec.Ice : PlanetSpec.Sun).Body);
                }
                // Adjacent rings turn opposite ways, and the third value grows by 15 per ring: 40,
                // 55, then 70.
                spin.Add(ring, i % 2 == 0 ? Vector3.up : Vector3.down, 40f + i * 15f, 0f);
            }
            // small star at the heart of the orrery
            Transform core = Child(root.transform, "Core", new Vector3(0f, drop[1], 0f));
            core.localScale = Vector3.one * 0.12f;
            Render(core, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Sun).Body);
            AddLight(root.transform, new Vector3(0f, drop[1], 0f), new Color(1f, 0.85f, 0.65f), 8f, 1.2f);
        }

        // ----- Starfall Bridge -------------------------------------------

        public static void Starfall(GameObject root)
        {
            // The star-map disc is spread to twice its size in x and z and set just below the root
            // origin.
            Transform panel = Child(root.transform, "Panel", new Vector3(0f, -0.02f, 0f));
            panel.localScale = new Vector3(2f, 1f, 2f);
            Render(panel, CosmosAssets.DiscMesh, CosmosAssets.StarMapMat);
            GameObject fall = Child(root.transform, "Fall", new Vector3(0f, -0.1f, 0f)).gameObject;
            ParticleSystem ps = fall.AddComponent<ParticleSystem>();
            // AddComponent leaves a new particle system playing, so it is stopped and cleared
            // before setup and restarted by Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.prewarm = true;                 // prewarm: no visible ramp-up
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.9f);
            // With zero start speed, all motion comes from velocity over lifetime below.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.85f, 1f), new Color(1f, 0.95f, 0.85f));
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = ps.emission;
            // At 28 per second with lifetimes up to 1.9 s, about 53 particles live at once, under
            // the cap of 80.
            emission.rateOverTime = 28f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A thin 3.6 by 3.6 box sets the area the streaks start from.
            shape.scale = new Vector3(3.6f, 0.05f, 3.6f);
            // downward fall with a slight sideways drift
            var vel = ps.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
            // Falling 2.2 to 2.8 units a second for up to 1.9 s, a streak drops at most about 5.3
            // units, while the x drift of 0.5 to 0.7 carries it sideways up to about 1.3.
            vel.y = new ParticleSystem.MinMaxCurve(-2.8f, -2.2f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            var col = ps.colorOverLifetime;
            col.enabled = true; col.color = Fade(0.1f, 0.6f);
            var render = ps.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = CosmosAssets.StarMat;
            // Stretch mode draws each particle lengthened along its velocity, so the fall reads as
            // trails rather than dots.
            render.renderMode = ParticleSystemRenderMode.Stretch;
            render.lengthScale = 3f; render.velocityScale = 0.12f;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            ps.Play(true);
            AddLight(root.transform, new Vector3(0f, -1.5f, 0f), new Color(0.6f, 0.7f, 1f), 6f, 0.5f);
        }

        // ----- Nebula Rift -----------------------------------------------

        public static void NebulaRift(GameObject root) => NebulaRift(root, -1);

        /// <summary>
        /// A colour below zero keeps the default materials and tints; zero or more selects that
        /// RiftColours entry, whose third item is a hex list (indices 1 and 2 are read, so it needs
        /// at least three) and whose fourth item gives the light colour.
        /// </summary>
        public static void NebulaRift(GameObject root, int colour)
        {
            Material mat = CosmosAssets.RiftMat;
            Material overlay = CosmosAssets.RiftOverlayMat;
            Material aura = CosmosAssets.HaloMat;
            Color warm = new Color(0.8f, 0.5f, 1f);
            Color motesA = new Color(1f, 0.6f, 0.95f);
            Color motesB = new Color(0.6f, 0.75f, 1f);
            if (colour >= 0)
            {
                var c = RiftColours[colour];
                // The material triple is built from the entry's hex list and replaces the swirl,
                // overlay and halo materials together.
                var m = CosmosAssets.RiftColours(colour, c.Item3);
                mat = m.Item1; overlay = m.Item2; aura = m.Item3;
                warm = ToColor(Col.Hex(c.Item4));
                motesA = ToColor(Col.Hex(c.Item3[2]));
                motesB = ToColor(Col.Hex(c.Item3[1]));
            }
            // stood upright; the swirl and its overlay turn slowly in opposite directions
            Transform oval = Child(root.transform, "Oval",
                new Vector3(0f, 1.6f, 0f), Quaternion.Euler(-90f, 0f, 0f));
            // The -90 degree turn about x stands the disc's local z upright, so this scale makes
            // the oval 1.1 wide and 1.6 tall, centred 1.6 above the root.
            oval.localScale = new Vector3(1.1f, 1f, 1.6f);
            // the swirl is a flat disc on the rift's own plane
            Transform swirl = Child(oval, "Swirl");
            Render(swirl, CosmosAssets.DiscMesh, mat);
            root.AddComponent<Spinner>().Add(
                swirl, Vector3.up, 40f, 0f);
            // Fetches the Spinner added on the line above, so the swirl and the overlay are driven
            // by the same component.
            Spinner spinner = root.GetComponent<Spinner>();
            Transform skin = Child(oval, "Overlay",
                new Vector3(0f, 0.015f, 0f), Quaternion.Euler(0f, 90f, 0f));
            // Shrunk to 0.96, lifted 0.015 along the disc normal and turned a quarter turn, the
            // overlay lies just over the swirl without matching its pattern, spinning the other
            // way with 65 against the swirl's 40.
            skin.localScale = Vector3.one * 0.96f;
            Render(skin, CosmosAssets.DiscMesh, overlay);
            spinner.Add(skin, Vector3.down, 65f, 0f);
            // the halo behind the swirl
            Transform halo = Child(oval, "Halo", new Vector3(0, -0.02f, 0));
            halo.localScale = Vector3.one * 1.7f;
            Render(halo, CosmosAssets.DiscMesh, aura);
            Render(Child(oval, "Frame"), Torus(1.04f, 0.06f, 64, 8), CosmosAssets.VeinMat);
            // The thin band from 0.97 to 1 sits just inside the frame torus of radius 1.04 and
            // slightly above the swirl.
            Render(Child(oval, "Glow", new Vector3(0f, 0.01f, 0)), Ring(0.97f, 1f, 96), CosmosAssets.OrbitMat);
            // Motes are parented to the root at the rift's height rather than under the oval, so
            // their box is laid out in root space.
            RiftMotes(root.transform, motesA, motesB);
            Light glow = AddLight(root.transform, new Vector3(0f, 1.6f, 0.3f), warm, 8f, 1f);
            LightPulse pulse = root.AddComponent<LightPulse>();
            // The pulse animates only this light, and its fields are set right after AddComponent.
            pulse.Target = glow; pulse.Base = 1f; pulse.Amplitude = 0.35f; pulse.Period = 3.2f;
        }

        // ----- Showcase marker -------------------------------------------
        // a footprint ring on the ground, a star-map marker disc and the
        // showcase component holding the layout

        public static void ShowcaseMarker(GameObject root, string layout, float radius)
        {
            // The band runs from radius - 0.08 to radius, so radius 3 gives 2.92 to 3, raised
            // 0.05; radius must exceed 0.08 for the inner edge to stay positive.
            Render(Child(root.transform, "Footprint", new Vector3(0f, 0.05f, 0)),
                Ring(radius - 0.08f, radius, 128), CosmosAssets.OrbitMat);
            Transform veil = Child(root.transform, "Marker", new Vector3(0f, 0.02f, 0));
            veil.localScale = new Vector3(0.6f, 1f, 0.6f);
            Render(veil, CosmosAssets.DiscMesh, CosmosAssets.StarMapMat);
            // The layout string is only stored here, for CosmosShowcase to use.
            root.AddComponent<CosmosShowcase>().Layout = layout;
        }

        // ----- Indoor atmosphere -----------------------------------------
        // drifting motes for the rift

        private static void RiftMotes(Transform root, Color a, Color b)
        {
            // Centred 1.6 up, level with the oval that NebulaRift builds.
            GameObject go = Child(root, "Motes", new Vector3(0f, 1.6f, 0f)).gameObject;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.prewarm = true;                 // prewarm: no visible ramp-up
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 3f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.09f);
            main.startColor = new ParticleSystem.MinMaxGradient(a, b);
            // 40 per second with lifetimes up to 3 s can reach 120 live motes, exactly this cap.
            main.maxParticles = 120;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var emission = ps.emission; emission.rateOverTime = 40f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A box 2.4 wide, 3.4 tall and 0.05 deep covers the upright oval in the root's x-y
            // plane.
            shape.scale = new Vector3(2.4f, 3.4f, 0.05f);
            // pulled inward while swirling about the rift's axis
            var vel = ps.velocityOverLifetime;
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
            // Negative radial speed draws motes toward the centre, and orbital speed about z, the
            // box's thin axis, turns them round the rift's face.
            vel.radial = new ParticleSystem.MinMaxCurve(-0.45f, -0.25f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
            var col = ps.colorOverLifetime;
            col.enabled = true; col.color = Fade(0.15f, 0.7f);
            var size = ps.sizeOverLifetime;
            // Size falls linearly from full at birth to 30 percent at death.
            size.enabled = true; size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var render = ps.GetComponent<ParticleSystemRenderer>();
            render.sharedMaterial = CosmosAssets.StarMat;
            render.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            render.receiveShadows = false;
            ps.Play(true);
        }

        // ----- Asteroid field (archipelago art) --------------------------

        public static void AsteroidField(GameObject root, FieldStyle s)
        {
            // Every random choice below comes from this one generator seeded from the Id's hash
            // code, so adding, removing or reordering any draw shifts all later positions, sizes
            // and kinds.
            System.Random rng = new System.Random(s.Id.GetHashCode());
            Transform field = Child(root.transform, "Field", new Vector3(0f, s.CenterY, 0f));
            Spinner spin = root.AddComponent<Spinner>();
            FloatBob bob = root.AddComponent<FloatBob>();
            Color dustA = ToColor(s.DustA);
            Color dustB = ToColor(s.DustB);
            Material ember = CosmosAssets.Look(PlanetSpec.Ember).Body;
            Material ice = CosmosAssets.Look(PlanetSpec.Ice).Body;
            // Rocks are parented here, unless the shattered branch swaps in its separately tilted
            // Debris pivot.
            Transform tumbler = field;

            if (s.ShatteredMoon)
            {
                // a world half-shattered: plates torn off the hotter
                // matter beneath
                Transform moon = Child(field, "Moon", Vector3.zero, Quaternion.Euler(10f, 0f, 20f));
                moon.localScale = Vector3.one * 0.75f;
                spin.Add(moon, Vector3.up, 240f, 0f);
                Material matter = CosmosAssets.Look(PlanetSpec.Moon).Body;
                List<(Mesh, Vector3)> chunks =
                    ShatterSphere(CosmosAssets.Sphere, 11, rng);
                for (int i = 0; i < chunks.Count; i++)
                {
                    Vector3 p = chunks[i].Item2;
                    Vector3 dir = p.normalized;
                    // Only indices 0 to 2 become loose, so the first three chunks drift and the
                    // rest hug the core.
                    bool loose = i < 3;
                    // the first three plates drift far out, the rest stay close to the core
                    Vector3 at = p + dir * (loose ? Rnd(rng, 0.6f, 0.9f) : Rnd(rng, 0.13f, 0.2f));
                    Transform plate = Child(moon, loose ? "LoosePlate" : "Plate", at);
                    Render(plate, chunks[i].Item1, matter);
                    // the molten core shows across the breaks
                    plate.GetComponent<MeshRenderer>().sharedMaterials =
                        new[] { matter, ember };
                    if (loose)
                    {
                        spin.Add(plate, new Vector3(Rnd(rng, -1f, 1f), 1f,
                            Rnd(rng, -1f, 1f)), Rnd(rng, 25f, 45f), Rnd(rng, 0f, 360f));
                        // The bob leans along the plate's outward direction plus a small fixed
                        // lift.
                        bob.Add(plate, dir * 0.06f + new Vector3(0.03f, 0.05f, 0.03f),
                            Rnd(rng, 8f, 12f), Rnd(rng, 0f, 6.3f));
                    }
                }
                Transform core = Child(moon, "MoltenCore");
                // At 0.85 inside the 0.75-scaled moon, the ember sphere fills the gaps between the
                // close plates.
                core.localScale = Vector3.one * 0.85f;
                Render(core, CosmosAssets.Sphere, ember);
                Points(field, "Heat", CosmosAssets.GlowMat, One(2.4f, 1f, 0.5f, 0f), 1.5f,
                    tint: new Color(1f, 0.5f, 0.2f));
                // the debris field itself spins at a different rate
                tumbler = Child(field, "Debris", Vector3.zero, Quaternion.Euler(18f, 0f, 8f));
                // The Debris pivot gets its own tilt and rate, separate from the moon.
                spin.Add(tumbler, Vector3.up, 120f, 0f);
            }

            for (int i = 0; i < s.Count; i++)
            {
                Vector3 p;
                if (s.ShatteredMoon)
                {
                    // thin debris ring, not a cloud
                    float ang = Rnd(rng, 0f, Mathf.PI * 2f);
                    float dist = Rnd(rng, 1.45f, 2.4f);
                    p = new Vector3(Mathf.Cos(ang) * dist, Rnd(rng, -0.15f, 0.15f), Mathf.Sin(ang) * dist);
                }
                else
                {
                    p = InEllipsoid(rng, s.Volume, 1f / 3f);
                }
                // The 2.4 power skews sizes small: u = 0 gives 0.08, u = 0.5 about 0.175, and u =
                // 1 gives 0.58, and shattered fields then multiply by 0.6.
                float scale = (0.08f + 0.5f * Mathf.Pow((float)rng.NextDouble(), 2.4f))
                    * (s.ShatteredMoon ? 0.6f : 1f);        // survivors of the break
                double kind = rng.NextDouble();
                // One draw picks the kind by cumulative share: with EmberShare 0.2 and IceShare
                // 0.3, kind 0.1 is ember, 0.35 ice and 0.6 plain rock; shares summing to 1 or more
                // leave no plain rocks.
                bool isEmber = kind < s.EmberShare;
                bool isIce = !isEmber && kind < s.EmberShare + s.IceShare;
                Transform rock = Child(tumbler, "Rock" + i, p, Random3(rng));
                // The y and z scales are cut to 70 to 100 and 80 to 100 percent of scale for
                // uneven shapes.
                rock.localScale = new Vector3(scale, scale * Rnd(rng, 0.7f, 1f), scale * Rnd(rng, 0.8f, 1f));
                // Meshes cycle through CosmosAssets.Rocks by index, so that array must not be
                // empty.
                Render(rock, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length],
                       isEmber ? ember : (isIce ? ice : CosmosAssets.RockMat));
                // every rock both bobs and spins about its own tilted axis
                bob.Add(rock, new Vector3(0.08f, 0.16f, 0.08f) * (1f + scale),
                    Rnd(rng, 9f, 16f), Rnd(rng, 0f, 6.3f));
                spin.Add(rock,
                    new Vector3((float)rng.NextDouble() - 0.5f, 1f,
                        (float)rng.NextDouble() - 0.5f), Rnd(rng, 18f, 60f), Rnd(rng, 0f, 360f));
                // larger ember rocks glow, larger ice rocks carry a glint
                if (isEmber && scale > 0.15f)
                {
                    Points(rock, "Glow", CosmosAssets.GlowMat, One(2.6f, 1f, 0.45f, 0f), 1f,
                        tint: new Color(1f, 0.45f, 0.18f));
                }
                else if (isIce && scale > 0.2f)
                {
                    SpinParticles(Points(rock, "Glint", CosmosAssets.Sparkle4Mat,
                            new List<Pt> { new Pt(new Vector3(0.5f, 0.4f, 0.3f),
                                1.2f, 0, 1.3f, 1f, 0f) },
                            0.2f, tint: new Color(0.8f, 0.95f, 1f)),
                        0.3f);
                }
            }
            // Both lists are filled from rng even when Haze is off, so these draws always happen
            // but are rendered only when Haze is set.
            List<Pt> dust = new List<Pt>();
            List<Pt> motes = new List<Pt>();
            for (int i = 0; i < 30; i++)
                dust.Add(new Pt(s.ShatteredMoon
                    ? RingPoint(rng, 1.1f, 2.3f, 0.2f)
                    : InEllipsoid(rng, s.Volume, 0.5f),
                    Rnd(rng, 1f, 2f), 0, 1f, 0.1f, Rnd(rng, 0, 360))
                    .WithColor(Color.Lerp(dustA, dustB, (float)rng.NextDouble())));
            for (int i = 0; i < 60; i++)
            {
                Vector3 p = s.ShatteredMoon
                    ? RingPoint(rng, 1f, 2.5f, 0.3f)
                    : InEllipsoid(rng, s.Volume * 1.1f, 1f / 3f);
                motes.Add(new Pt(p, Rnd(rng, 0.03f, 0.06f), 0, 1f, Rnd(rng, 0.5f, 0.9f), 0f));
            }
            if (s.Haze)
            {
                // When shattered, haze goes on the spinning Debris pivot so it turns with the
                // rocks; otherwise it goes on the still field.
                Points(s.ShatteredMoon ? tumbler : field, "Dust", CosmosAssets.WispMat,
                    dust, 1.2f);
                Points(s.ShatteredMoon ? tumbler : field, "Motes", CosmosAssets.Sparkle0Mat,
                    motes, 0.05f, tint: new Color(0.9f, 0.9f, 1f));
            }

            // emitters fill a box twice the field's volume
            Vector3 span = s.Volume * 2f;
            if (s.Embers > 0f)
            {
                // The count argument is (int)(Embers * 4) + 8, so Embers 5 gives 28 and any
                // positive value gives at least 8.
                ParticleSystem em = Emitter(field, "Embers", Vector3.zero, Quaternion.identity,
                    CosmosAssets.Sparkle0Mat, (int)(s.Embers * 4f) + 8, s.Embers,
                    life: R(2f, 4f), size: R(0.04f, 0.08f), prewarm: true);
                // span is Volume doubled, so a Volume of (3, 1, 3) gives a 6 by 2 by 6 box.
                Box(em, span);
                var m = em.main;
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.8f, 0.4f),
                    new Color(1f, 0.35f, 0.1f));
                // Embers rise slowly at 0.2 to 0.5 with a slight sideways wobble.
                Velocity(em, R(-0.05f, 0.05f), R(0.2f, 0.5f), R(-0.05f, 0.05f));
                FadeColor(em, 0.1f, 0.6f);
                em.Play(true);
            }
            if (s.Frost > 0f)
            {
                // ice motes: small star-sparkle crosses drifting
                ParticleSystem emf = Emitter(field, "Frost", Vector3.zero, Quaternion.identity,
                    CosmosAssets.Sparkle4Mat, (int)(s.Frost * 3f) + 8, s.Frost,
                    life: R(1.5f, 3f), size: R(0.08f, 0.16f), prewarm: true);
                // Frost uses three per unit plus 8 for its count argument, so Frost 3 gives 17,
                // and it fills the same doubled box.
                Box(emf, span);
                var m = emf.main;
                m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.95f, 1f),
                    new Color(0.55f, 0.8f, 1f));
                // A random start angle of up to a quarter turn, in radians.
                m.startRotation = R(0f, 1.5707964f);
                FadeColor(emf, 0.15f, 0.7f);
                TwinkleSize(emf);
                emf.Play(true);
            }

            // one light source for the whole field
            Light l = AddLight(field, Vector3.zero,
                Color.Lerp(dustA, Color.white, 0.3f), 10f, 1f);
            // Flicker is added only where embers or a shattered moon are present, so other fields
            // keep a steady light.
            if (s.Embers > 0f || s.ShatteredMoon)
            {
                LightFlicker fl = root.AddComponent<LightFlicker>();
                fl.Target = l; fl.Base = 1.1f; fl.Amplitude = 0.3f; fl.Speed = 2f;
            }
        }
    }
}
