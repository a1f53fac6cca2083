/*
 * Assembles a shattered-planet prop under the given root from a ShatterStyle. ShatteredPlanet
 * seeds one System.Random from the style Id and draws from it in a fixed order, so every helper's
 * random values depend on all draws made before it. It splits a sphere into plates and lifts them
 * off a glowing core or a cut-away mantle, then adds a debris belt, dust, motes and whichever
 * extras the style switches on, registering every moving part with one Spinner and one FloatBob on
 * the root. CrackGlow places the seam glow and adds the CrackPulse that ShatteredPlanet then feeds
 * with its pulsing materials; Lightning runs after it because the storm links to that pulse.
 * InCut, Overlaps and CutSphere all use the same cut-away octant, and MagmaTexture builds a cached
 * texture for the cut faces.
 */
namespace AlviLin;

using System.Collections.Generic;
using UnityEngine;

internal static partial class CosmosBuild
{
    // A sphere broken into plates: a few float loose and spin, the rest sit just off the surface.
    // Debris, dust and motes orbit around it; the style picks the extras (rings, spikes, a cut-away
    // mantle, a swirl of sparkles, a dark disk).
    public static void ShatteredPlanet(GameObject root, ShatterStyle s)
    {
        // Every random value below comes from this rng in one fixed sequence, so adding, removing
        // or reordering any draw, even inside a helper, changes every later value.
        System.Random rng = new System.Random(s.Id.GetHashCode());
        // Everything else is parented under this Field child, which lifts the whole prop 2 units
        // above the root.
        Transform field = Child(root.transform, "Field", new Vector3(0f, 2f, 0f), Quaternion.identity);
        // A single Spinner and a single FloatBob on the root animate every part that is registered
        // with them through Add.
        Spinner spinner = root.AddComponent<Spinner>();
        FloatBob bob = root.AddComponent<FloatBob>();
        Color dustA = ToColor(s.DustA);
        Color dustB = ToColor(s.DustB);
        Material crust = TintedBody(s.Crust, s.CrustTint);

        // Materials that follow the crack pulse get their own copy.
        List<Material> pulsing = new List<Material>();
        // Each copy is named with the style Id as a suffix and recorded in pulsing. That list
        // becomes the CrackPulse's Emissive array after CrackGlow runs, so only materials made
        // through this function are handed to the pulse.
        Material Pulsing(Material source)
        {
            Material copy = new Material(source) { name = source.name + "_pulse_" + s.Id };
            pulsing.Add(copy);
            return copy;
        }
        // The core material is always a pulsing copy. It is used on the core sphere and, in the
        // plain style, on the debris rocks.
        Material core = Pulsing(CosmosAssets.SunMaterial(s.Core, 1.1f));
        // The seam material fills each plate's second material slot. Layers uses the shared rock
        // material and Spikes uses the black one. Only the plain style gets a pulsing sun copy
        // shifted 15% toward white, so only there do the seams join the pulse.
        Material seam = s.Layers ? CosmosAssets.RockMat
            : s.Spikes ? CosmosAssets.BlackMat
            : Pulsing(CosmosAssets.SunMaterial(Color.Lerp(s.Core, Color.white, 0.15f), 0.9f));

        // The planet is tilted and scaled to 0.75, so the plate offsets and lifts below are in
        // this scaled, tilted space.
        Transform planet = Child(field, "Planet", Vector3.zero, Quaternion.Euler(10f, 0f, 18f));
        planet.localScale = Vector3.one * 0.75f;
        spinner.Add(planet, Vector3.up, 260f, 0f);

        // Item1 is a plate's mesh and Item2 is its offset. The normalized offset serves as the
        // plate's outward direction, both here and in CrackGlow.
        List<(Mesh, Vector3)> plates = ShatterSphere(CosmosAssets.Sphere, s.Plates, rng);
        int loose = 0;
        for (int i = 0; i < plates.Count; i++)
        {
            Vector3 offset = plates[i].Item2;
            Vector3 dir = offset.normalized;
            // In the Layers style, a plate whose centre lies in the cut octant is always loose. A
            // plate outside the cut that still overlaps it is dropped, so the cut-away stays open.
            // Because the drop happens before any rng draw, a dropped plate consumes no random
            // values.
            bool cut = s.Layers && InCut(dir);
            if (s.Layers && !cut && Overlaps(plates[i]))
            {
                continue;
            }
            // Outside the cut, only plates 0 to 2 can be loose. Without Layers, exactly those
            // three are loose. With Layers, if plate 0 is cut and plates 1 and 2 are not, all
            // three are loose and loose reaches 3; later cut plates are loose regardless of the
            // count.
            bool isLoose = cut || (loose < 3 && i < 3);
            if (isLoose)
            {
                loose++;
            }
            // The lift pushes each plate outward along its direction: 0.65 to 1 for loose plates,
            // 0.06 to 0.28 for spiked ones, and 0.1 to 0.2 otherwise. The conditional draws from
            // rng in only one branch.
            float lift = isLoose ? Rnd(rng, 0.65f, 1f) : s.Spikes ? Rnd(rng, 0.06f, 0.28f) : Rnd(rng, 0.1f, 0.2f);
            // In the Spikes style, anchored plates get a random tilt of up to 8 degrees on each
            // axis; all other plates keep their base orientation.
            Transform piece = Child(planet, isLoose ? "LoosePlate" : "Plate", offset + dir * lift,
                s.Spikes && !isLoose
                    ? Quaternion.Euler(Rnd(rng, -8f, 8f), Rnd(rng, -8f, 8f), Rnd(rng, -8f, 8f))
                    : Quaternion.identity);
            Render(piece, plates[i].Item1, crust);
            // Render assigns the crust first, and this line replaces it with a two-slot array so
            // the plate mesh's second submesh shows the seam material.
            piece.GetComponent<MeshRenderer>().sharedMaterials = new[] { crust, seam };
            if (isLoose)
            {
                // Loose plates spin about a random axis with its y component fixed at 1, and bob
                // mostly along their outward direction plus a small fixed offset.
                spinner.Add(piece, new Vector3(Rnd(rng, -1f, 1f), 1f, Rnd(rng, -1f, 1f)), Rnd(rng, 25f, 45f), Rnd(rng, 0f, 360f));
                bob.Add(piece, dir * 0.06f + new Vector3(0.03f, 0.05f, 0.03f), Rnd(rng, 8f, 12f), Rnd(rng, 0f, 6.3f));
            }
            // Crags are only added to anchored plates, so loose plates stay bare.
            if (s.Spikes && !isLoose)
            {
                Spikes(piece, dir, rng, crust);
            }
        }

        if (s.Layers)
        {
            // The cut-away shows a mantle shell with a molten face, an atmosphere and a small moon.
            Material mantle = CosmosAssets.Look(Procedural.PlanetSpec.Ember).Body;
            // A fresh copy of a white sun material carries the magma texture in both its main and
            // emission maps, so the molten face glows in the texture's own colours.
            Material magma = new Material(CosmosAssets.SunMaterial(Color.white, 1.6f)) { name = "alvilin_earth_magma" };
            Texture2D magmaTexture = MagmaTexture();
            magma.SetTexture("_MainTex", magmaTexture);
            magma.SetTexture("_EmissionMap", magmaTexture);
            Transform mantleRoot = Child(planet, "Mantle", Vector3.zero, Quaternion.identity);
            // CutSphere's submesh 0, the shell, takes the mantle material, and submesh 1, the flat
            // faces closing the cut, takes the magma.
            Render(mantleRoot, CutSphere(0.8f, 0f), mantle);
            mantleRoot.GetComponent<MeshRenderer>().sharedMaterials = new[] { mantle, magma };

            ParticleSystem heat = Emitter(planet, "CoreHeat", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat,
                6, 0.7f, R(3.5f, 4.5f), R(0.5f, 0.6f), true);
            ParticleSystem.MainModule main = heat.main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.2f, 0.55f), new Color(1f, 0.4f, 0.1f, 0.45f));
            ParticleSystem.SizeOverLifetimeModule size = heat.sizeOverLifetime;
            size.enabled = true;
            // With a multiplier of 1, each heat particle grows from 0.6 to 5 times its start size
            // over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(1f, 5f)));
            FadeColor(heat, 0.2f, 0.35f);
            // Passing true also starts any child particle systems.
            heat.Play(true);

            Points(field, "Atmosphere", CosmosAssets.GlowMat, One(3.1f, 1f, 0.16f, 0f), 2f, null, 1, null, 0, new Color(0.4f, 0.65f, 1f));

            // The moon sits 1.95 units out on a tilted pivot. Spinning the pivot carries the moon
            // around the planet, and the moon also spins on its own axis.
            Transform moonOrbit = Child(field, "MoonOrbit", Vector3.zero, Quaternion.Euler(12f, 0f, 6f));
            spinner.Add(moonOrbit, Vector3.up, 48f, 0f);
            Transform moon = Child(moonOrbit, "Moon", new Vector3(1.95f, 0f, 0f), Quaternion.identity);
            moon.localScale = Vector3.one * 0.17f;
            Render(moon, CosmosAssets.Sphere, CosmosAssets.Look(Procedural.PlanetSpec.Moon).Body);
            spinner.Add(moon, Vector3.up, 90f, 0f);
        }
        else
        {
            // Only styles without Layers get the solid glowing core, at 0.84 scale just inside the
            // plates.
            Transform coreSphere = Child(planet, "Core", Vector3.zero, Quaternion.identity);
            coreSphere.localScale = Vector3.one * 0.84f;
            Render(coreSphere, CosmosAssets.Sphere, core);
        }
        Points(field, "Heat", CosmosAssets.GlowMat, One(s.Spikes ? 1.8f : 2.4f, 1f, s.Spikes ? 0.3f : 0.45f, 0f), 1.5f,
            null, 1, null, 0, s.Core);

        // Debris belt: every fifth piece is a rock, the rest are small shards of the crust.
        Transform debris = Child(field, "Debris", Vector3.zero,
            s.Ring ? Quaternion.Euler(24f, 0f, 10f) : Quaternion.Euler(18f, 0f, 8f));
        // Debris pieces are parented to this belt, so each piece's own bob and spin happen on top
        // of the belt's rotation.
        spinner.Add(debris, Vector3.up, s.Ring ? 180f : 120f, 0f);
        int debrisCount = s.Ring ? 46 : 26;
        // These 22 shards are reused in turn by the debris loop; the modulo index wraps if the
        // list is shorter than the piece count.
        List<(Mesh, Vector3)> shards = ShatterSphere(CosmosAssets.Sphere, 22, rng);
        Material rockMaterial = s.Layers ? CosmosAssets.Look(Procedural.PlanetSpec.Ember).Body
            : s.Spikes ? CosmosAssets.BlackMat
            : core;
        for (int i = 0; i < debrisCount; i++)
        {
            // Pieces are scattered around the belt at a random angle and radius, in a thin band
            // for the Ring style and a thicker one otherwise.
            float angle = Rnd(rng, 0f, Mathf.PI * 2f);
            float radius = s.Ring ? Rnd(rng, 1.25f, 2f) : Rnd(rng, 1.45f, 2.4f);
            Vector3 position = new Vector3(Mathf.Cos(angle) * radius,
                s.Ring ? Rnd(rng, -0.04f, 0.04f) : Rnd(rng, -0.15f, 0.15f),
                Mathf.Sin(angle) * radius);
            // Raising to the power 2.4 skews sizes toward the small end of the 0.06 to 0.36 range.
            // A draw of 0.5 gives 0.06 + 0.3 × 0.19 ≈ 0.117, and the Ring style cuts that to about
            // 0.07.
            float scale = (0.06f + 0.3f * Mathf.Pow((float)rng.NextDouble(), 2.4f)) * (s.Ring ? 0.6f : 1f);
            Transform chunk = Child(debris, "Debris" + i, position, Random3(rng));
            if (i % 5 != 4)
            {
                // Shards are enlarged 1.6 times and use the same crust and seam slots as the
                // plates.
                chunk.localScale = Vector3.one * scale * 1.6f;
                Render(chunk, shards[i % shards.Count].Item1, crust);
                chunk.GetComponent<MeshRenderer>().sharedMaterials = new[] { crust, seam };
            }
            else
            {
                // In the Spikes style, rocks are stretched into tall needles. Otherwise they are
                // squashed by 0.7 to 1 in height and shrunk to 0.8, so only this branch draws from
                // rng.
                chunk.localScale = s.Spikes
                    ? new Vector3(scale * 0.5f, scale * 1.6f, scale * 0.5f)
                    : new Vector3(scale, scale * Rnd(rng, 0.7f, 1f), scale) * 0.8f;
                Render(chunk, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length], rockMaterial);
            }
            // Bigger pieces bob further, because the amplitude scales with 1 + scale.
            bob.Add(chunk, new Vector3(0.05f, 0.1f, 0.05f) * (1f + scale), Rnd(rng, 9f, 16f), Rnd(rng, 0f, 6.3f));
            spinner.Add(chunk, new Vector3((float)rng.NextDouble() - 0.5f, 1f, (float)rng.NextDouble() - 0.5f),
                Rnd(rng, 18f, 60f), Rnd(rng, 0f, 360f));
        }

        if (s.Ring)
        {
            PlanetLook gasGiant = CosmosAssets.Look(Procedural.PlanetSpec.GasGiant);
            // The ring is added only when the gas giant look supplies both a ring mesh and a ring
            // material; Unity's bool conversion treats missing or destroyed objects as false.
            if (gasGiant.RingMesh && gasGiant.Ring)
            {
                // The copy is tinted green but keeps the source alpha, and it is parented to the
                // belt so it shares the belt's tilt and spin.
                Material ring = new Material(gasGiant.Ring) { name = "alvilin_verdant_ring" };
                ring.color = new Color(0.55f, 1f, 0.6f, ring.color.a);
                Transform ringRoot = Child(debris, "Ring", Vector3.zero, Quaternion.identity);
                ringRoot.localScale = Vector3.one * 1.3f;
                Render(ringRoot, gasGiant.RingMesh, ring);
            }
        }

        List<Pt> dust = new List<Pt>();
        List<Pt> motes = new List<Pt>();
        for (int i = 0; i < 30; i++)
        {
            // Each dust point's colour is a random blend between the style's two dust colours. Its
            // ring band is thinner for the Ring style, and its last value depends on the Spikes
            // flag.
            dust.Add(new Pt(RingPoint(rng, 1.1f, 2.3f, s.Ring ? 0.08f : 0.2f), Rnd(rng, 1f, 2f), 0, 1f,
                    s.Spikes ? 0.06f : 0.1f, Rnd(rng, 0f, 360f))
                .WithColor(Color.Lerp(dustA, dustB, (float)rng.NextDouble())));
        }
        for (int i = 0; i < 60; i++)
        {
            motes.Add(new Pt(RingPoint(rng, 1f, 2.5f, s.Ring ? 0.1f : 0.3f), Rnd(rng, 0.03f, 0.06f), 0, 1f,
                Rnd(rng, 0.5f, 0.9f), 0f));
        }
        Points(debris, "Dust", CosmosAssets.WispMat, dust, 1.2f, null, 1, null, 0, null);
        // The motes take one shared colour halfway between the second dust colour and white.
        Points(debris, "Motes", CosmosAssets.Sparkle0Mat, motes, 0.05f, null, 1, null, 0, Color.Lerp(dustB, Color.white, 0.5f));

        if (s.Sparkle)
        {
            SpiralGalaxy(field, "Swirl", rng, spinner, 2.5f, 650, 2, 5.5f, 0f, dustA, Color.Lerp(dustB, Color.white, 0.2f), dustA,
                Quaternion.Euler(-18f, 0f, 12f), 70f, default(Vector3));
            // Forty twinkling sparkles fill a 4 × 1.6 × 4 box centred on the field.
            TwinkleField(field, Vector3.zero, new Vector3(4f, 1.6f, 4f), 40, CosmosAssets.Sparkle4Mat, 0.05f, 0.12f);
        }

        if (s.Goo)
        {
            // The disk material is a copy, so the purple tint and emission stay off the shared
            // asset. The emission colour is set only when the shader has that property.
            Material disk = new Material(CosmosAssets.DiskMat) { name = "alvilin_void_disk" };
            disk.color = new Color(0.65f, 0.4f, 1f, disk.color.a);
            if (disk.HasProperty("_EmissionColor"))
            {
                disk.SetColor("_EmissionColor", new Color(0.55f, 0.3f, 1f) * 1.6f);
            }
            Transform tilt = Child(field, "VoidTilt", Vector3.zero, Quaternion.Euler(14f, 0f, -18f));
            Transform diskRoot = Child(tilt, "Disk", Vector3.zero, Quaternion.identity);
            Render(diskRoot, MeshBuilder.Ring(1.05f, 2.6f, 128), disk);
            spinner.Add(diskRoot, Vector3.up, 28f, 0f);
            // The second ring is rotated 90 degrees about x, so it stands across the flat disk,
            // and it is nudged 0.02 in z. Both rings sit on the same tilt and spin at the same
            // speed.
            Transform lensed = Child(tilt, "Lensed", new Vector3(0f, 0f, 0.02f), Quaternion.Euler(90f, 0f, 0f));
            Render(lensed, MeshBuilder.Ring(0.95f, 1.35f, 128), disk);
            spinner.Add(lensed, Vector3.up, 28f, 0f);
        }

        // CrackGlow adds the CrackPulse that the next line looks up. By now every Pulsing call has
        // run, so the Emissive array holds every pulsing copy.
        CrackGlow(planet, plates, s, rng);
        CrackPulse pulse = planet.GetComponent<CrackPulse>();
        if (pulse)
        {
            pulse.Emissive = pulsing.ToArray();
        }
        if (s.Spikes)
        {
            // Lightning must follow CrackGlow because the storm stores the planet's CrackPulse.
            Lightning(planet, rng);
        }
        // The field light is tinted 25% toward white and dimmer in the Spikes style.
        AddLight(field, Vector3.zero, Color.Lerp(s.Core, Color.white, 0.25f), 10f, s.Spikes ? 0.7f : 1f);
    }

    /// <summary>
    /// The cut octant is the region where x &lt; 0, y &gt; 0 and z &lt; 0, with a 0.03 margin
    /// around each plane. CutSphere removes this same octant and closes it with faces toward left,
    /// back and up.
    /// </summary>
    private static bool InCut(Vector3 d) => d.x < -0.03f && d.y > 0.03f && d.z < -0.03f;

    // A plate overlaps the cut when at least 30% of its vertices point into it.
    private static bool Overlaps((Mesh, Vector3) plate)
    {
        Vector3[] v = plate.Item1.vertices;
        int inside = 0;
        foreach (Vector3 u in v)
        {
            // Each vertex is measured from the plate's offset, and the test uses a 0.1 margin,
            // wider than InCut's 0.03. For a 40-vertex plate, 12 vertices inside are enough; an
            // empty mesh never overlaps.
            Vector3 direction = (plate.Item2 + u).normalized;
            if (direction.x < -0.1f && direction.y > 0.1f && direction.z < -0.1f)
            {
                inside++;
            }
        }
        return v.Length > 0 && inside >= v.Length * 0.3f;
    }

    // 96x96 radial ember ramp with a little noise.
    private static Texture2D MagmaTexture()
    {
        // Stepped at 24 levels. The ramp runs white-hot core, amber, red, darkening at the wall.
        byte Channel(float v) => (byte)(Mathf.Round(Mathf.Clamp01(v) * 24f) / 24f * 255f);
        // The texture is built once and kept in _magma. Unity's bool conversion rebuilds it if the
        // cached texture has been destroyed.
        if (_magma)
        {
            return _magma;
        }
        Color32[] pixels = new Color32[96 * 96];
        Color[] ramp = new[]
        {
            new Color(1f, 0.97f, 0.85f), new Color(1f, 0.85f, 0.4f), new Color(1f, 0.6f, 0.15f),
            new Color(1f, 0.38f, 0.07f), new Color(0.85f, 0.2f, 0.05f), new Color(0.32f, 0.2f, 0.14f),
        };
        float[] knots = { 0f, 0.22f, 0.45f, 0.68f, 0.88f, 0.95f };
        for (int y = 0; y < 96; y++)
        {
            for (int x = 0; x < 96; x++)
            {
                // Each pixel centre is mapped into the range −1 to 1, so r is 0 at the middle and
                // about 1.4 in the corners before clamping.
                float u = ((x + 0.5f) / 96f) * 2f - 1f, v = ((y + 0.5f) / 96f) * 2f - 1f;
                float r = Mathf.Sqrt(u * u + v * v);
                // Perlin noise moves r by up to ±0.05, which makes the ramp's rings uneven.
                r += (Mathf.PerlinNoise((x * 0.11f) + 3.1f, (y * 0.11f) + 7.7f) - 0.5f) * 0.1f;
                r = Mathf.Clamp01(r);
                // The loop only sets a colour while r is below a knot, so r from 0.95 up to the
                // clamped 1, including the corners, keeps this dark wall colour.
                Color c = ramp[ramp.Length - 1];
                for (int i = 0; i < knots.Length - 1; i++)
                {
                    if (r < knots[i + 1])
                    {
                        // Within a segment, the blend is smoothed. For r = 0.3, t = 0.08 / 0.23 ≈
                        // 0.35, and smoothstep gives about 0.28 of the way from amber toward
                        // orange.
                        c = Color.Lerp(ramp[i], ramp[i + 1], Mathf.SmoothStep(0f, 1f, (r - knots[i]) / (knots[i + 1] - knots[i])));
                        break;
                    }
                }
                pixels[y * 96 + x] = new Color32(Channel(c.r), Channel(c.g), Channel(c.b), 255);
            }
        }
        _magma = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = "renreren_earth_magma" };
        // Point filtering keeps the 24 steps crisp, and clamping stops the edge colour from
        // wrapping.
        _magma.filterMode = FilterMode.Point;
        _magma.wrapMode = TextureWrapMode.Clamp;
        _magma.SetPixels32(pixels);
        // The texture is uploaded without mipmaps, and its CPU copy is released, so its pixels
        // cannot be read back afterwards.
        _magma.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        return _magma;
    }

    // A UV sphere with one octant cut away: submesh 0 is the sphere, submesh 1 the three flat
    // quarter discs that close the cut, each lifted along its own normal.
    private static Mesh CutSphere(float radius, float lift)
    {
        const int slices = 56, stacks = 28;
        List<Vector3> verts = new List<Vector3>(), normals = new List<Vector3>();
        List<int> tris = new List<int>();
        // Tri picks whichever winding makes the face's cross-product normal agree with want, so
        // the triangles face outward whatever order the corners come in.
        void Tri(int a, int b, int c, Vector3 want)
        {
            Vector3 n = Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]);
            if (Vector3.Dot(n, want) >= 0f) { tris.AddRange(new[] { a, b, c }); } else { tris.AddRange(new[] { a, c, b }); }
        }
        // The grid has (28 + 1) × (56 + 1) = 1653 vertices. The seam column is duplicated so the
        // uv can run from 0 to 1.
        for (int i = 0; i <= stacks; i++)
        {
            float phi = Mathf.PI * i / stacks;
            for (int j = 0; j <= slices; j++)
            {
                float theta = 2f * Mathf.PI * j / slices;
                Vector3 n = new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta));
                verts.Add(n * radius);
                normals.Add(n);
            }
        }
        for (int i = 0; i < stacks; i++)
        {
            for (int j = 0; j < slices; j++)
            {
                int a = i * (slices + 1) + j, b = a + 1, c = a + slices + 1, d = c + 1;
                Vector3 n = (verts[a] + verts[b] + verts[c] + verts[d]).normalized;
                // A quad is dropped when its average direction falls in the cut octant, which
                // leaves the hole that the flat faces close.
                if (InCut(n)) { continue; }
                Tri(a, b, d, n);
                Tri(a, d, c, n);
            }
        }

        // The sphere's uv entries are built before the cut faces add vertices, so uv stays
        // index-aligned with verts; Quarter adds one uv per vertex to keep it so.
        List<Vector2> uv = new List<Vector2>(verts.Count);
        for (int i = 0; i <= stacks; i++)
        {
            for (int j = 0; j <= slices; j++)
            {
                uv.Add(new Vector2(j / (float)slices, 1f - i / (float)stacks));
            }
        }

        // Every triangle recorded before this point belongs to the shell, and every later one
        // belongs to the flat faces.
        int submesh0 = tris.Count;
        // Each flat face is a fan from a hub at the centre to 25 rim points spanning 90 degrees
        // from u to v. The face is shifted by lift along its normal.
        void Quarter(Vector3 u, Vector3 v, Vector3 normal)
        {
            int hub = verts.Count;
            verts.Add(normal * lift); normals.Add(normal); uv.Add(new Vector2(0.5f, 0.5f));
            for (int j = 0; j <= 24; j++)
            {
                float ang = 0.5f * Mathf.PI * j / 24f;
                verts.Add((u * Mathf.Cos(ang) + v * Mathf.Sin(ang)) * radius + normal * lift);
                normals.Add(normal);
                uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
            }
            for (int j = 0; j < 24; j++) { Tri(hub, hub + 1 + j, hub + 2 + j, normal); }
        }
        // The three faces lie in the planes x = 0, z = 0 and y = 0, each covering its quarter of
        // the cut. Their normals point into the removed octant.
        Quarter(Vector3.up, Vector3.back, Vector3.left);
        Quarter(Vector3.up, Vector3.left, Vector3.back);
        Quarter(Vector3.left, Vector3.back, Vector3.up);

        Mesh mesh = new Mesh { name = "renreren_cut_sphere" };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uv);
        mesh.subMeshCount = 2;
        mesh.SetTriangles(tris.GetRange(0, submesh0), 0);
        mesh.SetTriangles(tris.GetRange(submesh0, tris.Count - submesh0), 1);
        mesh.RecalculateBounds();
        return mesh;
    }

    // Glow points gather along the seams between plates: where the two nearest plate normals
    // almost tie. A pulsing light and the crack particles breathe together.
    private static void CrackGlow(Transform planet, List<(Mesh, Vector3)> plates, ShatterStyle s, System.Random rng)
    {
        Color tint = s.Spikes ? new Color(0.85f, 0.12f, 0.06f) : s.Core;
        List<Vector3> seams = new List<Vector3>();
        // The plate directions act as cell centres: every direction on the sphere belongs to the
        // plate whose centre it is closest to.
        foreach ((Mesh, Vector3) plate in plates) { seams.Add(plate.Item2.normalized); }
        List<Pt> glow = new List<Pt>();
        // Random directions are sampled up to 2400 times, stopping early once 110 glow points are
        // found.
        for (int tries = 0; tries < 2400 && glow.Count < 110; tries++)
        {
            Vector3 dir = new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f));
            // Vectors outside the unit ball, or nearly zero, are rejected, so the directions left
            // after normalizing are spread evenly over the sphere.
            if (dir.sqrMagnitude < 0.01f || dir.sqrMagnitude > 1f) { continue; }
            dir.Normalize();
            if (s.Layers && InCut(dir))
            {
                continue;
            }
            // The two largest dot products are tracked. When they nearly tie, the direction lies
            // on the border between two plates. For example, 0.91 and 0.90 differ by 0.01 and make
            // a glow point, while 0.95 and 0.80 do not.
            float first = -2f, second = -2f;
            foreach (Vector3 n in seams)
            {
                float d = Vector3.Dot(dir, n);
                if (d > first)
                {
                    second = first; first = d;
                }
                else if (d > second)
                {
                    second = d;
                }
            }
            if (first - second < 0.025f)
            {
                glow.Add(new Pt(dir * 0.9f, Rnd(rng, 0.16f, 0.26f), 0, 1f, 0.55f, 0f).WithColor(Color.white));
            }
        }
        FixedParticles slit = Points(planet, "CrackGlow", CosmosAssets.GlowMat, glow, 0.4f, null, 1, null, 0, null);
        List<Light> lights = new List<Light> { AddLight(planet, Vector3.zero, tint, 4f, 1.1f) };
        CrackPulse pulse = planet.gameObject.AddComponent<CrackPulse>();
        // If Points returns nothing, the pulse gets no target renderer and drives only its light.
        pulse.Target = slit ? slit.System.GetComponent<ParticleSystemRenderer>() : null;
        pulse.Lights = lights.ToArray();
        // The pulse swings between the tint darkened 85% toward black and the tint lightened
        // toward white, with a period of 5.5 to 7 seconds.
        pulse.Dark = Color.Lerp(tint, Color.black, 0.85f);
        pulse.Bright = Color.Lerp(tint, Color.white, s.Spikes ? 0.1f : 0.3f);
        pulse.Period = Rnd(rng, 5.5f, 7f);
    }

    // The crimson storm: bolts that crawl outward over the planet, each with glow points at its tips.
    private static void Lightning(Transform planet, System.Random rng)
    {
        Vector3 R3() => new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f));
        List<Vector3> Zigzag(Vector3 from, Vector3 outward, int steps, float seg)
        {
            // A forward-drifting random walk.
            List<Vector3> pts = new List<Vector3> { from };
            // Each step blends 70% of the previous heading, 30% of the outward direction and a
            // random sideways push. The walk drifts forward while zigzagging and returns steps + 1
            // points, each segment 0.7 to 1.3 times seg long.
            Vector3 heading = outward, p = from;
            for (int i = 0; i < steps; i++)
            {
                // If the random vector is parallel to the heading, the projection normalizes to
                // zero, and that step gets no sideways push.
                Vector3 side = Vector3.ProjectOnPlane(R3(), heading).normalized;
                heading = (heading * 0.7f + outward * 0.3f + side * Rnd(rng, 0.35f, 0.8f)).normalized;
                p += heading * seg * Rnd(rng, 0.7f, 1.3f);
                pts.Add(p);
            }
            return pts;
        }
        const int maxBolts = 6;
        List<Renderer> bolts = new List<Renderer>();
        List<Renderer> glows = new List<Renderer>();
        for (int i = 0; i < maxBolts; i++)
        {
            MeshData dark = new MeshData(), bright = new MeshData();

            // The main branch starts just inside the surface and walks outward.
            Vector3 from = R3().normalized;
            // The main walk has 12 points, so both fork indices 3 and 6 have a following point to
            // measure the segment direction from.
            List<Vector3> main = Zigzag(from * 0.95f, from, 11, 0.17f);
            FloraShapes.AddSolidTube(dark, main, 0.03f, 0.012f, 5, false);
            GlowAt(bright, main[0], 0.45f);
            GlowAt(bright, main[main.Count - 1], 0.30f);

            // Two sub-branches forking from separate segments of the main bolt.
            int[] forkSteps = { 3, 6 };
            foreach (int at in forkSteps)
            {
                Vector3 along = (main[at + 1] - main[at]).normalized;
                Vector3 tilt = Vector3.ProjectOnPlane(R3(), along).normalized;
                Vector3 direction = (along + tilt * 0.9f).normalized;
                // Next's upper bound is exclusive, so each branch takes 3 to 5 steps.
                int steps = rng.Next(3, 6);
                List<Vector3> branch = Zigzag(main[at], direction, steps, 0.13f);
                FloraShapes.AddSolidTube(dark, branch, 0.018f, 0.008f, 4, false);
                GlowAt(bright, branch[branch.Count - 1], 0.20f);
            }

            // Each bolt gets its own child object holding the tube renderer and a glow child, so
            // bolts[i] and glows[i] always belong to the same bolt.
            Transform bolt = Child(planet, $"Bolt{i}", Vector3.zero, Quaternion.identity);

            Renderer renderer = RenderGet(bolt, dark.ToMesh("renreren_crimson_bolt"), CosmosAssets.LineMat);
            bolts.Add(renderer);
            Renderer glow = RenderGet(Child(bolt, "Glow", Vector3.zero, Quaternion.identity), bright.ToMesh("renreren_crimson_bolt_glow"), CosmosAssets.GlowMat);
            glows.Add(glow);
        }
        CrimsonStorm storm = planet.gameObject.AddComponent<CrimsonStorm>();
        storm.Bolts = bolts.ToArray();
        storm.Glows = glows.ToArray();
        storm.Flash = AddLight(planet, Vector3.zero, new Color(1f, 0.25f, 0.15f), 6f, 0f);
        // This lookup finds the CrackPulse that CrackGlow added, which is why Lightning is called
        // after CrackGlow.
        storm.Pulse = planet.GetComponent<CrackPulse>();
    }

    // Three crossed quads around a point, for glow sprites on a mesh.
    private static void GlowAt(MeshData md, Vector3 p, float size)
    {
        // Three square quads of side size, in the XY, ZY and XZ planes, are centred on p so the
        // glow shows from most angles. Each quad adds 4 vertices and 2 triangles starting from the
        // current vertex count.
        float half = size * 0.5f;
        (Vector3, Vector3)[] axes = { (Vector3.right, Vector3.up), (Vector3.forward, Vector3.up), (Vector3.right, Vector3.forward) };
        foreach ((Vector3 u, Vector3 v) in axes)
        {
            int start = md.V.Count;
            md.V.Add(p + (-u - v) * half);
            md.V.Add(p + (u - v) * half);
            md.V.Add(p + (u + v) * half);
            md.V.Add(p + (-u + v) * half);
            md.UV.Add(new Vector2(0f, 0f));
            md.UV.Add(new Vector2(1f, 0f));
            md.UV.Add(new Vector2(1f, 1f));
            md.UV.Add(new Vector2(0f, 1f));
            md.T.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
        }
    }

    // Two to four rock crags jutting out of a plate, roughly along its outward direction.
    private static void Spikes(Transform plate, Vector3 dir, System.Random rng, Material rock)
    {
        // The upper bound is exclusive, so count is 2 to 4.
        int count = rng.Next(2, 5);
        for (int i = 0; i < count; i++)
        {
            // The same jitter, up to 0.16 on each axis, both shifts a crag's position on the plate
            // and tilts it away from the outward direction.
            Vector3 jitter = new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f)) * 0.16f;
            Vector3 up = (dir + jitter * 0.9f).normalized;
            // The rotation turns the crag's local up toward the jittered outward direction, then
            // adds a random twist about that axis.
            Transform crag = Child(plate, "Crag", jitter,
                Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, Rnd(rng, 0f, 360f), 0f));
            float width = Rnd(rng, 0.1f, 0.17f);
            // Each crag is 0.22 to 0.4 tall and 0.1 to 0.17 wide, with its depth varied by ±20% of
            // its width.
            crag.localScale = new Vector3(width, Rnd(rng, 0.22f, 0.4f), width * Rnd(rng, 0.8f, 1.2f));
            Render(crag, CosmosAssets.Rocks[rng.Next(CosmosAssets.Rocks.Length)], rock);
        }
    }
}
