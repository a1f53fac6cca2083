/*
 * Builds sky set pieces under a given root GameObject. Each public method adds child transforms,
 * particle point sets, particle emitters, meshes, lights and animating components such as Spinner,
 * Twinkle, LightPulse and LightFlicker. Most scattering draws from System.Random with a fixed
 * seed, and the nebula seed also depends on form, so a call lays out the same positions each time.
 * Nebula and ConstellationChart register selectable variants on the root. Figure draws one
 * constellation and is shared by the chart and the ceiling, and CelestialLook clamps a hide
 * palette index before passing it on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlviLin.Procedural;
using UnityEngine;

namespace AlviLin
{
    static partial class CosmosBuild
    {
        /// <summary>
        /// Builds one nebula shape chosen by form. Forms 0 and 4 are an ellipsoid cloud, 1 is three
        /// gas columns, 2 is a tilted ring, and every other value, negative ones included, falls to
        /// the strand layout. The switch fills shared clouds and stars lists, and those lists are
        /// turned into particles only after it ends.
        /// </summary>
        public static void Nebula(GameObject root, int form, int palette = -1)
        {
            // The palette table built here is used after the switch, both for the light colour and
            // for the cloud points.
            var palettes = NebulaPaletteTable();
            // Registers a "Colors" variant whose option names come from Sky.NebulaPalettes and
            // passes the requested palette index through unchanged.
            Variants(root, "Colors", Sky.NebulaPalettes.Select(p => p.Name).ToArray(), palette);

            // The seed depends only on form, so a given form always scatters its points the same
            // way.
            var rnd = new System.Random(40 + form);
            var clouds = new List<Pt>();
            var stars = new List<Pt>();
            // Form 1 keeps its gas at the root's height, because its columns are built upward from
            // y = 0.1.
            float centerY = form == 1 ? 0f : NebulaCenterY(form);
            var gas = Child(root.transform, "Gas", new Vector3(0f, centerY, 0f), Quaternion.identity);
            // The halo centre and size feed the closing TwinkleField; the cases below overwrite
            // them where the shape needs a different box.
            var halo = Vector3.zero;
            var haloSize = new Vector3(3.4f, 2f, 2.4f);

            switch (form)
            {
                case 0:
                case 4:
                    // Form 4 is the same cloud shrunk to 85% with 48 puffs instead of 64, and it
                    // then gains a bright core.
                    float scale = form == 4 ? 0.85f : 1f;
                    int cloud = form == 4 ? 48 : 64, j;
                    for (j = 0; j < cloud; j++)
                    {
                        Vector3 w = InEllipsoid(rnd, new Vector3(1.6f, 0.95f, 1.1f) * scale, 0.6f);
                        // Divides out the ellipsoid radii and the scale, giving roughly 0 at the
                        // centre and about 1 at the shell.
                        float norm = new Vector3(w.x / 1.6f, w.y / 0.95f, w.z / 1.1f).magnitude / scale;
                        // Splits puffs into three bands by that distance. For example, norm 0.5
                        // gives band 1, opacity 0.22 and a size of Lerp(0.8, 1.6, 0.5) = 1.2, plus
                        // a random extra of up to 0.35f.
                        int sort = norm < 0.38f ? 0 : norm < 0.74f ? 1 : 2;
                        clouds.Add(new Pt(w, Mathf.Lerp(0.8f, 1.6f, norm) + Rnd(rnd, 0f, 0.35f), sort, 1f,
                            sort == 0 ? 0.30f : (sort == 1 ? 0.22f : 0.15f), Rnd(rnd, 0f, 360f)));
                    }
                    for (j = 0; j < 9; j++)
                    {
                        // Nine loose stars are scattered through the whole cloud for every
                        // ellipsoid form.
                        stars.Add(new Pt(InEllipsoid(rnd, new Vector3(1.5f, 0.9f, 1f), 1f / 3f),
                            Rnd(rnd, 0.08f, 0.2f), 0, 1.2f, 1f, Rnd(rnd, 0f, 90f)));
                    }

                    if (form == 4)
                    {
                        // The core sits off centre. The 18 stars around it use a Gauss spread
                        // scaled by 0.22, so they cluster tightly near it.
                        var core = new Vector3(0.25f, 0.1f, 0.2f);
                        for (int k = 0; k < 18; k++)
                        {
                            stars.Add(new Pt(core + new Vector3(Gauss(rnd), Gauss(rnd), Gauss(rnd)) * 0.22f,
                                Rnd(rnd, 0.14f, 0.34f), 0, 1.4f, 1f, Rnd(rnd, 0f, 90f))
                                .WithColor(new Color(0.75f, 0.85f, 1f)));
                        }
                        var knots = new List<Pt>();
                        for (int k = 0; k < 9; k++)
                        {
                            knots.Add(new Pt(InEllipsoid(rnd, new Vector3(1.2f, 0.7f, 0.8f), 1f / 3f),
                                Rnd(rnd, 0.3f, 0.5f), 0, 1f, 0.4f, 0f)
                                .WithColor(new Color(1f, 0.45f, 0.75f)));
                        }
                        // Knots and Brightest are built directly under gas, so they turn with it
                        // under the Spinner added below.
                        Points(gas, "Knots", CosmosAssets.GlowMat, knots, 0.5f);
                        Points(gas, "Brightest", CosmosAssets.Sparkle8Mat, new List<Pt>
                        {
                            new Pt(core, 0.7f, 0, 1.4f, 1f, 0f).WithColor(new Color(0.8f, 0.9f, 1f)),
                            new Pt(core + new Vector3(-0.3f, 0.2f, 0.1f), 0.45f, 0, 1.3f, 1f, 20f)
                                .WithColor(new Color(0.8f, 0.9f, 1f)),
                        }, 0.4f);
                    }
                    // The Spinner goes on the root but is given the gas transform, so the halo
                    // twinkles, which TwinkleField also builds under gas, turn with the cloud.
                    root.AddComponent<Spinner>().Add(gas, Vector3.up, 900f);
                    break;

                case 1:
                    // Each tuple holds x, z, column height and base radius. The loop builds rings
                    // of gas from y = 0.1 upward in steps of 0.2.
                    foreach (var star in new[] {
                        (-0.95f, 0.1f, 2.6f, 0.42f),
                        (0.15f, -0.15f, 3.4f, 0.5f),
                        (1.05f, 0.2f, 2.3f, 0.38f) })
                    {
                        for (float y = 0.1f; y < star.Item3; y += 0.2f)
                        {
                            // at runs from near 0 at the foot of a column to near 1 at its top.
                            // For height 3.4 the rows fall at 0.1, 0.3 … 3.3, giving 17 rows of
                            // three puffs.
                            float at = y / star.Item3;
                            // Narrows each column toward its top by the factor 0.35f times
                            // at.
                            float r = star.Item4 * (1f - 0.35f * at);
                            for (int k = 0; k < 3; k++)
                            {
                                float angle = Rnd(rnd, 0f, (float)(Math.PI * 2));
                                var gasPoint = new Vector3(
                                    star.Item1 + Mathf.Cos(angle) * r * Rnd(rnd, 0.2f, 1f),
                                    y + Rnd(rnd, -0.08f, 0.08f),
                                    star.Item2 + Mathf.Sin(angle) * r * Rnd(rnd, 0.2f, 1f));
                                // The top 16% of a column is band 0 and is drawn more opaque
                                // (0.34). The middle is band 1 and the lowest 30% is band 2.
                                int sort = at > 0.84f ? 0 : at > 0.3f ? 1 : 2;
                                clouds.Add(new Pt(gasPoint, Rnd(rnd, 0.45f, 0.75f) * (1f - 0.25f * at), sort, 1f,
                                    sort == 0 ? 0.34f : 0.20f, Rnd(rnd, 0f, 360f)));
                            }
                        }

                        // Three stars sit near each column's top, jittered around (x, height, z).
                        for (int k = 0; k < 3; k++)
                        {
                            stars.Add(new Pt(new Vector3(
                                star.Item1 + Rnd(rnd, -0.25f, 0.25f),
                                star.Item3 + Rnd(rnd, -0.2f, 0.25f),
                                star.Item2 + Rnd(rnd, -0.2f, 0.2f)),
                                Rnd(rnd, 0.12f, 0.24f), 0, 1.3f, 1f, Rnd(rnd, 0f, 90f)));
                        }
                    }

                    // Twelve wide, faint band-2 puffs spread along the base, linking the columns.
                    for (int k = 0; k < 12; k++)
                    {
                        clouds.Add(new Pt(new Vector3(Rnd(rnd, -1.8f, 1.8f), Rnd(rnd, 0.1f, 0.5f), Rnd(rnd, -0.8f, 0.8f)),
                            Rnd(rnd, 1f, 1.6f), 2, 1f, 0.12f, Rnd(rnd, 0f, 360f)));
                    }

                    // The halo box is moved up to 1.7f and stretched tall to cover the
                    // columns.
                    halo = new Vector3(0f, 1.7f, 0f);
                    haloSize = new Vector3(3.8f, 3.4f, 1.6f);
                    break;

                case 2:
                    // The ring is built in gas's own XY plane, and this 15° tilt about X leans it
                    // toward the viewer.
                    gas.localRotation = Quaternion.Euler(15f, 0f, 0f);
                    for (int end = 0; end < 60; end++)
                    {
                        // Each of the 60 puffs keeps its own angular slot. The jitter stays below
                        // one slot (0.8 of 1/60 of a turn), so puffs never swap places around the
                        // ring.
                        float angle = (end + Rnd(rnd, 0f, 0.8f)) / 60f * (float)(Math.PI * 2);
                        float side = Rnd(rnd, 0f, (float)(Math.PI * 2));
                        // side walks around the ring's tube. Its cosine moves a puff toward or
                        // away from the ring's centre line, and its sine gives the z depth.
                        float dy = 1.1f + 0.32f * Mathf.Cos(side) * Rnd(rnd, 0.4f, 1f);
                        var w = new Vector3(dy * Mathf.Cos(angle), dy * Mathf.Sin(angle), 0.32f * Mathf.Sin(side));

                        float depth = Mathf.Cos(side);
                        // Puffs whose cosine is below -0.3 go to band 0 and those above 0.4 go to
                        // band 2. For example, side = 0 gives depth 1 and band 2.
                        int sort = depth < -0.3f ? 0 : (depth > 0.4f ? 2 : 1);
                        clouds.Add(new Pt(w, Rnd(rnd, 0.55f, 0.85f), sort, 1f, 0.24f, Rnd(rnd, 0f, 360f)));
                    }
                    for (int k = 0; k < 10; k++)
                    {
                        // Ten faint puffs fill the ring's middle out to a radius of 0.7.
                        var side = Random2(rnd) * 0.7f;
                        clouds.Add(new Pt(new Vector3(side.x, side.y, 0f), 1f, 0, 0.8f, 0.07f, Rnd(rnd, 0f, 360f)));
                    }

                    var dwarf = Child(gas, "WhiteDwarf", Vector3.zero, Quaternion.identity);
                    // The dwarf's sparkle gets its own particle spin, and Twinkle is pointed at
                    // the dwarf object that holds both its particle sets.
                    SpinParticles(Points(dwarf, "Star", CosmosAssets.Sparkle4Mat, One(0.55f, 1.5f, 1f, 0f),
                        0.5f, tint: new Color(0.85f, 0.92f, 1f)), 0.1f);
                    Points(dwarf, "Glow", CosmosAssets.GlowMat, One(0.8f, 0.8f, 0.4f, 0f),
                        0.5f, tint: new Color(0.8f, 0.9f, 1f));
                    var twinkle = root.AddComponent<Twinkle>();
                    twinkle.Target = dwarf;
                    twinkle.Depth = 0.15f;
                    // The ring spins about forward, which is its normal before the tilt.
                    root.AddComponent<Spinner>().Add(gas, Vector3.forward, 600f);
                    haloSize = new Vector3(3.2f, 3f, 1.2f);
                    break;

                default:
                    for (int strand = 0; strand < 6; strand++)
                    {
                        // Six horizontal strands are spaced 0.38 apart from -0.95, with a little
                        // vertical jitter. Strand 0 sits near -0.95 and strand 5 near 0.95.
                        float strandY = -0.95f + strand * 0.38f + Rnd(rnd, -0.08f, 0.08f);
                        // The middle strands (2 and 3) are band 0. Strands 0 and 4 are band 1, and
                        // strands 1 and 5 are band 2.
                        int kind = strand == 2 || strand == 3 ? 0 : strand % 2 == 0 ? 1 : 2;
                        for (float along = -2.1f; along <= 2.1f; along += 0.14f)
                        {
                            // A sine along x makes each strand wave. Adding the strand index
                            // shifts each strand's phase so they do not move in step.
                            float wave = strandY + 0.35f * Mathf.Sin(along * 1.3f + strand)
                                + Rnd(rnd, -0.05f, 0.05f);
                            // fray pushes points out of the plane in z along a second sine, giving
                            // the strands depth.
                            float fray = 0.3f * Mathf.Sin(along * 0.9f + strand * 1.7f);
                            clouds.Add(new Pt(new Vector3(along, wave, fray),
                                Rnd(rnd, 0.35f, 0.55f), kind, 1f,
                                kind == 0 ? 0.26f : 0.18f, Rnd(rnd, 0f, 360f)));
                        }
                    }
                    for (int k = 0; k < 6; k++)
                    {
                        stars.Add(new Pt(new Vector3(Rnd(rnd, -2f, 2f), Rnd(rnd, -1.1f, 1.1f), Rnd(rnd, -0.3f, 0.3f)),
                            Rnd(rnd, 0.08f, 0.18f), 0, 1.2f, 1f, Rnd(rnd, 0f, 90f)));
                    }
                    // The halo box is made wide and shallow in z to match the flat strand sheet.
                    haloSize = new Vector3(4.4f, 2.6f, 0.8f);
                    break;
            }

            // Only form 1 lifts the light, to 1.8, so that it sits among the columns.
            var nebulaLight = AddLight(gas, form == 1 ? new Vector3(0f, 1.8f, 0f) : Vector3.zero,
                palettes[3], 9f, 1f);
            Points(gas, "Clouds", CosmosAssets.WispMat, clouds, 1.5f, palettes, 4, nebulaLight, 3);
            // Forms 2 never adds to stars, so this check skips building an empty Stars system for
            // it.
            if (stars.Count > 0)
            {
                Points(gas, "Stars", CosmosAssets.Sparkle4Mat, stars, 0.25f, tint: new Color(0.95f, 0.97f, 1f));
            }
            // Every form ends with 36 twinkles inside the halo box chosen above.
            TwinkleField(gas, halo, haloSize, 36);
        }

        /// <summary>
        /// Returns a point uniformly spread over the unit disc. Taking the square root of the
        /// radius stops points crowding the centre, as a plain uniform radius would.
        /// </summary>
        static Vector2 Random2(System.Random r)
        {
            float angle = Rnd(r, 0f, (float)(Math.PI * 2));
            float norm = Mathf.Sqrt((float)r.NextDouble());
            return new Vector2(Mathf.Cos(angle) * norm, Mathf.Sin(angle) * norm);
        }

        /// <summary>
        /// Builds every figure from Sky.Figures up front, each under its own child of Chart, and
        /// registers them as variant groups. The variant then picks which one shows.
        /// </summary>
        public static void ConstellationChart(GameObject root, int figure = -1)
        {
            var chart = Child(root.transform, "Chart", new Vector3(0f, 1.8f, 0f), Quaternion.identity);

            var forms = new List<GameObject>();
            foreach (var f in Sky.Figures)
            {
                var form = Child(chart, f.Name, Vector3.zero, Quaternion.identity);
                Figure(form, f, 2.2f, Vector3.zero);
                // forms follows the order of Sky.Figures, the same order as the names given to
                // Variants, so option i and Groups[i] are the same figure.
                forms.Add(form.gameObject);
            }
            root.AddComponent<VariantGroups>().Groups = forms.ToArray();
            Variants(root, "Constellation", Sky.Figures.Select(f => f.Name).ToArray(), figure);

            // With a fixed seed, the 110 faint background stars fall in the same places every
            // build. They sit in a thin slab with z between -0.05 and 0.05.
            var rnd = new System.Random(77);
            var dim = new List<Pt>();
            for (int k = 0; k < 110; k++)
            {
                dim.Add(new Pt(new Vector3(Rnd(rnd, -1.3f, 1.3f), Rnd(rnd, -1.3f, 1.3f), Rnd(rnd, -0.05f, 0.05f)),
                    Rnd(rnd, 0.03f, 0.07f), 0, 1f, Rnd(rnd, 0.4f, 0.8f), 0f));
            }
            Points(chart, "Background", CosmosAssets.Sparkle0Mat, dim, 0.08f, tint: new Color(0.85f, 0.9f, 1f));

            // Eighteen twinkles fill a flat box across the chart.
            TwinkleField(chart, Vector3.zero, new Vector3(2.6f, 2.6f, 0.1f), 18,
                CosmosAssets.Sparkle4Mat, 0.08f, 0.16f);

            AddLight(chart, new Vector3(0f, 0f, 0.4f), new Color(0.6f, 0.72f, 1f), 5f, 0.6f);
        }

        /// <summary>
        /// Draws one figure in the XY plane at the given size and offset. Star coordinates are read
        /// as 0..1 and centred on 0.5, and point and line sizes are scaled by size / 2.2.
        /// </summary>
        static void Figure(Transform g, SkyFigure f, float size, Vector3 offset)
        {
            // For example, at size 2.2 a star with X = 0.75 lands at x = 0.55, and X = 0.5 lands
            // at the offset.
            Func<SkyStar, Vector3> at = st => offset + new Vector3(
                (st.X - 0.5f) * size, (st.Y - 0.5f) * size, 0f);

            var bright = new List<Pt>();
            var stars = new List<Pt>();
            // The seed comes from the figure's name, so each figure gets its own sparkle
            // rotations.
            var rnd = new System.Random(f.Name.GetHashCode());
            foreach (var star in f.Stars)
            {
                var color = ToColor(star.C);
                // Stars with Bright of 0.7 or more get an extra larger spinning sparkle. Every
                // star also goes into the plain stars list.
                if (star.Bright >= 0.7f)
                {
                    bright.Add(new Pt(at(star), (0.14f + 0.22f * star.Bright) * size / 2.2f,
                        0, 1.3f, 1f, Rnd(rnd, 0f, 90f)).WithColor(color));
                }
                stars.Add(new Pt(at(star), (0.06f + 0.1f * star.Bright) * size / 2.2f,
                    0, 1.4f, 1f, 0f).WithColor(color));
            }

            // Each line is pulled in short of both its ends, so
            // adjacent lines read as distinct stars.
            var lines = new List<KeyValuePair<Vector3, Vector3>>();
            // Lines holds pairs of indices into Stars, read two at a time. An odd length would
            // make p + 1 run past the end of the array.
            for (int p = 0; p < f.Lines.Length; p += 2)
            {
                var a = at(f.Stars[f.Lines[p]]);
                var b = at(f.Stars[f.Lines[p + 1]]);
                // A zero-length line normalises to zero, so its inset is zero too.
                var inset = (b - a).normalized * 0.06f * size / 2.2f;
                lines.Add(new KeyValuePair<Vector3, Vector3>(a + inset, b - inset));
            }
            // All segments of a figure are merged into one line mesh, with the line width also
            // scaled by size / 2.2.
            Render(Child(g, "Lines", Vector3.zero, Quaternion.identity),
                MeshBuilder.Lines(lines, 0.012f * size / 2.2f), CosmosAssets.LineMat);

            Points(g, "Stars", CosmosAssets.Sparkle0Mat, stars, 0.12f);
            if (bright.Count > 0)
            {
                SpinParticles(Points(g, "Bright", CosmosAssets.Sparkle4Mat, bright, 0.2f), 0.05f);
            }
        }

        public static void NightSkyCeiling(GameObject root)
        {
            // Rotating 90° about X lays the figure plane flat. Local y then maps to world z, which
            // is why the row position is passed as the offset's y.
            var chart = Child(root.transform, "Sky", new Vector3(0f, -0.35f, 0f), Quaternion.Euler(90f, 0f, 0f));

            // Two rows of four figures, spaced so that none runs into another.
            for (int end = 0; end < Sky.Figures.Length; end++)
            {
                // Columns fall at x = -2.4, -0.8, 0.8 and 2.4. Indices 0–3 form the row at 0.8 and
                // the rest form the row at -0.8, so only eight figures get distinct slots.
                float x = -2.4f + (end % 4) * 1.6f;
                float z = end < 4 ? 0.8f : -0.8f;
                Figure(Child(chart, Sky.Figures[end].Name, Vector3.zero, Quaternion.identity),
                    Sky.Figures[end], 1.3f, new Vector3(x, z, 0f));
            }

            // The 120 twinkles go in a wide, thin box just under the chart plane, filling the
            // ceiling.
            TwinkleField(root.transform, new Vector3(0f, -0.45f, 0f), new Vector3(6.6f, 0.4f, 3.4f), 120);
            AddLight(root.transform, new Vector3(0f, -1.2f, 0f), new Color(0.6f, 0.72f, 1f), 7f, 0.6f);
        }

        // A dense band of small stars with a few warm and violet
        // dust clouds laid along it.
        public static void MilkyWay(GameObject root)
        {
            var rnd = new System.Random(91);
            var stars = new List<Pt>();
            // Each star picks one of three tints at random: white, pale blue or pale amber.
            var cool = new[] { new Color(1f, 1f, 1f), new Color(0.75f, 0.85f, 1f), new Color(1f, 0.88f, 0.7f) };
            for (int k = 0; k < 2600; k++)
            {
                float along = Rnd(rnd, -3.5f, 3.5f);
                // The band's half-width swells and thins along x. It ranges from 0.38 × 0.3 ≈ 0.11
                // up to 0.38.
                float halfWidth = 0.38f * (0.65f + 0.35f * Mathf.Cos(along * 0.9f - 0.8f));
                // A Gauss-scaled offset across the band crowds stars toward its centre line.
                float fray = Gauss(rnd) * halfWidth;
                // Height is held near -0.45, so the band is a thin sheet. Opacity is drawn between
                // 0.5 and 1.
                stars.Add(new Pt(new Vector3(along, -0.45f + Rnd(rnd, -0.05f, 0.05f), fray),
                    Rnd(rnd, 0.02f, 0.05f), 0, 1f, Mathf.Lerp(0.5f, 1f, (float)rnd.NextDouble()), 0f)
                    .WithColor(cool[rnd.Next(cool.Length)]));
            }
            Points(root.transform, "Stars", CosmosAssets.StarMat, stars, 0.05f);

            var dust = new List<Pt>();
            for (int k = 0; k < 54; k++)
            {
                float along = Rnd(rnd, -3.3f, 3.3f);
                // Clouds whose draw lands within 0.7 become warm and lerp between orange and pink.
                // The rest are a single blue, spread across the band by 0.35f rather than
                // 0.15.
                bool warm = Mathf.Abs(Gauss(rnd)) < 0.7f;
                var tint = warm
                    ? Color.Lerp(new Color(1f, 0.65f, 0.4f), new Color(1f, 0.5f, 0.75f), (float)rnd.NextDouble())
                    : new Color(0.35f, 0.5f, 1f);
                dust.Add(new Pt(new Vector3(along, -0.5f, Gauss(rnd) * (warm ? 0.15f : 0.35f)),
                    Rnd(rnd, 0.6f, 1.1f), 0, 1f, 0.12f, Rnd(rnd, 0f, 360f)).WithColor(tint));
            }
            Points(root.transform, "Dust", CosmosAssets.WispMat, dust, 1f);

            // Twenty-two larger twinkles sit in a long, thin box along the band.
            TwinkleField(root.transform, new Vector3(0f, -0.48f, 0f), new Vector3(7f, 0.1f, 0.7f), 22,
                CosmosAssets.Sparkle4Mat, 0.15f, 0.34f);
            AddLight(root.transform, new Vector3(0f, -1.2f, 0f), new Color(0.75f, 0.75f, 1f), 7f, 0.6f);
        }

        public static void BrightSun(GameObject root)
        {
            // The sun is lifted 1.6 above the root. Body, halo, rays, shimmer and light all hang
            // off it.
            var sun = Child(root.transform, "Sun", new Vector3(0f, 1.6f, 0f), Quaternion.identity);
            var body = Child(sun, "Body", Vector3.zero, Quaternion.identity);
            body.localScale = Vector3.one * 0.7f; // diameter 0.7
            Render(body, CosmosAssets.Sphere,
                CosmosAssets.SunSurfaceMaterial(new Color(1f, 0.95f, 0.82f), new Color(1f, 0.8f, 0.52f), 1f, 11));
            // Only the body turns. The halo and rays are not under body, so this Spinner does not
            // carry them.
            root.AddComponent<Spinner>().Add(body, Vector3.up, 90f);

            // Three stacked glows at the centre grow in size (2.24, 4.2, 7.7) as their opacity
            // falls (0.95, 0.55, 0.25), giving a soft falloff.
            Points(sun, "Halo", CosmosAssets.GlowMat, new List<Pt>
            {
                new Pt(Vector3.zero, 2.24f, 0, 1.3f, 0.95f, 0f).WithColor(new Color(1f, 0.97f, 0.88f)),
                new Pt(Vector3.zero, 4.2f, 0, 1f, 0.55f, 0f).WithColor(new Color(1f, 0.85f, 0.55f)),
                new Pt(Vector3.zero, 7.7f, 0, 1f, 0.25f, 0f).WithColor(new Color(1f, 0.75f, 0.4f)),
            }, 2f);

            var rays = Child(sun, "Rays", Vector3.zero, Quaternion.identity);
            // The two ray sets spin in opposite directions (0.05 and -0.03), so their spokes keep
            // crossing.
            SpinParticles(Points(rays, "RaysA", CosmosAssets.Rays8Mat, One(4.9f, 1.3f, 0.8f, 0f),
                2f, tint: new Color(1f, 0.92f, 0.7f)), 0.05f);
            SpinParticles(Points(rays, "RaysB", CosmosAssets.Rays4Mat, One(6.3f, 1f, 0.5f, 45f),
                2f, tint: new Color(1f, 0.85f, 0.6f)), -0.03f);

            var shimmer = Emitter(sun, "Shimmer", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat,
                80, 30f, R(1f, 1.8f), R(0.04f, 0.09f));
            // Shimmer particles start on a sphere of radius 0.714 around the sun's centre.
            Sphere(shimmer, 0.714f);
            var shimmerMain = shimmer.main;
            shimmerMain.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(1f, 0.85f, 0.5f));
            var drift = shimmer.velocityOverLifetime;
            drift.enabled = true;
            // With x, y and z set to zero, only the radial term moves particles, carrying them
            // straight out from the sphere.
            drift.x = R(0, 0); drift.y = R(0, 0); drift.z = R(0, 0);
            drift.radial = R(0.3f, 0.7f);
            FadeColor(shimmer, 0.1f, 0.5f);
            // The emitter is started only after all its modules are set up.
            shimmer.Play(true);

            var light = AddLight(sun, Vector3.zero, new Color(1f, 0.9f, 0.7f), 28f, 2.4f);
            var pulse = root.AddComponent<LightPulse>();
            pulse.Target = light;
            // Base repeats the 2.4 given to AddLight above. Amplitude 0.25 and Period 7 drive the
            // pulse.
            pulse.Base = 2.4f;
            pulse.Amplitude = 0.25f;
            pulse.Period = 7f;
        }

        public static void FierySun(GameObject root)
        {
            var sun = Child(root.transform, "Sun", new Vector3(0f, 1.6f, 0f), Quaternion.identity);
            var body = Child(sun, "Body", Vector3.zero, Quaternion.identity);
            // The fiery body is 92% of the calm sun's, 0.7 × 0.92 = 0.644, and its flames and heat
            // glow wrap around it.
            body.localScale = Vector3.one * 0.7f * 0.92f;
            Render(body, CosmosAssets.Sphere,
                CosmosAssets.SunSurfaceMaterial(new Color(1f, 0.78f, 0.3f), new Color(0.85f, 0.22f, 0.05f), 1.15f, 23));
            root.AddComponent<Spinner>().Add(body, Vector3.up, 70f);

            Points(sun, "Heat", CosmosAssets.GlowMat, new List<Pt>
            {
                new Pt(Vector3.zero, 2.38f, 0, 1.2f, 0.85f, 0f).WithColor(new Color(1f, 0.7f, 0.3f)),
                new Pt(Vector3.zero, 4.55f, 0, 1f, 0.35f, 0f).WithColor(new Color(1f, 0.4f, 0.12f)),
            }, 2f);

            var flames = Emitter(sun, "Flames", Vector3.zero, Quaternion.identity, CosmosAssets.WispMat,
                260, 150f, R(0.7f, 1.3f), R(0.35f, 0.75f));
            Sphere(flames, 0.665f);
            var fmain = flames.main;
            // Gives each flame puff a random starting roll across a full turn, in radians.
            fmain.startRotation = R(0f, (float)(Math.PI * 2));
            var rise = flames.velocityOverLifetime;
            rise.enabled = true;
            rise.x = R(0, 0); rise.z = R(0, 0);
            // Flames drift slightly upward (0.05–0.2) while the radial term pushes them out from
            // the surface.
            rise.y = R(0.05f, 0.2f);
            rise.radial = R(0.25f, 0.6f);
            // Noise bends the particle paths, so the flames waver instead of moving in straight
            // lines.
            var tongue = flames.noise;
            tongue.enabled = true;
            tongue.strength = 0.35f;
            tongue.frequency = 1.2f;
            tongue.scrollSpeed = 0.8f;
            // Three colours run from pale yellow through orange to deep red. The four alpha values
            // fade the puffs in and back out.
            GradientColor(flames, new[]
            {
                new Color(1f, 0.95f, 0.7f),
                new Color(1f, 0.55f, 0.12f),
                new Color(0.75f, 0.12f, 0.05f),
            }, new[] { 0f, 0.9f, 0.6f, 0f });
            var shrink = flames.sizeOverLifetime;
            shrink.enabled = true;
            // The size curve starts each puff at half size, reaches full size by 40% of its life
            // and ends at 1.3.
            shrink.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.4f, 1f), new Keyframe(1f, 1.3f)));
            var licking = flames.rotationOverLifetime;
            licking.enabled = true;
            // Each puff turns at a random rate between -1.5 and 1.5 radians per second.
            licking.z = R(-1.5f, 1.5f);
            flames.Play(true);

            // Four cones of flame, each pointing in its own random direction.
            var jets = Child(sun, "Jets", Vector3.zero, Quaternion.identity);
            // The jets are spun about a slightly tilted axis, so their directions sweep around the
            // sun.
            root.AddComponent<Spinner>().Add(jets, new Vector3(0.2f, 1f, 0.1f), 30f);
            // With a fixed seed the four jet directions are the same every build. The y range of
            // -0.6 to 1 tilts them upward.
            var rnd = new System.Random(7);
            for (int k = 0; k < 4; k++)
            {
                var dir = new Vector3(Rnd(rnd, -1f, 1f), Rnd(rnd, -0.6f, 1f), Rnd(rnd, -1f, 1f)).normalized;
                // Each jet sits on its direction at distance 0.7 × 0.9f. LookRotation aims the
                // child's +Z along dir, which is the axis the cone emits along.
                var jet = Emitter(Child(jets, "Jet" + k, dir * 0.7f * 0.9f, Quaternion.LookRotation(dir)),
                    "Jet", Vector3.zero, Quaternion.identity, CosmosAssets.WispMat,
                    60, 28f, R(0.5f, 0.9f), R(0.18f, 0.35f));
                var cone = jet.shape;
                cone.enabled = true;
                cone.shapeType = ParticleSystemShapeType.Cone;
                cone.angle = 14f;
                cone.radius = 0.05f;
                var spout = jet.main;
                // Start speed throws jet particles out along the cone.
                spout.startSpeed = R(1.2f, 2.2f);
                GradientColor(jet, new[]
                {
                    new Color(1f, 0.92f, 0.6f),
                    new Color(1f, 0.45f, 0.1f),
                    new Color(0.6f, 0.1f, 0.05f),
                }, new[] { 0f, 0.85f, 0.4f, 0f });
                jet.Play(true);
            }

            // Embers spark off the face and rise from the fires.
            var embers = Emitter(sun, "Embers", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat,
                60, 20f, R(1.2f, 2.2f), R(0.03f, 0.06f));
            // Embers spawn on a 0.7 sphere around the centre, then rise (y 0.1–0.4) and fly
            // outward (radial 0.8–1.6).
            Sphere(embers, 0.7f);
            var emain = embers.main;
            emain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.85f, 0.4f), new Color(1f, 0.4f, 0.1f));
            var drift = embers.velocityOverLifetime;
            drift.enabled = true;
            drift.x = R(0, 0); drift.y = R(0.1f, 0.4f); drift.z = R(0, 0);
            drift.radial = R(0.8f, 1.6f);
            FadeColor(embers, 0.05f, 0.5f);
            embers.Play(true);

            var light = AddLight(sun, Vector3.zero, new Color(1f, 0.55f, 0.2f), 20f, 2f);
            var flicker = root.AddComponent<LightFlicker>();
            flicker.Target = light;
            // Base repeats the 2 given to AddLight. Amplitude 0.45 and Speed 5 drive the flicker.
            flicker.Base = 2f;
            flicker.Amplitude = 0.45f;
            flicker.Speed = 5f;
        }

        /// <summary>
        /// Uses hide palette 0 with antlers on.
        /// </summary>
        internal static void StarDeerLook(GameObject hide) => CelestialLook(hide, 0, true);

        internal static void CelestialLook(GameObject hide, int palette, bool antlers)
        {
            // Clamps the index into HidePalettes: -1 becomes 0, and any value past the end becomes
            // the last entry. The same clamped index picks both the palette and StarHideMaterial.
            int p = Mathf.Clamp(palette, 0, CosmosAssets.HidePalettes.Length - 1);
            CelestialLook(hide, CosmosAssets.HidePalettes[p], antlers,
                CosmosAssets.StarHideMaterial(p));
        }
    }
}
