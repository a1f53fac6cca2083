/*
 * Builds an asteroid field, or a shattered moon ringed by debris, under a "Field" child of the
 * root, driven entirely by one seeded random stream. The order of every Rnd and NextDouble call
 * therefore fixes the whole layout, and reordering steps reshuffles it. One Spinner and one
 * FloatBob sit on the root, and every moving part registers with them. ShatterSphere cuts the
 * sphere mesh into plate meshes, each recentred on the origin, and returns each plate's offset so
 * the caller can place it. EdgeKey and Quant give that cutter position-based edge keys, and
 * RingPoint scatters points in a flat ring.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---------------------------------------------------------------
        // Asteroid Field / Shattered Moon - one generator, scaled by style.
        //   AsteroidField hangs a single Spinner and a single FloatBob on
        //   its root and every chunk registers against THOSE components
        //   rather than carrying its own pair.
        // ---------------------------------------------------------------

        public static void AsteroidField(GameObject root, FieldStyle s)
        {
            // Seeding from the style Id ties each layout to its style, so the same Id in the same
            // runtime gets the same field.
            var rng = new System.Random(s.Id.GetHashCode());

            var field = Child(root.transform, "Field",
                new Vector3(0f, s.CenterY, 0f), Quaternion.identity);
            var spin = root.AddComponent<Spinner>();
            var bob = root.AddComponent<FloatBob>();

            var dust = ToColor(s.DustA);
            var dust2 = ToColor(s.DustB);
            var ember = CosmosAssets.Look(Procedural.PlanetSpec.Ember).Body;
            var ice = CosmosAssets.Look(Procedural.PlanetSpec.Ice).Body;

            // Rocks hang straight off the field unless the moon branch replaces this with a
            // separately spinning Debris node.
            Transform rockRoot = field;

            if (s.ShatteredMoon)
            {
                var moon = Child(field, "Moon", Vector3.zero, Quaternion.Euler(10f, 0f, 20f));
                moon.localScale = Vector3.one * 0.75f;
                spin.Add(moon, Vector3.up, 240f, 0f);

                // The moon is cut into plates; each plate is pushed out from
                // the centre, the first three further as loose drifting plates.
                // The plate surface uses the moon material, the cut faces ember.
                var moonGlow = CosmosAssets.Look(Procedural.PlanetSpec.Moon).Body;
                // Empty cells are dropped, so there can be fewer than 11 plates, and the first
                // three of whatever comes back become the loose ones.
                var plates = ShatterSphere(CosmosAssets.Sphere, 11, rng);
                for (int i = 0; i < plates.Count; i++)
                {
                    var offset = plates[i].Item2;
                    var outward = offset.normalized;
                    bool outlier = i < 3;
                    // Each plate already sits at its recentred offset and is pushed further along
                    // that direction. Loose plates go 0.6–0.9 units out and the rest 0.13–0.20,
                    // which opens the cracks that show the core.
                    var py = offset + outward
                        * (outlier ? Rnd(rng, 0.6f, 0.9f) : Rnd(rng, 0.13f, 0.20f));
                    var plate = Child(moon, outlier ? "LoosePlate" : "Plate", py, Quaternion.identity);
                    Render(plate, plates[i].Item1, moonGlow);

                    var shardRenderer = plate.GetComponent<MeshRenderer>();
                    // This replaces the single material set by Render with one per submesh, in the
                    // same order as ShatterSphere's submeshes: the outer surface takes the moon
                    // material, and the inner shell and walls take ember.
                    shardRenderer.sharedMaterials = new[]
                    {
                        moonGlow,
                        ember,
                    };

                    if (outlier)
                    {
                        spin.Add(plate, new Vector3(
                            Rnd(rng, -1f, 1f), 1f, Rnd(rng, -1f, 1f)),
                            Rnd(rng, 25f, 45f), Rnd(rng, 0f, 360f));
                        // The bob has a small fixed part plus a push along the plate's outward
                        // direction, so loose plates breathe away from the moon.
                        bob.Add(plate, outward * 0.06f + new Vector3(0.03f, 0.05f, 0.03f),
                            Rnd(rng, 8f, 12f), Rnd(rng, 0f, 6.3f));
                    }
                }

                // The molten core, visible through the fractures.
                var core = Child(moon, "MoltenCore", Vector3.zero, Quaternion.identity);
                core.localScale = Vector3.one * 0.85f;
                Render(core, CosmosAssets.Sphere, ember);
                // A single glow point on the field marks the core's heat, at the field centre
                // rather than on the spinning moon.
                Points(field, "Heat", CosmosAssets.GlowMat,
                    One(2.4f, 1f, 0.5f, 0f),
                    1.5f, null, 1, null, 0, new Color(1f, 0.5f, 0.2f));

                // Orphaned chunks continue rotating independently.
                rockRoot = Child(field, "Debris", Vector3.zero,
                    Quaternion.Euler(18f, 0f, 8f));
                spin.Add(rockRoot, Vector3.up, 120f, 0f);
            }

            for (int i = 0; i < s.Count; i++)
            {
                Vector3 p;
                if (s.ShatteredMoon)
                {
                    // Debris forms a flat band 1.45–2.4 units from the centre, only ±0.15 thick,
                    // outside the moon's plates.
                    float a = Rnd(rng, 0f, Mathf.PI * 2f), r = Rnd(rng, 1.45f, 2.4f);
                    p = new Vector3(Mathf.Cos(a) * r, Rnd(rng, -0.15f, 0.15f), Mathf.Sin(a) * r);
                }
                else
                {
                    // Without a moon, rocks fill the style's ellipsoid volume instead.
                    p = InEllipsoid(rng, s.Volume, 1f / 3f);
                }

                // Mostly small; a few memorable big ones (skewed distribution).
                float sz = (0.08f + 0.5f * Mathf.Pow((float)rng.NextDouble(), 2.4f))
                    * (s.ShatteredMoon ? 0.6f : 1f);
                // One draw picks the material. For example, with EmberShare 0.2 and IceShare 0.3,
                // kind 0.1 gives ember, 0.35 gives ice and 0.7 gives plain rock. Only one of ovens
                // and ores can be true.
                double kind = rng.NextDouble();
                bool ovens = kind < s.EmberShare;
                bool ores = !ovens && kind < s.EmberShare + s.IceShare;

                var rock = Child(rockRoot, "Rock" + i, p, Random3(rng));
                // Y and Z are squashed by separate random factors, so rocks sharing a mesh still
                // differ in shape.
                rock.localScale = new Vector3(sz, sz * Rnd(rng, 0.7f, 1f), sz * Rnd(rng, 0.8f, 1f));
                // Meshes are taken in turn by index, not at random, so every rock mesh is used
                // evenly.
                Render(rock, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length],
                    ovens ? ember : ores ? ice : CosmosAssets.RockMat);

                // Each chunk registers with the shared controllers on the
                // field root rather than carrying its own Update().
                bob.Add(rock, new Vector3(0.08f, 0.16f, 0.08f) * (1f + sz),
                    Rnd(rng, 9f, 16f), Rnd(rng, 0f, 6.3f));
                // The axis is mostly upward with a random tilt of up to ±0.5 in X and Z.
                spin.Add(rock, new Vector3((float)rng.NextDouble() - 0.5f, 1f, (float)rng.NextDouble() - 0.5f),
                    Rnd(rng, 18f, 60f), Rnd(rng, 0f, 360f));

                // Resource accents on the larger chunks.
                if (ovens && sz > 0.15f)
                {
                    Points(rock, "Glow", CosmosAssets.GlowMat,
                        One(2.6f, 1f, 0.45f, 0f), 1f, null, 1, null, 0, new Color(1f, 0.45f, 0.18f));
                }
                else if (ores && sz > 0.2f)
                {
                    var tag = Points(rock, "Glint", CosmosAssets.Sparkle4Mat,
                        new List<Pt> { new Pt(new Vector3(0.5f, 0.4f, 0.3f), 1.2f, 0, 1.3f, 1f, 0f) }, 0.2f,
                        null, 1, null, 0, new Color(0.8f, 0.95f, 1f));
                    // The glint sits at a fixed local point on the rock and only spins in place.
                    SpinParticles(tag, 0.3f);
                }
            }

            // Dust haze and bright motes around the rocks.
            var dustPts = new List<Pt>();
            // Thirty haze points and sixty motes are always built, but they are attached only when
            // the style asks for haze.
            for (int i = 0; i < 30; i++)
            {
                // With a moon, the haze follows the debris ring (1.1–2.3 units out, ±0.2 high)
                // instead of filling the field volume.
                var p = s.ShatteredMoon
                    ? RingPoint(rng, 1.1f, 2.3f, 0.2f)
                    : InEllipsoid(rng, s.Volume, 0.5f);
                dustPts.Add(new Pt(p, Rnd(rng, 1f, 2f), 0, 1f, 0.1f, Rnd(rng, 0f, 360f))
                    .WithColor(Color.Lerp(dust, dust2, (float)rng.NextDouble())));
            }
            var motePts = new List<Pt>();
            for (int i = 0; i < 60; i++)
            {                                                // bright star-mote grains amongst the dust: these twinkle
                var p = s.ShatteredMoon
                    ? RingPoint(rng, 1f, 2.5f, 0.3f)
                    : InEllipsoid(rng, s.Volume * 1.1f, 1f / 3f);
                motePts.Add(new Pt(p, Rnd(rng, 0.03f, 0.06f), 0, 1f, Rnd(rng, 0.5f, 0.9f), 0f));
            }
            if (s.Haze)
            {
                // In the moon case, dust and motes go under the spinning Debris node so they turn
                // with the rocks.
                Points(s.ShatteredMoon ? rockRoot : field, "Dust",
                    CosmosAssets.WispMat, dustPts, 1.2f);
                Points(s.ShatteredMoon ? rockRoot : field, "Motes", CosmosAssets.Sparkle0Mat, motePts, 0.05f,
                    null, 1, null, 0, new Color(0.9f, 0.9f, 1f));
            }

            // Ember sparks and frost glints, covering the space around the rocks.
            var box = s.Volume * 2f;
            if (s.Embers > 0f)
            {
                // The integer argument grows with the ember rate, for example Embers 5 gives 5×4+8
                // = 28.
                var em = Emitter(field, "Embers", Vector3.zero, Quaternion.identity,
                    CosmosAssets.Sparkle0Mat, (int)(s.Embers * 4f) + 8, s.Embers,
                    R(2f, 4f), R(0.04f, 0.08f), true);
                Box(em, box);
                var emMain = em.main;
                emMain.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(1f, 0.8f, 0.4f), new Color(1f, 0.35f, 0.1f));
                Velocity(em, R(-0.05f, 0.05f), R(0.2f, 0.5f), R(-0.05f, 0.05f));
                FadeColor(em, 0.1f, 0.6f);
                em.Play(true);
            }
            if (s.Frost > 0f)
            {
                var fr = Emitter(field, "Frost", Vector3.zero, Quaternion.identity,
                    CosmosAssets.Sparkle4Mat, (int)(s.Frost * 3f) + 8, s.Frost,
                    R(1.5f, 3f), R(0.08f, 0.16f), true);
                Box(fr, box);
                var frMain = fr.main;
                frMain.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.8f, 0.95f, 1f), new Color(0.55f, 0.8f, 1f));
                frMain.startRotation = R(0f, Mathf.PI * 0.5f);   // a glint, not a spinning dust motif
                FadeColor(fr, 0.15f, 0.7f);
                TwinkleSize(fr);
                fr.Play(true);
            }

            var fieldLight = AddLight(field, Vector3.zero, Color.Lerp(dust, Color.white, 0.3f), 10f, 1f);
            // The flicker runs on the root around the field light's settings: base 1.1, amplitude
            // 0.3, speed 2.
            if (s.Embers > 0f || s.ShatteredMoon)
            {
                // Fields with embers or a molten core flicker; others stay constant.
                var flicker = root.AddComponent<LightFlicker>();
                flicker.Target = fieldLight;
                flicker.Base = 1.1f;
                flicker.Amplitude = 0.3f;
                flicker.Speed = 2f;
            }
        }

        // ---------------------------------------------------------------
        // Plate-partition shards.
        // ---------------------------------------------------------------
        // Triangles are assigned to the nearest of n jittered, well-spread
        // sites (with a small wobble on each triangle's direction so the
        // cells are not perfectly straight-edged). Each shard gets an inner
        // shell scaled towards the centre and side walls along its boundary
        // edges, then is recentred to the origin; the offset is returned.
        private static List<(Mesh, Vector3)> ShatterSphere(Mesh src, int n, System.Random rng)
        {
            // The sites are spread with the golden-angle spiral (2.39996 rad per step): heights
            // run from 1−1/n down to −1+1/n, so for n = 11 the first is about 0.909. Each site is
            // then jittered by up to ±0.25 per axis and renormalised.
            var sites = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                float yy = 1f - 2f * (i + 0.5f) / n, rr = Mathf.Sqrt(1f - yy * yy);
                float th = i * 2.39996f;
                sites[i] = (new Vector3(Mathf.Cos(th) * rr, yy, Mathf.Sin(th) * rr)
                    + new Vector3(Rnd(rng, -0.25f, 0.25f), Rnd(rng, -0.25f, 0.25f), Rnd(rng, -0.25f, 0.25f))).normalized;
            }

            var v = src.vertices; var nrm = src.normals; var uv = src.uv;
            var tan = src.tangents; var tris = src.triangles;
            var buckets = new List<int>[n];
            for (int i = 0; i < n; i++) buckets[i] = new List<int>();
            for (int t = 0; t < tris.Length; t += 3)
            {
                // Each triangle is classified by the direction of its centroid, and a sine wobble
                // of amplitude 0.07 bends the cell borders.
                var c = (v[tris[t]] + v[tris[t + 1]] + v[tris[t + 2]]).normalized;
                c = (c + new Vector3(Mathf.Sin(c.y * 23f), Mathf.Sin(c.z * 19f), Mathf.Sin(c.x * 21f)) * 0.07f).normalized;
                // Starting at −2, below any dot product of unit vectors, means the first site
                // always wins over no site and every triangle lands in some bucket.
                int best = 0; float bd = -2f;
                for (int i = 0; i < n; i++) { float d = Vector3.Dot(c, sites[i]); if (d > bd) { bd = d; best = i; } }
                buckets[best].Add(t);
            }

            const float ShellScale = 0.8f;
            var result = new List<(Mesh, Vector3)>();
            for (int si = 0; si < n; si++)
            {
                // A site that won no triangles produces no plate.
                if (buckets[si].Count == 0) continue;
                var remap = new Dictionary<int, int>();
                var nv = new List<Vector3>(); var nn = new List<Vector3>();
                var nu = new List<Vector2>(); var nta = new List<Vector4>();
                var nt = new List<int>();
                var boundary = new Dictionary<long, (int, int)>();
                foreach (int t in buckets[si])
                {
                    var tri = new int[3];
                    for (int c = 0; c < 3; c++)
                    {
                        int o = tris[t + c];
                        // Each source vertex is copied into the plate only once, and remap turns
                        // source indices into plate indices. A source mesh without tangents gets a
                        // default tangent.
                        if (!remap.TryGetValue(o, out int idx))
                        { idx = nv.Count; remap[o] = idx; nv.Add(v[o]); nn.Add(nrm[o]); nu.Add(uv[o]);
                          nta.Add(tan.Length > o ? tan[o] : new Vector4(1, 0, 0, 1)); }
                        tri[c] = idx;
                        nt.Add(idx);
                    }

                    // Edges shared by two triangles of the shard cancel out;
                    // what remains is the shard's rim.
                    for (int c = 0; c < 3; c++)
                    {
                        int e0 = tri[c], e1 = tri[(c + 1) % 3];
                        // The key uses quantised positions rather than indices, so seam vertices
                        // that share a position but not an index still cancel. An edge seen twice
                        // is removed, and one seen once stays as rim.
                        long key = EdgeKey(nv[e0], nv[e1]);
                        if (!boundary.Remove(key)) boundary[key] = (e0, e1);
                    }
                }

                // Inner shell: the surface scaled towards the centre, with
                // flipped normals and reversed winding, on the second submesh.
                var nt1 = new List<int>();
                // Shell vertices start at index hull. Their triangles reuse the outer indices
                // shifted by hull, with the second and third swapped, so the scaled copy (0.8)
                // faces toward the centre.
                int hull = nv.Count;
                for (int i = 0; i < hull; i++)
                { nv.Add(nv[i] * ShellScale); nn.Add(-nn[i]); nu.Add(nu[i]);
                  nta.Add(new Vector4(1, 0, 0, 1)); }
                for (int i = 0; i < nt.Count; i += 3)
                {
                    nt1.Add(nt[i] + hull); nt1.Add(nt[i + 2] + hull); nt1.Add(nt[i + 1] + hull);
                }

                // Side walls joining each rim edge to the inner shell.
                foreach (var (o, i) in boundary.Values)
                {
                    var a = nv[o]; var b = nv[i];
                    var ia = a * ShellScale; var ib = b * ShellScale;
                    // The wall quad goes b, a, inner a, inner b, split into two triangles, with
                    // one flat normal from the cross product shared by all four vertices. Its UVs
                    // repeat the rim UVs.
                    var q = Vector3.Cross(a - b, ia - b).normalized;
                    int ba = nv.Count; nv.Add(b); nv.Add(a); nv.Add(ia); nv.Add(ib);
                    for (int j = 0; j < 4; j++) { nn.Add(q); nta.Add(new Vector4(1, 0, 0, 1)); }
                    nu.Add(nu[i]); nu.Add(nu[o]); nu.Add(nu[o]); nu.Add(nu[i]);
                    nt1.Add(ba); nt1.Add(ba + 1); nt1.Add(ba + 2); nt1.Add(ba); nt1.Add(ba + 2); nt1.Add(ba + 3);
                }

                // The centre is the mean of every vertex, including shell and walls. It is
                // subtracted so the plate pivots about itself, and it is returned so the caller
                // can put the plate back in place.
                var center = Vector3.zero;
                foreach (var p in nv) center += p;
                center /= nv.Count;
                for (int i = 0; i < nv.Count; i++) nv[i] -= center;

                var mesh = new Mesh { name = "renreren_moon_plate" + si };
                mesh.SetVertices(nv); mesh.SetNormals(nn); mesh.SetUVs(0, nu); mesh.SetTangents(nta);
                mesh.subMeshCount = 2;
                mesh.SetTriangles(nt, 0);                    // the remapped source surface
                mesh.SetTriangles(nt1, 1);                   // inner shell and side walls
                mesh.RecalculateBounds();
                result.Add((mesh, center));
            }
            return result;
        }

        // Rim edges are toggled rather than collected blindly, so an edge
        // shared by two triangles cancels out.
        private static long EdgeKey(Vector3 a, Vector3 b)
        {
            long ka = Quant(a), kb = Quant(b);
            // Ordering the two keys makes the key the same in either direction, so a→b and b→a
            // cancel.
            return ka < kb ? ka * 1000003L + kb : kb * 1000003L + ka;
        }

        private static long Quant(Vector3 p)
        {
            // Coordinates snap to 1/4096 units, and the three scaled integers are combined by XOR
            // into one key.
            return Mathf.RoundToInt(p.x * 4096f) * 73856093L
                ^ Mathf.RoundToInt(p.y * 4096f) * 19349663L
                ^ Mathf.RoundToInt(p.z * 4096f) * 83492791L;
        }

        private static Vector3 RingPoint(System.Random rng, float r0, float r1, float h)
        {
            // The angle is uniform and the radius is uniform in [r0, r1], so points bunch toward
            // the inner edge. Height is uniform in ±h.
            float a = Rnd(rng, 0f, Mathf.PI * 2f), r = Rnd(rng, r0, r1);
            return new Vector3(Mathf.Cos(a) * r, Rnd(rng, -h, h), Mathf.Sin(a) * r);
        }
    }
}
