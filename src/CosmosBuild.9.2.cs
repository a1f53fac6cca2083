/*
 * Builds procedural observatory set pieces under a caller-supplied root GameObject: a straight
 * railing, a curved railing, a constellation window, a zodiac floor slab, a great telescope, an
 * astronomical clock, a celestial globe and a star-chart desk. Each public method makes named
 * child transforms with Child, renders meshes and materials on them, and attaches the behaviour
 * components that animate those children, such as Twinkle, Spinner, AstroClockHands, LightFlicker
 * and AdditiveTint. Both railings pass RailStars a sampled top-rail polyline, three post-top
 * points and a fixed seed, so each railing type gets the same star layout on every build. Each
 * random generator here is seeded with a constant, so every build repeats the same shapes.
 */
using System;
using System.Collections.Generic;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        /// <summary>
        /// Posts stand at x = -1, 0 and 1 and run from y 0 to 1, so the piece is two units wide and
        /// one unit tall.
        /// </summary>
        public static void Railing(GameObject root)
        {
            // All tubes go into one MeshData and become a single mesh, so the whole railing is
            // drawn by one renderer.
            var b = new MeshData();
            foreach (var x in new[] { -1f, 0f, 1f })
                FloraShapes.AddSolidTube(b, new List<Vector3> { new Vector3(x, 0, 0), new Vector3(x, 1, 0) }, 0.04f, 0.035f);
            // The top rail runs to ±1.02, so it overhangs the outer posts by 0.02 on each side.
            FloraShapes.AddSolidTube(b, new List<Vector3> { new Vector3(-1.02f, 1, 0), new Vector3(1.02f, 1, 0) }, 0.04f, 0.04f);
            FloraShapes.AddSolidTube(b, new List<Vector3> { new Vector3(-1, 0.5f, 0), new Vector3(1, 0.5f, 0) }, 0.025f, 0.025f);
            Render(Child(root.transform, "Rail", Vector3.zero, Quaternion.identity),
                b.ToMesh("renreren_railing"), ObsBronze);

            // The polyline samples the top rail at 11 evenly spaced points: x = -1, -0.8, …, 1 at
            // y 1. RailStars scatters its dim stars along it.
            var rail = new List<Vector3>();
            for (int i = 0; i <= 10; i++) rail.Add(new Vector3(Mathf.Lerp(-1f, 1f, i / 10f), 1f, 0));
            RailStars(root, rail, new[] { new Vector3(-1, 1, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0) }, 11);

            // A snap point goes at the foot and at the top of each end post, which gives four in
            // all.
            foreach (var x in new[] { -1f, 1f })
            {
                Snap(root.transform, new Vector3(x, 0, 0));
                Snap(root.transform, new Vector3(x, 1, 0));
            }
        }

        /// <summary>
        /// Puts a large star above each post and 14 small stars at random spots along rail. Each
        /// group gets its own host child and its own Twinkle. rail needs at least two points,
        /// because every star reads rail[seg + 1].
        /// </summary>
        private static void RailStars(GameObject root, List<Vector3> rail, Vector3[] posts, int seed)
        {
            var tallColor = new Color(1f, 0.88f, 0.6f);
            var dimColor = new Color(0.7f, 0.82f, 1f);
            var tall = new List<Pt>();
            foreach (var p in posts)
                tall.Add(new Pt(p + new Vector3(0, 0.05f, 0), 0.22f, 0, BlackHoleY, 0.95f, 0f).WithColor(tallColor));
            var bigHost = Child(root.transform, "PostStars", Vector3.zero, Quaternion.identity);
            Points(bigHost, "PostStars", CosmosAssets.Sparkle8Mat, tall, 0.2f);

            // The draws below come from one seeded generator in a fixed order. Adding, removing or
            // reordering a draw moves every later star for that seed.
            var rnd = new System.Random(seed);
            var dim = new List<Pt>();
            for (int i = 0; i < 14; i++)
            {
                // f is a random position along the polyline, measured in segments. With 11 points,
                // f = 7.3 picks segment 7 and a blend of 0.3 between points 7 and 8.
                float f = (float)rnd.NextDouble() * (rail.Count - 1);
                // The Min keeps seg at Count - 2 or below, so rail[seg + 1] stays in range even if
                // f rounds up to exactly Count - 1.
                int seg = Mathf.Min((int)f, rail.Count - 2);
                // Each star is lifted 0.035 to 0.075 above the rail, so it sits just over the rail
                // tube.
                Vector3 p = Vector3.Lerp(rail[seg], rail[seg + 1], f - seg) + new Vector3(0, 0.035f + 0.04f * (float)rnd.NextDouble(), 0);
                // The tint is a random blend from the cool dim colour to the warm post-star
                // colour.
                Color tint = Color.Lerp(dimColor, tallColor, (float)rnd.NextDouble());
                dim.Add(new Pt(p, PlanetariumThickness + PlanetariumThickness * (float)rnd.NextDouble(), 0, BinaryY,
                    0.85f, (float)rnd.NextDouble() * 90f).WithColor(tint));
            }
            var host = Child(root.transform, "RailStars", Vector3.zero, Quaternion.identity);
            Points(host, "RailStars", CosmosAssets.Sparkle4Mat, dim, PlanetariumThickness);
            // Two Twinkle components sit on the same root. Each one drives only its own Target, so
            // the small and large stars pulse with separate period and depth.
            var twN = root.AddComponent<Twinkle>();
            twN.Target = host; twN.Period = FigureHeight; twN.Depth = BeaconTableY;
            var tw = root.AddComponent<Twinkle>();
            tw.Target = bigHost; tw.Period = 4.3f; tw.Depth = 0.25f;
        }

        /// <summary>
        /// Keeps the straight railing's layout but builds every point through Arc. Its first
        /// argument is a value in degrees, the same value that sets the collider yaw further down.
        /// baseY = 4 is passed as Arc's second argument, and the third argument is the height on
        /// the post: 0, 0.5 or 1.
        /// </summary>
        public static void RailingCurved(GameObject root)
        {
            var b = new MeshData();
            const float baseY = 4f;
            const float span = 22.5f;
            foreach (var a in new[] { -span, 0f, span })
                FloraShapes.AddSolidTube(b, new List<Vector3> { Arc(a, baseY, 0), Arc(a, baseY, 1) }, 0.04f, 0.035f);
            // Each tuple gives a rail height and its tube radius. The top rail at height 1 has
            // radius 0.04, and the mid rail at 0.5 has 0.025.
            foreach (var (a, r) in new[] { (1f, 0.04f), (0.5f, 0.025f) })
            {
                var seg = new List<Vector3>();
                const int n = 12;
                // Thirteen samples run from -23 to 23 degrees. They reach 0.5 past the end posts,
                // the curved match for the straight rail's 0.02 overhang.
                for (int i = 0; i <= n; i++) seg.Add(Arc(Mathf.Lerp(-span - 0.5f, span + 0.5f, i / (float)n), baseY, a));
                FloraShapes.AddSolidTube(b, seg, r, r);
            }
            Render(Child(root.transform, "Rail", Vector3.zero, Quaternion.identity),
                b.ToMesh("renreren_railing_curved"), ObsBronze);

            var rail = new List<Vector3>();
            // The star polyline covers only the post span, ±22.5, so the stars stay between the
            // end posts.
            for (int i = 0; i <= 10; i++) rail.Add(Arc(Mathf.Lerp(-span, span, i / 10f), baseY, 1));
            RailStars(root, rail, new[] { Arc(-span, baseY, 1), Arc(0, baseY, 1), Arc(span, baseY, 1) }, 12);

            // Two box colliders, each 1.4 wide, 1 tall and 0.08 deep, sit at ±16.9 degrees and
            // mid-height 0.5. Each is yawed by the same angle so it lines up with the rail at that
            // spot. The straight Railing adds no colliders.
            foreach (var a in new[] { -16.9f, 16.9f })
                AddBoxCollider(root, Arc(a, baseY, 0.5f), new Vector3(1.4f, 1, 0.08f), Quaternion.Euler(0, a, 0));

            foreach (var a in new[] { -span, span })
            {
                Snap(root.transform, Arc(a, baseY, 0));
                Snap(root.transform, Arc(a, baseY, 1));
            }
        }

        /// <summary>
        /// figure indexes Sky.Figures directly, so an out-of-range value throws before anything is
        /// built. The window spans x -1 to 1 and y 0 to 2, and its centre is at (0, 1).
        /// </summary>
        public static void ConstellationWindow(GameObject root, int figure)
        {
            SkyFigure fig = Sky.Figures[figure];

            var box = BoxMesh();
            // Each tuple is a position and scale for the shared box mesh. Two tuples are the
            // horizontal frame bars and two are the vertical side bars at x ±0.94. The last two
            // are thin mullions that cross at the centre (0, 1).
            foreach (var (pos, sc) in new (Vector3, Vector3)[]
            {
                (new Vector3(0, PlanetariumThickness, 0), new Vector3(2f, BridgeThickness, 0.16f)),
                (new Vector3(0, 1.94f, 0), new Vector3(2f, BridgeThickness, 0.16f)),
                (new Vector3(-0.94f, 1, 0), new Vector3(BridgeThickness, 2f, 0.16f)),
                (new Vector3(0.94f, 1, 0), new Vector3(BridgeThickness, 2f, 0.16f)),
                (new Vector3(0, 1, 0), new Vector3(0.05f, 2f, 0.08f)),
                (new Vector3(0, 1, 0), new Vector3(2f, 0.05f, 0.08f)),
            })
            {
                var f = Child(root.transform, "Frame", pos, Quaternion.identity);
                f.localScale = sc;
                Render(f, box, ObsIron);
            }

            var quad = CosmosAssets.QuadMesh;
            // Two glass quads share the same spot, one yawed 180 degrees, so one faces each way.
            foreach (var a in new[] { 0f, 180f })
            {
                var g = Child(root.transform, "Glass", new Vector3(0, 1, 0), Quaternion.Euler(0, a, 0));
                g.localScale = new Vector3(1.76f, 1.76f, 1f);
                Render(g, quad, CosmosAssets.GlassMaterial());
            }

            const float span = 1.51f;
            // Maps a star's X and Y around 0.5 onto the window face centred at (0, 1). With span
            // 1.51, X = 0 gives x = -0.755 and X = 1 gives 0.755, which stays inside the 1.76-wide
            // glass.
            Vector3 P(SkyStar v) => new Vector3((v.X - 0.5f) * span, 1 + (v.Y - 0.5f) * span, 0);
            var lineTint = new Color(0.55f, 0.75f, 1f);
            // Lines holds pairs of star indices, one pair per segment. When the length is odd, the
            // loop condition skips the last index.
            for (int i = 0; i + 1 < fig.Lines.Length; i += 2)
            {
                Vector3 p = P(fig.Stars[fig.Lines[i]]), q = P(fig.Stars[fig.Lines[i + 1]]);
                // Each line is a quad centred between its two stars. It is rotated so its local x
                // axis points from p to q, then stretched along x to the segment length and 0.025
                // thick.
                var l = Child(root.transform, "Line", (p + q) * 0.5f, Quaternion.FromToRotation(Vector3.right, (q - p).normalized));
                l.localScale = new Vector3((q - p).magnitude, 0.025f, 1f);
                Tint(root, RenderGet(l, quad, CosmosAssets.RingLightMat), lineTint, 0.5f);
            }
            var pts = new List<Pt>();
            foreach (var s in fig.Stars)
                pts.Add(new Pt(P(s), 0.08f + 0.1f * s.Bright, 0, BinaryY).WithColor(ToColor(s.C)));
            var h = Child(root.transform, "Stars", Vector3.zero, Quaternion.identity);
            Points(h, "Stars", CosmosAssets.Sparkle4Mat, pts, 0.08f);
            var tw = root.AddComponent<Twinkle>();
            tw.Target = h; tw.Period = FigureHeight; tw.Depth = 0.25f;

            // Snap points go at the four outer corners of the window, at x ±1 and y 0 or 2.
            foreach (var leg in new[] { new Vector3(-1, 0, 0), new Vector3(1, 0, 0), new Vector3(-1, 2, 0), new Vector3(1, 2, 0) })
                Snap(root.transform, leg);
        }

        public static void ZodiacFloor(GameObject root)
        {
            // The 4 by 0.2 by 4 slab is centred at y = -0.1, so its top face is at 0 and its
            // bottom at -0.2.
            var slab = Child(root.transform, "Slab", new Vector3(0, -0.1f, 0), Quaternion.identity);
            slab.localScale = new Vector3(4f, 0.2f, 4f);
            Render(slab, BoxMesh(), CosmosAssets.VanillaMetal("dvergr_metal", new Vector2(2f, 2f), CosmosAssets.DarkMarbleMat));

            // The inlay quad is turned flat and raised 0.004 above the slab top, which keeps the
            // two surfaces from drawing over each other. At 3.9 wide it leaves a 0.05 border on
            // each side.
            var cap = Child(root.transform, "Inlay", new Vector3(0, 0.004f, 0), Quaternion.Euler(90, 0, 0));
            cap.localScale = new Vector3(3.9f, 3.9f, 1f);
            Render(cap, CosmosAssets.QuadMesh, CosmosAssets.InlayMaterial());

            // Snap points are added at the top face (y 0) and the bottom face (y -0.2) of the
            // 2-unit half-width square.
            SquareSnaps(root, 2f, 0);
            SquareSnaps(root, 2f, -0.2f);
        }

        /// <summary>
        /// The parts stack in this order: plinth from y 0 to 0.4, tapered pier to 1.75, cap ring at
        /// 1.8, then a head at 1.9. The head carries the fork and a pitched tube. Tube, bands,
        /// lens, glint and eyepiece are all children of Pitch, so they tilt together with it.
        /// </summary>
        public static void GreatTelescope(GameObject root)
        {
            var marble = CosmosAssets.VanillaMetal("Grausten_mat", Vector2.one, CosmosAssets.DarkMarbleMat);
            var plinth = Child(root.transform, "Plinth", new Vector3(0, 0.2f, 0), Quaternion.identity);
            plinth.localScale = new Vector3(1.6f, 0.4f, 1.6f);
            Render(plinth, BoxMesh(), marble);

            var pb = new MeshData();
            FloraShapes.AddSolidTube(pb, new List<Vector3> { new Vector3(0, 0.4f, 0), new Vector3(0, 1.75f, 0) }, 0.5f, 0.36f, 12, false);
            Render(Child(root.transform, "Pier", Vector3.zero, Quaternion.identity), pb.ToMesh("renreren_great_pier"), marble);

            Render(Child(root.transform, "Cap", new Vector3(0, 1.8f, 0), Quaternion.Euler(90, 0, 0)),
                MeshBuilder.Torus(0.36f, PlanetariumThickness, 32, 6), ObsBronze);

            var head = Child(root.transform, "Head", new Vector3(0, 1.9f, 0), Quaternion.identity);
            var fork = new MeshData();
            foreach (var x in new[] { -0.5f, 0.5f })
                FloraShapes.AddSolidTube(fork, new List<Vector3>
                {
                    new Vector3(0, -0.2f, 0), new Vector3(x, 0.1f, 0), new Vector3(x, 0.6f, 0),
                }, 0.08f, PlanetariumThickness, 8, false);
            Render(Child(head, "Fork", Vector3.zero, Quaternion.identity), fork.ToMesh("renreren_great_fork"), ObsBronze);

            // The pivot sits at the fork tips (y 0.6 in head space). Its -40 degree x rotation
            // sets the elevation of everything parented to it.
            var pitch = Child(head, "Pitch", new Vector3(0, 0.6f, 0), Quaternion.Euler(-40, 0, 0));
            var tube = new MeshData();
            // The tube runs along local z from -2.2 at the eyepiece end to 3.8 at the objective
            // end, with radius 0.30 at the start and 0.42 at the end.
            FloraShapes.AddSolidTube(tube, new List<Vector3>
            {
                new Vector3(0, 0, -2.2f), new Vector3(0, 0, 1.0f), new Vector3(0, 0, 3.8f),
            }, 0.30f, 0.42f, 16, false);
            Render(Child(pitch, "Tube", Vector3.zero, Quaternion.identity), tube.ToMesh("renreren_great_tube"), ObsIron);
            // Band radius grows by 0.02 per unit of z. That is the tube's rate of 0.12 over 6
            // units, plus about 0.03, so the bands sit just outside the surface. For example, z =
            // 3.75 gives 0.33 + 5.95 × 0.02 = 0.449.
            foreach (var z in new[] { -2.0f, -0.6f, MapY, 2.4f, 3.75f })
                Render(Child(pitch, "Band", new Vector3(0, 0, z), Quaternion.Euler(90, 0, 0)),
                    MeshBuilder.Torus(0.33f + (z + 2.2f) * 0.02f, 0.035f, 40, 6), ObsBronze);

            var lens = Child(pitch, "Lens", new Vector3(0, 0, 3.8f), Quaternion.Euler(90, 0, 0));
            lens.localScale = new Vector3(0.38f, 0.03f, 0.38f);
            Render(lens, CosmosAssets.Sphere, CosmosAssets.GemMaterial(new Color(0.55f, 0.8f, 1f)));

            // The ring sits at z 3.86, just in front of the lens at 3.8. Render runs before
            // GetComponent so that the renderer handed to AdditiveTint can be found.
            var aperture = Child(pitch, "ObjectiveRing", new Vector3(0, 0, 3.86f), Quaternion.Euler(90, 0, 0));
            Render(aperture, MeshBuilder.Torus(0.4f, 0.012f, 48, 4), CosmosAssets.OrbitMat);
            var tint = root.AddComponent<AdditiveTint>();
            tint.Targets = new[] { aperture.GetComponent<Renderer>() };
            tint.Tints = new[] { new Color(0.35f, 0.5f, 0.6f, 0.5f) };

            Points(pitch, "Glint", CosmosAssets.Sparkle4Mat,
                new List<Pt> { new Pt(new Vector3(0, 0, 3.85f), 0.45f, 0, BinaryY) }, 0.15f,
                glDefault: new Color(0.6f, 0.85f, 1f));

            var ev = Child(pitch, "Eyepiece", new Vector3(0, -0.25f, -2.1f), Quaternion.identity);
            var eb = new MeshData();
            FloraShapes.AddSolidTube(eb, new List<Vector3> { Vector3.zero, new Vector3(0, -0.25f, -0.1f) }, PlanetariumThickness, 0.05f, 8, false);
            Render(ev, eb.ToMesh("renreren_great_eyepiece"), ObsBronze);

            AddLight(root.transform, new Vector3(0, 1.2f, -1.2f), new Color(1f, 0.78f, 0.5f), 5f, 0.8f);

            // The stool box is 0.44 tall and centred at 0.22, so its top is at 0.44. Seat is an
            // empty marker placed on that top.
            var st = Child(root.transform, "Stool", new Vector3(0, 0.22f, -1.5f), Quaternion.identity);
            st.localScale = new Vector3(0.5f, 0.44f, 0.5f);
            Render(st, BoxMesh(), ObsWood);
            Child(root.transform, "Seat", new Vector3(0, 0.44f, -1.5f), Quaternion.identity);

            root.AddComponent<TelescopeView>();
        }

        /// <summary>
        /// Layers run along -z from back to front: back disc at 0.02, face -0.03, rim -0.04, hands
        /// -0.08. This keeps each part in front of the one behind it.
        /// </summary>
        public static void AstroClock(GameObject root)
        {
            var pb = new MeshData();
            FloraShapes.AddSolidTube(pb, new List<Vector3> { Vector3.zero, new Vector3(0, 1.25f, 0) }, 0.22f, BridgeThickness, 10, false);
            Render(Child(root.transform, "Post", Vector3.zero, Quaternion.identity), pb.ToMesh("renreren_clock_post"), ObsIron);

            var face = Child(root.transform, "Face", new Vector3(0, 2.05f, -0.03f), Quaternion.identity);
            face.localScale = new Vector3(1.6f, 1.6f, 1);
            Render(face, CosmosAssets.QuadMesh, CosmosAssets.ClockFaceMaterial());

            var back = Child(root.transform, "Back", new Vector3(0, 2.05f, 0.02f), Quaternion.identity);
            back.localScale = new Vector3(0.86f, 0.86f, 0.04f);
            Render(back, CosmosAssets.Sphere, ObsIron);
            Render(Child(root.transform, "Rim", new Vector3(0, 2.05f, -0.04f), Quaternion.Euler(90, 0, 0)),
                MeshBuilder.Torus(0.81f, 0.045f, 64, 8), ObsBronze);

            // One box mesh is shared by both hand bars. Only the transform scales differ.
            var barActual = BoxMesh();
            var hands = Child(root.transform, "Hands", new Vector3(0, 2.05f, -0.08f), Quaternion.identity);
            var sunC = new Color(1f, 0.78f, 0.38f);
            var moonC = new Color(0.78f, 0.86f, 1f);

            // The sun hand's bar is 0.58 long and centred at 0.29, so it runs from the hub to
            // 0.58, with its disc and glow at 0.6. Because the pivot sits at the hub, rotating
            // solH sweeps the hand around the centre.
            var solH = Child(hands, "Sun", Vector3.zero, Quaternion.identity);
            var solB = Child(solH, "Bar", new Vector3(0, 0.29f, 0), Quaternion.identity);
            solB.localScale = new Vector3(0.045f, 0.58f, 0.02f);
            Render(solB, barActual, CosmosAssets.SunMaterial(sunC, MapY));
            var drum = Child(solH, "Disc", new Vector3(0, 0.6f, -0.01f), Quaternion.identity);
            drum.localScale = new Vector3(0.075f, 0.075f, 0.02f);
            Render(drum, CosmosAssets.Sphere, CosmosAssets.SunMaterial(sunC, BlackHoleY));
            Points(solH, "SunGlow", CosmosAssets.GlowMat, new List<Pt> { new Pt(new Vector3(0, 0.6f, -0.03f), 0.3f, 0, 1, 0.7f, 0f) }, BridgeThickness, glDefault: sunC);

            // The moon hand points down. Its bar spans 0 to -0.38, with disc and glow at -0.4, so
            // it reads opposite the sun hand.
            var monH = Child(hands, "Moon", Vector3.zero, Quaternion.identity);
            var monB = Child(monH, "Bar", new Vector3(0, -0.19f, -0.01f), Quaternion.identity);
            monB.localScale = new Vector3(0.025f, 0.38f, 0.02f);
            Render(monB, barActual, CosmosAssets.SunMaterial(moonC, 0.6f));
            var bob = Child(monH, "Disc", new Vector3(0, -0.4f, -0.02f), Quaternion.identity);
            bob.localScale = new Vector3(0.05f, 0.05f, 0.02f);
            Render(bob, CosmosAssets.Sphere, CosmosAssets.SunMaterial(moonC, 1));
            Points(monH, "MoonGlow", CosmosAssets.GlowMat, new List<Pt> { new Pt(new Vector3(0, -0.4f, -0.03f), 0.18f, 0, 1, 0.6f, 0f) }, 0.1f, glDefault: moonC);

            var hub = Child(hands, "Hub", new Vector3(0, 0, -0.02f), Quaternion.identity);
            hub.localScale = Vector3.one * 0.08f;
            Render(hub, CosmosAssets.Sphere, ObsBronze);

            // AstroClockHands receives the two pivot transforms, not the bars, so any rotation it
            // applies turns about the hub.
            var ah = root.AddComponent<AstroClockHands>();
            ah.Sun = solH; ah.Moon = monH;
        }

        public static void CelestialGlobe(GameObject root)
        {
            var st = new MeshData();
            // One seeded generator feeds all three stand legs in turn, so each leg's curve depends
            // on the draws used by the legs before it.
            var rnd = new System.Random(9);
            var axisPoint = new Vector3(0, 0.75f, 0);
            for (int i = 0; i < 3; i++)
            {
                // The legs start 120 degrees apart on a 0.4 circle at floor level. Each one curves
                // up to the shared point (0, 0.75, 0).
                float a = i * 120f * Mathf.Deg2Rad;
                var f = new Vector3(Mathf.Cos(a) * 0.40f, 0f, Mathf.Sin(a) * 0.40f);
                FloraShapes.AddSolidTube(st, FloraShapes.Curve(f, axisPoint - f,
                    (axisPoint - f).magnitude, 4, Vector3.up * 0.6f, 0, rnd), 0.035f, 0.025f, 6, false);
            }
            Render(Child(root.transform, "Stand", Vector3.zero, Quaternion.identity), st.ToMesh("renreren_globe_stand"), ObsBronze);
            Render(Child(root.transform, "Horizon", new Vector3(0, 1.25f, 0), Quaternion.identity),
                MeshBuilder.Torus(0.56f, 0.03f, 64, 6), ObsBronze);

            // The axis is tilted 23.5 degrees about z. The meridian ring and the globe are its
            // children, so both lean with it, while the horizon ring stays level.
            var axis = Child(root.transform, "Axis", new Vector3(0, 1.25f, 0), Quaternion.Euler(0, 0, 23.5f));
            Render(Child(axis, "Meridian", Vector3.zero, Quaternion.Euler(90, 0, 0)),
                MeshBuilder.Torus(0.52f, 0.025f, 64, 6), ObsBronze);

            var globe = Child(axis, "Globe", Vector3.zero, Quaternion.identity);
            globe.localScale = Vector3.one * 0.45f;
            var sphereMesh = CosmosAssets.Sphere;
            // FindIndex returns -1 when no style has that id. The ternary then falls back to style
            // 0.
            int milk = System.Array.FindIndex(SkyDomePainter.Styles, s => s.Id == "milkyway");
            Render(globe, sphereMesh, CosmosAssets.SkyMaterial(milk < 0 ? 0 : milk, true));

            // The Spinner turns the globe child at 60 about Vector3.up. Since the globe sits under
            // the tilted axis, the tilt carries over to the globe.
            root.AddComponent<Spinner>().Add(globe, Vector3.up, 60f, 0);
        }

        public static void AstroDesk(GameObject root)
        {
            var legMesh = BoxMesh();
            // The top is 0.07 thick and centred at 0.8, so its upper face is at 0.835. The chart,
            // dish and candle heights are set just above that face.
            var top = Child(root.transform, "Top", new Vector3(0, 0.8f, 0), Quaternion.identity);
            top.localScale = new Vector3(1.8f, 0.07f, MapY);
            Render(top, legMesh, ObsWood);
            foreach (var p in new[] { new Vector3(-0.82f, 0.38f, -0.38f), new Vector3(0.82f, 0.38f, -0.38f), new Vector3(-0.82f, 0.38f, 0.38f), new Vector3(0.82f, 0.38f, 0.38f) })
            {
                var leg = Child(root.transform, "Leg", p, Quaternion.identity);
                leg.localScale = new Vector3(0.08f, 0.76f, 0.08f);
                Render(leg, legMesh, ObsWood);
            }

            var chart = Child(root.transform, "Chart", new Vector3(-0.35f, 0.837f, 0.02f), Quaternion.Euler(90, 8, 0));
            chart.localScale = new Vector3(0.75f, RampRise, 1f);
            // As with the globe, a missing "starfield" id falls back to style 0.
            int star = System.Array.FindIndex(SkyDomePainter.Styles, s => s.Id == "starfield");
            Render(chart, CosmosAssets.QuadMesh, CosmosAssets.SkyMaterial(star < 0 ? 0 : star, false));

            var ast = Child(root.transform, "Astrolabe", new Vector3(0.45f, 1.05f, 0), Quaternion.identity);
            // One Spinner drives all three rings. Ring 1 spins about Vector3.right and the others
            // about Vector3.up, at speeds 20, 29 and 38.
            var rt = root.AddComponent<Spinner>();
            var radii = new[] { 0.2f, 0.16f, BridgeThickness };
            for (int i = 0; i < radii.Length; i++)
            {
                // Each ring gets its own fixed starting tilt, i × 55 about x and i × 30 about y.
                // Its torus sits in a child rotated 90 degrees, so the spin applied to the parent
                // leaves that 90 degree offset in place.
                var r = Child(ast, "Ring" + i, Vector3.zero, Quaternion.Euler(i * 55, i * 30, 0));
                Render(Child(r, "R", Vector3.zero, Quaternion.Euler(90, 0, 0)), MeshBuilder.Torus(radii[i], 0.012f, 48, 6), ObsBronze);
                rt.Add(r, i == 1 ? Vector3.right : Vector3.up, 20f + i * 9f, 0);
            }
            {
                var ab = new MeshData();
                FloraShapes.AddSolidTube(ab, new List<Vector3> { new Vector3(0.45f, 0.84f, 0), new Vector3(0.45f, 0.84f, 0) + Vector3.up * 0f, new Vector3(0.45f, 1f, 0) }, 0.03f, 0.015f, 6, false);
                Render(Child(root.transform, "AstrolabeStand", Vector3.zero, Quaternion.identity), ab.ToMesh("renreren_astrolabe_stand"), ObsBronze);
            }

            Render(Child(root.transform, "Dish", new Vector3(0.75f, 0.845f, 0.28f), Quaternion.identity),
                MeshBuilder.Torus(0.06f, 0.015f, 24, 6), ObsBronze);
            var cb = new MeshData();
            FloraShapes.AddSolidTube(cb, new List<Vector3> { new Vector3(0.75f, 0.84f, 0.28f), new Vector3(0.75f, 0.98f, 0.28f) }, 0.025f, 0.023f, 8, false);
            Render(Child(root.transform, "Candle", Vector3.zero, Quaternion.identity), cb.ToMesh("renreren_candle"), CosmosAssets.StemMaterial(new Color(0.95f, MapY, 0.8f)));
            // The flame sits at 1.02, above the candle top at 0.98. Its glow and light are
            // children of the flame, so they stay together.
            var flame = Child(root.transform, "Flame", new Vector3(0.75f, 1.02f, 0.28f), Quaternion.identity);
            Points(flame, "Flame", CosmosAssets.GlowMat, new List<Pt> { new Pt(Vector3.zero, BridgeThickness, 0, 1f, 0.9f, 0f) }, 0.08f,
                glDefault: new Color(1f, 0.7f, BlackHoleR));
            var fl = AddLight(flame, Vector3.zero, new Color(1f, 0.75f, BeaconTableY), 4f, 0.8f);
            var lf = root.AddComponent<LightFlicker>();
            // Base is 0.8, the same value as the last argument given to AddLight above. Amplitude
            // and Speed set how the flicker varies around that base.
            lf.Target = fl; lf.Base = 0.8f; lf.Amplitude = 0.2f; lf.Speed = 6f;
        }
    }
}
