/*
 * Builds the visible and behavioural parts of cosmos pieces by adding child transforms, renderers,
 * particle systems, lights and components under a root GameObject passed in by the caller. Each
 * public builder reads its colour from the third item of a per-kind table entry, then assembles
 * geometry under the root. CrystalPlinth supplies the base shared by searchlights, the polychrome
 * show and laser links. Searchlight, Polychrome and LaserLink store the transforms, renderers and
 * lights they create on SearchlightRig, PolychromeShow or LaserNode, so every reference must be
 * assigned here. Box, prism, planetarium, pillar and tile meshes are built on first use and cached
 * in static fields, so every piece shares one instance.
 */
using System.Collections.Generic;
using UnityEngine;
using AlviLin.Procedural;
using Renreren.Shared.Art;

namespace AlviLin
{
    // Assembly of the cosmos floors' pieces: bridges, searchlights, the
    // polychrome prism show, laser links, warmth areas, star fires and the
    // planetarium floor. Meshes are built once and shared.
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Places one glow sprite, built by One, on the given transform and tints it with the given
        /// colour.
        /// </summary>
        static void Column(GameObject root, Transform at, Color glow)
        {
            Points(at, "LipGlow", CosmosAssets.GlowMat, One(1.2f, 1f, 0.45f), 0.6f, null, 1, null, 0, glow);
        }


        // A bridge: a 2 by 4 crystal slab with glowing edges and ends, a
        // flow of particles along it, and snap points at its corners and ends.
        public static void Bridge(GameObject root, int kind)
        {
            // kind picks the Bridges entry whose third item holds the hex colour, read at full
            // alpha and converted by ToColor. The slab, edges, ends and particles all take their
            // tint from it.
            Color ink = ToColor(Col.Hex(Bridges[kind].Item3, 1f));
            // BoxMesh is a unit cube centred on its origin, so scaling it to 2 by 4 makes the slab
            // span x from -1 to 1 and z from -2 to 2. The edges, ends and snap points below use
            // those same bounds.
            var slab = Child(root.transform, "Slab", new Vector3(0, -0.06f, 0));
            slab.localScale = new Vector3(2f, BridgeThickness, 4f);
            Render(slab, BoxMesh(), CosmosAssets.CrystalMaterial(ink));
            foreach (float x in new float[] { -1f, 1f })
            {
                // Edges sit at x = ±1, the slab's long sides. The 90 degree turn about X lays the
                // quad flat and maps its y onto z, so a y scale of 4 runs the full length of the
                // slab.
                var edge = Child(root.transform, "Edge", new Vector3(x, 0.01f, 0), Quaternion.Euler(90, 0, 0));
                edge.localScale = new Vector3(0.08f, 4f, 1f);
                Pulse(root, RenderGet(edge, CosmosAssets.QuadMesh, CosmosAssets.RingLightMat), ink, 0.9f, 0f, 2.5f, 0.2f, 0f);
            }
            foreach (float z in new float[] { -2f, 2f })
            {
                // Ends sit at z = ±2 and are 2 wide, matching the slab's short sides. Unlike the
                // edges, they get a fixed Tint at 0.6 rather than a Pulse.
                var end = Child(root.transform, "End", new Vector3(0, 0.01f, z), Quaternion.Euler(90, 0, 0));
                end.localScale = new Vector3(2f, 0.06f, 1f);
                Tint(root, RenderGet(end, CosmosAssets.QuadMesh, CosmosAssets.RingLightMat), ink, 0.6f);
            }

            // Particles streaming along the slab.
            var flow = Emitter(root.transform, "Flow", new Vector3(0, 0.03f, 0), Quaternion.identity,
                CosmosAssets.StarMat, 40, 12f, R(0.8f, 1.2f), R(0.03f, 0.06f), true);
            // The emitter volume is 3.6 long in z, a little inside the 4-long slab.
            Box(flow, new Vector3(1.7f, 0.01f, 3.6f));
            var pm = flow.main;
            // The two-colour gradient gives each particle a random start colour between white and
            // the bridge colour.
            pm.startColor = new ParticleSystem.MinMaxGradient(Color.white, ink);
            // The x and y ranges are zero, so particles move only along z and stream lengthwise
            // down the bridge.
            Velocity(flow, R(0, 0), R(0, 0), R(-2.5f, 2.5f));
            FadeColor(flow, 0.15f, 0.6f);
            Stretch(flow, 0.12f, 1f);
            // Passing true also starts any child particle systems.
            flow.Play(true);

            // Six points at height 0: the four corners and the middle of each short end, all on
            // the slab's outline.
            foreach (Vector3 p in new Vector3[]
            {
                new Vector3(-1, 0, -2), new Vector3(1, 0, -2), new Vector3(-1, 0, 2), new Vector3(1, 0, 2),
                new Vector3(0, 0, -2), new Vector3(0, 0, 2),
            })
            {
                var sp = Child(root.transform, "_snappoint", p, Quaternion.identity);
                // The "_snappoint" name and the "snappoint" tag together mark the child as a
                // building snap point.
                sp.gameObject.tag = "snappoint";
            }
        }

        // Unit cube mesh.
        static Mesh BoxMesh()
        {
            // Unity's object truth test treats a destroyed mesh as missing, so a destroyed cache
            // is rebuilt instead of returned.
            if (_box) return _box;
            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            // Each face gets four vertices of its own rather than sharing corners, so every face
            // keeps its flat normal. That makes 24 vertices and 36 indices.
            foreach (var n in new Vector3[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            {
                // For the up and down faces the helper axis switches to right, because up would be
                // parallel to n and the cross product below would be zero.
                var u = n.y != 0 ? Vector3.right : Vector3.up;
                var v = Vector3.Cross(n, u);
                int b = verts.Count;
                // Example for n = right: u = up and v = forward, so the corners run from
                // (0.5,-0.5,-0.5) to (0.5,0.5,0.5). Every face lies within ±0.5, which gives a
                // unit cube.
                verts.Add((n - u - v) * 0.5f); verts.Add((n + u - v) * 0.5f);
                verts.Add((n + u + v) * 0.5f); verts.Add((n - u + v) * 0.5f);
                for (int i = 0; i < 4; i++) normals.Add(n);
                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
                uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));
                // Two triangles per face. For the right face, Cross(b1-b, b2-b) comes out as
                // (1,0,0), along n, so the faces point outward by the same rule PrismMesh tests.
                tris.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
            _box = new Mesh { name = "renreren_box" };
            // Normals are set by hand, so only the bounds are recalculated.
            _box.SetVertices(verts); _box.SetNormals(normals); _box.SetUVs(0, uvs); _box.SetTriangles(tris, 0); _box.RecalculateBounds();
            return _box;
        }

        // A stone plinth with a pulsing ring and sparks about its foot.
        static void CrystalPlinth(GameObject root, Color glow, float radius, float height)
        {
            // The stone base comes first; the pulsing ring and sparks are then layered just above
            // it.
            StonePlinth(root, glow, radius, height, 17);
            var ringTr = Child(root.transform, "Ring", new Vector3(0, 0.03f, 0));
            // The ring's radii scale with the plinth radius: radius times 1.15f, and radius
            // times 1.75. It is drawn with 48 segments.
            Pulse(root, RenderGet(ringTr, MeshBuilder.Ring(radius * 1.15f,
                radius * 1.75f, 48), CosmosAssets.SoftRingMat), glow, 0.6f, 0f, 2.6f, 0.35f, 0f);
            // The sparks circle at 1.45 times the radius, for example 0.899 for the 0.62 plinths,
            // in the glow colour moved 40 percent toward white.
            RingSparks(ringTr, radius * 1.45f, Color.Lerp(glow, Color.white, 0.4f), 6f, 0.9f, 0.05f);
        }

        /// <summary>
        /// Builds a searchlight: a crystal plinth under a spinning, bobbing head that carries a
        /// tilted lens, gem shards, wide beam cones, narrow cores, a spot light, spill lights and a
        /// hidden splash. All the moving parts are handed to a SearchlightRig.
        /// </summary>
        public static void Searchlight(GameObject root, int kind)
        {
            Color glow = ToColor(Col.Hex(Searchlights[kind].Item3, 1f));
            CrystalPlinth(root, glow, 0.62f, 0.5f);
            var head = Child(root.transform, "Head", new Vector3(0, 0.95f, 0));
            // The Spinner on the root turns the head about up at rate 16. The same Spinner is
            // stored as the rig's Sweep.
            var spin = root.AddComponent<Spinner>();
            spin.Add(head, Vector3.up, 16f, 0f);
            var rig = root.AddComponent<SearchlightRig>();
            rig.Sweep = spin;
            // The bob phase is kind times 0.7, so different kinds bob out of step. For example,
            // kind 2 starts at 1.4.
            root.AddComponent<FloatBob>().Add(head, new Vector3(0, 0.04f, 0), 3.4f, kind * 0.7f);
            // A negative turn about X lifts the tilt's forward axis 38 degrees above horizontal.
            // The lens, shards and beams all hang from this transform, so they aim with it.
            var tilt = Child(head, "Tilt", Vector3.zero, Quaternion.Euler(-38, 0, 0));
            rig.Tilt = tilt;
            var gem = CosmosAssets.GemMaterial(Color.Lerp(glow, Color.white, 0.15f));
            // Six gem shards round the lens, a glint at each tip.
            var housing = new List<Pt>();
            // Six hoods at 60 degree steps about the tilt's z, the beam axis, each holding one
            // shard leaning 55 degrees.
            for (int h = 0; h < 6; h++)
            {
                var hood = Child(tilt, "Hood" + h, Vector3.zero, Quaternion.AngleAxis(h * 60f, Vector3.forward));
                var shard = Child(hood, "Shard", new Vector3(0, 0.2f, -0.05f), Quaternion.Euler(55f, 0, 0));
                shard.localScale = new Vector3(0.05f, 0.17f, 0.05f);
                Render(shard, CosmosAssets.GemMesh, gem);
                // Repeats the hood and shard rotations by hand and adds 0.17 along the shard's
                // turned y, which equals its y scale. The glints live on the tilt, not on the
                // hoods, so each tip must be expressed in tilt space.
                var tip = Quaternion.AngleAxis(h * 60f, Vector3.forward) * (new Vector3(0, 0.2f, -0.05f)
                    + Quaternion.Euler(55f, 0, 0) * new Vector3(0, 0.17f, 0));
                housing.Add(new Pt(tip, 0.1f, 0, 1.3f, 1, 0));
            }
            Points(tilt, "HoodGlints", CosmosAssets.Sparkle0Mat, housing, 0.08f, null, 1, null, 0, glow);
            var lens = Child(tilt, "Lens", Vector3.zero, Quaternion.Euler(90, 0, 0));
            lens.localScale = new Vector3(0.13f, 0.2f, 0.13f);
            Render(lens, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(glow));
            Points(tilt, "Glow", CosmosAssets.GlowMat, One(0.9f, 1, 0.55f), 0.45f, null, 1, null, 0, glow);
            SpinParticles(Points(tilt, "Flare", CosmosAssets.Sparkle4Mat, One(0.55f, 1.4f, 1, 0),
                0.3f, null, 1, null, 0, Color.Lerp(glow, Color.white, 0.4f)), 0.2f);
            // Three wide cones, sixty degrees apart about the beam axis.
            foreach (float yaw in new[] { 0f, 60f, 120f })
            {
                // All cones share one position along the tilt's z. Turning them 0, 60 and 120
                // degrees about z crosses the three quads, so the beam reads as a volume from any
                // side.
                var cone = Child(tilt, "Cone", new Vector3(0, 0, 12f), Quaternion.AngleAxis(yaw, Vector3.forward) * Quaternion.Euler(-90, 0, 0));
                cone.localScale = new Vector3(4f, 24f, 1f);
                Tint(root, RenderGet(cone, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), glow, 0.32f);
                // The rig keeps the wide cones and narrow cores in separate lists.
                rig.Cones.Add(cone);
            }
            // Two bright narrow cores a quarter turn apart.
            foreach (float ys in new[] { 0f, 90f })
            {
                var core = Child(tilt, "Core", new Vector3(0, 0, 12f),
                    Quaternion.AngleAxis(ys, Vector3.forward) * Quaternion.Euler(-90, 0, 0));
                core.localScale = new Vector3(0.6f, 24f, 1f);
                // Cores are 0.6 wide against 4 for the cones, and use a brighter colour, 40
                // percent toward white, at 0.5.
                Tint(root, RenderGet(core, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat), Color.Lerp(glow, Color.white, 0.4f), 0.5f);
                rig.Cores.Add(core);
            }
            // The spot is a child of the tilt, so it aims and sweeps with the beams. It is narrow
            // at 14 degrees and casts no shadows.
            var ls = new GameObject("Spot");
            ls.transform.SetParent(tilt, false);
            var light = ls.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = glow;
            light.range = 40f;
            light.spotAngle = 14f;
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;
            // Only the second light that SpillLights returns is kept, as FarSpill, so it must
            // return at least two.
            rig.FarSpill = SpillLights(tilt, glow)[1];
            rig.Spot = light;
            var splash = Points(tilt, "Splash", CosmosAssets.GlowFlatMat,
                One(2.2f, 1, 0.55f), 0.8f, null, 1, null, 0, glow);
            rig.Splash = splash.transform;
            // The renderer is read only when Points produced a particle system; otherwise it stays
            // null. A found renderer starts disabled, so the splash is hidden at first.
            rig.SplashRenderer = splash.System ? splash.System.GetComponent<Renderer>() : null;
            if (rig.SplashRenderer) rig.SplashRenderer.enabled = false;
        }

        /// <summary>
        /// Builds the polychrome show: a near-white crystal plinth, a bobbing head with a spinning
        /// prism, hue glints, a spinning crown of seven coloured shards, twelve beam fans with
        /// hidden splashes, colliding sparkles and lights. The parts are wired to a SearchlightRig
        /// and a PolychromeShow.
        /// </summary>
        public static void Polychrome(GameObject root)
        {
            var palette = new Color(0.92f, 0.95f, 1f);
            CrystalPlinth(root, palette, 0.62f, 0.5f);
            // The head, with a bobbing child that carries the rest.
            var hd = Child(root.transform, "Head", new Vector3(0, 1.05f, 0));
            // Only the Bob child moves up and down; Head stays put and is the transform stored as
            // show.Head.
            var head = Child(hd, "Bob", Vector3.zero);
            root.AddComponent<FloatBob>().Add(head, new Vector3(0, 0.04f, 0), 3.6f, 0f);
            var rig = root.AddComponent<SearchlightRig>();
            // A spinning crystal prism on the aimed tilt, ringed by seven
            // glints, one per hue.
            var tilt = Child(head, "Tilt", Vector3.zero, Quaternion.Euler(-38, 0, 0));
            rig.Tilt = tilt;
            // The rig gets WidthScale 0.4 and, unlike Searchlight, no Sweep, cones or cores; the
            // beams here go to PolychromeShow.
            rig.WidthScale = 0.4f;
            var aim = Child(tilt, "Aim", Vector3.zero);
            var prism = Child(aim, "Prism", Vector3.zero, Quaternion.Euler(0, 0, 90));
            prism.localScale = new Vector3(0.34f, 0.3f, 0.34f);
            Render(prism, PrismMesh(), CosmosAssets.CrystalMaterial(palette));
            var spinner = root.AddComponent<Spinner>();
            spinner.Add(prism, Vector3.forward, 7f, 0f);
            var caps = new List<Pt>();
            for (int i = 0; i < 7; i++)
            {
                var c = Color.HSVToRGB(i / 7f, 0.7f, 1f);
                float yaw = i / 7f * Mathf.PI * 2f;
                // Seven glints lie on a circle of radius 0.2 in the aim's xy plane, 0.12 forward,
                // with hue i/7. For example, i = 0 is red at (0.2, 0, 0.12).
                caps.Add(new Pt(new Vector3(Mathf.Cos(yaw) * 0.2f, Mathf.Sin(yaw) * 0.2f, 0.12f), 0.09f, 0, 1.3f, 1, 0).WithColor(c));
            }
            // No tint is passed, so each glint keeps the colour set by WithColor.
            SpinParticles(Points(aim, "Glints", CosmosAssets.Sparkle4Mat, caps, 0.08f), 0.3f);
            Points(aim, "Glow", CosmosAssets.GlowMat, One(0.9f, 1, 0.5f), 0.45f, null, 1, null, 0, palette);
            var halo = Points(aim, "Halo", CosmosAssets.GlowMat, One(1.6f, 1, 0.5f), 0.6f);
            // A crown of seven gem shards circling below the prism, each its
            // own hue.
            var crown = Child(head, "Crown", new Vector3(0, -0.25f, 0));
            spinner.Add(crown, Vector3.up, 18f, 0f);
            var shards = new List<Pt>();
            for (int i = 0; i < 7; i++)
            {
                // Steps of about 51.43 degrees, giving seven shards evenly round the crown.
                float ang = i * 360f / 7f;
                var c = Color.HSVToRGB(i / 7f, 0.75f, 1f);
                // The outer child turns by ang about up. The inner Stone is pushed 0.42 out along
                // x and leans 24 degrees.
                var shard = Child(Child(crown, "Shard" + i, Vector3.zero, Quaternion.Euler(0, ang, 0)),
                    "Stone", new Vector3(0.42f, 0, 0), Quaternion.Euler(0, 0, -24));
                shard.localScale = new Vector3(0.05f, 0.15f, 0.05f);
                Render(shard, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(c));
                float r = ang * Mathf.Deg2Rad;
                // Turning x by ang about up gives (cos, 0, -sin), hence the minus sign, so each
                // glint sits over its own shard at radius 0.48 and 0.14 high. For example, i = 0
                // is at (0.48, 0.14, 0).
                shards.Add(new Pt(new Vector3(Mathf.Cos(r) * 0.48f, 0.14f, -Mathf.Sin(r) * 0.48f), 0.12f, 0, 1.2f, 1, 0).WithColor(c));
            }
            Points(crown, "ShardGlints", CosmosAssets.Sparkle0Mat, shards, 0.1f);
            // The crown is a child of the bobbing head, so this second bob, with its own period
            // and phase, adds to the head's motion.
            root.AddComponent<FloatBob>().Add(crown, new Vector3(0, 0.05f, 0), 4.4f, 1.1f);
            var show = root.AddComponent<PolychromeShow>();
            // Twelve fans, two degrees apart, each a cross of two beam quads
            // with a hidden hit splash.
            var fans = new List<Transform>(); var quads = new List<Transform>();
            var rens = new List<Renderer>(); var splashes = new List<Transform>();
            var splashRens = new List<Renderer>();
            for (int i = 0; i < 12; i++)
            {
                // The yaw is (i - 5.5) times 2: i = 0 gives -11 degrees and i = 11 gives +11, a 22
                // degree spread centred on the tilt's forward.
                var h = Child(tilt, "Fan" + i, Vector3.zero,
                    Quaternion.Euler(0, (i - 5.5f) * 2f, 0));
                fans.Add(h);
                // Two quads a quarter turn apart form a cross. quads and rens grow in pairs, so
                // fan i owns entries 2i and 2i+1.
                foreach (float skin in new[] { 0f, 90f })
                {
                    var quad = Child(h, "Beam", new Vector3(0, 0, 12f), Quaternion.AngleAxis(skin, Vector3.forward) * Quaternion.Euler(-90, 0, 0));
                    quad.localScale = new Vector3(1.6f, 24f, 1f);
                    quads.Add(quad);
                    rens.Add(RenderGet(quad, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat));
                }
                // The hit splash.
                var sp = Points(h, "Splash", CosmosAssets.GlowFlatMat, One(1.3f, 1, 1), 0.6f);
                // A missing renderer is still added as null, so splashRens stays index-aligned
                // with splashes and fans.
                var spr = sp.System ? sp.System.GetComponent<Renderer>() : null;
                if (spr) spr.enabled = false;
                splashes.Add(sp.transform); splashRens.Add(spr);
            }
            // Sparkles sprayed from the head, not playing on their own; they
            // collide with the world layers the beams clip against.
            var ps = Emitter(tilt, "ShowSparkles", Vector3.zero, Quaternion.identity,
                CosmosAssets.Sparkle4Mat, 200, 0, R(1.5f, 3f), R(0.05f, 0.12f), false);
            Sphere(ps, 0.2f, 1f);
            var sm = ps.main;
            sm.startSpeed = R(1.5f, 5f);
            sm.startColor = new ParticleSystem.MinMaxGradient(new Color(1, 0.6f, 0.9f), new Color(0.5f, 0.9f, 1));
            // Start rotation is in radians, so this covers a full turn.
            sm.startRotation = R(0, Mathf.PI * 2);
            FadeColor(ps, 0.1f, 0.6f);
            var col = ps.collision;
            col.enabled = true;
            col.type = ParticleSystemCollisionType.World;
            col.mode = ParticleSystemCollisionMode.Collision3D;
            col.quality = ParticleSystemCollisionQuality.Medium;
            // Sparkles collide only with the layers in BeamClip.Mask.
            col.collidesWith = BeamClip.Mask;
            // A lifetime loss of 1 removes a particle on its first hit.
            col.lifetimeLoss = 1f;
            // Dynamic colliders are off, so only static world geometry stops the sparkles.
            col.enableDynamicColliders = false;
            ps.Play(true);
            // The spot and its spill lights.
            var gs = new GameObject("Spot");
            gs.transform.SetParent(tilt, false);
            var gl = gs.AddComponent<Light>();
            // At 24 degrees this spot is wider than the searchlight's 14, and no colour is set
            // here.
            gl.type = LightType.Spot; gl.range = 40f; gl.spotAngle = 24f; gl.intensity = 2.4f; gl.shadows = LightShadows.None;
            var spill = SpillLights(tilt, palette);
            // The same spill array goes to the rig, which takes its second element, and to the
            // show.
            rig.Spot = gl; rig.FarSpill = spill[1];
            // show.Halo is null when Points produced no particle system.
            show.Head = hd; show.Aim = aim; show.Halo = halo ? halo.System : null;
            // These arrays stay parallel: Fans, Splashes and SplashRenderers have 12 entries;
            // Quads and Renderers have 24.
            show.Fans = fans.ToArray();
            show.Quads = quads.ToArray(); show.Renderers = rens.ToArray();
            show.Splashes = splashes.ToArray();
            show.SplashRenderers = splashRens.ToArray();
            show.Spot = gl; show.Spills = spill;
            show.Sparkles = ps;
        }

        // A unit triangular prism, its axis along z.
        static Mesh PrismMesh()
        {
            if (_prism) return _prism;
            var c5 = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                // The corners sit at radius 0.5, starting straight up and 120 degrees apart: (0,
                // 0.5), (-0.433, -0.25) and (0.433, -0.25).
                float yaw = Mathf.PI * 0.5f + i * Mathf.PI * 2f / 3f;
                c5[i] = new Vector3(Mathf.Cos(yaw) * 0.5f, Mathf.Sin(yaw) * 0.5f, 0);
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Each call adds three vertices of its own and swaps the last two indices when
            // Cross(b-a, c-a) points away from outward. This keeps every triangle facing out
            // whatever order its corners are given in.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
            {
                int i = verts.Count; verts.Add(a); verts.Add(b); verts.Add(c);
                bool front = Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0;
                tris.Add(i); tris.Add(front ? i + 1 : i + 2); tris.Add(front ? i + 2 : i + 1);
            }
            // The end caps sit at z = ±0.5, so the prism is one unit long.
            Vector3 top = Vector3.forward * 0.5f, bot = Vector3.back * 0.5f;
            Face(c5[0] + top, c5[1] + top, c5[2] + top, Vector3.forward);
            Face(c5[0] + bot, c5[1] + bot, c5[2] + bot, Vector3.back);
            for (int i = 0; i < 3; i++)
            {
                var a = c5[i]; var b = c5[(i + 1) % 3];
                // For an equilateral triangle centred on the origin, the direction to an edge's
                // midpoint is perpendicular to that edge, so it serves as the side's outward
                // direction.
                var n = ((a + b) * 0.5f).normalized;
                Face(a + bot, b + bot, b + top, n); Face(a + bot, b + top, a + top, n);
            }
            _prism = new Mesh { name = "renreren_prism" };
            // No vertices are shared, so the recalculated normals give flat-shaded faces.
            _prism.SetVertices(verts); _prism.SetTriangles(tris, 0); _prism.RecalculateNormals();
            _prism.RecalculateBounds();
            return _prism;
        }

        // A laser link: a gem orb spinning above a crystal plinth, and a
        // beam of a pale core over a coloured halo, which starts off and is
        // driven by the link's node.
        public static void LaserLink(GameObject root, int kind)
        {
            // kind chooses the colour from Lasers and is also stored as the node's Channel.
            Color ink = ToColor(Col.Hex(Lasers[kind].Item3, 1f));
            CrystalPlinth(root, ink, 0.36f, 0.32f);
            var orb = Child(root.transform, "Orb", new Vector3(0, 0.6f, 0));
            var shard = Child(orb, "Stone", Vector3.zero, Quaternion.identity);
            shard.localScale = new Vector3(0.12f, 0.2f, 0.12f);
            Render(shard, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(ink));
            // The orb's gem spins slowly about up, separately from the plinth ring's pulse.
            root.AddComponent<Spinner>().Add(shard, Vector3.up, 5f, 0f);
            Points(orb, "Glow", CosmosAssets.GlowMat, One(0.7f, 1, 0.55f), 0.4f, null, 1, null, 0, ink);

            // The beam: a pale core over a broad coloured halo. It starts off.
            var pb = Child(root.transform, "Laser", Vector3.zero, Quaternion.identity);
            var core = Child(pb, "Core", Vector3.zero, Quaternion.identity);
            // Core and halo are both one unit long in x and differ only in thickness, 0.035
            // against 0.22, and in material.
            core.localScale = new Vector3(1f, 0.035f, 1f);
            Tint(root, RenderGet(core, CosmosAssets.QuadMesh, CosmosAssets.RingLightMat),
                Color.Lerp(ink, Color.white, 0.4f), 0.95f);
            var halo = Child(pb, "Halo", Vector3.zero, Quaternion.identity);
            halo.localScale = new Vector3(1f, 0.22f, 1f);
            Tint(root, RenderGet(halo, CosmosAssets.QuadMesh, CosmosAssets.SoftRingMat), ink, 0.6f);
            // Turning off the parent hides both core and halo at once; the beam remains hidden
            // until the node activates it.
            pb.gameObject.SetActive(false);

            // The node receives the channel, the orb as the emit point, the beam parent and the
            // colour.
            var node = root.AddComponent<LaserNode>();
            node.Channel = kind;
            node.Emit = orb;
            node.Beam = pb;
            node.Glow = ink;
            // A point light at the orb's height, 0.6, in the laser colour.
            AddLight(root.transform, new Vector3(0, 0.6f, 0), ink, 3f, 0.8f);
        }

        // A heat area: a trigger sphere of the given radius carrying a heat
        // effect area and a WarmthRest.
        internal static void AddWarmth(GameObject root, Vector3 localPos, float radius)
        {
            // The child takes the character_trigger layer, so its sphere is a character trigger
            // rather than a solid collider.
            var go = new GameObject("Heat") { layer = LayerMask.NameToLayer("character_trigger") };
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = localPos;
            var col = go.AddComponent<SphereCollider>();
            // The trigger sphere and WarmthRest use the same radius, so both cover one region.
            col.isTrigger = true; col.radius = radius;
            go.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
            go.AddComponent<WarmthRest>().Radius = radius;
        }

        // A star fire: a ring of blue flames licking inward, with
        // multicoloured sparks rising from the same ring.
        internal static void StarFire(Transform parent, Vector3 localPos, float radius)
        {
            // The flames and sparks share one child at localPos, so the whole fire moves as a
            // unit.
            var tr = Child(parent, "Star fire", localPos);
            var ft = Emitter(tr, "Flames", Vector3.zero, Quaternion.identity, CosmosAssets.WispMat,
                130, 120f, R(0.6f, 0.95f), R(radius * 0.7f, radius * 1.1f), true);
            var fs = ft.shape; fs.enabled = true; fs.shapeType = ParticleSystemShapeType.Circle;
            // The circle shape lies in the xy plane by default; a 90 degree turn about X lays the
            // ring flat.
            fs.radius = radius * 0.8f; fs.rotation = new Vector3(90, 0, 0);
            var fm = ft.main; fm.startRotation = R(0, Mathf.PI * 2);
            // Flames rise at 2.6 to 4 times the radius. For example, radius 0.5 gives 1.3 to 2.
            Velocity(ft, R(-0.04f, 0.04f), R(radius * 2.6f, radius * 4f), R(-0.04f, 0.04f));
            // Negative radial velocity pulls particles toward the ring's centre, so the flames
            // lean inward.
            var fv = ft.velocityOverLifetime; fv.radial = R(-radius * 0.9f, -radius * 0.5f);
            var noise = ft.noise; noise.enabled = true;
            // Noise strength grows with radius, keeping the flicker in proportion to the fire.
            noise.strength = radius * 0.35f; noise.frequency = 1.6f;
            noise.scrollSpeed = 0.9f;
            GradientColor(ft, new[] { new Color(0.25f, 0.65f, 1f), new Color(0.05f, 0.35f, 1f), new Color(0.4f, 0.12f, 1f) },
                new[] { 0f, 1f, 0.7f, 0f });
            var fso = ft.sizeOverLifetime; fso.enabled = true;
            // Size goes from 0.8 to a peak of 1 at one fifth of the lifetime, then shrinks to
            // 0.15, so flames taper to tips.
            fso.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0, 0.8f), new Keyframe(0.2f, 1f), new Keyframe(1f, 0.15f)));
            // Spin is in radians per second, random within ±1.2.
            var fro = ft.rotationOverLifetime; fro.enabled = true; fro.z = R(-1.2f, 1.2f);
            ft.Play(true);

            // Sparks rising from the ring, each a random hue round the wheel.
            var spk = Emitter(tr, "Sparks", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat,
                16, 6f, R(1.4f, 2.4f), R(radius * 0.2f, radius * 0.36f), true);
            var ss = spk.shape; ss.enabled = true; ss.shapeType = ParticleSystemShapeType.Circle;
            ss.radius = radius * 0.8f; ss.rotation = new Vector3(90, 0, 0);
            var sgrad = new Gradient();
            var skeys = new GradientColorKey[8];
            for (int i = 0; i < skeys.Length; i++)
            {
                // t runs evenly from 0 to 1 over eight keys, for example 1/7 for i = 1. It serves
                // as both the hue input and the key time.
                float t = i / (float)(skeys.Length - 1);
                skeys[i] = new GradientColorKey(Oklab.Hue(t, 0.17f, 0.8f), t);
            }
            sgrad.SetKeys(skeys, new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
            // RandomColor mode gives each spark a random point on the gradient, so hues vary round
            // the wheel.
            var sm = spk.main; sm.startColor = new ParticleSystem.MinMaxGradient(sgrad) { mode = ParticleSystemGradientMode.RandomColor };
            // Sparks rise at 2.2 to 3.6 times the radius with a slight sideways drift.
            Velocity(spk, R(-0.15f, 0.15f), R(radius * 2.2f, radius * 3.6f), R(-0.15f, 0.15f));
            FadeColor(spk, 0.15f, 0.55f);
            spk.Play(true);
        }

        public static Mesh PlanetariumMesh => _planetariumMesh ? _planetariumMesh :
            (_planetariumMesh = MeshBuilder.Cylinder(3f, PlanetariumThickness, 64));   // 6 meters across
        static Mesh PillarMesh => _pillarMesh ? _pillarMesh :
            (_pillarMesh = MeshBuilder.ScaleUV(MeshBuilder.Cylinder(0.35f, 4f, 24), 1.1f, 2f));
        /// <summary>
        /// Four sides at circumradius 1.4142 make a square tile about 2 metres on a side.
        /// </summary>
        static Mesh TileMesh => _tileMesh ? _tileMesh :
            (_tileMesh = MeshBuilder.ScaleUV(MeshBuilder.Cylinder(1.4142f, 0.1f, 4), 1.4f, 1.4f));

        // The planetarium floor: a spinning star-map disc under a soft blue light.
        public static void PlanetariumFloor(GameObject root)
        {
            var table = Child(root.transform, "StarMap", Vector3.zero);
            Render(table, PlanetariumMesh, CosmosAssets.PlanetariumMat);
            // The disc turns on the root's Spinner at rate 600 about up.
            root.AddComponent<Spinner>().Add(table, Vector3.up, 600f, 0f);
            // A soft blue light one metre above the centre of the disc.
            AddLight(root.transform, new Vector3(0, 1f, 0), new Color(0.55f, 0.65f, 1f), 7f, 0.6f);
        }
    }
}
