/*
 * Generates procedural planet textures and a shaded preview from a PlanetSpec. Paint walks every
 * texel, turns its texture coordinate into a direction on the unit sphere with Dir, and uses the
 * spec's style to pick a shader that returns an albedo and an emission colour. Ring, StarSprite
 * and SoftBlob each build a small standalone image. Preview ray-casts a sphere, maps each visible
 * normal back to texture space with UndoTilt, the spin and ToUv, samples the two maps from Paint,
 * and blends the ring strip over the result. No state is shared between calls.
 */
using System;
using System.Threading.Tasks;

namespace AlviLin.Procedural
{
    public static class PlanetPainter
    {
        // texture coordinate -> unit direction
        public static V3 Dir(float u, float v)
        {
            // Equirectangular mapping: u spans longitude 0..2π and v spans latitude -π/2..π/2. For
            // example, u=0.25 and v=0.5 give lon=π/2 and lat=0, so the direction is (0,0,1); v=0
            // gives the south pole (0,-1,0).
            float lon = u * 2f * 3.1415927f;
            float lat = (v - 0.5f) * 3.1415927f;
            float cl = M.Cos(lat);
            return new V3(cl * M.Cos(lon), M.Sin(lat), cl * M.Sin(lon));
        }

        public static void ToUv(V3 d, out float u, out float v)
        {
            // Atan2 returns values in (-π, π], so u starts in (-0.5, 0.5], and the wrap moves
            // negative values into [0.5, 1). For example, d=(0,0,-1) gives -0.25 and then 0.75,
            // which makes this the inverse of Dir.
            u = M.Atan2(d.Z, d.X) / (2f * 3.1415927f);
            if (u < 0) u += 1f;
            // Asin only accepts d.Y in [-1, 1], so d must be unit length; v runs from 0 at the
            // south pole to 1 at the north pole.
            v = M.Asin(d.Y) / 3.1415927f + 0.5f;
        }

        public static void Paint(PlanetSpec s, int w, int h, out Image albedo, out Image emission)
        {
            Image alb = new Image(w, h);
            Image emi = new Image(w, h);
            // Craters are built once per call from the seed, so every row iteration reads the same
            // array; styles other than Moon get null and never use it.
            Crater[] craters = s.Style == PlanetStyle.Moon ? MakeCraters(s.Seed, 110) : null;

            // Each iteration writes only row y of both images, so rows never touch the same pixel.
            Parallel.For(0, h, y =>
            {
                // The half-texel offset samples pixel centres, so v never reaches exactly 0 or 1.
                // For example, with h=4 the values are 0.125, 0.375, 0.625 and 0.875.
                float v = (y + 0.5f) / h;
                for (int x = 0; x < w; x++)
                {
                    float u = (x + 0.5f) / w;
                    V3 d = Dir(u, v);
                    Col c, e;
                    switch (s.Style)
                    {
                        case PlanetStyle.Terra: Terra(s, d, out c, out e); break;
                        case PlanetStyle.GasGiant: Gas(s, d, out c, out e); break;
                        case PlanetStyle.Moon: MoonSurface(s, d, craters, out c, out e); break;
                        case PlanetStyle.Ember: Ember(s, d, out c, out e); break;
                        case PlanetStyle.Ice: Ice(s, d, out c, out e); break;
                        case PlanetStyle.Ocean: Ocean(s, d, out c, out e); break;
                        case PlanetStyle.Desert: Desert(s, d, out c, out e); break;
                        case PlanetStyle.Toxic: Toxic(s, d, out c, out e); break;
                        // Any PlanetStyle value not listed above is shaded as a sun surface.
                        default: SunSurface(s, d, out c, out e); break;
                    }
                    // Alpha is forced to opaque whatever the shader produced.
                    alb[x, y] = c.WithA(1f);
                    emi[x, y] = e.WithA(1f);
                }
            });
            albedo = alb;
            emission = emi;
        }

        // ---------- types ----------
        private static void Ice(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float f = Noise.Fbm(d * 2.5f, s.Seed, 6);
            a = Col.Ramp(f, Col.Hex("86AECF"), Col.Hex("CBE3F4"), Col.Hex("F4FAFF"));
            // Crack lines appear only where ridged noise is between 0.74 and 0.88; they darken the
            // albedo and add cyan to the emission.
            float cracks = M.Smooth(0.74f, 0.88f, Noise.Ridged(d * 3f, s.Seed + 9, 4));
            a = Col.Lerp(a, Col.Hex("3F7CB2"), cracks * 0.7f);
            e = a * 0.45f + Col.Hex("6FD6FF") * (cracks * 0.7f);
        }

        private static void Ocean(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float f = Noise.Fbm(d * 1.8f, s.Seed, 6);
            a = Col.Lerp(Col.Hex("061840"), Col.Hex("1C62AE"), M.Smooth(0.3f, 0.66f, f));
            // Above 0.7 the ocean colour is replaced outright by a sand-to-green blend, so land
            // appears only at the highest noise values.
            if (f > 0.7f) a = Col.Lerp(Col.Hex("D9C68F"), Col.Hex("3F7F3A"), M.Smooth(0.71f, 0.76f, f));
            V3 warp = new V3(Noise.Fbm(d * 2f, s.Seed + 2, 3) - 0.5f, 0, Noise.Fbm(d * 2f, s.Seed + 4, 3) - 0.5f);
            // Stretching Y by 7 compresses clouds along latitude into banded shapes, and the two
            // low-octave fbm offsets on X and Z warp them sideways.
            float cl = Noise.Fbm(new V3(d.X * 2.2f, d.Y * 7f, d.Z * 2.2f) + warp * 3f, s.Seed + 7, 6);
            a = Col.Lerp(a, new Col(1, 1, 1), M.Smooth(0.52f, 0.7f, cl) * 0.88f);
            e = a * 0.55f;
        }

        private static void Desert(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float band = Noise.Fbm(d * 2f, s.Seed, 4) - 0.5f;
            float stripes = 0.5f + 0.5f * M.Sin((d.X * 3f + d.Z * 5f + band * 4f) * 6f);
            float f = Noise.Fbm(d * 2.5f, s.Seed + 1, 6);
            a = Col.Ramp(f, Col.Hex("6B2E1A"), Col.Hex("A3512B"), Col.Hex("D08A4E"), Col.Hex("E9C38A"));
            float sand = M.Smooth(0.8f, 0.93f, Noise.Ridged(d * 2f, s.Seed + 5, 4));
            // Stripes only scale brightness between 0.9 and 1.0, while ridged noise above 0.8
            // darkens dune ridges.
            a = Col.Lerp(a, Col.Hex("3A1A10"), sand * 0.7f) * (0.9f + 0.1f * stripes);
            // Frost fades in where |d.Y| goes from 0.9 to 0.95, covering at most 80%.
            a = Col.Lerp(a, Col.Hex("F2E6D8"), M.Smooth(0.9f, 0.95f, Math.Abs(d.Y)) * 0.8f);
            e = a * 0.5f;
        }

        private static void Toxic(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            // Noise shifts the latitude so the sine bands below wobble instead of forming straight
            // rings.
            float y = d.Y + (Noise.Fbm(d * 2.5f, s.Seed, 4) - 0.5f) * 0.3f;
            float band = 0.5f + 0.5f * M.Sin(y * 10f + 2f * M.Sin(y * 3f));
            float f = Noise.Fbm(new V3(d.X * 1.3f, y * 18f, d.Z * 1.3f), s.Seed + 3, 5);
            a = Col.Ramp(band * 0.6f + f * 0.4f,
                Col.Hex("2E3B12"), Col.Hex("6E8F1E"), Col.Hex("B8D63A"), Col.Hex("E6F27A"), Col.Hex("8FB82A"));
            float blotch = M.Smooth(0.72f, 0.8f, Noise.Fbm(d * 6f, s.Seed + 11, 3));
            a = Col.Lerp(a, Col.Hex("1C240A"), blotch * 0.8f);
            e = a * 0.65f;
        }

        private static void Terra(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float cont = Noise.Fbm(d * 1.6f, s.Seed, 7);
            float land = cont;
            // 0.53 acts as sea level; water shades from deep to shallow as cont rises from 0.31 to
            // 0.53.
            if (land < 0.53f)
            {
                a = Col.Lerp(Col.Hex("0A2350"), Col.Hex("2C79B5"), M.Smooth(0.30999997f, 0.53f, cont));
            }
            else
            {
                // Rescales land values from 0.53..1 into 0..1 (0.47 = 1 - 0.53). The ×2.2 and
                // clamp make the ramp reach its last colour at lt≈0.45, which is cont≈0.74;
                // anything higher stays at that colour.
                float lt = (cont - 0.53f) / 0.47000003f;
                a = Col.Ramp(M.Clamp01(lt * 2.2f),
                    Col.Hex("C9B98A"), Col.Hex("4E8A3E"), Col.Hex("2F5E2C"), Col.Hex("7A6A50"), Col.Hex("E8E8E8"));
            }
            float lat = Math.Abs(d.Y);
            // The cap threshold on |d.Y| starts at 0.86 and moves by (f-0.5)*0.18; for example,
            // f=0.75 gives 0.905. The cap then fades in over the next 0.04.
            float cap = 0.86f + (Noise.Fbm(d * 3f, s.Seed + 3, 4) - 0.5f) * 0.18f;
            a = Col.Lerp(a, Col.Hex("EAF4FF"), M.Smooth(cap, cap + 0.04f, lat));
            float cl = Noise.Fbm(new V3(d.X * 2.6f, d.Y * 5.5f, d.Z * 2.6f) + new V3(11, 3, 7), s.Seed + 7, 6);
            float cm = M.Smooth(0.5f, 0.68f, cl);
            a = Col.Lerp(a, new Col(1, 1, 1), cm * 0.9f);
            e = a * 0.55f;
        }

        private static void Gas(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float warp = Noise.Fbm(d * 2.2f, s.Seed, 4) - 0.5f;
            float yy = d.Y + warp * 0.22f;
            // The inner sine modulates the phase of the outer one, so bands have uneven widths;
            // warp bends them along latitude.
            float bands = 0.5f + 0.5f * M.Sin(yy * 13f + 1.7f * M.Sin(yy * 4.3f));
            float br = Noise.Fbm(new V3(d.X * 1.2f, yy * 22f, d.Z * 1.2f), s.Seed + 3, 5);
            float t = bands * 0.65f + br * 0.35f;
            a = Col.Ramp(t, Col.Hex("8C4F2C"), Col.Hex("C7864F"), Col.Hex("E9C79A"), Col.Hex("F6EAD2"), Col.Hex("D9A36B"));
            // storm spot
            float u0, v0;
            ToUv(d, out u0, out v0);
            // Converts the direction back to longitude and latitude so the storm can be placed at
            // lon 2.1 rad and lat -0.38 rad.
            float lon = u0 * 2f * 3.1415927f, lat = (v0 - 0.5f) * 3.1415927f;
            float dLon = lon - 2.1f;
            // Wrapping the difference into [-π, π] keeps the spot whole where u wraps from 1 back
            // to 0.
            if (dLon > 3.1415927f) dLon -= 2f * 3.1415927f;
            if (dLon < -3.1415927f) dLon += 2f * 3.1415927f;
            // Scaling by the cosine of the storm latitude (about 0.93) measures longitude offsets
            // as distance along the surface.
            dLon *= M.Cos(-0.38f);
            float dLat = lat - -0.38f;
            // Elliptical distance with semi-axes of 0.30 rad in longitude and 0.14 rad in
            // latitude; r=1 is the ellipse edge.
            float r = M.Sqrt((dLon / 0.30f) * (dLon / 0.30f) + (dLat / 0.14f) * (dLat / 0.14f));
            if (r < 1.25f)
            {
                // Adding twice the polar angle to r*14 turns the concentric rings into a two-armed
                // spiral.
                float swirl = 0.5f + 0.5f * M.Sin(r * 14f + M.Atan2(dLat, dLon) * 2f);
                Col spot = Col.Lerp(Col.Hex("A2442E"), Col.Hex("E07A55"), swirl);
                // The smooth edges are given in descending order, so the weight falls as r grows
                // toward 1.25.
                a = Col.Lerp(a, spot, M.Smooth(1.25f, 0.55f, r) * 0.9f);
            }
            e = a * 0.5f;
        }

        // ---------- moon ----------
        struct Crater { public V3 C; public float R; }

        private static Crater[] MakeCraters(int seed, int n)
        {
            // A fixed seed makes the crater set repeatable for the same spec.
            System.Random rnd = new System.Random(seed);
            Crater[] c = new Crater[n];
            for (int i = 0; i < n; i++)
            {
                V3 p = new V3(
                    (float)rnd.NextDouble() * 2f - 1f,
                    (float)rnd.NextDouble() * 2f - 1f,
                    (float)rnd.NextDouble() * 2f - 1f);
                float s = (float)rnd.NextDouble();
                // Cubing s biases radii toward the minimum: s=0.5 gives 0.045 rad and s=1 gives
                // 0.185 rad.
                c[i] = new Crater { C = p.Normalized, R = 0.025f + 0.16f * s * s * s };
            }
            return c;
        }

        private static void MoonSurface(PlanetSpec s, V3 d, Crater[] craters, out Col a, out Col e)
        {
            float f = Noise.Fbm(d * 3.2f, s.Seed, 6);
            a = Col.Lerp(Col.Hex("6E6E72"), Col.Hex("C9C7C2"), f);
            float mare = Noise.Fbm(d * 1.4f + new V3(0, 0, 0.37f), s.Seed + 5, 5);
            a = Col.Lerp(a, Col.Hex("5A5A60"), M.Smooth(0.5f, 0.7f, mare) * 0.5f);
            float shade = 1f;
            foreach (Crater cr in craters)
            {
                float cosA = V3.Dot(d, cr.C);
                // Cosine falls as the angle grows, so this skips craters farther than 1.4 radii
                // away without calling Acos; the largest cutoff, about 0.26 rad, stays well below
                // π.
                if (cosA < M.Cos(cr.R * 1.4f)) continue;
                float ang = M.Acos(cosA);
                float k = ang / cr.R;
                // k is the distance in crater radii. The floor (k<0.85) is darkened to 0.8–0.885,
                // the rim peaks at ×1.28 at k=1, and the zone out to 1.4 gains ×1.04. Overlapping
                // craters multiply together.
                if (k < 0.85f) shade *= 0.8f + 0.1f * k;
                else if (k < 1.15f) shade *= 1f + 0.28f * (1f - Math.Abs(k - 1f) / 0.15f);
                else shade *= 1.04f;
            }
            a = a * shade;
            // Emission is 60% albedo and 40% a pale blue scaled by the albedo's luma, then halved.
            e = Col.Lerp(a, Col.Hex("DDE6FF") * a.Luma, 0.4f) * 0.5f;
        }

        private static void Ember(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float f = Noise.Fbm(d * 2.4f, s.Seed, 6);
            a = Col.Lerp(Col.Hex("140F0E"), Col.Hex("3B2C27"), f);
            float cr = Noise.Ridged(d * 2.2f, s.Seed + 9, 5);
            float m = M.Smooth(0.7f, 0.86f, cr);
            float glow = Noise.Fbm(d * 5f, s.Seed + 21, 3);
            Col hot = Col.Lerp(Col.Hex("FF2A00"), Col.Hex("FFC04A"), M.Smooth(0.82f, 0.95f, cr) * 0.7f + glow * 0.3f);
            // Emission is computed before the albedo blend below, so it uses the bare rock colour;
            // the lava mask m comes from ridged noise between 0.7 and 0.86.
            e = hot * m + a * 0.04f;
            a = Col.Lerp(a, hot, m * 0.6f);
        }

        private static void SunSurface(PlanetSpec s, V3 d, out Col a, out Col e)
        {
            float sparkle = Noise.Fbm(d * 9f, s.Seed, 5);
            float mottle = Noise.Fbm(d * 2f, s.Seed + 4, 3);
            a = Col.Ramp(sparkle * 0.7f + mottle * 0.3f, Col.Hex("C8400A"), Col.Hex("F2801E"), Col.Hex("FFC25A"), Col.Hex("FFEBB0"));
            e = a * 0.9f;
        }

        // ---------- ring texture ----------
        public static Image Ring(PlanetSpec s, int w)
        {
            // The strip is one pixel tall; x runs radially from the inner ring edge to the outer
            // one, which is how Preview samples it.
            Image img = new Image(w, 1);
            for (int x = 0; x < w; x++)
            {
                float t = (x + 0.5f) / w;
                float dens = 0.55f + 0.25f * M.Sin(t * 47f + M.Sin(t * 11f) * 2f)
                    + 0.2f * (Noise.Fbm(new V3(t * 40f, 0.5f, 0.5f), s.Seed + 50, 4) - 0.5f) * 2f;
                // The gap is centred at t=0.64 with half-width 0.03 and removes up to 90% of the
                // density.
                dens *= 1f - 0.9f * M.Smooth(0.03f, 0f, Math.Abs(t - 0.64f)); // Cassini-like gap
                // Density fades in over the first 7% of the width and out over the last 12%, so
                // both ring edges are soft.
                dens *= M.Smooth(0f, 0.07f, t) * M.Smooth(1f, 0.88f, t);
                Col c = s.RingTint * (0.7f + 0.35f * dens);
                img[x, 0] = c.WithA(M.Clamp01(dens * 0.85f));
            }
            return img;
        }

        // ---------- star sprite ----------
        public static Image StarSprite(int size)
        {
            Image img = new Image(size, size);
            // c is the pixel centre, so dx and dy reach ±1 at the sprite edges.
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float r = M.Sqrt(dx * dx + dy * dy);
                    float core = M.Exp(-r * r * 28f);
                    float halo = M.Exp(-r * r * 5f) * 0.35f;
                    // The narrow Gaussians along each axis (e^(-900x²) is negligible past about
                    // 0.1) produce cross-shaped spikes that fade with r.
                    float spike = (M.Exp(-dx * dx * 900f) + M.Exp(-dy * dy * 900f)) * M.Exp(-r * 4f) * 0.4f;
                    // Alpha fades from r=0.85 to 1, so the corners and outer edge are transparent.
                    float a = M.Clamp01(core + halo + spike) * M.Smooth(1f, 0.85f, r);
                    img[x, y] = new Col(1f, 1f, 1f, a);
                }
            }
            return img;
        }

        public static Image SoftBlob(int size, int seed)
        {
            Image img = new Image(size, size);
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float r = M.Sqrt(dx * dx + dy * dy);
                    float wob = Noise.Fbm(new V3(dx * 2.5f, dy * 2.5f, 0.3f), seed, 4);
                    // Noise in 0.5+wob scales the Gaussian falloff, giving an irregular outline.
                    float a = M.Exp(-r * r * 3.5f) * (0.5f + wob) * M.Smooth(1f, 0.7f, r);
                    img[x, y] = new Col(1f, 1f, 1f, M.Clamp01(a));
                }
            }
            return img;
        }

        // ---------- orb preview (the hero render) ----------
        public static Image Preview(PlanetSpec s, Image albedo, Image emission, Image ring, int size,
            float ambient, float glowScale, float spinDeg)
        {
            Image img = new Image(size, size);
            V3 sun = new V3(-0.55f, 0.45f, 0.7f).Normalized;
            // The pole is rolled by TiltDeg, its Y is squashed and its Z is replaced with 0.37
            // before normalising, so the ring plane is seen at an angle and appears as an ellipse.
            V3 ringN = new V3(0f, 1f, 0f).RotZ(s.TiltDeg);
            ringN = new V3(ringN.X, ringN.Y * 0.93f, 0.37f).Normalized; // view-space: tilted toward camera

            // Coordinates are in planet radii: the view spans the outer ring radius, or 1.25
            // without a ring, plus a 4% margin.
            float range = (s.HasRing ? s.RingOuter : 1.25f) * 1.04f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float px = ((x + 0.5f) / size * 2f - 1f) * range;
                    float py = ((y + 0.5f) / size * 2f - 1f) * range;
                    float r2 = px * px + py * py;
                    bool onSphere = r2 <= 1f;
                    // For points on the disc, pz is the front-hemisphere height, so (px, py, pz)
                    // is a unit surface normal facing the camera.
                    float pz = onSphere ? M.Sqrt(1f - r2) : 0f;

                    Col got = new Col(0, 0, 0, 0);
                    if (onSphere)
                    {
                        V3 n = new V3(px, py, pz);
                        float u, v;
                        // The normal is moved into the planet's tilted frame and spun by spinDeg
                        // before ToUv, so the texture rotates with the planet.
                        ToUv(UndoTilt(n, s, ringN).RotY(-spinDeg), out u, out v);
                        Col alb = albedo.Sample(u, v);
                        Col emi = emission.Sample(u, v);
                        float diff = Math.Max(0f, V3.Dot(n, sun));
                        got = alb * (ambient + diff * 0.95f) + emi * (s.Glow * glowScale);
                        if (s.Style == PlanetStyle.Terra)
                            got = got + Col.Hex("5A9BFF") * (M.Pow(1f - pz, 2.5f) * 0.55f);
                        got.A = 1f;
                    }
                    else if (s.Glow * glowScale > 0.2f)
                    {
                        // The halo decays with distance beyond the limb, for example 0.45 at r=1
                        // and about 0.22 at r=1.1, both scaled by the clamped glow.
                        float g = M.Exp(-(M.Sqrt(r2) - 1f) * 7f) * 0.45f * M.Clamp01(s.Glow * glowScale);
                        got = s.LightColor.WithA(g);
                    }

                    // ring: intersection with the ring plane (through origin, normal ringN in view space)
                    if (ring != null && s.HasRing && Math.Abs(ringN.Z) > 0.001f)
                    {
                        // Solving ringN·(px, py, t)=0 gives the depth of the ring plane at this
                        // pixel; the guard above skips edge-on rings, where ringN.Z is near zero
                        // and this division would blow up.
                        float tPlane = -(ringN.X * px + ringN.Y * py) / ringN.Z;
                        float rr = M.Sqrt(r2 + tPlane * tPlane);
                        // The ring is drawn where there is no planet or where the plane lies in
                        // front of the surface, so the part behind the planet is hidden.
                        bool front = !onSphere || tPlane > pz;
                        if (rr >= s.RingInner && rr <= s.RingOuter && front)
                        {
                            // Maps the inner..outer radius to 0..1, matching the x axis of the
                            // Ring strip.
                            float u = (rr - s.RingInner) / (s.RingOuter - s.RingInner);
                            Col rc = ring.Sample(u, 0.5f);
                            float al = rc.A;
                            // The absolute dot product lights both faces of the ring the same.
                            Col lit = rc * (ambient + 0.75f * Math.Abs(V3.Dot(ringN, sun))) + rc * (s.Glow * glowScale * 0.35f);
                            // Standard "over" compositing of the ring colour, weighted by its
                            // alpha, onto whatever is behind it.
                            got = new Col(lit.R * al + got.R * (1f - al), lit.G * al + got.G * (1f - al),
                                lit.B * al + got.B * (1f - al), al + got.A * (1f - al));
                        }
                    }
                    img[x, y] = got;
                }
            }
            return img;
        }

        // undo the equatorial tilt roll so texture direction maps to sphere direction
        private static V3 UndoTilt(V3 n, PlanetSpec s, V3 ringN)
        {
            // express n in basis {B, ringN, N}
            V3 T = ringN;
            // B is perpendicular to T in the XY plane; if T points along Z, that vector is zero,
            // so the X axis is used instead.
            V3 B = new V3(T.Y, -T.X, 0f);
            if (B.Length < 0.0001f) B = new V3(1, 0, 0);
            B = B.Normalized;
            // N is the cross product B × T, so B, T and N are orthonormal. Projecting n onto them
            // makes the ring normal the texture's +Y pole.
            V3 N = new V3(B.Y * T.Z - B.Z * T.Y, B.Z * T.X - B.X * T.Z, B.X * T.Y - B.Y * T.X);
            return new V3(V3.Dot(n, B), V3.Dot(n, T), V3.Dot(n, N));
        }
    }
}
