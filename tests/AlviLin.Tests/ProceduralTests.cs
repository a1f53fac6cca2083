/*
 * Paints small images with the engine-free painters and checks broad properties of each. The
 * checks are band averages of a channel expression over whole rows, whether some pixel meets a
 * colour or alpha test, and alpha at chosen centres and corners. Three helpers are shared by the
 * tests: Mean averages over rows, Same compares two images pixel by pixel, and Slug turns display
 * names into lowercase ids. Each test builds its own images from static specs, styles and
 * catalogues, so no state passes between tests.
 */
using System;
using System.Linq;
using AlviLin.Procedural;
using Xunit;

namespace AlviLin.Tests
{
    /// <summary>The engine-free painters: what each painted image holds, and the colour rules under them.</summary>
    public class ProceduralTests
    {
        /// <summary>
        /// Averages f over every column of rows y0 up to but not including y1, so Mean(img, 31, 32,
        /// f) reads row 31 alone. An empty row range leaves n at 0, and the float division 0/0
        /// gives NaN, which makes any greater-than assertion fail.
        /// </summary>
        static float Mean(Image img, int y0, int y1, Func<Col, float> f)
        {
            float sum = 0; int n = 0;
            for (int y = y0; y < y1; y++) for (int x = 0; x < img.W; x++) { sum += f(img[x, y]); n++; }
            return sum / n;
        }
        /// <summary>
        /// Images count as equal only when width, height and every pixel in order match; pixels are
        /// compared with Col's default equality.
        /// </summary>
        static bool Same(Image a, Image b) => a.W == b.W && a.H == b.H && a.Px.SequenceEqual(b.Px);
        /// <summary>
        /// Splits on '&amp;' before stripping non-alphanumerics, so "Teal &amp; Blue" becomes "teal
        /// " and " blue", then "teal" and "blue", joined as "teal_blue". A name without '&amp;'
        /// only loses spaces and punctuation, so "Big Dipper" gives "bigdipper".
        /// </summary>
        static string Slug(string name) => string.Join("_", name.ToLowerInvariant().Split('&')
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())));

        [Fact]
        public void ColourRules_HexRampAndSmoothWithReversedEdges()
        {
            // For "FF8000" with alpha 0.5, FF gives 1, 80 (128) gives 128/255 and 00 gives 0, so
            // each channel is its byte over 255 with no rounding.
            var c = Col.Hex("FF8000", 0.5f);
            Assert.Equal(new Col(1f, 128 / 255f, 0f, 0.5f), c);
            Col red = new Col(1, 0, 0), green = new Col(0, 1, 0), blue = new Col(0, 0, 1);
            // With three stops, t = 0.5 lands exactly on the middle stop, t = 0.25 lies halfway
            // between red and green and gives (0.5, 0.5, 0), and t = 3 past the end clamps to the
            // last stop.
            Assert.Equal(green, Col.Ramp(0.5f, red, green, blue));
            Assert.Equal(new Col(0.5f, 0.5f, 0f), Col.Ramp(0.25f, red, green, blue));
            Assert.Equal(blue, Col.Ramp(3f, red, green, blue));
            // At the midpoint the smooth step is 0.5, and input below the lower edge clamps to 0.
            Assert.Equal(0.5f, M.Smooth(0f, 1f, 0.5f), 5);
            Assert.Equal(0f, M.Smooth(0f, 1f, -2f));
            // The samples -1 and 2 lie outside both edges, so the mirrored ramp is checked in both
            // clamped regions as well as at 0.2 and 0.7 inside.
            foreach (var x in new[] { -1f, 0.2f, 0.7f, 2f }) // reversed edges give the mirrored ramp
                Assert.Equal(1f - M.Smooth(0f, 1f, x), M.Smooth(1f, 0f, x), 5);
        }

        [Fact]
        public void Planet_TerraHasIcyPolesAndBlueSeas_PreviewIsALitDisc()
        {
            // Paint fills albedo and emission maps through out parameters. Row 31 is the last of
            // the 32 rows, and the polar-cap check averages that single row.
            PlanetPainter.Paint(PlanetSpec.Terra, 64, 32, out var albedo, out var emission);
            Assert.True(Mean(albedo, 31, 32, p => p.Luma) > 0.8f);                 // polar cap
            Assert.Contains(albedo.Px, p => p.B > p.R + 0.3f);                     // open sea

            // Renders a 32-pixel disc from both painted maps. The centre (16, 16) must be opaque
            // and lit, and the corner (0, 0) falls outside the disc and must be nearly
            // transparent.
            var orb = PlanetPainter.Preview(PlanetSpec.Terra, albedo, emission, null, 32, 0.3f, 1f, 0f);
            Assert.Equal(1f, orb[16, 16].A);
            Assert.True(orb[16, 16].Luma > 0.1f);
            Assert.True(orb[0, 0].A < 0.05f);
        }

        [Fact]
        public void SkyDome_TwilightGlowsWarmAtTheHorizon()
        {
            // Single throws if no style, or more than one, has this Id.
            var twilight = SkyDomePainter.Styles.Single(s => s.Id == "twilight");
            var img = SkyDomePainter.PaintDome(64, 32, twilight);
            // R minus B measures warmth. The test takes rows 0-3 as the horizon and rows 28-31 as
            // the zenith, and the horizon must be warm on its own and also 0.2 warmer than the
            // zenith.
            float horizonRed = Mean(img, 0, 4, p => p.R - p.B), zenithRed = Mean(img, 28, 32, p => p.R - p.B);
            Assert.True(horizonRed > 0.2f && horizonRed > zenithRed + 0.2f);
            Assert.All(img.Px, p => Assert.Equal(1f, p.A));
        }

        [Fact]
        public void SkyCeiling_StarfieldIsDarkWithStars_RoseNebulaIsPink()
        {
            var starfield = SkyDomePainter.PaintCeiling(64, 64, SkyDomePainter.Styles.Single(s => s.Id == "starfield"));
            // Sorting lets the middle element act as the median: a 64x64 image has 4096 pixels, so
            // index 2048 is checked. More than half the ceiling must therefore be near black,
            // while at least 10 pixels still pass 0.3.
            var lumas = starfield.Px.Select(p => p.Luma).OrderBy(l => l).ToArray();
            Assert.True(lumas[lumas.Length / 2] < 0.05f);                          // black ground
            Assert.True(lumas.Count(l => l > 0.3f) >= 10);                          // many stars
            var rose = SkyDomePainter.PaintCeiling(64, 64, SkyDomePainter.Styles.Single(s => s.Id == "rose"));
            // One pixel is enough here: red above 0.4, red at least 0.2 over green, and blue above
            // green.
            Assert.Contains(rose.Px, p => p.R > 0.4f && p.R > p.G + 0.2f && p.B > p.G);
        }

        [Fact]
        public void Panorama_MeadowGroundBelowBlueSkyAbove_SameOnOneThreadOrMany()
        {
            var meadows = Panorama.Scenes.Single(s => s.Id == "meadows");
            // The final argument is 1 here and -1 in the comparison below, and the images must
            // match exactly. By the test name, the thread count must not change the output.
            var img = Panorama.PaintEquirect(64, 32, meadows, -20f, 1);
            // Rows 0-1 must lean green for ground, and rows 30-31 blue for the zenith.
            Assert.True(Mean(img, 0, 2, p => p.G - p.B) > 0.05f);                  // grass near the feet
            Assert.True(Mean(img, 30, 32, p => p.B - p.R) > 0.2f);                 // blue zenith
            Assert.True(Same(img, Panorama.PaintEquirect(64, 32, meadows, -20f, -1)));
        }

        [Fact]
        public void SkyLayers_DayAtmosphereFadesUpward_CloudLayerHasGaps()
        {
            var day = SkyLayers.PaintAtmosphere(32, 16, SkyLayers.Skies.Single(s => s.Id == "day"));
            // Rows 0-1 must be more opaque than rows 14-15 by 0.2, so the top rows are the
            // see-through ones.
            Assert.True(Mean(day, 0, 2, p => p.A) > Mean(day, 14, 16, p => p.A) + 0.2f);  // see-through overhead
            Assert.True(Mean(day, 14, 16, p => p.B - p.R) > 0.2f);
            // The cloud layer needs both fully clear pixels and bright, fairly opaque ones, so
            // neither an empty layer nor solid cover passes.
            var fair = SkyLayers.PaintCloud(48, 24, SkyLayers.Clouds.Single(s => s.Id == "fair"));
            Assert.Contains(fair.Px, p => p.A < 0.01f);
            Assert.Contains(fair.Px, p => p.A > 0.3f && p.Luma > 0.6f);
        }

        [Fact]
        public void SkyLayers_BiomeRidgeBelowSky_PlanetaryBodiesOnClearSpace()
        {
            var meadows = SkyLayers.PaintBiome(64, 32, SkyLayers.Biomes.Single(b => b.Id == "meadows"));
            // Row 0 alone carries the green-ridge check.
            Assert.True(Mean(meadows, 0, 1, p => p.G - p.B) > 0.05f);              // green hills
            Assert.True(Mean(meadows, 30, 32, p => p.B - p.R) > 0.2f);             // blue sky
            var ringed = SkyLayers.PaintPlanetary(64, 32, SkyLayers.Planetaries.Single(p => p.Id == "ringed"));
            // The ringed layer must hold both an opaque body and fully clear space.
            Assert.Contains(ringed.Px, p => p.A > 0.99f);
            Assert.Contains(ringed.Px, p => p.A < 0.01f);
        }

        [Fact]
        public void SkySprites_FadeToClearRims_AndCarryTheirShapes()
        {
            foreach (int rays in new[] { 0, 4, 8 })
            {
                var sp = Sky.Sparkle(64, rays);          // walk a circle at half radius and count the spikes crossed
                // Samples alpha at 360 one-degree steps on a radius-16 circle around the centre
                // (32, 32). The int casts truncate, so neighbouring angles can read the same
                // pixel.
                var ring = Enumerable.Range(0, 360).Select(i => sp[(int)(32 + 16 * M.Cos(i * M.D2R)), (int)(32 + 16 * M.Sin(i * M.D2R))].A).ToArray();
                float mid = (ring.Min() + ring.Max()) / 2;
                // A spike counts once, at each upward crossing of the midpoint between the ring's
                // lowest and highest alpha, with index 359 wrapping to 0. A ring whose spread is
                // under 0.05 counts as flat, so 0 rays gives 0 peaks rather than noise crossings.
                int peaks = ring.Max() - ring.Min() < 0.05f ? 0 : Enumerable.Range(0, 360).Count(i => ring[i] <= mid && ring[(i + 1) % 360] > mid);
                Assert.Equal(rays, peaks);
                Assert.True(sp[32, 32].A > 0.9f && sp[0, 0].A == 0f);
            }
            var glow = Sky.Glow(32);
            Assert.True(glow[16, 16].A > 0.8f && glow[0, 16].A < 0.05f);
            // With false, the beam is full at row 1 in the centre column and faint at row 30 and
            // at the edge column. With true, the brightest point moves to the middle row 16 and
            // both ends are faint.
            var beam = Sky.Beam(16, 32, false);
            Assert.True(beam[8, 1].A > 0.8f && beam[8, 30].A < 0.2f && beam[0, 1].A < 0.1f);  // full base, faint tip
            var arc = Sky.Beam(16, 32, true);
            Assert.True(arc[8, 16].A > 0.8f && arc[8, 0].A < 0.3f && arc[8, 31].A < 0.3f);
            var trail = Sky.Trail(32, 16);
            Assert.True(trail[0, 8].A > 0.8f && trail[31, 8].A < 0.05f && trail[0, 0].A < 0.05f);
            var band = Sky.Band(32, 4);
            Assert.True(band[16, 3].A > 0.9f && band[0, 3].A < 0.01f && band[31, 28].A < 0.01f);
            // Second arguments 21 and 22 must give different images, and the image for 21 must
            // hold visible pixels.
            Assert.False(Same(Sky.Wisp(32, 21), Sky.Wisp(32, 22)));
            Assert.Contains(Sky.Wisp(32, 21).Px, p => p.A > 0.3f);
        }

        [Fact]
        public void SkyIcons_PaintTheirColoursWhereTheyBelong()
        {
            // StarColors entries are tuples of a display name (Item1) and a colour (Item2).
            var ember = Sky.StarColors.Single(c => c.Item1 == "Ember Red").Item2;
            var star = Sky.StarIcon(64, 4, ember);
            Assert.True(star[32, 32].Luma > 0.9f && star[32, 32].A == 1f);         // white-hot core
            var halo = star[40, 40];                                               // between the spikes
            Assert.True(halo.A > 0.2f && halo.R > halo.G + 0.2f);                  // in the star's colour
            Assert.Equal(0f, star[2, 2].A);

            var teal = Sky.NebulaPalettes.Single(p => p.Name == "Teal & Blue");
            // Checks forms 0 through 4: each must have pixels with alpha over 0.3, and those
            // pixels must average blue over red by 0.2.
            for (int form = 0; form < 5; form++)
            {
                var neb = Sky.NebulaIcon(64, teal, form);
                var lit = neb.Px.Where(p => p.A > 0.3f).ToArray();
                Assert.NotEmpty(lit);
                Assert.True(lit.Average(p => p.B - p.R) > 0.2f);                  // teal gas, no red
            }

            var cassiopeia = Sky.Figures.Single(f => f.Name == "Cassiopeia");
            var chart = Sky.FigureIcon(64, cassiopeia);
            var s1 = cassiopeia.Stars[1];                                          // the orange star
            // Maps the star's unit position into a 12% margin: 0.12 + pos * 0.76 spans 0.12 to
            // 0.88 of the side. A star at 0.5 therefore lands on pixel (int)(0.5 * 64) = 32.
            var at = chart[(int)((0.12f + s1.X * 0.76f) * 64), (int)((0.12f + s1.Y * 0.76f) * 64)];
            Assert.True(at.R > at.B && at.Luma > 0.5f);
            Assert.True(chart[32, 60].B > chart[32, 60].R);                        // dark blue ground elsewhere

            var icons = new[]
            {
                Sky.WaterfallIcon(64, Col.Hex("8FD8FF"), Col.Hex("3A4CFF")), Sky.SupernovaIcon(64, Col.Hex("FF9AC0")),
                Sky.MeteorIcon(64, true, Col.Hex("FFF1C0"), Col.Hex("FF8A2A")), Sky.MeteorIcon(64, false, Col.Hex("FFF1C0"), Col.Hex("FF8A2A")),
                Sky.EinsteinRingIcon(64), Sky.QuasarIcon(64), Sky.AsteroidFieldIcon(64),
            };
            foreach (var icon in icons)
            {
                // More than 204 pixels (4096 / 20, integer division) must be over half opaque, and
                // both opposite corners must stay clear.
                Assert.True(icon.Px.Count(p => p.A > 0.5f) > 64 * 64 / 20);
                Assert.True(icon[0, 0].A < 0.05f && icon[63, 63].A < 0.05f);
            }
        }

        [Fact]
        public void SkyData_CarriesTheFirstReleaseIds()
        {
            // Skip(1) drops each catalogue's first entry. The remaining names, slugged and sorted,
            // must equal these ids exactly, so renaming an entry changes its id.
            Assert.Equal(new[] { "emberred", "emerald", "gold", "iceblue", "rose", "violet" },
                Sky.StarColors.Skip(1).Select(c => Slug(c.Item1)).OrderBy(s => s));
            Assert.Equal(new[] { "amber_gold", "crimson_orange", "emerald_aqua", "teal_blue" },
                Sky.NebulaPalettes.Skip(1).Select(p => Slug(p.Name)).OrderBy(s => s));
            Assert.Equal(new[] { "bigdipper", "cassiopeia", "cygnus", "leo", "lyra", "scorpius", "southerncross" },
                Sky.Figures.Skip(1).Select(f => Slug(f.Name)).OrderBy(s => s));
            // Walks every figure, including the first one skipped above, and requires each line
            // index to point into that figure's own Stars array.
            foreach (var f in Sky.Figures)
                Assert.All(f.Lines, i => Assert.InRange(i, 0, f.Stars.Length - 1));
        }

        [Fact]
        public void AccretionDisk_VoidFlagTurnsTheOrangeDiskViolet()
        {
            // Both measures average only pixels with alpha over 0.3. Average throws on an empty
            // set, so a disk with no such pixel fails the test.
            float Warmth(Image img) => img.Px.Where(p => p.A > 0.3f).Average(p => p.R - p.B);
            float GreenToBlue(Image img) => img.Px.Where(p => p.A > 0.3f).Average(p => p.B - p.G);
            var plain = Shapes.AccretionDisk(32, 32, 31);
            // The optional fourth argument is the void flag. The plain disk must lean red and
            // green over blue, and the void disk must lean blue over green.
            var hole = Shapes.AccretionDisk(32, 32, 31, true);
            Assert.True(Warmth(plain) > 0.2f);
            Assert.True(GreenToBlue(hole) > 0.1f && GreenToBlue(plain) < 0f);
        }
    }
}
