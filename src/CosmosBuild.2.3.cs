using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    /// <summary>
    /// Composers: they place tinted, animated primitives on the build pieces
    /// (plinths, searchlights, laser nodes, floors, pillars).
    /// </summary>
    internal static partial class CosmosBuild
    {
        /// <summary>A unit cube centred on the origin, built once for construction details.</summary>
        private static Mesh BoxMesh()
        {
            if (_box) return _box;
            var v = new List<Vector3>();
            var n = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            foreach (Vector3 axis in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down,
                                             Vector3.forward, Vector3.back })
            {
                Vector3 b = axis.y != 0f ? Vector3.right : Vector3.up;
                Vector3 c = Vector3.Cross(axis, b);
                int i = v.Count;
                v.Add((axis - b - c) * 0.5f);
                v.Add((axis + b - c) * 0.5f);
                v.Add((axis + b + c) * 0.5f);
                v.Add((axis - b + c) * 0.5f);
                for (int k = 0; k < 4; k++) n.Add(axis);
                u.Add(new Vector2(0, 0)); u.Add(new Vector2(1, 0));
                u.Add(new Vector2(1, 1)); u.Add(new Vector2(0, 1));
                t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            _box = new Mesh { name = "renreren_box" };
            _box.SetVertices(v); _box.SetNormals(n); _box.SetUVs(0, u); _box.SetTriangles(t, 0);
            _box.RecalculateBounds();
            return _box;
        }

        /// <summary>
        /// A crystal base with an inner glow, twinkling facet glints and a pulsing ring on the floor.
        /// </summary>
        private static void CrystalPlinth(GameObject root, Color glow, float radius, float height)
        {
            Transform crystal = Child(root.transform, "Crystal", Vector3.zero, Quaternion.Euler(0f, 17f, 0f));
            crystal.localScale = new Vector3(radius / 0.75f, height / BeaconTableY, radius / 0.75f);
            Render(crystal, CosmosAssets.CrystalBaseMesh, CosmosAssets.CrystalMaterial(glow));
            Points(root.transform, "InnerGlow", CosmosAssets.GlowMat,
                new List<Pt> { new Pt(new Vector3(0f, height * 0.4f, 0f), radius, 0, 1f, 0.3f, 0f) },
                0.4f, tint: glow);

            // Eight glints around the crystal, alternating between an inner upper row and the rim.
            var glints = new List<Pt>();
            for (int i = 0; i < 8; i++)
            {
                float angle = (i + 0.25f) / 8f * Mathf.PI * 2f;
                bool upper = i % 2 == 0;
                float reach = radius * (upper ? 0.88f : 1f);
                float y = height * (upper ? 0.72f : 0.35f);
                glints.Add(new Pt(new Vector3(Mathf.Cos(angle) * reach, y, Mathf.Sin(angle) * reach),
                    0.08f + 0.03f * (i % 3), 0, 1.3f, 0.9f, i * 23f));
            }
            Transform facets = Child(root.transform, "Facets", Vector3.zero, Quaternion.identity);
            SpinParticles(Points(facets, "Glints", CosmosAssets.Sparkle4Mat, glints, 0.1f,
                tint: Color.Lerp(glow, Color.white, 0.6f)), 0.2f);
            Twinkle twinkle = root.AddComponent<Twinkle>();
            twinkle.Target = facets;
            twinkle.Period = 1.7f;
            twinkle.Depth = 0.12f;

            Transform ring = Child(root.transform, "Ring", new Vector3(0f, 0.03f, 0f), Quaternion.identity);
            Pulse(root, RenderGet(ring, MeshBuilder.Ring(radius * 1.15f, radius * 1.75f, 48), CosmosAssets.SoftRingMat),
                glow, 0.6f, 0f, 2.6f, 0.35f, 0f);
            RingSparks(ring, radius * 1.45f, Color.Lerp(glow, Color.white, 0.4f), 6f, 0.9f, 0.05f);
        }

        // ---------- SEARCHLIGHTS ----------

        /// <summary>
        /// SEARCHLIGHT: a crystal plinth with a swivelling, nodding head of six gem shards around a
        /// lens, throwing a tapered beam and a spot light.
        /// </summary>
        public static void Searchlight(GameObject root, int kind)
        {
            Color glow = ToColor(AlviLin.Procedural.Col.Hex(Searchlights[kind].Item3, 1f));
            CrystalPlinth(root, glow, radius: 0.62f, height: 0.5f);

            // THE HEAD: it turns on the swivel and can nod. Everything below tilts with it.
            Transform head = Child(root.transform, "Head", new Vector3(0f, BeaconTableY + 0.5f, 0f));
            var sweep = root.AddComponent<Spinner>();
            sweep.Add(head, Vector3.up, 16f);
            var rig = root.AddComponent<SearchlightRig>();
            rig.Sweep = sweep;
            root.AddComponent<FloatBob>().Add(head, new Vector3(0f, 0.04f, 0f), 3.4f, kind * 0.7f);
            Transform tilt = Child(head, "Tilt", Vector3.zero, Quaternion.Euler(-38f, 0f, 0f));
            rig.Tilt = tilt;

            Material gem = CosmosAssets.GemMaterial(Color.Lerp(glow, Color.white, 0.15f));
            var shardFacets = new List<Pt>();
            for (int i = 0; i < 6; i++)
            {
                Transform spin = Child(tilt, "Hood" + i, Vector3.zero,
                    Quaternion.AngleAxis(i * 60f, Vector3.forward));
                Transform shard = Child(spin, "Shard", new Vector3(0f, 0.2f, -0.05f), Quaternion.Euler(55f, 0f, 0f));
                shard.localScale = new Vector3(0.05f, 0.17f, 0.05f);
                Render(shard, CosmosAssets.GemMesh, gem);
                // The shard's tip in `tilt` space: spin → lean → offset.
                Vector3 anchor = Quaternion.AngleAxis(i * 60f, Vector3.forward) *
                    (new Vector3(0f, 0.2f, -0.05f) + Quaternion.Euler(55f, 0f, 0f) * new Vector3(0f, 0.17f, 0f));
                shardFacets.Add(new Pt(anchor, 0.1f, 0, 1.3f, 1f, 0f));
            }
            Points(tilt, "HoodGlints", CosmosAssets.Sparkle0Mat, shardFacets, 0.08f, tint: glow);

            Transform lens = Child(tilt, "Lens", Vector3.zero, Quaternion.Euler(90f, 0f, 0f));
            lens.localScale = new Vector3(0.13f, 0.2f, 0.13f);
            Render(lens, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(glow));
            // The lamp glow lives around the lens; a flaring star in front.
            Points(tilt, "Glow", CosmosAssets.GlowMat, One(0.9f, 1f, 0.55f, 0f), 0.45f, tint: glow);
            SpinParticles(Points(tilt, "Flare", CosmosAssets.Sparkle4Mat,
                One(0.55f, 1.4f, 1f, 0f), 0.3f, tint: Color.Lerp(glow, Color.white, 0.4f)), 0.2f);

            // The beam: three crossed tapered planes for the halo, two for the core.
            foreach (float spin in new[] { 0f, 60f, 120f })
            {
                Transform column = Child(tilt, "Cone", new Vector3(0f, 0f, WellHeight),
                    Quaternion.AngleAxis(spin, Vector3.forward) * Quaternion.Euler(-90f, 0f, 0f));
                column.localScale = new Vector3(4f, WellHeight * 2f, 1f);
                Tint(root, RenderGet(column, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat),
                    glow, 0.32f);
                rig.Cones.Add(column);
            }
            foreach (float spin in new[] { 0f, 90f })
            {
                Transform core = Child(tilt, "Core", new Vector3(0f, 0f, WellHeight),
                    Quaternion.AngleAxis(spin, Vector3.forward) * Quaternion.Euler(-90f, 0f, 0f));
                core.localScale = new Vector3(0.6f, WellHeight * 2f, 1f);
                Tint(root, RenderGet(core, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat),
                    Color.Lerp(glow, Color.white, 0.4f), 0.5f);
                rig.Cores.Add(core);
            }

            // Its own spot, lighting what the beam hits.
            var spotGo = new GameObject("Spot"); spotGo.transform.SetParent(tilt, false);
            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot; spot.color = glow; spot.range = 40f;
            spot.spotAngle = 14f; spot.intensity = 2.2f; spot.shadows = LightShadows.None;
            SpillLights(tilt, glow);
            rig.Spot = spot;
        }

        /// <summary>
        /// THE POLYCHROME: a white searchlight whose head holds a turning prism, ringed by a crown of
        /// seven coloured shards, with a show of twelve fanned beams and sparkles.
        /// </summary>
        public static void Polychrome(GameObject root)
        {
            Color white = new Color(0.92f, 0.95f, 1f);
            CrystalPlinth(root, white, radius: 0.62f, height: 0.5f);

            // THE HEAD: Head → Bob → Tilt.
            Transform head = Child(root.transform, "Head", new Vector3(0f, BeaconTableY + 0.6f, 0f));
            Transform bob = Child(head, "Bob");
            root.AddComponent<FloatBob>().Add(bob, new Vector3(0f, 0.04f, 0f), 3.6f);
            var rig = root.AddComponent<SearchlightRig>();
            Transform tilt = Child(bob, "Tilt", Vector3.zero, Quaternion.Euler(-38f, 0f, 0f));
            rig.Tilt = tilt;
            rig.WidthScale = 0.4f;

            // THE PRISM: inside the housing, turning on the beam's axis.
            Transform aim = Child(tilt, "Aim");
            Transform prism = Child(aim, "Prism", Vector3.zero, Quaternion.Euler(0f, 0f, 90f));
            prism.localScale = new Vector3(0.34f, 0.3f, 0.34f);
            Render(prism, PrismMesh(), CosmosAssets.CrystalMaterial(white));
            var prismSpin = root.AddComponent<Spinner>();
            prismSpin.Add(prism, Vector3.forward, 7f);
            var prismFacets = new List<Pt>();
            for (int i = 0; i < 7; i++)
            {
                Color prismHue = Color.HSVToRGB(i / 7f, 0.7f, 1f);
                float slotAngle = i / 7f * Mathf.PI * 2f;
                prismFacets.Add(new Pt(new Vector3(Mathf.Cos(slotAngle) * 0.2f,
                    Mathf.Sin(slotAngle) * 0.2f, 0.12f),
                    0.09f, 0, 1.3f, 1f, 0f).WithColor(prismHue));
            }
            // No tint: every facet keeps its own hue.
            SpinParticles(Points(aim, "Glints", CosmosAssets.Sparkle4Mat, prismFacets, 0.08f), 0.3f);
            Points(aim, "Glow", CosmosAssets.GlowMat, One(0.9f, 1f, 0.5f, 0f), 0.45f, tint: white);
            FixedParticles halo = Points(aim, "Halo", CosmosAssets.GlowMat, One(1.6f, 1f, 0.5f, 0f), 0.6f);

            // The crown: seven cut crystals in seven hues around the head.
            Transform crown = Child(bob, "Crown", new Vector3(0f, -0.25f, 0f));
            prismSpin.Add(crown, Vector3.up, 18f);
            var facets = new List<Pt>();
            for (int i = 0; i < 7; i++)
            {
                float slot = i * 360f / 7f;
                Color hue = Color.HSVToRGB(i / 7f, 0.75f, 1f);
                Transform pivot = Child(crown, "Shard" + i, Vector3.zero, Quaternion.Euler(0f, slot, 0f));
                Transform spin = Child(pivot, "Stone", new Vector3(0.42f, 0f, 0f),
                    Quaternion.Euler(0f, 0f, -24f));
                spin.localScale = new Vector3(0.05f, 0.15f, 0.05f);
                Render(spin, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(hue));
                float a = slot * Mathf.Deg2Rad;
                facets.Add(new Pt(new Vector3(Mathf.Cos(a) * 0.48f, 0.14f,
                    -Mathf.Sin(a) * 0.48f), 0.12f, 0, 1.2f, 1f, 0f).WithColor(hue));
            }
            Points(crown, "ShardGlints", CosmosAssets.Sparkle0Mat, facets, 0.1f);
            root.AddComponent<FloatBob>().Add(crown, new Vector3(0f, 0.05f, 0f), 4.4f, 1.1f);

            // THE SHOW: twelve fanned beams, each two crossed quads, driven by PolychromeShow.
            var show = root.AddComponent<PolychromeShow>();
            var fans = new List<Transform>();
            var quads = new List<Transform>();
            var shaders = new List<Renderer>();
            for (int i = 0; i < 12; i++)
            {
                Transform fan = Child(tilt, "Fan" + i, Vector3.zero,
                    Quaternion.Euler(0f, (i - 5.5f) * 2f, 0f));
                fans.Add(fan);
                foreach (float spin in new[] { 0f, 90f })
                {
                    Transform quad = Child(fan, "Beam", new Vector3(0f, 0f, WellHeight),
                        Quaternion.AngleAxis(spin, Vector3.forward) * Quaternion.Euler(-90f, 0f, 0f));
                    quad.localScale = new Vector3(1.6f, WellHeight * 2f, 1f);
                    quads.Add(quad);
                    shaders.Add(RenderGet(quad, CosmosAssets.TaperQuadMesh, CosmosAssets.BeamMat));
                }
            }
            ParticleSystem sparkles = Emitter(tilt, "ShowSparkles", Vector3.zero,
                Quaternion.identity, CosmosAssets.Sparkle4Mat, 200, 0f,
                R(1.5f, 3f), R(0.05f, 0.12f), false);
            Sphere(sparkles, 0.2f, 1f);
            var sMain = sparkles.main;
            sMain.startSpeed = R(1.5f, 5f);
            sMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.6f, 0.9f), new Color(0.5f, 0.9f, 1f));
            sMain.startRotation = R(0f, Mathf.PI * 2f);
            // Fade out at the tail, not abrupt.
            FadeColor(sparkles, 0.1f, 0.6f);
            sparkles.Play(true);

            // The unlit spot and the spill lights — Searchlight's own rig.
            var spotGo = new GameObject("Spot"); spotGo.transform.SetParent(tilt, false);
            var spot = spotGo.AddComponent<Light>();
            spot.type = LightType.Spot; spot.range = 40f;
            spot.spotAngle = 24f; spot.intensity = 2.4f; spot.shadows = LightShadows.None;
            Light[] spills = SpillLights(tilt, white);
            rig.Spot = spot;
            show.Head = head;
            show.Aim = aim;
            show.Halo = halo ? halo.System : null;
            show.Fans = fans.ToArray();
            show.Quads = quads.ToArray();
            show.Renderers = shaders.ToArray();
            show.Spot = spot;
            show.Spills = spills;
            show.Sparkles = sparkles;
        }

        // A unit triangular prism: three corners on a circle of radius 0.5, caps at z = ±0.5.
        private static Mesh PrismMesh()
        {
            if (_prism) return _prism;
            var corner = new Vector3[3];
            for (int i = 0; i < 3; i++)
            {
                float a = Mathf.PI * 0.5f + i * Mathf.PI * 2f / 3f;
                corner[i] = new Vector3(Mathf.Cos(a) * 0.5f, Mathf.Sin(a) * 0.5f, 0f);
            }
            var verts = new List<Vector3>();
            var tris = new List<int>();
            // Each triangle gets its own vertices; its winding is flipped if its normal
            // leans away from the outward direction of its face.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
            {
                int o = verts.Count;
                verts.Add(a); verts.Add(b); verts.Add(c);
                bool ccw = Vector3.Dot(Vector3.Cross(b - a, c - a), outward) >= 0f;
                tris.Add(o); tris.Add(ccw ? o + 1 : o + 2); tris.Add(ccw ? o + 2 : o + 1);
            }
            var front = Vector3.forward * 0.5f;   // cap faces at z = ±0.5, unit thickness
            var back = Vector3.back * 0.5f;
            Face(corner[0] + front, corner[1] + front, corner[2] + front, Vector3.forward);
            Face(corner[0] + back, corner[1] + back, corner[2] + back, Vector3.back);
            for (int i = 0; i < 3; i++)
            {
                var c0 = corner[i];
                var c1 = corner[(i + 1) % 3];
                var outward = ((c0 + c1) * 0.5f).normalized;
                Face(c0 + back, c1 + back, c1 + front, outward);
                Face(c0 + back, c1 + front, c0 + front, outward);
            }
            _prism = new Mesh { name = "renreren_prism" };
            _prism.SetVertices(verts);
            _prism.SetTriangles(tris, 0);
            _prism.RecalculateNormals();
            _prism.RecalculateBounds();
            return _prism;
        }

        /// <summary>
        /// The LASER link: a turning gem orb above a crystal plinth, and a hidden laser beam
        /// that its LaserNode switches on.
        /// </summary>
        public static void LaserLink(GameObject root, int kind)
        {
            Color glow = ToColor(AlviLin.Procedural.Col.Hex(Lasers[kind].Item3, 1f));
            CrystalPlinth(root, glow, radius: 0.36f, height: 0.32f);

            // THE ORB: a gem turning slowly on its axle.
            Transform emit = Child(root.transform, "Orb", new Vector3(0f, 0.6f, 0f));
            Transform spin = Child(emit, "Stone");
            spin.localScale = new Vector3(0.12f, 0.2f, 0.12f);
            Render(spin, CosmosAssets.GemMesh, CosmosAssets.GemMaterial(glow));
            root.AddComponent<Spinner>().Add(spin, Vector3.up, 5f);
            Points(emit, "Glow", CosmosAssets.GlowMat, One(0.7f, 1f, 0.55f, 0f), 0.4f, tint: glow);

            // THE BEAM: a bright core and a soft halo, hidden until the node fires.
            Transform beam = Child(root.transform, "Laser");
            Transform core = Child(beam, "Core");
            core.localScale = new Vector3(1f, 0.035f, 1f);
            Tint(root, RenderGet(core, CosmosAssets.QuadMesh, CosmosAssets.RingLightMat),
                Color.Lerp(glow, Color.white, 0.4f), 0.95f);
            Transform halo = Child(beam, "Halo");
            halo.localScale = new Vector3(1f, 0.22f, 1f);
            Tint(root, RenderGet(halo, CosmosAssets.QuadMesh, CosmosAssets.SoftRingMat), glow, 0.6f);
            beam.gameObject.SetActive(false);
            var node = root.AddComponent<LaserNode>();
            node.Channel = kind;
            node.Emit = emit;
            node.Beam = beam;
            node.Glow = glow;
            AddLight(root.transform, new Vector3(0f, 0.6f, 0f), glow, 3f, 0.8f);
        }

        // ---------- STAR PIECES ----------

        public static Mesh PlanetariumMesh => _planetariumMesh ? _planetariumMesh
            : _planetariumMesh = MeshBuilder.Cylinder(3f, PlanetariumThickness, 64);

        private static Mesh PillarMesh => _pillarMesh ? _pillarMesh
            : _pillarMesh = MeshBuilder.ScaleUV(MeshBuilder.Cylinder(0.35f, 4f, 24), 1.1f, 2f);

        /// <summary>A four-sided tile slab.</summary>
        private static Mesh TileMesh => _tileMesh ? _tileMesh
            : _tileMesh = MeshBuilder.ScaleUV(MeshBuilder.Cylinder(1.4142f, 0.1f, 4), 1.4f, 1.4f);

        /// <summary>THE PLANETARIUM: a star-map disc turning slowly underfoot, lit from above.</summary>
        public static void PlanetariumFloor(GameObject root)
        {
            Transform map = Child(root.transform, "StarMap");
            Render(map, PlanetariumMesh, CosmosAssets.PlanetariumMat);
            root.AddComponent<Spinner>().Add(map, Vector3.up, 600f);
            AddLight(root.transform, new Vector3(0f, 1f, 0f), new Color(0.55f, 0.65f, 1f), 7f, 0.6f);
        }

        /// <summary>
        /// A standing warrior constellation: joint stars, a nebula body along the bones, a ring
        /// of stars for the shield, and an arc for the axe blade, all joined by lines.
        /// </summary>
        public static void LivingConstellation(GameObject root)
        {
            Transform figure = Child(root.transform, "Figure");
            System.Func<float, float, Vector3> place = (x, y) =>
                new Vector3((x - 0.5f) * FigureHeight, y * FigureHeight + 0.2f, 0f);
            var stars = new List<AlviLin.Procedural.Star>();
            var lines = new List<KeyValuePair<Vector3, Vector3>>();
            var body = new List<AlviLin.Procedural.Star>();

            foreach (var joint in CelestialConcepts.Warrior.Values)
            {
                Vector3 p = place(joint.Item1, joint.Item2);
                stars.Add(new AlviLin.Procedural.Star
                    { P = new V3(p.x, p.y, p.z), C = new Col(0.95f, 0.97f, 1f, 1f), Size = 0.13f });
            }

            // Bones: a line per pair, and two soft nebula puffs along each.
            string[] bones = CelestialConcepts.WarriorBones;
            for (int i = 0; i < bones.Length; i += 2)
            {
                var from = CelestialConcepts.Warrior[bones[i]];
                var to = CelestialConcepts.Warrior[bones[i + 1]];
                Vector3 a = place(from.Item1, from.Item2);
                Vector3 b = place(to.Item1, to.Item2);
                lines.Add(new KeyValuePair<Vector3, Vector3>(a, b));
                for (int k = 1; k <= 2; k++)
                {
                    Vector3 w = Vector3.Lerp(a, b, k / 3f);
                    body.Add(new AlviLin.Procedural.Star
                        { P = new V3(w.x, w.y, w.z), C = new Col(0.35f, 0.42f, 1f, 0.13f), Size = 0.6f });
                }
            }

            // The shield: an eight-star ring at the left hand.
            var hand = CelestialConcepts.Warrior["lha"];
            Vector3 shield = place(hand.Item1 - 0.03f, hand.Item2);
            Vector3 last = Vector3.zero;
            for (int i = 0; i <= 8; i++)
            {
                float angle = i / 8f * Mathf.PI * 2f;
                Vector3 rim = shield + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.2f;
                if (i > 0) lines.Add(new KeyValuePair<Vector3, Vector3>(last, rim));
                if (i < 8)
                    stars.Add(new AlviLin.Procedural.Star
                        { P = new V3(rim.x, rim.y, rim.z), C = new Col(0.8f, 0.88f, 1f, 1f), Size = 0.07f });
                last = rim;
            }

            // The axe blade: an arc of four segments.
            var axe = CelestialConcepts.Warrior["axe"];
            Vector3 blade = place(axe.Item1 + 0.03f, axe.Item2 - 0.02f);
            last = blade + new Vector3(Mathf.Cos(-1.2f), Mathf.Sin(-1.2f), 0f) * 0.15f;
            for (int i = 1; i <= 4; i++)
            {
                float angle = -1.2f + i / 4f * 2.4f;
                Vector3 edge = blade + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 0.15f;
                lines.Add(new KeyValuePair<Vector3, Vector3>(last, edge));
                last = edge;
            }

            FixedSystem(figure, "Body", CosmosAssets.NebulaMat, body, 1f, 1f);
            FixedSystem(figure, "Stars", CosmosAssets.StarMat, stars, 1f, 0.1f);
            Render(Child(figure, "Lines"), MeshBuilder.Lines(lines, 0.03f), CosmosAssets.LineMat);
            AddLight(root.transform, place(0.5f, 0.62f), new Color(0.5f, 0.6f, 1f), 6f, 0.7f);
        }

        /// <summary>
        /// The observer's dais: a dark marble drum with turning runes, a photon beam up to a
        /// small sun, and three brass rings turning around it in alternating senses.
        /// </summary>
        public static void ObserversDais(GameObject root)
        {
            Render(Child(root.transform, "Drum", Vector3.zero),
                MeshBuilder.ScaleUV(MeshBuilder.Cylinder(1.4f, 0.3f, 48), 2.2f, 0.6f),
                CosmosAssets.DarkMarbleMat);
            var spin = root.AddComponent<Spinner>();
            Transform runes = Child(root.transform, "Runes", new Vector3(0f, 0.325f, 0f));
            runes.localScale = new Vector3(1.32f, 1f, 1.32f);
            Render(runes, CosmosAssets.DiscMesh, CosmosAssets.RuneMat);
            spin.Add(runes, Vector3.up, 60f);
            Render(Child(root.transform, "Beam", new Vector3(0f, 0.3f, 0f)),
                MeshBuilder.Cylinder(0.05f, DaisStarY - 0.6f, 12), CosmosAssets.PhotonMat);

            // THE SUN above the drum.
            Transform star = Child(root.transform, "Star", new Vector3(0f, DaisStarY, 0f));
            Transform body = Child(star, "Body");
            body.localScale = Vector3.one * 0.35f;
            Render(body, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Sun).Body);
            spin.Add(body, Vector3.up, 40f);

            // THE ARMILLARY: three brass rings on three planes.
            float[] radii = { 0.75f, 0.62f, 0.5f };
            float[] tilts = { 90f, 55f, 20f };
            float[] speeds = { 30f, 21f, 14f };
            for (int i = 0; i < radii.Length; i++)
            {
                Transform pivot = Child(star, "Pivot" + i, Vector3.zero, Quaternion.Euler(0f, i * 50f, 0f));
                Render(Child(pivot, "Ring" + i, Vector3.zero, Quaternion.Euler(tilts[i], 0f, 0f)),
                    MeshBuilder.Torus(radii[i], 0.018f, 64, 8), CosmosAssets.BrassMat);
                spin.Add(pivot, i % 2 == 0 ? Vector3.up : Vector3.down, speeds[i]);
            }
            AddLight(star, Vector3.zero, new Color(1f, 0.8f, 0.55f), 10f, 1.3f);
        }

        /// <summary>A veined marble shaft with a banded, brass-trimmed foot and capital.</summary>
        public static void StarPillar(GameObject root)
        {
            Render(Child(root.transform, "Shaft"), PillarMesh, CosmosAssets.VeinMat);
            foreach (float y in new[] { 0f, 3.82f })
            {
                Render(Child(root.transform, "Band", new Vector3(0f, y, 0f)),
                    MeshBuilder.ScaleUV(MeshBuilder.Cylinder(0.46f, 0.18f, 24), 1.45f, 0.09f),
                    CosmosAssets.VeinMat);
                Render(Child(root.transform, "Trim", new Vector3(0f, y + (y > 0f ? 0f : 0.18f), 0f)),
                    MeshBuilder.Torus(0.46f, 0.02f, 32, 6), CosmosAssets.BrassMat);
            }
        }
    }
}
