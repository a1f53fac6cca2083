/*
 * Renders procedural sky layers by mapping every view direction to a colour with alpha, then
 * painting those colours into dome images. PaintDome turns each pixel into a direction through
 * SkyDomePainter.DomeDir and calls a per-direction shader (Atmosphere, Cloud, Planetary or Biome)
 * on rows in parallel. PaintAtmosphere and PaintBiome then add stars in a second, sequential pass.
 * Biome builds on the other shaders: it tests the direction against a noise ridge from RidgeAt,
 * shades ground below it, and otherwise layers Atmosphere, then Cloud, then horizon haze, forcing
 * the result opaque. The static preset tables feed these functions, and IconImage picks presets by
 * kind and position to draw small round previews.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlviLin.Procedural
{
    /// <summary>
    /// All state is static: preset tables plus pure per-direction functions. This lets PaintDome
    /// call the shaders from many threads at once without any setup call.
    /// </summary>
    public static class SkyLayers
    {
        /// <summary>
        /// Cloud switches on this value. Puffy and Billow share its default branch and differ only
        /// in warp strength, 1.3 versus 2.2.
        /// </summary>
        public enum CloudForm { Puffy, Wispy, Ripple, Fog, Veil, Streak, Billow, Lenticular, Mammatus, Thunderhead }
        /// <summary>
        /// Cloud and Rainbow read these fields and never write them, so one instance can be shared
        /// by several layers and threads.
        /// </summary>
        public sealed class CloudStyle
        {
            public string Id;
            public string Name;
            public CloudForm Form;
            /// <summary>
            /// Lit is the colour of thin, low-tone cloud and Shade the colour of dense cloud. Rim
            /// is added on top where coverage is small, which brightens the edges.
            /// </summary>
            public Col Lit, Shade, Rim;
            /// <summary>
            /// Cover moves the density threshold down as it grows, so 0.3 leaves a threshold near
            /// 0.7 and 0.75 one near 0.25. Scale multiplies the direction before 3D noise, so
            /// larger values give smaller features. Opacity scales the final alpha.
            /// </summary>
            public float Cover = 0.5f, Scale = 3f, Opacity = 0.5f;
            /// <summary>
            /// Bow makes Cloud composite a Rainbow behind the cloud body, even in directions with
            /// no cloud.
            /// </summary>
            public bool Bow;
            /// <summary>
            /// DoubleBow adds a second, weaker band 50 to 55 degrees from the bow centre, with its
            /// colour order reversed.
            /// </summary>
            public bool DoubleBow;
            /// <summary>
            /// BowAz and BowEl are degrees passed to Dir, and give the direction the bows circle
            /// around. BowStrength scales the alpha of every bow band.
            /// </summary>
            public float BowAz = 30f, BowEl = -18f, BowStrength = 0.6f;
            /// <summary>
            /// Iridescent replaces the shaded body colour with noise-bent hue stripes from Hsv,
            /// keeping its brightness.
            /// </summary>
            public bool Iridescent;
            /// <summary>
            /// Each branch of Cloud adds small offsets to Seed for its separate noise fields, so
            /// nearby seeds still give unrelated patterns.
            /// </summary>
            public int Seed = 1;
        }

        /// <summary>
        /// IconImage with kind 2 indexes this array by position, so reordering entries changes
        /// which icon a caller gets for an index.
        /// </summary>
        public static readonly CloudStyle[] Clouds = new CloudStyle[]
        {
            new CloudStyle { Id="fair", Name="Fair Weather", Form=CloudForm.Puffy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("9AA6BC"), Rim=Col.Hex("FFFFFF"), Cover=0.42f, Scale=3.2f, Seed=3 },
            new CloudStyle { Id="cirrus", Name="Cirrus", Form=CloudForm.Wispy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("C8D4E8"), Rim=Col.Hex("FFFFFF"), Cover=0.45f, Scale=2.4f, Opacity=0.45f, Seed=5 },
            new CloudStyle { Id="storm", Name="Storm Clouds", Form=CloudForm.Billow, Lit=Col.Hex("8A8E98"), Shade=Col.Hex("2A2C34"), Rim=Col.Hex("B8BCC8"), Cover=0.75f, Scale=2.2f, Opacity=0.6f, Seed=7 },
            new CloudStyle { Id="sunset", Name="Sunset Clouds", Form=CloudForm.Puffy, Lit=Col.Hex("FFB070"), Shade=Col.Hex("7A3A6A"), Rim=Col.Hex("FFE0A0"), Cover=0.5f, Scale=2.8f, Seed=11 },
            new CloudStyle { Id="fog", Name="Fog Bank", Form=CloudForm.Fog, Lit=Col.Hex("E8ECF0"), Shade=Col.Hex("A8B0BC"), Rim=Col.Hex("FFFFFF"), Cover=0.6f, Scale=2f, Opacity=0.55f, Seed=13 },
            new CloudStyle { Id="mackerel", Name="Mackerel Sky", Form=CloudForm.Ripple, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("B0BCD0"), Rim=Col.Hex("FFFFFF"), Cover=0.5f, Scale=3f, Seed=17 },
            new CloudStyle { Id="rain", Name="Rain Veil", Form=CloudForm.Streak, Lit=Col.Hex("B8C0CC"), Shade=Col.Hex("5A6270"), Rim=Col.Hex("D0D8E0"), Cover=0.6f, Scale=2.4f, Opacity=0.5f, Seed=19 },
            new CloudStyle { Id="aurora", Name="Aurora Veil", Form=CloudForm.Veil, Lit=Col.Hex("70FFB0"), Shade=Col.Hex("2A8A6A"), Rim=Col.Hex("C090FF"), Cover=0.5f, Scale=2f, Opacity=0.55f, Seed=23 },
            new CloudStyle { Id="nebula", Name="Nebula Clouds", Form=CloudForm.Billow, Lit=Col.Hex("E890FF"), Shade=Col.Hex("3A2A8A"), Rim=Col.Hex("90F0FF"), Cover=0.5f, Scale=2.4f, Opacity=0.5f, Seed=29 },
            new CloudStyle { Id="golden", Name="Golden Hour", Form=CloudForm.Wispy, Lit=Col.Hex("FFD890"), Shade=Col.Hex("B07040"), Rim=Col.Hex("FFF0C0"), Cover=0.42f, Scale=2.6f, Opacity=0.45f, Seed=31 },

            new CloudStyle { Id="rainbow", Name="Rainbow Clouds", Form=CloudForm.Puffy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("B8B0D0"), Rim=Col.Hex("FFFFFF"), Cover=0.48f, Scale=2.8f, Opacity=0.6f, Seed=37, Iridescent=true },
            new CloudStyle { Id="rainbowarc", Name="Rainbow", Form=CloudForm.Puffy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("A8B4C8"), Rim=Col.Hex("FFFFFF"), Cover=0.3f, Scale=3.2f, Opacity=0.45f, Seed=71, Bow=true },
            new CloudStyle { Id="prism", Name="Prism Wisps", Form=CloudForm.Wispy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("C0C8E8"), Rim=Col.Hex("FFFFFF"), Cover=0.4f, Scale=2.4f, Opacity=0.45f, Seed=73, Iridescent=true },
            new CloudStyle { Id="doublerainbow", Name="Double Rainbow", Form=CloudForm.Puffy, Lit=Col.Hex("E8ECF2"), Shade=Col.Hex("7A8494"), Rim=Col.Hex("FFFFFF"), Cover=0.36f, Scale=2.8f, Opacity=0.5f, Seed=41, Bow=true, DoubleBow=true, BowAz=200f, BowEl=-12f, BowStrength=0.7f },
            new CloudStyle { Id="cottoncandy", Name="Cotton Candy", Form=CloudForm.Puffy, Lit=Col.Hex("FFC8E8"), Shade=Col.Hex("8AA0E8"), Rim=Col.Hex("FFF0FA"), Cover=0.5f, Scale=2.6f, Opacity=0.55f, Seed=43 },

            new CloudStyle { Id="lenticular", Name="Lenticular", Form=CloudForm.Lenticular, Lit=Col.Hex("FFF4F0"), Shade=Col.Hex("B8A8C8"), Rim=Col.Hex("FFE8D8"), Cover=0.5f, Scale=3f, Opacity=0.6f, Seed=47 },
            new CloudStyle { Id="mammatus", Name="Mammatus", Form=CloudForm.Mammatus, Lit=Col.Hex("F0C890"), Shade=Col.Hex("6A5048"), Rim=Col.Hex("FFE0B0"), Cover=0.6f, Scale=3f, Opacity=0.6f, Seed=53 },
            new CloudStyle { Id="thunderhead", Name="Thunderhead", Form=CloudForm.Thunderhead, Lit=Col.Hex("F4F0EC"), Shade=Col.Hex("4A4E5C"), Rim=Col.Hex("FFF8E8"), Cover=0.6f, Scale=3f, Opacity=0.65f, Seed=59 },
            new CloudStyle { Id="noctilucent", Name="Noctilucent", Form=CloudForm.Wispy, Lit=Col.Hex("9AE8FF"), Shade=Col.Hex("3A6AB0"), Rim=Col.Hex("D0FAFF"), Cover=0.4f, Scale=2.4f, Opacity=0.45f, Seed=61 },
            new CloudStyle { Id="ash", Name="Ash Clouds", Form=CloudForm.Billow, Lit=Col.Hex("6A5A54"), Shade=Col.Hex("22181A"), Rim=Col.Hex("FF7A3A"), Cover=0.62f, Scale=2.4f, Opacity=0.6f, Seed=67 },
        };

        /// <summary>
        /// Mutates the passed style in place and returns the same instance, so it can wrap an
        /// object initializer inside the Biomes table.
        /// </summary>
        static AtmosphereStyle Opaque(AtmosphereStyle s)
        {
            s.ZenithAlpha = 1f;
            s.HorizonAlpha = 1f;
            return s;
        }

        /// <summary>
        /// Returns the ground silhouette height, in degrees of elevation, for an azimuth in
        /// radians. Biome compares it directly against the elevation it computes in degrees.
        /// </summary>
        public static float RidgeAt(BiomeSky b, float az)
        {
            // Sampling noise on a circle of radius 1.5 makes the result continuous where the
            // azimuth wraps from pi to minus pi, so the silhouette shows no seam.
            float cx = M.Cos(az), cz = M.Sin(az);
            float macro = Noise.Fbm(new V3(cx * 1.5f, cz * 1.5f, b.Seed * 0.13f), b.Seed, 4, 2f, 0.5f);

            switch (b.Ridge)
            {
                case Ridge.Hills:
                    // The result moves around 0.8 of RidgeHeight when macro is 0.5. Meadows uses a
                    // RidgeHeight of 9, which gives about 7.2 degrees.
                    return b.RidgeHeight * (0.35f + 0.9f * macro);

                case Ridge.Flat:
                    // A narrower swing than Hills. With macro at 0.5 the factor is 0.7, so Plains
                    // at 3.5 sits near 2.45 degrees.
                    return b.RidgeHeight * (0.4f + 0.6f * macro);

                case Ridge.Sea:
                    // The sea horizon is a constant height; all its variation comes from the
                    // colour ramp in Biome.
                    return b.RidgeHeight;

                case Ridge.Forest:
                {
                    // The azimuth in turns is multiplied by 288 (48 times 6), so one full circle
                    // holds 288 tree teeth, and macro shifts their phase. Atan2 gives an azimuth
                    // in the range of about minus pi to pi, so seq runs from about minus 144 to
                    // 144.
                    float seq = az * 48f / 6.2831855f * 6f + macro * 3f;
                    // Subtracting Math.Floor keeps the fractional part in 0 to 1 for negative seq
                    // too, so the triangle wave is the same on both sides of azimuth zero.
                    seq = 1f - Math.Abs((seq - (float)Math.Floor(seq)) * 2 - 1);               // 0 at trough, 1 at peak
                    // Higher-frequency noise sets how tall each tooth is, so tooth heights differ
                    // around the circle.
                    float ht = 0.45f + 0.55f * Noise.Fbm(new V3(cx * 9f, cz * 9f, 3.3f), b.Seed + 1, 2, 2f, 0.5f);
                    // Squaring seq narrows each triangle into a pointed crown. The 0.35 macro term
                    // keeps a rolling base under the teeth.
                    return b.RidgeHeight * (0.35f * macro + 0.65f * seq * seq * ht);
                }

                case Ridge.Spires:
                {
                    // The sixth power leaves only the highest ridged values as narrow spikes: 0.9
                    // becomes about 0.53 and 0.5 becomes about 0.016.
                    float sharp = M.Pow(Noise.Ridged(new V3(cx * 12f, cz * 12f, 1.7f), b.Seed + 2, 2), 6f);
                    return b.RidgeHeight * (0.3f * macro + sharp);
                }

                case Ridge.Volcanic:
                {
                    float jag = Noise.Ridged(new V3(cx * 3f, cz * 3f, 2.1f), b.Seed + 3, 4);
                    // A Gaussian bump centred at azimuth 1.2 rad adds up to 9 degrees for a single
                    // cone. At 1.4 rad the exponent is 0.04/0.04, so the cone adds about 3.3
                    // degrees.
                    float cone = M.Exp(-((az - 1.2f) * (az - 1.2f)) / 0.04f);
                    return b.RidgeHeight * (0.35f * jag + 0.25f * macro) + 9f * cone;
                }

                default: // Peaks, Ice
                {
                    // Squaring the ridged noise sharpens its crests into peaks. Peaks and Ice both
                    // land in this branch.
                    float rr = Noise.Ridged(new V3(cx * 4f, cz * 4f, 0.9f), b.Seed + 3, 5);
                    float peaks = rr * rr;
                    return b.RidgeHeight * (0.25f + 0.85f * peaks + 0.2f * macro);
                }
            }
        }

        /// <summary>
        /// Returns an opaque colour for one direction: ground when the direction lies below the
        /// ridge, otherwise sky with optional clouds and haze. Stars are added later by PaintBiome,
        /// not here.
        /// </summary>
        public static Col Biome(V3 dir, BiomeSky b)
        {
            // Clamping Y to 0 to 1 makes every downward direction read as elevation 0. Such
            // directions fall under the ridge whenever RidgeAt returns more than 0.
            float el = M.Asin(M.Clamp01(dir.Y)) * 57.295776f;
            // The azimuth is in radians, as RidgeAt expects; it is not converted to degrees.
            float az = M.Atan2(dir.Z, dir.X);
            float ridge = RidgeAt(b, az);

            // This ground branch returns early, so no sky, cloud or haze reaches ground pixels.
            if (el < ridge)
            {
                // t rises across the top band of the ridge, which is max(0.6, ridge times 0.25)
                // degrees wide. For a 12-degree ridge, t climbs from elevation 9 to 12.
                float t = M.Smooth(ridge - Math.Max(0.6f, ridge * 0.25f), ridge, el);
                // The crest only moves 45 percent of the way toward RidgeTop; the branches below
                // may replace this colour.
                Col col = Col.Lerp(b.RidgeColor, b.RidgeTop, t * 0.45f);

                if (b.Ridge == Ridge.Peaks || b.Ridge == Ridge.Ice)
                {
                    // The snow line sits at 55 percent of RidgeHeight, moved up or down by noise
                    // sampled along azimuth and elevation. Mountain, with RidgeHeight 26, puts it
                    // around 14.3 degrees.
                    float snow = b.RidgeHeight * 0.55f + 3f * (Noise.Fbm(new V3(M.Cos(az) * 8f, el * 0.2f, M.Sin(az) * 8f), b.Seed + 7, 3, 2f, 0.5f) - 0.5f);
                    // cap blends over 1.6 degrees around the snow line, giving a soft edge to the
                    // snow.
                    float cap = M.Smooth(snow - 0.8f, snow + 0.8f, el);
                    // This overrides the earlier crest colour: the rock below the snow is
                    // RidgeColor with 15 percent haze mixed in.
                    col = Col.Lerp(Col.Lerp(b.RidgeColor, b.Haze, 0.15f), b.RidgeTop, cap);
                }
                else if (b.Ridge == Ridge.Volcanic)
                {
                    // The fourth power keeps the hot colour at the very crest: t of 0.5 gives a
                    // blend of only about 0.05.
                    col = Col.Lerp(b.RidgeColor, b.RidgeTop, M.Pow(t, 4f) * 0.8f);
                }
                else if (b.Ridge == Ridge.Sea)
                {
                    // The sea ramps over its whole height, from RidgeColor at elevation 0 to
                    // RidgeTop at the waterline.
                    col = Col.Lerp(b.RidgeColor, b.RidgeTop, M.Smooth(0f, ridge, el));
                }

                // Every ground type gets a final 25 percent pull toward Haze, which ties distant
                // land to the sky colour.
                col = Col.Lerp(col, b.Haze, 0.25f);
                return col.WithA(1f);
            }

            // Alpha is forced to 1, so the sky style's transparency never shows through here.
            Col sky = Atmosphere(dir, b.Sky).WithA(1f);

            if (b.Clouds != null)
            {
                Col cl = Cloud(dir, b.Clouds);
                // Cloud alpha is boosted by 1.2 and clamped, so cloud reaches full cover at an
                // alpha of about 0.83.
                sky = Col.Lerp(sky, cl.WithA(1f), M.Clamp01(cl.A * 1.2f));
            }

            // Here el is at least ridge, so haze is 1 at the silhouette and decays with a
            // 2.5-degree scale. At the ridge the blend is 50 percent; 2.5 degrees higher it is
            // about 18 percent.
            float haze = M.Exp(-(el - ridge) / 2.5f);
            return Col.Lerp(sky, b.Haze, haze * 0.5f).WithA(1f);
        }

        /// <summary>
        /// The ordering matters: the dome must be fully painted before StampStars runs, because
        /// StampStars reads pixels to decide where stars may go.
        /// </summary>
        public static Image PaintBiome(int w, int h, BiomeSky b)
        {
            Image img = PaintDome(w, h, dir => Biome(dir, b));
            // Brightness 0.9 is passed on to StampStars, which skips bright, opaque pixels.
            if (b.Sky.Stars > 0) StampStars(img, b.Sky.Stars, b.Seed, 0.9f);
            return img;
        }

        /// <summary>
        /// Converts degrees to a unit vector with Y up and azimuth turning from +X toward +Z. For
        /// example, (0, 0) gives (1, 0, 0) and elevation 90 gives (0, 1, 0).
        /// </summary>
        public static V3 Dir(float azDeg, float elDeg)
        {
            float az = azDeg * 0.017453292f, el = elDeg * 0.017453292f;
            return new V3(M.Cos(el) * M.Cos(az), M.Sin(el), M.Cos(el) * M.Sin(az));
        }

        /// <summary>
        /// Returns cloud colour with straight alpha, merged with any rainbow. Each branch sets d,
        /// the coverage that becomes alpha, and dens, the value that drives the shading tone.
        /// </summary>
        public static Col Cloud(V3 dir, CloudStyle s)
        {
            // latY is the clamped height of the direction. Several branches use it as a height
            // mask, and the final fade near the horizon uses it too.
            float latY = M.Clamp01(dir.Y);
            // p is the scaled direction used by the branches that sample 3D noise directly.
            V3 p = dir * s.Scale;
            float d, dens;

            switch (s.Form)
            {
                case CloudForm.Wispy:
                {
                    // Dividing by 1 plus Y projects the upper hemisphere onto a plane: the zenith
                    // maps to (0, 0) and the horizon to the unit circle. Patterns therefore lie
                    // flat overhead instead of pinching at the pole.
                    float tx = dir.X / (1 + dir.Y), tz = dir.Z / (1 + dir.Y);
                    // tz is scaled four times more than tx, so noise changes faster along tz and
                    // the strands stretch along tx.
                    V3 q = new V3(tx * s.Scale * 0.8f, tz * s.Scale * 3.2f, 0.37f);
                    // A low-frequency offset bends the strands. It is applied to both axes in the
                    // same 1:3 ratio as the stretch.
                    float shear = Noise.Fbm(new V3(tx * 1.5f, tz * 1.5f, 2.1f), s.Seed + 1, 3, 2f, 0.5f) - 0.5f;
                    q = q + new V3(shear * 0.8f, shear * 2.4f, 0f);
                    dens = 0.45f * Noise.Ridged(q, s.Seed, 4) + 0.55f * Noise.Fbm(q, s.Seed + 2, 5, 2f, 0.5f);
                    // The density window runs from 1 minus Cover to 1.2 minus Cover; with Cover
                    // 0.45 that is 0.55 to 0.75. A second, large-scale noise mask clears whole
                    // patches of sky.
                    d = M.Smooth(1 - s.Cover, 1.2f - s.Cover, dens)
                        * M.Smooth(0.25f, 0.6f, Noise.Fbm(new V3(tx * 1.2f, tz * 1.2f, 5.5f), s.Seed + 3, 3, 2f, 0.5f));
                    break;
                }

                case CloudForm.Ripple:
                {
                    float tx = dir.X / (1 + dir.Y), tz = dir.Z / (1 + dir.Y);
                    float warp = Noise.Fbm(new V3(tx * 2f, tz * 2f, 1.3f), s.Seed, 3, 2f, 0.5f) - 0.5f;
                    // Rows follow a sine of tz at frequency 46, and the warp bends them.
                    float ry = 0.5f + 0.5f * M.Sin((tz + warp * 0.25f) * 46f);
                    // Columns use frequency 64. Alternate rows, chosen by the sign of sin(tz times
                    // 46), are shifted by 0.034 (about 0.35 of a column cycle), which staggers the
                    // cells like bricks.
                    float rx = 0.5f + 0.5f * M.Sin((tx + warp * 0.15f + (M.Sin(tz * 46f) > 0 ? 0.034f : 0)) * 64f);
                    dens = ry * rx;
                    float macro = Noise.Fbm(new V3(tx * 2.5f, tz * 2.5f, 4.4f), s.Seed + 1, 4, 2f, 0.5f);
                    // The product of rows and columns is thresholded into cells. A patch mask from
                    // macro limits them to areas, and fine noise varies each cell's strength
                    // between 0.7 and 1 times.
                    d = M.Smooth(0.25f, 0.7f, dens)
                        * M.Smooth(0.45f, 0.62f, macro)
                        * (0.7f + 0.3f * Noise.Fbm(new V3(tx * 18f, tz * 18f, 0.5f), s.Seed + 2, 2, 2f, 0.5f));
                    break;
                }

                case CloudForm.Fog:
                {
                    // Y is stretched three times, so the fog noise varies faster vertically and
                    // forms horizontal layers.
                    dens = Noise.Fbm(new V3(p.X, p.Y * 3f, p.Z), s.Seed, 5, 2f, 0.5f);
                    // The reversed edges give 1 near the horizon and 0 above latY 0.45. With Cover
                    // 0.6 the peak coverage factor is 0.84 times (0.55 + 0.6 times dens).
                    d = M.Smooth(0.45f, 0.02f, latY) * (0.55f + 0.6f * dens) * s.Cover * 1.4f;
                    break;
                }

                case CloudForm.Veil:
                {
                    float az = M.Atan2(dir.Z, dir.X);
                    // The fold noise is sampled on a circle of azimuth, so the curtains have no
                    // seam where the azimuth wraps.
                    float fold = Noise.Fbm(new V3(M.Cos(az) * 1.4f, M.Sin(az) * 1.4f, latY * 2f), s.Seed, 4, 2f, 0.5f);
                    // Four sine periods per circle are displaced by the folds, and the power of
                    // 2.5 narrows each curtain.
                    float curt = M.Pow(M.Clamp01(0.5f + 0.5f * M.Sin(az * 4f + fold * 8f)), 2.5f);
                    // The high azimuth frequency against the low latY frequency gives vertical ray
                    // streaks inside the curtains.
                    float rays = Noise.Fbm(new V3(M.Cos(az) * 9f, latY * 1.5f, M.Sin(az) * 9f), s.Seed + 3, 3, 2f, 0.5f);
                    dens = curt * (0.6f + 0.6f * rays);
                    // The veil rises from latY 0.1 to 0.4 and fades out above 0.55. Cover times
                    // 1.6 sets its strength.
                    d = dens * M.Smooth(0.1f, 0.4f, latY) * M.Smooth(1f, 0.55f, latY) * s.Cover * 1.6f;
                    break;
                }

                case CloudForm.Streak:
                {
                    float q = Noise.Fbm(p + new V3(5.2f, 1.3f, 2.8f), s.Seed + 1, 4, 2f, 0.5f) - 0.5f;
                    // Domain-warped noise for the cloud body above the rain; q offsets the
                    // sampling point to break up regular shapes.
                    float body = Noise.Fbm(p + new V3(q, -q, q) * 1.4f, s.Seed, 5, 2f, 0.5f);
                    float az = M.Atan2(dir.Z, dir.X);
                    // Radius 40 around the azimuth against a low height frequency gives thin
                    // vertical streaks that change little with height.
                    float sk = Noise.Fbm(new V3(M.Cos(az) * 40f, latY * 2f, M.Sin(az) * 40f), s.Seed + 4, 2, 2f, 0.5f);
                    float streaks = M.Smooth(0.45f, 0.62f, sk)
                        * M.Smooth(0.45f, 0.7f, Noise.Fbm(new V3(M.Cos(az) * 3f, 0.5f, M.Sin(az) * 3f), s.Seed + 5, 3, 2f, 0.5f));
                    dens = body;
                    // The cloud body only shows above latY 0.25, reaching full strength at 0.5.
                    float bodyD = M.Smooth(1 - s.Cover, 1.15f - s.Cover, body) * M.Smooth(0.25f, 0.5f, latY);
                    // Rain trails appear between latY 0.02 and 0.42, are full from 0.1 to 0.2, and
                    // are capped at 0.7.
                    float trail = streaks * M.Smooth(0.42f, 0.2f, latY) * M.Smooth(0.02f, 0.1f, latY) * 0.7f;
                    // Taking the maximum lets the body and the rain shafts each show where the
                    // other is absent, without adding up.
                    d = Math.Max(bodyD, trail);
                    break;
                }

                case CloudForm.Lenticular:
                {
                    float tx = dir.X / (1 + dir.Y), tz = dir.Z / (1 + dir.Y);
                    // The projected plane is cut into cells 0.42 wide, and each cell may hold one
                    // lens.
                    float best = 0f;
                    int wi = (int)Math.Floor(tx / 0.42f), wj = (int)Math.Floor(tz / 0.42f);
                    // The 3x3 cell search is enough because a lens centre sits at least 0.084 from
                    // its cell edge and has a semi-axis of at most 0.265, so a lens reaches at
                    // most 0.181 into a neighbour.
                    for (int di = -1; di <= 1; di++) for (int dj = -1; dj <= 1; dj++)
                    {
                        int i = wi + di, j = wj + dj;
                        // HashU gives fixed values in [0, 1) per cell, so each cell's lens keeps
                        // the same place, size and ripple phase on every call and thread.
                        float h0 = HashU(i, j, s.Seed), h1 = HashU(i, j, s.Seed + 1), h2 = HashU(i, j, s.Seed + 2);
                        // About Cover plus 0.15 of the cells keep a lens; with Cover 0.5, roughly
                        // 65 percent do.
                        if (h0 > s.Cover + 0.15f) continue;
                        float cx = (i + 0.2f + 0.6f * h1) * 0.42f, cz = (j + 0.2f + 0.6f * h2) * 0.42f;
                        // The semi-axis ranges from 0.16 to 0.265, and a lower h0 gives a smaller
                        // lens. The height is 30 percent of the semi-axis, which makes the lens
                        // flat.
                        float semi = 0.42f * (0.38f + 0.25f * h0);
                        float height = semi * 0.3f;
                        float rx = (tx - cx) / semi, rz = (tz - cz) / height;
                        // q is the squared elliptical radius; it falls below 1 only inside the
                        // lens.
                        float q = rx * rx + rz * rz;
                        if (q >= 1f) continue;
                        // A sine across the lens height gives stacked bands, and h1 shifts their
                        // phase per cell.
                        float ripple = 0.65f + 0.35f * M.Sin((tz - cz) / height * 7.5f + h1 * 6f);
                        // The lens is solid where q is up to 0.55 and fades to nothing at its rim.
                        float v = M.Smooth(1f, 0.55f, q) * ripple;
                        if (v > best) best = v;
                    }
                    d = best * (0.85f + 0.15f * Noise.Fbm(new V3(tx * 20f, tz * 20f, 0.4f), s.Seed + 3, 2, 2f, 0.5f));
                    // dens is built so that tone in the shared shading is best times 0.88 when
                    // clamped, which darkens lens centres.
                    dens = 1f - s.Cover + best * 0.4f;
                    break;
                }

                case CloudForm.Mammatus:
                {
                    float tx = dir.X / (1 + dir.Y), tz = dir.Z / (1 + dir.Y);
                    // Cells are 0.075 wide in the projected plane, each with one jittered point,
                    // forming a nearest-point pattern.
                    int qx = (int)Math.Floor(tx / 0.075f), qz = (int)Math.Floor(tz / 0.075f);
                    // 9 is a starting bound only: the direction's own cell point is always within
                    // a squared distance of 2 cell units, so minQ always ends below 9.
                    float minQ = 9f;
                    for (int di = -1; di <= 1; di++) for (int dj = -1; dj <= 1; dj++)
                    {
                        int i = qx + di, j = qz + dj;
                        float ox = (i + HashU(i, j, s.Seed)) * 0.075f;
                        float oz = (j + HashU(i, j, s.Seed + 1)) * 0.075f;
                        float rx = (tx - ox) / 0.075f, rz = (tz - oz) / 0.075f;
                        float q = rx * rx + rz * rz;
                        if (q < minQ) minQ = q;
                    }
                    // lobe falls to 0 at a distance of about 0.79 cells from the nearest point,
                    // because 1 minus 1.6 times 0.625 is 0.
                    float lobe = M.Pow(M.Clamp01(1 - minQ * 1.6f), 1f);
                    float lump = Noise.Fbm(new V3(tx * 2.2f, tz * 2.2f, 3.1f), s.Seed + 2, 4, 2f, 0.5f);
                    // The 0.35 base keeps gaps between lobes partly filled. A large-scale noise
                    // mask and a latY ramp from 0.2 to 0.45 limit where lobes appear.
                    d = (0.35f + 0.65f * M.Sqrt(lobe)) * M.Smooth(0.42f, 0.6f, lump) * M.Smooth(0.2f, 0.45f, latY);
                    // Lobe centres get low tone and the gaps get tone up to 0.99, so each lobe
                    // looks lit in its middle and dark in its creases.
                    dens = 1f - s.Cover + (1 - lobe) * 0.45f;
                    break;
                }

                case CloudForm.Thunderhead:
                {
                    float head = M.Clamp01(dir.Y);
                    // Shifts the azimuth so the tower is centred at 70 degrees, then wraps into
                    // minus 180 to 180. For example, minus 170 becomes minus 240; C# % keeps the
                    // sign, so adding 540 and wrapping gives 300, and subtracting 180 gives 120.
                    float az = (M.Atan2(dir.Z, dir.X) * 57.295776f - 70f) % 360f; az = (az + 540f) % 360f - 180f;
                    // The column widens with height, from 12 degrees at the horizon to 32 at the
                    // zenith.
                    float width = 12f + 20f * head;
                    float spread = M.Exp(-(az / width) * (az / width));
                    // The tower reaches latY 0.8 at its centre and drops lower toward its sides.
                    float top = 0.8f * spread;
                    float wob = Noise.Fbm(p * 1.4f + new V3(3.1f, 7.7f, 1.9f), s.Seed + 1, 4, 2f, 0.5f) - 0.5f;
                    float mass = Noise.Fbm(p * 1.6f + new V3(wob, wob * 0.5f, -wob) * 2.4f, s.Seed, 6, 2f, 0.5f);
                    dens = mass;
                    // The reversed edges fill everything below top, and the mass term roughens the
                    // outline.
                    float anvil = M.Smooth(top + 0.04f, top - 0.08f, head + (mass - 0.5f) * 0.12f);
                    float dist = M.Exp(-(az / 45f) * (az / 45f));
                    float bell = 0.02f + 0.06f * dist;
                    // A flat shelf near latY 0.7. It is about 0.08 thick at the centre and thins
                    // to 0.02 far away, and the dist mask keeps it within roughly 53 to 78 degrees
                    // of the tower.
                    float anv = M.Smooth(bell, bell * 0.4f, System.Math.Abs(head - 0.7f + (mass - 0.5f) * 0.05f))
                              * M.Smooth(0.05f, 0.25f, dist);
                    // Low cloud near the horizon, below latY 0.16, where the mass noise is high.
                    float higher = M.Smooth(0.16f, 0.04f, head) * M.Smooth(0.5f, 0.65f, mass);
                    d = Math.Max(Math.Max(anvil * M.Smooth(0.28f, 0.48f, mass), anv * 0.85f), higher);
                    break;
                }

                default: // Puffy, Billow
                {
                    // Warp strength is the only difference between Puffy and Billow.
                    float warp = s.Form == CloudForm.Billow ? 2.2f : 1.3f;
                    float wx = Noise.Fbm(p + new V3(5.2f, 1.3f, 2.8f), s.Seed + 1, 4, 2f, 0.5f) - 0.5f;
                    float wy = Noise.Fbm(p + new V3(1.7f, 9.2f, 4.1f), s.Seed + 2, 4, 2f, 0.5f) - 0.5f;
                    dens = Noise.Fbm(p + new V3(wx, wy, -wx) * warp, s.Seed, 6, 2f, 0.5f);
                    // The window is 1 minus Cover minus 0.05 up to 1.12 minus Cover; with Cover
                    // 0.42 that is 0.53 to 0.70.
                    d = M.Smooth(1 - s.Cover - 0.05f, 1.12f - s.Cover, dens);
                    break;
                }
            }

            // Every form fades out between latY 0.05 and the horizon, so no cloud appears below
            // it.
            d = M.Clamp01(d) * M.Smooth(0f, 0.05f, latY);

            Col bow = s.Bow ? Rainbow(dir, s) : new Col(0, 0, 0, 0);
            // With no cloud the bow alone is returned; this is transparent black when Bow is off.
            if (d <= 0.001f) return bow;

            // tone measures how far density passes the cover threshold. With Cover 0.5 and dens
            // 0.7, tone is 0.44.
            float tone = M.Clamp01((dens - (1f - s.Cover)) * 2.2f);
            // Up to 80 percent goes toward Shade by tone, plus up to 15 percent more toward the
            // horizon.
            Col col = Col.Lerp(s.Lit, s.Shade, tone * 0.8f + (1f - latY) * 0.15f);
            // The rim is strongest where coverage is thin. At d 0.2 it adds 0.8 cubed times 0.35,
            // about 0.18 of Rim.
            col = col + s.Rim * (M.Pow(1f - d, 3f) * 0.35f);

            if (s.Iridescent)
            {
                float q = dir.X / (1 + dir.Y), r = dir.Z / (1 + dir.Y);
                float bend = (Noise.Fbm(new V3(q * 1.6f, r * 1.6f, 7.3f), s.Seed + 9, 3, 2f, 0.5f) - 0.5f) * 0.9f;
                // Hue stripes run diagonally across the projected plane at 5.5 cycles per unit,
                // bent by noise.
                float phase = (q * 0.8f + r * 0.6f) * 5.5f + bend;
                float hue = phase - (float)Math.Floor(phase);
                // The stripe keeps the mean brightness of the shaded colour, so density shading
                // still shows through the hue.
                float light = (col.R + col.G + col.B) / 3f;
                Col prism = Hsv(hue, 0.68f, 1f);
                Col washed = Col.Hex("FFFFFF");
                // Very bright areas wash up to 35 percent toward white. The prism colour is scaled
                // by 0.45 plus 0.7 times the brightness.
                col = Col.Lerp(prism, washed, M.Smooth(0.9f, 1.15f, light) * 0.35f) * (0.45f + 0.7f * light);
            }

            float bodyA = M.Clamp01(d * s.Opacity * 1.3f);
            if (bow.A <= 0f) return col.WithA(bodyA);
            // Standard over compositing with the cloud in front of the bow. For example, body
            // alpha 0.5 over bow alpha 0.4 gives 0.7.
            float outA = bodyA + bow.A * (1f - bodyA);
            // Dividing by the combined alpha returns straight, unpremultiplied colour, matching
            // the other outputs. The 1e-4 floor prevents division by zero.
            Col outC = (col * bodyA + bow * (bow.A * (1f - bodyA))) * (1f / Math.Max(outA, 1e-4f));
            return outC.WithA(outA);
        }

        /// <summary>
        /// Returns a bow colour with alpha based on the angle between the direction and the bow
        /// centre from BowAz and BowEl.
        /// </summary>
        static Col Rainbow(V3 dir, CloudStyle s)
        {
            V3 sun = Dir(s.BowAz, s.BowEl);
            // The dot product is clamped so that rounding cannot push Acos outside its domain.
            float ang = M.Acos(M.Clamp(V3.Dot(dir, sun), -1f, 1f)) * 57.295776f;
            float horizon = M.Clamp01(dir.Y);
            // Bows fade in over latY 0 to 0.08, so they end at the horizon.
            float seat = M.Smooth(0f, 0.08f, horizon);

            Col col = new Col(0, 0, 0, 0);
            float bowA = 0f;

            // The primary band spans 39 to 43.5 degrees; for example, 41.25 degrees gives dev 0.5.
            float dev = (ang - 39f) / 4.5f;
            if (dev > -0.1f && dev < 1.1f)
            {
                // Soft edges extend 0.1 beyond each end of the band, and the band colour runs from
                // Spectrum's first stop to its last.
                float band = M.Smooth(-0.1f, 0.12f, dev) * M.Smooth(1.1f, 0.88f, dev);
                col = Spectrum(M.Clamp01(dev));
                bowA = band * s.BowStrength;
            }
            else if (ang < 38.6f)
            {
                col = Col.Hex("F4F4FF");
                // Inside the primary, a faint brightening grows from 28 to 38.5 degrees, reaching
                // at most 6 percent of BowStrength.
                bowA = 0.06f * s.BowStrength * M.Smooth(28f, 38.5f, ang);
            }

            if (s.DoubleBow)
            {
                // The secondary band spans 50 to 55 degrees. Its dev2 runs from 1 down to 0, which
                // reverses the colour order; 52.5 degrees gives 0.5.
                float dev2 = 1f - (ang - 50f) / 5f;
                if (dev2 > -0.1f && dev2 < 1.1f)
                {
                    float band2 = M.Smooth(-0.1f, 0.15f, dev2) * M.Smooth(1.1f, 0.85f, dev2) * s.BowStrength * 0.4f;
                    // Where bands overlap, the stronger one replaces the other; they are not
                    // blended.
                    if (band2 > bowA)
                    {
                        col = Spectrum(M.Clamp01(dev2));
                        bowA = band2;
                    }
                }
            }

            return col.WithA(bowA * seat);
        }

        /// <summary>
        /// Converts hue, saturation and value to opaque RGB. The hue is wrapped into [0, 1), so any
        /// real value is accepted.
        /// </summary>
        static Col Hsv(float h, float s, float v)
        {
            float hh = (h - (float)Math.Floor(h)) * 6f;
            int i = (int)hh;
            float f = hh - i;
            float p = v * (1 - s), q2 = v * (1 - s * f), t = v * (1 - s * (1 - f));
            // Each of six sectors arranges v, p, q2 and t differently; sector 5 falls through to
            // the default.
            switch (i % 6)
            {
                case 0: return new Col(v, t, p, 1);
                case 1: return new Col(q2, v, p, 1);
                case 2: return new Col(p, v, t, 1);
                case 3: return new Col(p, q2, v, 1);
                case 4: return new Col(t, p, v, 1);
                default: return new Col(v, p, q2, 1);
            }
        }

        /// <summary>
        /// Piecewise-linear ramp through six stops for t in 0 to 1. For example, t 0.5 gives f 2.5,
        /// halfway between stops 2 and 3.
        /// </summary>
        static Col Spectrum(float t)
        {
            Col[] stops = new Col[]
            {
                Col.Hex("A070FF"), Col.Hex("5A8CFF"), Col.Hex("60D880"),
                Col.Hex("FFF070"), Col.Hex("FFA040"), Col.Hex("FF4A3A"),
            };
            float f = t * (stops.Length - 1);
            // Capping i at 4 makes t equal to 1 land exactly on the last stop instead of reading
            // past the array.
            int i = Math.Min(stops.Length - 2, (int)f);
            return Col.Lerp(stops[i], stops[i + 1], f - i);
        }

        /// <summary>
        /// Integer hash of a cell and a seed, mapped to [0, 1) with 24-bit resolution. Equal inputs
        /// always give equal outputs, so per-cell features stay fixed.
        /// </summary>
        static float HashU(int x, int z, int seed)
        {
            int h = x * 73856093 ^ z * 19349663 ^ seed * 83492791;
            unchecked
            {
                // Shifting through uint gives a logical shift, so the sign bit does not smear into
                // the mixed bits.
                h = (h ^ (int)((uint)h >> 13)) * 1540483477;
                h ^= (int)((uint)h >> 15);
            }
            // The low 24 bits divided by 2 to the 24th give at most 16777215/16777216, so the
            // result never reaches 1.
            return (h & 0xFFFFFF) / 16777216f;
        }

        /// <summary>
        /// Builds the sky from additive layers on a vertical gradient, raising alpha as each layer
        /// adds light. An eclipse disc or a moon disc returns early and skips every later layer.
        /// </summary>
        public static Col Atmosphere(V3 dir, AtmosphereStyle s)
        {
            float y = M.Clamp01(dir.Y);
            // The square root moves the gradient faster near the horizon: y of 0.25 is already
            // halfway.
            float t = M.Pow(y, 0.5f);

            Col grad = Col.Lerp(s.Horizon, s.Zenith, t);
            float alpha = M.Lerp(s.HorizonAlpha, s.ZenithAlpha, t);

            if (s.GlowAmount > 0f)
            {
                V3 sg = Dir(s.SunAz, 0f);
                // sunAlign is 1 facing the sun's azimuth and 0 opposite it. When SunEl is at the
                // no-sun value of minus 1, a fixed 0.7 is used instead.
                float sunAlign = s.SunEl > -1f ? 0.5f + 0.5f * V3.Dot(new V3(dir.X, 0, dir.Z).Normalized, new V3(sg.X, 0, sg.Z)) : 0.7f;
                // The fourth power keeps the glow low: at y 0.5 it is already down to 1/16 of
                // GlowAmount times the alignment factor.
                float glow = M.Pow(1f - y, 4f) * s.GlowAmount * (0.4f + 0.6f * sunAlign);
                grad = grad + s.Glow * glow;
                alpha = Math.Max(alpha, glow);
            }

            if (s.Aurora)
            {
                float az = M.Atan2(dir.Z, dir.X);
                // Curtain noise is sampled on an azimuth circle, so there is no seam where the
                // azimuth wraps.
                float curt = Noise.Fbm(new V3(M.Cos(az) * 1.5f, M.Sin(az) * 1.5f, y * 2f), s.Seed, 4, 2f, 0.5f);
                float heightMask = M.Smooth(0.15f, 0.5f, y) * M.Smooth(0.95f, 0.6f, y);
                // Five curtains per circle, displaced by noise and sharpened by a cube. The height
                // mask holds them between latY 0.15 and 0.95.
                float curtains = M.Pow(M.Clamp01(0.5f + 0.5f * M.Sin(az * 5f + curt * 9f)), 3f) * heightMask;
                Col au = Col.Lerp(Col.Hex("3CFF9A"), Col.Hex("A06AFF"), M.Smooth(0.35f, 0.85f, y));
                grad = grad + au * (curtains * 0.9f);
                alpha = Math.Max(alpha, curtains * 0.8f);
            }

            if (s.MilkyWay)
            {
                V3 axis = new V3(0.25f, 0.35f, 1f).Normalized;
                float dist = V3.Dot(dir, axis);
                // The band is a Gaussian around the great circle perpendicular to the axis. At a
                // dot product of 0.2 it falls to about 0.37.
                float band = M.Exp(-(dist / 0.2f) * (dist / 0.2f));
                float dust = Noise.Fbm(dir * 6f, s.Seed + 40, 5, 2f, 0.5f);
                float mil = band * (0.4f + 0.9f * dust);
                grad = grad + Col.Lerp(Col.Hex("6A70A8"), Col.Hex("FFE2C0"), dust) * (mil * 0.6f);
                alpha = Math.Max(alpha, mil * 0.7f);
            }

            // minus 1 means no sun. Any larger SunEl places a sun, even slightly below the
            // horizon.
            if (s.SunEl > -1f)
            {
                V3 sun = Dir(s.SunAz, s.SunEl);
                float ang = M.Acos(V3.Dot(dir, sun)) * 57.295776f;
                if (s.Eclipse)
                {
                    // ring is a Gaussian 0.35 degrees wide around the disc edge. corona decays
                    // with a 4-degree scale outside the edge only.
                    float ring = M.Exp(-(ang - s.SunSize) / 0.35f * ((ang - s.SunSize) / 0.35f));
                    float corona = M.Exp(-(ang - s.SunSize) / 4f) * (ang > s.SunSize ? 1f : 0f);
                    // The eclipse disc returns opaque, near-black colour at once, so no moon or
                    // other layer can draw over it.
                    if (ang < s.SunSize) { Col ec = Col.Hex("020204"); return ec.WithA(1f); }
                    grad = grad + Col.Hex("FFF0D8") * (ring * 1.6f) + Col.Hex("FFC8A0") * (corona * 0.7f);
                    alpha = Math.Max(alpha, Math.Max(ring, corona * 0.8f));
                }
                else
                {
                    // The reversed edges give a full disc inside 0.85 of SunSize, fading to 0 at
                    // SunSize.
                    float disc = M.Smooth(s.SunSize, s.SunSize * 0.85f, ang);
                    // The halo decays with a scale of four times SunSize; at 2.2 that is 8.8
                    // degrees.
                    float halo = M.Exp(-ang / (s.SunSize * 4f));
                    // Inside the disc the colour becomes SunColor times 1.4, so channels may go
                    // above 1; only alpha is clamped later.
                    grad = Col.Lerp(grad + s.SunColor * (halo * 0.6f), s.SunColor * 1.4f, disc);
                    alpha = Math.Max(alpha, Math.Max(disc, halo * 0.6f));
                }
            }

            if (s.Moon)
            {
                V3 md = Dir(s.MoonAz, s.MoonEl);
                float ang = M.Acos(V3.Dot(dir, md)) * 57.295776f;
                float halo = M.Exp(-ang / (s.MoonSize * 2.5f)) * 0.5f;
                if (ang < s.MoonSize)
                {
                    float n = Noise.Fbm(dir * 60f, s.Seed + 9, 4, 2f, 0.5f);
                    // Brightness follows a sphere's height profile: 1 at the moon's centre and 0
                    // at its edge, mapped to a factor from 0.75 to 1.
                    float phase = M.Sqrt(1f - ang / s.MoonSize * (ang / s.MoonSize));
                    Col mc = Col.Lerp(Col.Hex("C8C8D0"), Col.Hex("F4F4F0"), M.Smooth(0.35f, 0.65f, n)) * (0.75f + 0.25f * phase) * s.MoonTint;
                    // The moon disc returns opaque at once, covering every earlier layer.
                    return mc.WithA(1f);
                }
                // The halo peaks at 0.5 at the moon's edge and decays with a scale of 2.5 times
                // MoonSize.
                grad = grad + Col.Hex("A8B8E0") * s.MoonTint * halo;
                alpha = Math.Max(alpha, halo);
            }

            // Only alpha is clamped; colour channels keep any value above 1 from added light.
            grad = grad.WithA(M.Clamp01(alpha));
            return grad;
        }

        /// <summary>
        /// Paints every body for one direction. body reports whether any planet disc, not just a
        /// ring, was hit.
        /// </summary>
        public static Col Planetary(V3 dir, PlanetaryStyle s, out bool body)
        {
            body = false;
            Col col = new Col(0, 0, 0, 0);
            V3 light = Dir(s.LightAz, s.LightEl);

            // Sorting a copy leaves the style's Bodies array untouched. Equal sizes have no fixed
            // order, because List.Sort is unstable.
            var order = new List<Body>(s.Bodies);
            // Smallest first: a disc hit overwrites the colour, so larger bodies painted later
            // cover smaller ones where they overlap.
            order.Sort((x, y) => x.Size.CompareTo(y.Size));

            foreach (var bd in order)
            {
                if (ShadeBody(dir, bd, light, ref col)) body = true;
            }
            return col;
        }

        /// <summary>
        /// Shades one body for a direction, either overwriting c with the lit disc or blending ring
        /// light over c. It returns true only for a disc hit.
        /// </summary>
        static bool ShadeBody(V3 dir, Body b, V3 light, ref Col c)
        {
            V3 center = Dir(b.Az, b.El);
            // t is a horizontal tangent at the body centre. For a centre near straight up the
            // cross product collapses, so the X axis is used instead.
            V3 t = Cross(new V3(0, 1, 0), center).Normalized;
            if (t.Length < 0.5f) t = new V3(1, 0, 0);
            V3 bt = Cross(center, t).Normalized;

            // Size is an angular radius in degrees. px and py are measured in those radii, so Size
            // 16 gives rad of about 0.276.
            float rad = M.Sin(b.Size * 0.017453292f);
            float px = V3.Dot(dir, t) / rad;
            float py = V3.Dot(dir, bt) / rad;
            float front = V3.Dot(dir, center);

            // Directions facing away from the centre are rejected; otherwise the projection would
            // repeat on the back of the sky.
            if (front <= 0f) return false;

            float tilt = b.RingTilt * 0.017453292f;
            float tx = px * M.Cos(tilt) + py * M.Sin(tilt);
            float ty = -px * M.Sin(tilt) + py * M.Cos(tilt);
            // The ring plane is rotated by RingTilt and squashed to 0.28 vertically, so ringR is
            // an elliptical radius in body radii.
            float ringR = M.Sqrt(tx * tx + ty / 0.28f * (ty / 0.28f));

            // The ring occupies 1.35 to 2.3 body radii.
            bool hasRing = b.Ring && ringR > 1.35f && ringR < 2.3f;
            float ringA = 0f;
            Col rc = default;
            if (hasRing)
            {
                // Noise driven only by ringR gives concentric bands of grain.
                float grain = Noise.Fbm(new V3(ringR * 9f, 0.3f, 0.7f), b.Seed + 5, 3, 2f, 0.5f);
                float edge = M.Smooth(1.35f, 1.45f, ringR) * M.Smooth(2.3f, 2.15f, ringR);
                ringA = edge * (0.45f + 0.55f * grain);
                // A narrow gap from 1.75 to 1.82 radii is dimmed to 15 percent.
                ringA = ringA * (ringR > 1.75f && ringR < 1.82f ? 0.15f : 1f);
                rc = Col.Lerp(b.A, b.B, grain * 0.6f) * 0.9f;
            }

            float r2 = px * px + py * py;
            if (r2 < 1f)
            {
                // front2 is the height of a unit sphere over the disc point, so n is that point's
                // surface normal.
                float front2 = M.Sqrt(1f - r2);
                V3 n = (t * px + bt * py + center * front2).Normalized;

                // The 1.1 scale and 0.08 offset place the terminator slightly past 90 degrees from
                // the light.
                float day = M.Clamp01(V3.Dot(n, light) * 1.1f + 0.08f);

                Col surf;
                V3 p = n * 3f;
                switch (b.Kind)
                {
                    case BodyKind.Gas:
                    {
                        float warp = Noise.Fbm(p, b.Seed, 6, 2f, 0.5f);
                        // Bands follow py, the disc's local vertical, and noise bends them.
                        float band = py + warp * 0.25f;
                        float cell = 0.5f + 0.5f * M.Sin(band * 14f + Noise.Fbm(p * 2f, b.Seed + 1, 5, 2f, 0.5f) * 3f);
                        float mix = Noise.Fbm(p * 6f, b.Seed + 2, 3, 2f, 0.5f);
                        surf = Col.Lerp(b.A, b.B, M.Clamp01(cell + (mix - 0.5f) * 0.35f));
                        break;
                    }
                    case BodyKind.Ice:
                    {
                        float frost = Noise.Fbm(p * 2f, b.Seed, 7, 2f, 0.5f);
                        surf = Col.Lerp(b.B, b.A, M.Smooth(0.3f, 0.7f, frost));
                        float crack = Noise.Ridged(p * 5f, b.Seed + 4, 4);
                        surf = Col.Lerp(surf, b.A * 1.15f, M.Smooth(0.8f, 0.92f, crack) * 0.5f);
                        break;
                    }
                    case BodyKind.Lava:
                    {
                        float fissure = Noise.Ridged(p * 2f, b.Seed, 7);
                        surf = Col.Lerp(b.B, b.A, M.Smooth(0.75f, 0.95f, fissure));
                        // Bright fissures raise day, so they glow on the night side as well.
                        day = Math.Max(day, M.Smooth(0.8f, 0.95f, fissure));
                        break;
                    }
                    case BodyKind.Ocean:
                    {
                        float land = Noise.Fbm(p, b.Seed, 8, 2f, 0.5f);
                        float cloud = Noise.Fbm(p * 1.6f + new V3(4, 2, 1), b.Seed + 3, 7, 2f, 0.5f);
                        // The narrow 0.52 to 0.56 window gives sharp coastlines, and land uses one
                        // fixed colour.
                        surf = Col.Lerp(b.A, Col.Hex("5A8A3A"), M.Smooth(0.52f, 0.56f, land));
                        surf = Col.Lerp(surf, b.B, M.Smooth(0.55f, 0.7f, cloud));
                        break;
                    }
                    default:
                    {
                        // The default branch shades Rocky bodies.
                        float crater = Noise.Ridged(p * 2.5f, b.Seed, 6);
                        surf = Col.Lerp(b.A, b.B, M.Smooth(0.6f, 0.9f, crater) * 0.7f + Noise.Fbm(p, b.Seed + 1, 6, 2f, 0.5f) * 0.3f);
                        break;
                    }
                }

                // The 0.04 term keeps the night side from going fully black.
                Col lit = surf * (0.04f + day);
                if (b.Kind == BodyKind.Gas || b.Kind == BodyKind.Ocean)
                {
                    // A limb sheen grows toward the disc edge as the cube of 1 minus front2, and
                    // only on the lit side.
                    float spec = M.Pow(1f - front2, 3f) * 0.5f * M.Clamp01(V3.Dot(n, light) + 0.3f);
                    lit = lit + Col.Lerp(b.A, Col.Hex("A0C8FF"), 0.5f) * spec;
                }

                // Over the disc the ring is drawn only where py is below 0; the upper arc is
                // hidden by the body.
                if (hasRing && py < 0f)
                {
                    lit = Col.Lerp(lit, rc * (0.3f + 0.7f * M.Clamp01(V3.Dot(center, light) + 0.5f)), ringA);
                }

                // The lit disc replaces c entirely, with no blending against bodies painted
                // earlier.
                c = lit;
                return true;
            }

            if (hasRing)
            {
                // Outside the disc the ring blends over whatever c already holds, so rings show
                // over smaller bodies and empty sky.
                c = Col.Lerp(c, rc * (0.3f + 0.7f * M.Clamp01(V3.Dot(center, light) + 0.5f)), ringA);
            }
            return false;
        }

        /// <summary>
        /// Right-handed cross product of a and b.
        /// </summary>
        static V3 Cross(V3 a, V3 b) => new V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>
        /// Draws a round fisheye preview: kind 0 uses Planetaries, 1 uses Skies, and any other kind
        /// uses Clouds, each indexed by position. Pixels outside the circle are transparent.
        /// </summary>
        public static Image IconImage(int kind, int index, int size)
        {
            Image img = new Image(size, size);
            // The seed depends only on kind and index, so the same icon gets the same sparkles
            // every time.
            var rnd = new Random(kind * 100 + index);

            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    float nx = (px + 0.5f) / size * 2 - 1, ny = (py + 0.5f) / size * 2 - 1;
                    float r = M.Sqrt(nx * nx + ny * ny);
                    if (r > 1f) { img[px, py] = new Col(0,0,0,0); continue; }

                    // The centre looks straight up and the rim sits at the horizon; for example, r
                    // 0.5 gives elevation 45.
                    float el = (1f - r) * 90f;
                    // The azimuth is rotated by 140 degrees so the preview faces a chosen side of
                    // the dome.
                    V3 dir = Dir(M.Atan2(ny, nx) * 57.295776f + 140f, el);

                    Col baseCol;
                    if (kind == 0)
                    {
                        bool body;
                        Col pc = Planetary(dir, Planetaries[index], out body);
                        Col space = Col.Lerp(Col.Hex("0A0A1C"), Col.Hex("020208"), 1f - r);
                        // The planet colour is laid over the space background by its own alpha.
                        baseCol = Col.Lerp(space, pc.WithA(1), M.Clamp01(pc.A));
                    }
                    else
                    {
                        Col sky = kind == 1 ? Col.Lerp(Col.Hex("0A0A1C"), Col.Hex("020208"), 1f - r)
                                            : Col.Lerp(Col.Hex("A8D0F4"), Col.Hex("3A78D8"), 1f - r);
                        Col cl = kind == 1 ? Atmosphere(dir, Skies[index])
                                           : Cloud(dir, Clouds[index]);
                        // Cloud icons get their alpha boosted by 1.4 to show more strongly against
                        // the blue backdrop.
                        baseCol = Col.Lerp(sky, cl.WithA(1), M.Clamp01(kind == 2 ? cl.A * 1.4f : cl.A));
                    }

                    // About 1.2 percent of pixels get a sparkle, except on cloud icons. There the
                    // && skips NextDouble entirely, so no random value is drawn.
                    if (kind != 2 && rnd.NextDouble() < 0.012)
                        baseCol = baseCol + new Col(0.8f, 0.85f, 1f, 1f) * 0.7f;

                    // Alpha fades from radius 0.94 to 1, softening the circle's edge.
                    float edge = M.Smooth(1f, 0.94f, r);
                    img[px, py] = baseCol.WithA(edge);
                }
            }
            return img;
        }

        /// <summary>
        /// Calls paint once per pixel with the direction for the pixel centre. Rows run in
        /// parallel, so paint must tolerate concurrent calls; each call writes only its own pixel.
        /// </summary>
        public static Image PaintDome(int w, int h, Func<V3, Col> paint)
        {
            Image img = new Image(w, h);
            Parallel.For(0, h, y =>
            {
                float latV = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    img[x, y] = paint(SkyDomePainter.DomeDir(u, latV));
                }
            });
            return img;
        }

        public static void StampStars(Image img, int count, int seed, float brightness = 1f)
        {
            // The fixed seed makes star placement repeat for the same seed and image content.
            var rnd = new Random(seed * 7919);
            for (int i = 0; i < count; i++)
            {
                float h = (float)rnd.NextDouble();
                float az = (float)(rnd.NextDouble() * Math.PI * 2);
                // A uniform h is the sine of elevation, which spreads stars evenly over the
                // hemisphere's area. v is the elevation as a fraction of 90 degrees.
                float v = (float)Math.Asin(h) / 1.5707964f;
                float u = az / 6.2831855f;
                // The Min guards keep both indices inside the image.
                int x = Math.Min(img.W - 1, (int)(u * img.W));
                int y = Math.Min(img.H - 1, (int)(v * img.H));
                // Stars are skipped on near-opaque bright pixels such as sun, moon or cloud. A
                // skipped star draws two fewer random numbers, so later stars shift depending on
                // the image content.
                if (img[x, y].A > 0.97f && img[x, y].R + img[x, y].G + img[x, y].B > 0.6f) continue;

                // Cubing a uniform value makes most stars dim, with brightness from 0.35 to 1.
                // Stars also fade out for v below 0.12.
                float bstar = (0.35f + 0.65f * (float)Math.Pow(rnd.NextDouble(), 3)) * brightness * M.Smooth(0f, 0.12f, v);
                Col cs = Col.Lerp(new Col(1f, 0.92f, 0.82f, 1f), new Col(0.8f, 0.9f, 1f, 1f), (float)rnd.NextDouble());
                Col cur = img[x, y];
                // Light is added to the existing colour, and alpha is raised to at least the star
                // brightness, so stars show on transparent layers.
                img[x, y] = new Col(cur.R + cs.R * bstar, cur.G + cs.G * bstar, cur.B + cs.B * bstar,
                                    Math.Max(cur.A, bstar));
            }
        }

        /// <summary>
        /// Stars are not stamped here, unlike PaintAtmosphere.
        /// </summary>
        public static Image PaintCloud(int w, int h, CloudStyle s) => PaintDome(w, h, d => Cloud(d, s));

        public static Image PaintAtmosphere(int w, int h, AtmosphereStyle s)
        {
            Image img = PaintDome(w, h, d => Atmosphere(d, s));
            if (s.Stars > 0) StampStars(img, s.Stars, s.Seed, 0.9f);
            return img;
        }

        public static Image PaintPlanetary(int w, int h, PlanetaryStyle s)
        {
            // Only the colour is kept; the disc-hit flag is discarded.
            return PaintDome(w, h, d => { bool b; Col c = Planetary(d, s, out b); return c; });
        }

        /// <summary>
        /// Atmosphere reads these fields and never writes them; only Opaque mutates a style, and
        /// only its alphas. Stars is used by PaintAtmosphere and PaintBiome.
        /// </summary>
        public sealed class AtmosphereStyle
        {
            public string Id;
            public string Name;
            public Col Zenith, Horizon;
            /// <summary>
            /// Gradient alpha at zenith and horizon; glow, aurora, Milky Way, sun and moon can only
            /// raise it.
            /// </summary>
            public float ZenithAlpha = 0.25f, HorizonAlpha = 0.8f;
            public Col Glow;
            public float GlowAmount;
            /// <summary>
            /// The default SunEl of minus 1 disables the sun, because Atmosphere requires a value
            /// above minus 1.
            /// </summary>
            public float SunEl = -1f, SunAz = 0f;
            public Col SunColor = Col.Hex("FFF4D8");
            /// <summary>
            /// SunSize and MoonSize are angular radii in degrees.
            /// </summary>
            public float SunSize = 2.2f;
            public bool Moon;
            public float MoonAz, MoonEl;
            public float MoonSize = 3.2f;
            public Col MoonTint = Col.Hex("FFFFFF");
            /// <summary>
            /// Eclipse turns the sun into a dark disc with a bright ring and corona, using SunSize
            /// for the disc.
            /// </summary>
            public bool Eclipse;
            public int Stars;
            public bool MilkyWay;
            public bool Aurora;
            public int Seed = 1;
        }

        /// <summary>
        /// BodyKind.Rocky has no branch of its own in ShadeBody; it falls to the default crater
        /// shading.
        /// </summary>
        public enum BodyKind { Gas, Rocky, Ice, Lava, Ocean }

        /// <summary>
        /// Az and El are degrees of the centre. Size is an angular radius in degrees, and A and B
        /// are the two surface colours each kind blends between.
        /// </summary>
        public sealed class Body
        {
            public BodyKind Kind;
            public float Az, El;
            public float Size;
            public Col A, B;
            public bool Ring;
            /// <summary>
            /// RingTilt is in degrees and rotates the ring ellipse within the body's tangent plane.
            /// </summary>
            public float RingTilt = 18f;
            public int Seed = 1;
        }

        public sealed class PlanetaryStyle
        {
            public string Id;
            public string Name;
            public Col Space = Col.Hex("03030A");
            public int Stars = 1400;
            public bool Nebula;
            public Col NebulaColor = Col.Hex("4A2A7A");
            /// <summary>
            /// LightAz and LightEl are degrees giving the direction light comes from for day-side
            /// shading, sheen and ring brightness.
            /// </summary>
            public float LightAz = 40f, LightEl = 25f;
            /// <summary>
            /// The empty-array default lets Planetary iterate without a null check.
            /// </summary>
            public Body[] Bodies = new Body[0];
            public int Seed = 1;
        }

        /// <summary>
        /// Ridge.Ice shares the Peaks shape in RidgeAt and the snow cap in Biome.
        /// </summary>
        public enum Ridge { Hills, Forest, Peaks, Flat, Spires, Volcanic, Sea, Ice }
        public enum Weather { None, Pollen, Fireflies, Rain, Snow, Dust, Wisps, Embers }

        /// <summary>
        /// Biome dereferences Sky unconditionally but skips Clouds when it is null. RidgeHeight is
        /// in degrees of elevation.
        /// </summary>
        public sealed class BiomeSky
        {
            public string Id;
            public string Name;
            public AtmosphereStyle Sky;
            public CloudStyle Clouds;
            public Ridge Ridge;
            public float RidgeHeight = 6f;
            public Col RidgeColor;
            public Col RidgeTop;
            public Col Haze;
            public Weather Weather;
            public Col Fill;
            public bool Night;
            public int Seed = 1;
        }

        /// <summary>
        /// IconImage with kind 1 indexes this array by position.
        /// </summary>
        public static readonly AtmosphereStyle[] Skies = new AtmosphereStyle[]
        {
            new AtmosphereStyle
            {
                // Of the presets here, this is the one that shows a sun at a high elevation, 55
                // degrees, with no glow.
                Id="day", Name="Day",
                Zenith=Col.Hex("3A78D8"), Horizon=Col.Hex("A8D0F4"),
                ZenithAlpha=0.45f, HorizonAlpha=0.95f,
                SunAz=30, SunEl=55, Seed=2,
            },
            new AtmosphereStyle
            {
                Id="night", Name="Night",
                Zenith=Col.Hex("040818"), Horizon=Col.Hex("10183A"),
                Stars=900, Seed=4,
            },
            new AtmosphereStyle
            {
                Id="twilight", Name="Twilight",
                Zenith=Col.Hex("141A4A"), Horizon=Col.Hex("6A3A7A"),
                Glow=Col.Hex("FF8A5A"), GlowAmount=0.8f, Stars=300, Seed=6,
            },
            new AtmosphereStyle
            {
                Id="sunset", Name="Sunset",
                Zenith=Col.Hex("2A3A7A"), Horizon=Col.Hex("FF7A3A"),
                Glow=Col.Hex("FFB050"), GlowAmount=1f, SunAz=200, SunEl=3,
                SunColor=Col.Hex("FFC070"), SunSize=3f, HorizonAlpha=0.9f, Seed=8,
            },
            new AtmosphereStyle
            {
                Id="sunrise", Name="Sunrise",
                Zenith=Col.Hex("5A7AC8"), Horizon=Col.Hex("FFB0A0"),
                Glow=Col.Hex("FFD890"), GlowAmount=0.8f, SunAz=20, SunEl=6,
                SunColor=Col.Hex("FFE0B0"), HorizonAlpha=0.9f, Seed=10,
            },
            new AtmosphereStyle
            {
                Id="fullmoon", Name="Full Moon",
                Zenith=Col.Hex("08102A"), Horizon=Col.Hex("1A2A4A"),
                Moon=true, MoonAz=140, MoonEl=38, MoonSize=7f, Stars=500, Seed=12,
            },
            new AtmosphereStyle
            {
                Id="starry", Name="Starry Night",
                Zenith=Col.Hex("020410"), Horizon=Col.Hex("0A1028"),
                Stars=1800, MilkyWay=true, ZenithAlpha=0.3f, Seed=14,
            },
            new AtmosphereStyle
            {
                Id="auroranight", Name="Aurora Night",
                Zenith=Col.Hex("020A10"), Horizon=Col.Hex("0A2228"),
                Stars=900, Aurora=true, Seed=16,
            },
            new AtmosphereStyle
            {
                Id="eclipse", Name="Eclipse",
                Zenith=Col.Hex("0A0A18"), Horizon=Col.Hex("3A2A3A"),
                Glow=Col.Hex("FF9A6A"), GlowAmount=0.5f,
                SunAz=160, SunEl=42, Eclipse=true, SunSize=3f, Stars=400, Seed=18,
            },
            new AtmosphereStyle
            {
                Id="stormsky", Name="Storm Sky",
                Zenith=Col.Hex("1A2024"), Horizon=Col.Hex("4A5A54"),
                ZenithAlpha=0.55f, HorizonAlpha=0.95f, Seed=20,
            },
            new AtmosphereStyle
            {
                Id="goldenhour", Name="Golden Hour",
                Zenith=Col.Hex("5A8AC8"), Horizon=Col.Hex("FFC878"),
                Glow=Col.Hex("FFB050"), GlowAmount=0.7f,
                SunAz=250, SunEl=9, SunColor=Col.Hex("FFD890"), SunSize=2.8f,
                ZenithAlpha=0.4f, HorizonAlpha=0.9f, Seed=22,
            },
            new AtmosphereStyle
            {
                Id="bluehour", Name="Blue Hour",
                Zenith=Col.Hex("0E1A4A"), Horizon=Col.Hex("3A5A9A"),
                Glow=Col.Hex("8AA8E0"), GlowAmount=0.45f, Stars=250,
                ZenithAlpha=0.4f, HorizonAlpha=0.9f, Seed=24,
            },
            new AtmosphereStyle
            {
                Id="pastel", Name="Pastel Dawn",
                Zenith=Col.Hex("9AA8E8"), Horizon=Col.Hex("FFC0D8"),
                Glow=Col.Hex("FFD8E8"), GlowAmount=0.6f,
                SunAz=80, SunEl=4, SunColor=Col.Hex("FFE8F0"), SunSize=2.6f,
                ZenithAlpha=0.4f, HorizonAlpha=0.9f, Seed=26,
            },
            new AtmosphereStyle
            {
                Id="overcast", Name="Overcast",
                Zenith=Col.Hex("6A7078"), Horizon=Col.Hex("A8ACB0"),
                ZenithAlpha=0.7f, HorizonAlpha=0.95f, Seed=28,
            },
            new AtmosphereStyle
            {
                Id="ashen", Name="Ashen Sky",
                Zenith=Col.Hex("2A1410"), Horizon=Col.Hex("8A3A1A"),
                Glow=Col.Hex("FF5A1A"), GlowAmount=0.8f,
                SunAz=140, SunEl=22, SunColor=Col.Hex("FF7A3A"), SunSize=3.4f, Stars=60,
                ZenithAlpha=0.55f, HorizonAlpha=0.95f, Seed=30,
            },
            new AtmosphereStyle
            {
                Id="polartwilight", Name="Polar Twilight",
                Zenith=Col.Hex("0A2A3A"), Horizon=Col.Hex("4A8AA0"),
                Glow=Col.Hex("FFB88A"), GlowAmount=0.5f,
                SunAz=180, SunEl=-1, Stars=300, Aurora=true,
                ZenithAlpha=0.4f, HorizonAlpha=0.9f, Seed=32,
            },
            new AtmosphereStyle
            {
                Id="bloodmoon", Name="Blood Moon",
                Zenith=Col.Hex("12060C"), Horizon=Col.Hex("3A1218"),
                Moon=true, MoonAz=200, MoonEl=30, MoonSize=9f, MoonTint=Col.Hex("FF6A4A"),
                Stars=600, Seed=34,
            },
            new AtmosphereStyle
            {
                Id="deepspace", Name="Deep Space",
                Zenith=Col.Hex("010106"), Horizon=Col.Hex("05061A"),
                Stars=2600, MilkyWay=true, ZenithAlpha=0.45f, HorizonAlpha=0.85f, Seed=36,
            },
        };

        /// <summary>
        /// IconImage with kind 0 indexes this array by position.
        /// </summary>
        public static readonly PlanetaryStyle[] Planetaries = new PlanetaryStyle[]
        {
            new PlanetaryStyle
            {
                // The 16-degree gas giant is the largest body, so it is painted last and covers
                // the two small bodies wherever they overlap.
                Id="ringed", Name="Ringed Giant",
                LightAz=60, LightEl=20, Seed=3,
                Bodies=new Body[]
                {
                    new Body { Kind=BodyKind.Gas, Az=150, El=34, Size=16, A=Col.Hex("E8C890"), B=Col.Hex("A0603A"), Ring=true, RingTilt=22, Seed=5 },
                    new Body { Kind=BodyKind.Rocky, Az=110, El=58, Size=2.2f, A=Col.Hex("B8B0A8"), B=Col.Hex("6A6460"), Seed=6 },
                    new Body { Kind=BodyKind.Ice, Az=210, El=18, Size=1.6f, A=Col.Hex("D8F0FF"), B=Col.Hex("7AA0C0"), Seed=7 },
                },
            },
            new PlanetaryStyle
            {
                Id="twinmoons", Name="Twin Moons",
                LightAz=200, LightEl=10, Seed=9,
                Bodies=new Body[]
                {
                    new Body { Kind=BodyKind.Rocky, Az=120, El=40, Size=7, A=Col.Hex("E0DCD4"), B=Col.Hex("807A74"), Seed=10 },
                    new Body { Kind=BodyKind.Ice, Az=150, El=52, Size=4, A=Col.Hex("C8E0FF"), B=Col.Hex("5A7AA0"), Seed=11 },
                },
            },
            new PlanetaryStyle
            {
                Id="rising", Name="Rising World",
                LightAz=90, LightEl=30, Seed=13,
                Bodies=new Body[]
                {
                    new Body { Kind=BodyKind.Ocean, Az=180, El=4, Size=30, A=Col.Hex("3A7ACF"), B=Col.Hex("E8E0C8"), Seed=14 },
                },
            },
            new PlanetaryStyle
            {
                Id="parade", Name="Planet Parade", Nebula=true, NebulaColor=Col.Hex("3A2A6A"),
                LightAz=300, LightEl=15, Seed=17,
                Bodies=new Body[]
                {
                    new Body { Kind=BodyKind.Lava, Az=100, El=20, Size=3, A=Col.Hex("FF6A2A"), B=Col.Hex("2A1A18"), Seed=18 },
                    new Body { Kind=BodyKind.Gas, Az=130, El=32, Size=6, A=Col.Hex("A0D0E8"), B=Col.Hex("4A7AA8"), Ring=true, RingTilt=10, Seed=19 },
                    new Body { Kind=BodyKind.Rocky, Az=165, El=42, Size=2.5f, A=Col.Hex("D8A070"), B=Col.Hex("704030"), Seed=20 },
                    new Body { Kind=BodyKind.Ocean, Az=200, El=46, Size=4, A=Col.Hex("3A9A8A"), B=Col.Hex("E8E0C8"), Seed=21 },
                    new Body { Kind=BodyKind.Ice, Az=235, El=40, Size=2, A=Col.Hex("E8F4FF"), B=Col.Hex("8AA8C8"), Seed=22 },
                },
            },
        };

        /// <summary>
        /// Each entry's Sky is passed through Opaque, and Biome forces alpha to 1 as well.
        /// </summary>
        public static readonly BiomeSky[] Biomes = new BiomeSky[]
        {
            new BiomeSky
            {
                // Low rolling hills with sparse puffy clouds; Cover 0.3 leaves a density threshold
                // around 0.7.
                Id="meadows", Name="Meadows",
                Ridge=Ridge.Hills, RidgeHeight=9f,
                RidgeColor=Col.Hex("3E6A34"), RidgeTop=Col.Hex("6E9A4A"), Haze=Col.Hex("A8CCE8"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("3C7CD8"), Horizon=Col.Hex("B4D8F4"), SunAz=40, SunEl=52, Seed=101 }),
                Clouds=new CloudStyle { Form=CloudForm.Puffy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("A8B4C8"), Rim=Col.Hex("FFFFFF"), Cover=0.3f, Scale=3f, Opacity=0.6f, Seed=102 },
                Weather=Weather.Pollen, Fill=Col.Hex("FFF4D6"), Seed=103,
            },
            new BiomeSky
            {
                Id="blackforest", Name="Black Forest",
                Ridge=Ridge.Forest, RidgeHeight=18f,
                RidgeColor=Col.Hex("142418"), RidgeTop=Col.Hex("22382A"), Haze=Col.Hex("5A7470"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("3A5068"), Horizon=Col.Hex("8AA0A0"), Seed=111 }),
                Clouds=new CloudStyle { Form=CloudForm.Fog, Lit=Col.Hex("B8C8C4"), Shade=Col.Hex("6A807C"), Rim=Col.Hex("D0DCD8"), Cover=0.5f, Scale=2f, Opacity=0.6f, Seed=112 },
                Weather=Weather.Fireflies, Fill=Col.Hex("AAD2BE"), Seed=113,
            },
            new BiomeSky
            {
                Id="swamp", Name="Swamp",
                Ridge=Ridge.Spires, RidgeHeight=11f,
                RidgeColor=Col.Hex("1E2418"), RidgeTop=Col.Hex("2E3624"), Haze=Col.Hex("6A705A"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("3A4038"), Horizon=Col.Hex("7A806A"), Seed=121 }),
                Clouds=new CloudStyle { Form=CloudForm.Billow, Lit=Col.Hex("7A806E"), Shade=Col.Hex("3A3E34"), Rim=Col.Hex("9AA08A"), Cover=0.42f, Scale=2.2f, Opacity=0.45f, Seed=122 },
                Weather=Weather.Rain, Fill=Col.Hex("96AA8C"), Seed=123,
            },
            new BiomeSky
            {
                Id="mountain", Name="Mountain",
                Ridge=Ridge.Peaks, RidgeHeight=26f,
                RidgeColor=Col.Hex("5A6474"), RidgeTop=Col.Hex("F0F4FA"), Haze=Col.Hex("C4D4E8"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("4A6EB0"), Horizon=Col.Hex("D0E0F0"), SunAz=200, SunEl=40, SunColor=Col.Hex("FFFFFF"), Seed=131 }),
                Clouds=new CloudStyle { Form=CloudForm.Wispy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("D0D8E8"), Rim=Col.Hex("FFFFFF"), Cover=0.35f, Scale=2.4f, Opacity=0.5f, Seed=132 },
                Weather=Weather.Snow, Fill=Col.Hex("DCE8FF"), Seed=133,
            },
            new BiomeSky
            {
                Id="plains", Name="Plains",
                Ridge=Ridge.Flat, RidgeHeight=3.5f,
                RidgeColor=Col.Hex("8A7A3A"), RidgeTop=Col.Hex("C0A85A"), Haze=Col.Hex("F0D8A8"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("5A8AD0"), Horizon=Col.Hex("F4DEB0"), Glow=Col.Hex("FFD8A0"), GlowAmount=0.35f, SunAz=300, SunEl=30, SunColor=Col.Hex("FFE8B8"), Seed=141 }),
                Clouds=new CloudStyle { Form=CloudForm.Puffy, Lit=Col.Hex("FFF4E0"), Shade=Col.Hex("C8B898"), Rim=Col.Hex("FFFFFF"), Cover=0.25f, Scale=2.6f, Opacity=0.55f, Seed=142 },
                Weather=Weather.Dust, Fill=Col.Hex("FFE6B4"), Seed=143,
            },
            new BiomeSky
            {
                Id="mistlands", Name="Mistlands",
                Ridge=Ridge.Spires, RidgeHeight=22f,
                RidgeColor=Col.Hex("1A1828"), RidgeTop=Col.Hex("2C2840"), Haze=Col.Hex("6A6488"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("2A2A44"), Horizon=Col.Hex("7A7498"), Seed=151 }),
                Clouds=new CloudStyle { Form=CloudForm.Fog, Lit=Col.Hex("B0A8C8"), Shade=Col.Hex("6A6488"), Rim=Col.Hex("D0C8E8"), Cover=0.75f, Scale=2f, Opacity=0.7f, Seed=152 },
                Weather=Weather.Wisps, Fill=Col.Hex("AAA0DC"), Seed=153,
            },
            new BiomeSky
            {
                Id="ashlands", Name="Ashlands",
                Ridge=Ridge.Volcanic, RidgeHeight=15f,
                RidgeColor=Col.Hex("180C0A"), RidgeTop=Col.Hex("FF5A1A"), Haze=Col.Hex("6A2A1A"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("2A1418"), Horizon=Col.Hex("A0401A"), Glow=Col.Hex("FF6A2A"), GlowAmount=0.6f, Seed=161 }),
                Clouds=new CloudStyle { Form=CloudForm.Billow, Lit=Col.Hex("6A3A30"), Shade=Col.Hex("2A1414"), Rim=Col.Hex("FF8A4A"), Cover=0.4f, Scale=2.2f, Opacity=0.5f, Seed=162 },
                Weather=Weather.Embers, Fill=Col.Hex("FF8C5A"), Seed=163,
            },
            new BiomeSky
            {
                Id="ocean", Name="Ocean",
                Ridge=Ridge.Sea, RidgeHeight=1.8f,
                RidgeColor=Col.Hex("1A4A7A"), RidgeTop=Col.Hex("5A9ACF"), Haze=Col.Hex("A8D4F4"),
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("2A6ACF"), Horizon=Col.Hex("B8E0FF"), SunAz=120, SunEl=60, Seed=171 }),
                Clouds=new CloudStyle { Form=CloudForm.Wispy, Lit=Col.Hex("FFFFFF"), Shade=Col.Hex("C8D8E8"), Rim=Col.Hex("FFFFFF"), Cover=0.3f, Scale=2.4f, Opacity=0.45f, Seed=172 },
                Weather=Weather.None, Fill=Col.Hex("DCECFF"), Seed=173,
            },
            new BiomeSky
            {
                Id="deepnorth", Name="Deep North",
                Ridge=Ridge.Ice, RidgeHeight=18f,
                RidgeColor=Col.Hex("2A3A5A"), RidgeTop=Col.Hex("C8E8FF"), Haze=Col.Hex("3A5A7A"), Night=true,
                Sky=Opaque(new AtmosphereStyle { Zenith=Col.Hex("060C20"), Horizon=Col.Hex("1A3050"), Aurora=true, Stars=700, Seed=181 }),
                Weather=Weather.Snow, Fill=Col.Hex("96DCC8"), Seed=183,
            },
        };
    }
}
