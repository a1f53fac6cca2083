/*
 * Assembles a shattered-planet sky under a root object from a ShatterStyle, with every random
 * choice drawn from one System.Random seeded from the hash of s.Id. ShatteredPlanet adds a Spinner
 * and a FloatBob to the root and registers each moving transform with them. It also collects the
 * emissive material copies that should pulse. CrackGlow then adds a CrackPulse to the planet, and
 * that pulse receives the collected materials, so it must exist before that assignment and before
 * Lightning, which looks it up. InCut, Overlaps and CutSphere all describe the same removed corner
 * (x<0, y>0, z<0), and MagmaTexture builds its lava texture once and caches it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlviLin.Procedural;
using UnityEngine;
using Random = System.Random;

namespace AlviLin
{
    /// <summary>Big constructed skies — all procedural, from scratch.</summary>
    internal static partial class CosmosBuild
    {
        /// <summary>A planet broken into shell plates drifting apart, with orbiting debris,
        /// dust and optional ring, galaxy swirl, black-hole disk and lightning.</summary>
        public static void ShatteredPlanet(GameObject root, ShatterStyle s)
        {
            // All later Rnd and rng calls consume this one stream, so adding, removing or
            // reordering any draw shifts every placement that follows it.
            Random rng = new Random(s.Id.GetHashCode());
            Transform field = Child(root.transform, "Field", new Vector3(0, 2f, 0));
            // Spinner and FloatBob are shared by the whole scene; each Add call below registers
            // one more transform with them.
            Spinner spin = root.AddComponent<Spinner>();
            FloatBob bob = root.AddComponent<FloatBob>();
            Color dB = ToColor(s.DustB);
            Color dA = ToColor(s.DustA);

            // materials
            Material crust = TintedBody(s.Crust, s.CrustTint);
            List<Material> pulsing = new List<Material>();
            // Copies the material under a name that includes the style id and records the copy, so
            // CrackPulse can drive its emission later without touching the shared source material.
            Material Pulsing(Material m) { Material p = new Material(m) { name = m.name + "_pulse_" + s.Id }; pulsing.Add(p); return p; }
            Material glow = Pulsing(CosmosAssets.SunMaterial(s.Core, 1.1f));
            // Layers wins over Spikes. Layers gives rock seams, Spikes alone gives black seams,
            // and otherwise a pulsing copy of the core colour, lightened 15%, lights the cracks.
            Material crackLit = s.Layers ? CosmosAssets.RockMat : s.Spikes
                ? CosmosAssets.BlackMat : Pulsing(CosmosAssets.SunMaterial(Color.Lerp(s.Core, Color.white, 0.15f), MapY));

            // planet, spinning
            Transform box = Child(field, "Planet", Vector3.zero, Quaternion.Euler(10, 0, 18));
            box.localScale = Vector3.one * 0.75f;
            spin.Add(box, Vector3.up, 260f);

            // shell plates; with layers, plates covering the cut are left out unless they
            // lie in it, and those in it fly loose
            var shape = ShatterSphere(CosmosAssets.Sphere, s.Plates, rng);
            // Counts loose plates. Only plates that are not skipped increment it, so the first
            // three surviving indices (0, 1, 2) are always loose.
            int cored = 0;
            for (int i = 0; i < shape.Count; i++)
            {
                Vector3 offset = shape[i].offset, n = offset.normalized;
                // With Layers, a plate whose centre direction lies in the cut is kept and made
                // loose. Other plates that have at least 30% of their vertices in the cut are
                // dropped, so the cut stays open.
                bool inCut = s.Layers && InCut(n);
                if (s.Layers && !inCut && Overlaps(shape[i])) continue;
                bool core = inCut || (cored < 3 && i < 3);   // + just a few right away
                if (core) cored++;
                // Outward push along n: loose plates move 0.65–1, spiked fixed plates use their
                // own small range, and plain fixed plates move 0.1–0.2, which opens narrow gaps
                // over the core.
                float fly = core ? Rnd(rng, 0.65f, 1f) : s.Spikes ? Rnd(rng, PlanetariumThickness, 0.28f) : Rnd(rng, 0.1f, 0.2f);
                Transform plate = Child(box, core ? "LoosePlate" : "Plate", offset + n * fly,
                    s.Spikes && !core
                        ? Quaternion.Euler(Rnd(rng, -8, 8), Rnd(rng, -8, 8), Rnd(rng, -8, 8))
                        : Quaternion.identity);
                Render(plate, shape[i].mesh, crust);
                MeshRenderer pmr = plate.GetComponent<MeshRenderer>();
                // Material index matches submesh index, so the crust covers submesh 0 and crackLit
                // any second submesh.
                pmr.sharedMaterials = new[] { crust, crackLit };
                if (core)  // loose plates drifting apart
                {
                    // The spin axis is up plus a random horizontal lean of up to 1 per side, so
                    // each loose plate tumbles differently.
                    spin.Add(plate, new Vector3(Rnd(rng, -1, 1), 1, Rnd(rng, -1, 1)),
                        Rnd(rng, 25, 45), Rnd(rng, 0, 360));
                    // The bob offset mixes motion along the plate normal with a small fixed
                    // wobble; the last argument is a random phase so plates don't move in step.
                    bob.Add(plate, n * PlanetariumThickness + new Vector3(0.03f, 0.05f, 0.03f),
                        Rnd(rng, 8f, WellHeight), Rnd(rng, 0, 6.3f));
                }
                // Only fixed plates get crags; loose ones stay bare.
                if (s.Spikes && !core) Spikes(plate, n, rng, crust);
            }

            // Layers replaces the glowing core with a cut-away mantle, rising heat, an atmosphere
            // and a moon; the else branch builds the plain core.
            if (s.Layers)
            {
                // the cut shows the mantle: a cut sphere whose cut faces carry a lava texture,
                // heat rising from the core, an atmosphere and an ice moon
                Material earth = CosmosAssets.Look(PlanetSpec.Ember).Body;
                Material mantleLit = new Material(CosmosAssets.SunMaterial(Color.white, 1.6f))
                    { name = "alvilin_earth_magma" };
                // The same cached magma texture feeds both the main and the emission slots, so the
                // lava colour also glows.
                Texture2D magma = MagmaTexture();
                mantleLit.SetTexture("_MainTex", magma);
                mantleLit.SetTexture("_EmissionMap", magma);
                Transform mantle = Child(box, "Mantle", Vector3.zero, Quaternion.identity);
                // CutSphere's submesh 0 is the sphere skin and submesh 1 is the three cut faces,
                // so earth covers the outside and the magma material covers the cut.
                Render(mantle, CutSphere(0.8f, 0f), earth);
                mantle.GetComponent<MeshRenderer>().sharedMaterials = new[] { earth, mantleLit };
                ParticleSystem heat = Emitter(box, "CoreHeat", Vector3.zero, Quaternion.identity,
                    CosmosAssets.GlowMat, 6, 0.7f, R(3.5f, 4.5f), R(0.5f, 0.6f), true);
                var hm = heat.main;
                hm.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.6f, 0.2f, 0.55f), new Color(1f, 0.4f, 0.1f, 0.45f));
                var hs = heat.sizeOverLifetime;
                hs.enabled = true;
                // Particles grow from 0.6 to 5 times their start size over their life, so the heat
                // swells as it rises.
                hs.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, 0.6f), new Keyframe(1, 5f)));
                FadeColor(heat, 0.2f, BlackHoleR);
                // Play(true) also starts any child particle systems.
                heat.Play(true);
                // blue atmosphere
                Points(field, "Atmosphere", CosmosAssets.GlowMat,
                    One(3.1f, 1f, 0.16f, 0f), 2f, tint: new Color(0.4f, 0.65f, 1f));
                // ice moon
                Transform orbit = Child(field, "MoonOrbit", Vector3.zero, Quaternion.Euler(WellHeight, 0, 6));
                spin.Add(orbit, Vector3.up, 48f, 0f);
                // The moon sits 1.95 out along the pivot's x axis, so its orbit radius is 1.95 in
                // the tilted orbit frame.
                Transform moon = Child(orbit, "Moon", new Vector3(1.95f, 0, 0), Quaternion.identity);
                moon.localScale = Vector3.one * 0.17f;
                Render(moon, CosmosAssets.Sphere, CosmosAssets.Look(PlanetSpec.Moon).Body);
                spin.Add(moon, Vector3.up, 90f, 0f);
            }
            else
            {
                // core — stays glowing through the cracks
                Transform core = Child(box, "Core", Vector3.zero);
                // At 0.84 the core fills the shell, so it shows only through the gaps between
                // plates; it uses the pulsing glow copy.
                core.localScale = Vector3.one * 0.84f;
                Render(core, CosmosAssets.Sphere, glow);
            }
            Points(field, "Heat", CosmosAssets.GlowMat, One(s.Spikes ? 1.8f : 2.4f, 1f, s.Spikes ? 0.3f : BeaconTableY),
                1.5f, tint: s.Core);

            // debris orbiting the planet
            Transform debris = Child(field, "Debris", Vector3.zero,
                s.Ring ? Quaternion.Euler(24, 0, 10) : Quaternion.Euler(18, 0, 8));
            // Every child of debris, including the dust, motes and ring added later, rotates with
            // this pivot.
            spin.Add(debris, Vector3.up, s.Ring ? 180f : 120f);
            // most chunks are small plates, every fifth one a rock
            int drift = s.Ring ? 46 : 26;
            var planetesimals = ShatterSphere(CosmosAssets.Sphere, 22, rng);
            // Same precedence as crackLit: Layers first, then Spikes, then the pulsing glow.
            Material shardRock = s.Layers ? CosmosAssets.Look(PlanetSpec.Ember).Body
                : s.Spikes ? CosmosAssets.BlackMat : glow;
            for (int i = 0; i < drift; i++)
            {
                float ang = Rnd(rng, 0, 2 * Mathf.PI);
                float dist = s.Ring ? Rnd(rng, 1.25f, 2.0f) : Rnd(rng, 1.45f, 2.4f);
                // Chunks go on a circle of random radius in the xz plane, with a thinner vertical
                // spread (±0.04 instead of ±0.15) when the ring is present.
                Vector3 orbitOff = new Vector3(Mathf.Cos(ang) * dist,
                    s.Ring ? Rnd(rng, -0.04f, 0.04f) : Rnd(rng, -0.15f, 0.15f), Mathf.Sin(ang) * dist);
                // mostly tiny, a few big lumps
                float sz = (PlanetariumThickness + 0.30f * Mathf.Pow((float)rng.NextDouble(), 2.4f)) * (s.Ring ? 0.6f : 1f);
                Transform sh = Child(debris, "Debris" + i, orbitOff, Random3(rng));
                if (i % 5 != 4)  // fragment: a leftover plate
                {
                    sh.localScale = Vector3.one * sz * 1.6f;
                    Render(sh, planetesimals[i % planetesimals.Count].mesh, crust);
                    sh.GetComponent<MeshRenderer>().sharedMaterials = new[] { crust, crackLit };
                }
                else
                {
                    // With Spikes, rocks are stretched into tall thin shards (height 1.6·sz, width
                    // 0.5·sz); otherwise they are squat lumps scaled by 0.8.
                    sh.localScale = s.Spikes ? new Vector3(sz * 0.5f, sz * 1.6f, sz * 0.5f)
                        : new Vector3(sz, sz * Rnd(rng, 0.7f, 1f), sz) * 0.8f;
                    Render(sh, CosmosAssets.Rocks[i % CosmosAssets.Rocks.Length], shardRock);
                }
                // Bigger chunks bob with a larger amplitude, scaled by (1 + sz).
                bob.Add(sh, new Vector3(0.05f, 0.1f, 0.05f) * (1f + sz), Rnd(rng, 9f, 16f), Rnd(rng, 0, 6.3f));
                spin.Add(sh, new Vector3((float)rng.NextDouble() - 0.5f, 1, (float)rng.NextDouble() - 0.5f),
                    Rnd(rng, 18, 60), Rnd(rng, 0, 360));
            }
            if (s.Ring)
            {
                // green ring around the planet
                PlanetLook gas = CosmosAssets.Look(PlanetSpec.GasGiant);
                // The ring is built only when the gas-giant look has both a ring mesh and a ring
                // material; otherwise it is silently skipped.
                if (gas.RingMesh && gas.Ring)
                {
                    // Copying first keeps the gas giant's own ring material untouched; the tint
                    // keeps the original alpha.
                    Material vr = new Material(gas.Ring) { name = "alvilin_verdant_ring" };
                    vr.color = new Color(0.55f, 1f, 0.6f, vr.color.a);
                    Transform rg = Child(debris, "Ring", Vector3.zero);
                    rg.localScale = Vector3.one * BinaryY;
                    Render(rg, gas.RingMesh, vr);
                }
            }

            // dust swirl and glitter motes around the planet
            var swirlIn = new List<Pt>();
            var glitterOut = new List<Pt>();
            for (int i = 0; i < 30; i++)
                swirlIn.Add(new Pt(RingPoint(rng, 1.1f, 2.3f, s.Ring ? 0.08f : 0.2f),
                    Rnd(rng, 1f, 2f), 0, 1f, s.Spikes ? PlanetariumThickness : 0.1f, Rnd(rng, 0, 360)).WithColor(Color.Lerp(dA, dB, (float)rng.NextDouble())));
            for (int i = 0; i < 60; i++)
                glitterOut.Add(new Pt(RingPoint(rng, 1.0f, PadHeight, s.Ring ? 0.1f : 0.3f),
                    Rnd(rng, 0.03f, PlanetariumThickness), 0, 1f, Rnd(rng, 0.5f, MapY), 0f));
            // Dust and motes are parented to debris, so they turn with the chunks.
            Points(debris, "Dust", CosmosAssets.WispMat, swirlIn, 1.2f);
            Points(debris, "Motes", CosmosAssets.Sparkle0Mat, glitterOut, 0.05f, tint: Color.Lerp(dB, Color.white, 0.5f));

            // a spiral galaxy swirl + a twinkle field
            if (s.Sparkle)
            {
                SpiralGalaxy(field, "Swirl", rng, spin, PadHeight, 650, 2,
                    5.5f, 0f, dA, Color.Lerp(dB, Color.white, 0.2f), dA, Quaternion.Euler(-18f, 0, WellHeight), 70f);
                TwinkleField(field, Vector3.zero, new Vector3(4f, 1.6f, 4f), 40, CosmosAssets.Sparkle4Mat, 0.05f, BridgeThickness);
            }
            if (s.Goo)
            {
                // warped black hole — a tilted disk plus a second ring turned upright
                // through it, so it reads as gravity bending light, not a plain ring
                Material dark = new Material(CosmosAssets.DiskMat) { name = "alvilin_void_disk" };
                dark.color = new Color(0.65f, 0.4f, 1f, dark.color.a);
                // Emission is set only when the shader has that property, so shaders without
                // emission still work with this material.
                if (dark.HasProperty("_EmissionColor")) dark.SetColor("_EmissionColor", new Color(0.55f, 0.3f, 1f) * 1.6f);
                Transform voidTilt = Child(field, "VoidTilt", Vector3.zero, Quaternion.Euler(14, 0, -18));
                Transform vdisk = Child(voidTilt, "Disk", Vector3.zero);
                Render(vdisk, MeshBuilder.Ring(1.05f, FigureHeight, 128), dark);
                spin.Add(vdisk, Vector3.up, 28f, 0f);
                // The second ring is turned 90° about x and nudged 0.02 along z, standing upright
                // through the tilted disk; both spin at the same rate.
                Transform vlens = Child(voidTilt, "Lensed", new Vector3(0, 0, 0.02f), Quaternion.Euler(90, 0, 0));
                Render(vlens, MeshBuilder.Ring(0.95f, 1.35f, 128), dark);
                spin.Add(vlens, Vector3.up, 28f, 0f);
            }

            // glowing seams along the plate boundaries; the pulse also drives the
            // emissive materials collected above
            CrackGlow(box, shape, s, rng);
            var pulse = box.GetComponent<CrackPulse>();
            // Snapshots the pulsing materials collected so far: the core glow copy, plus the crack
            // copy when neither Layers nor Spikes is set.
            if (pulse) pulse.Emissive = pulsing.ToArray();

            // crimson storm: jagged bolts across the planet
            if (s.Spikes) Lightning(box, rng);

            AddLight(field, Vector3.zero,
                Color.Lerp(s.Core, Color.white, 0.25f), 10f, s.Spikes ? 0.7f : 1f);
        }

        /// <summary>Glowing seams along the boundaries between adjacent plates + a crack
        /// light, brightened and dimmed by a CrackPulse.</summary>
        private static void CrackGlow(Transform planet, List<(Mesh mesh, Vector3 offset)> plates, ShatterStyle s,
            Random rng)
        {
            // Spikes forces a red seam colour; other styles glow in the core colour.
            Color crack = s.Spikes ? new Color(0.85f, 0.12f, 0.06f) : s.Core;
            // plate edges: sample unit directions, keep the ones with two near-tied
            // best-facing plates
            List<Vector3> normals = new List<Vector3>();
            foreach (var plate in plates) normals.Add(plate.offset.normalized);
            List<Pt> map = new List<Pt>();
            // Rejection sampling stops after 110 seam points or 2400 tries, whichever comes first,
            // so a small plate count cannot loop forever.
            for (int guard = 0; guard < 2400 && map.Count < 110; guard++)
            {
                Vector3 v = new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f));
                // Drawing only inside the unit ball, and away from its centre, keeps directions
                // roughly uniform and avoids normalizing near-zero vectors.
                if (v.sqrMagnitude < 0.01f || v.sqrMagnitude > 1f) continue;
                v.Normalize();
                // Seam points are also skipped in the cut, matching the missing plates.
                if (s.Layers && InCut(v)) continue;   // no seams across the open cut
                float best = -2f, second = -2f;
                foreach (Vector3 n in normals)
                {
                    // Tracks the largest and second-largest dot products, meaning the two plates
                    // that face v best.
                    float sim = Vector3.Dot(v, n);
                    if (sim > best) { second = best; best = sim; }
                    else if (sim > second) second = sim;
                }
                // A near tie means v lies on a border between two plates. For example, dot
                // products of 0.93 and 0.91 differ by 0.02, which is below 0.025, so a seam point
                // is placed there.
                if (best - second < 0.025f)
                    map.Add(new Pt(v * MapY, Rnd(rng, 0.16f, 0.26f), 0, 1f, RampRise, 0)
                        .WithColor(Color.white));
            }
            FixedParticles seam = Points(planet, "CrackGlow", CosmosAssets.GlowMat, map,
                0.4f);
            List<Light> crackLights = new List<Light>();
            crackLights.Add(AddLight(planet, Vector3.zero, crack, 4f, 1.1f));
            var pulse = planet.gameObject.AddComponent<CrackPulse>();
            // Points may return null, so the pulse target falls back to null instead of throwing.
            pulse.Target = seam ? seam.System.GetComponent<ParticleSystemRenderer>() : null;
            pulse.Lights = crackLights.ToArray();
            // Dark is the crack colour moved 85% toward black; Bright moves it toward white by 10%
            // with Spikes and 30% otherwise.
            pulse.Dark = Color.Lerp(crack, Color.black, 0.85f);
            pulse.Bright = Color.Lerp(crack, Color.white, s.Spikes ? 0.1f : 0.3f);
            // This draw comes last in CrackGlow, so it shifts every random value Lightning uses
            // after it.
            pulse.Period = Rnd(rng, 5.5f, 7f);
        }

        /// <summary>Crimson storm: jagged bolts forking over the planet, with glow nubs
        /// and a flash light.</summary>
        private static void Lightning(Transform planet, Random rng)
        {
            // Returns a random vector inside the cube from -1 to 1, not normalized; callers
            // normalize it or project it first.
            Vector3 R3() { return new Vector3(Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f), Rnd(rng, -1f, 1f)); }
            // Each step bends the direction by a random sideways jag perpendicular to the current
            // heading, then mixes 30% of outward back in. The bolt wanders but keeps moving
            // outward, and the path has steps + 1 points.
            List<Vector3> Zigzag(Vector3 from, Vector3 outward, int steps, float seg)
            {
                List<Vector3> p = new List<Vector3> { from };
                Vector3 dir = outward;
                Vector3 cur = from;
                for (int i = 0; i < steps; i++)
                {
                    Vector3 jag = Vector3.ProjectOnPlane(R3(), dir).normalized;
                    dir = (dir * 0.7f + outward * 0.3f + jag * Rnd(rng, 0.35f, 0.8f)).normalized;
                    cur += dir * seg * Rnd(rng, 0.7f, 1.3f);
                    p.Add(cur);
                }
                return p;
            }
            List<Renderer> boltMeshes = new List<Renderer>(), glowMeshes = new List<Renderer>();
            for (int b = 0; b < 6; b++)
            {
                MeshData line = new MeshData(), glow = new MeshData();
                Vector3 start = R3().normalized;
                // Each main bolt starts at radius 0.95 in a random direction and takes 11 steps of
                // 0.17 × 0.7–1.3, giving 12 points.
                List<Vector3> path = Zigzag(start * 0.95f, start, 11, 0.17f);  // main bolt
                FloraShapes.AddSolidTube(line, path, 0.03f, 0.012f, 5, false);
                GlowAt(glow, path[0], BeaconTableY);
                GlowAt(glow, path[path.Count - 1], 0.3f);
                // Forks branch at points 3 and 6; with 12 points, index fi + 1 is always valid.
                foreach (int fi in new[] { 3, 6 })          // little forks off the main bolt
                {
                    Vector3 seg = (path[fi + 1] - path[fi]).normalized;
                    Vector3 jag = Vector3.ProjectOnPlane(R3(), seg).normalized;
                    // The fork leans off the local segment toward a perpendicular jag; Next(3, 6)
                    // gives 3 to 5 steps because the upper bound is exclusive.
                    var fork = Zigzag(path[fi], (seg + jag * MapY).normalized, rng.Next(3, 6), 0.13f);
                    FloraShapes.AddSolidTube(line, fork, 0.018f, 0.008f, 4, false);
                    GlowAt(glow, fork[fork.Count - 1], 0.2f);
                }
                Transform bt = Child(planet, "Bolt" + b, Vector3.zero);
                // Each bolt's renderer is kept so the storm can show or hide the bolts
                // individually.
                boltMeshes.Add(RenderGet(bt, line.ToMesh("renreren_crimson_bolt"), CosmosAssets.LineMat));
                glowMeshes.Add(RenderGet(Child(bt, "Glow", Vector3.zero), glow.ToMesh("renreren_crimson_bolt_glow"),
                    CosmosAssets.GlowMat));
            }
            CrimsonStorm storm = planet.gameObject.AddComponent<CrimsonStorm>();
            storm.Bolts = boltMeshes.ToArray();
            storm.Glows = glowMeshes.ToArray();
            // The flash light starts at intensity 0, so it stays dark until the storm drives it.
            storm.Flash = AddLight(planet, Vector3.zero, new Color(1f, 0.25f, 0.15f), 6f, 0f);
            // Returns the CrackPulse added by CrackGlow; if CrackGlow has not run, this is null.
            storm.Pulse = planet.GetComponent<CrackPulse>();
        }

        /// <summary>
        /// Uses strict 0.03 margins, so directions lying exactly on the cut planes count as outside
        /// the cut.
        /// </summary>
        private static bool InCut(Vector3 d) { return d.x < -0.03f && d.y > 0.03f && d.z < -0.03f; }

        // true when at least 30% of a plate's vertices lie in the cut corner (x<0,y>0,z<0)
        private static bool Overlaps((Mesh mesh, Vector3 offset) plate)
        {
            // Vertices are mesh-local, so the plate offset is added to place each one on the
            // sphere before its direction is tested.
            Vector3[] v = plate.mesh.vertices;
            int inside = 0;
            foreach (Vector3 p in v)
            {
                Vector3 d = (plate.offset + p).normalized;
                if (d.x < -0.1f && d.y > 0.1f && d.z < -0.1f) inside++;
            }
            // This test uses a wider 0.1 margin than InCut. An empty mesh is never counted, and a
            // 40-vertex plate needs 12 vertices inside.
            return v.Length > 0 && inside >= v.Length * 0.3f;
        }

        /// <summary>Radial lava ramp as a small point-filtered texture, hottest in the
        /// centre, with slight noise and each channel quantised to 25 levels.</summary>
        private static Texture2D MagmaTexture()
        {
            // The texture is built on the first call and the same instance is returned afterwards.
            if (_magma) return _magma;
            const int s = 96;
            Color32[] px = new Color32[s * s];
            Color[] ramp =
            {
                new Color(1f, 0.97f, 0.85f), new Color(1f, 0.85f, 0.4f), new Color(1f, 0.6f, 0.15f),
                new Color(1f, 0.38f, 0.07f), new Color(0.85f, 0.2f, 0.05f), new Color(0.32f, 0.2f, 0.14f),
            };
            float[] stops = { 0f, 0.22f, 0.45f, 0.68f, 0.88f, 0.95f };
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Maps pixel centres to the range -1 to 1, so heat is the distance from the
                    // centre: 0 at the middle and about 1.41 at the corners before clamping.
                    float u = (x + 0.5f) / s * 2f - 1f;
                    float v = (y + 0.5f) / s * 2f - 1f;
                    float heat = Mathf.Sqrt(u * u + v * v);            // hottest at the centre
                    // Perlin noise shifts heat by up to ±0.05, which roughens the band edges.
                    heat += (Mathf.PerlinNoise(x * 0.11f + 3.1f, y * 0.11f + 7.7f) - 0.5f) * 0.1f;
                    heat = Mathf.Clamp01(heat);
                    // Any heat of 0.95 or more matches no band and keeps the last, darkest colour.
                    Color c = ramp[ramp.Length - 1];
                    for (int i = 0; i < stops.Length - 1; i++)
                    {
                        if (heat < stops[i + 1])
                        {
                            // smoothstep easing makes each band transition feel like lava
                            // flowing between temperatures instead of a hard line
                            float t = Mathf.SmoothStep(0f, 1f,
                                (heat - stops[i]) / (stops[i + 1] - stops[i]));
                            c = Color.Lerp(ramp[i], ramp[i + 1], t);
                            break;
                        }
                    }
                    px[y * s + x] = new Color32(Q(c.r), Q(c.g), Q(c.b), 255);
                }
            _magma = new Texture2D(s, s, TextureFormat.RGBA32, false)
                { name = "renreren_earth_magma", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            _magma.SetPixels32(px);
            // Apply(false, true) skips mipmaps and frees the CPU-side copy, so the pixels can no
            // longer be read back.
            _magma.Apply(false, true);
            return _magma;
        }

        /// <summary>
        /// Snaps a channel to one of 25 steps, 0 to 24. For example, 0.5 becomes step 12, then
        /// 127.5, which the byte cast truncates to 127.
        /// </summary>
        private static byte Q(float v) { return (byte)(Mathf.Round(Mathf.Clamp01(v) * 24f) / 24f * 255f); }

        /// <summary>Sphere with the x&lt;0, y&gt;0, z&lt;0 corner removed; the three cut faces
        /// are closed with quarter discs (shifted by lift along their normals) and form the
        /// second submesh.</summary>
        private static Mesh CutSphere(float radius, float lift)
        {
            List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            List<int> t = new List<int>();
            // Flips the winding when needed, so every triangle's geometric normal points along
            // want whatever order the indices arrive in.
            void Tri(int a, int b, int c, Vector3 want)   // want = outward face direction
            {
                bool ok = Vector3.Dot(Vector3.Cross(v[b] - v[a], v[c] - v[a]), want) >= 0f;
                if (ok) t.AddRange(new[] { a, b, c });
                else t.AddRange(new[] { a, c, b });
            }
            // latitude/longitude grid; normal = the sphere normal for smooth shading
            for (int la = 0; la <= 28; la++)
            {
                float lat = Mathf.PI * la / 28f;
                for (int lo = 0; lo <= 56; lo++)
                {
                    float lon = 2f * Mathf.PI * lo / 56f;
                    Vector3 p = new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon), Mathf.Cos(lat),
                        Mathf.Sin(lat) * Mathf.Sin(lon));
                    v.Add(p * radius);
                    n.Add(p);
                }
            }
            for (int la = 0; la < 28; la++)
                for (int lo = 0; lo < 56; lo++)
                {
                    // The row stride is 57, so c = a + 57 is the same longitude one row down and d
                    // sits beside it.
                    int a = la * 57 + lo, b = a + 1, c = a + 56 + 1, d = c + 1;
                    Vector3 mid = (v[a] + v[b] + v[c] + v[d]).normalized;
                    // A quad is dropped when its averaged direction lies in the cut, which leaves
                    // the corner open for the quarter discs.
                    if (InCut(mid)) continue;   // the removed quadrant
                    Tri(a, b, d, mid);
                    Tri(a, d, c, mid);
                }
            // UVs are added only after the triangles but follow the same vertex order, so they
            // match the grid vertices one to one.
            List<Vector2> uv = new List<Vector2>(v.Count);
            for (int la = 0; la <= 28; la++)
                for (int lo = 0; lo <= 56; lo++)
                    uv.Add(new Vector2(lo / 56f, 1f - la / 28f));
            // three quarter discs close the cut; they make up the second submesh
            int crustStart = t.Count;
            // Each quarter disc adds one centre vertex and 25 arc vertices from a to b, then a fan
            // of 24 triangles, all with the flat face normal.
            void Quarter(Vector3 a, Vector3 b, Vector3 normal)
            {
                int cn = v.Count;
                v.Add(normal * lift);                                      // disc centre
                n.Add(normal);
                uv.Add(new Vector2(0.5f, 0.5f));
                for (int i = 0; i <= 24; i++)
                {
                    float ang = Mathf.PI / 2f * i / 24f;
                    v.Add((a * Mathf.Cos(ang) + b * Mathf.Sin(ang)) * radius + normal * lift);
                    n.Add(normal);
                    uv.Add(new Vector2(0.5f + 0.5f * Mathf.Cos(ang), 0.5f + 0.5f * Mathf.Sin(ang)));
                }
                for (int i = 0; i < 24; i++) Tri(cn, cn + 1 + i, cn + 2 + i, normal);
            }
            Quarter(Vector3.up, Vector3.back, Vector3.left);    // plane x=0, y>0, z<0
            Quarter(Vector3.up, Vector3.left, Vector3.back);    // plane z=0, x<0, y>0
            Quarter(Vector3.left, Vector3.back, Vector3.up);    // plane y=0, x<0, z<0
            Mesh m = new Mesh { name = "renreren_cut_sphere" };
            m.SetVertices(v);
            m.SetNormals(n);
            m.SetUVs(0, uv);
            // Submesh 0 holds the sphere skin and submesh 1 the cut faces; materials at index 0
            // and 1 map onto them.
            m.subMeshCount = 2;
            m.SetTriangles(t.GetRange(0, crustStart), 0);
            m.SetTriangles(t.GetRange(crustStart, t.Count - crustStart), 1);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>Three crossed quads at a point (bolt glow nubs).</summary>
        private static void GlowAt(MeshData md, Vector3 p, float size)
        {
            float h = size * 0.5f;
            // Three perpendicular quads, each with 4 vertices and 2 triangles, so the nub looks
            // like a glow spot from any viewing angle.
            foreach (var basis in new[] { (Vector3.right, Vector3.up), (Vector3.forward, Vector3.up), (Vector3.right, Vector3.forward) })
            {
                Vector3 r = basis.Item1, up = basis.Item2;
                int b = md.V.Count;
                md.V.Add(p + (-r - up) * h); md.V.Add(p + (r - up) * h);
                md.V.Add(p + (r + up) * h); md.V.Add(p + (-r + up) * h);
                md.UV.Add(new Vector2(0, 0)); md.UV.Add(new Vector2(1, 0));
                md.UV.Add(new Vector2(1, 1)); md.UV.Add(new Vector2(0, 1));
                md.T.AddRange(new[] { b, b + 1, b + 2, b, b + 2, b + 3 });
            }
        }

        /// <summary>
        /// Adds 2 to 4 crags to a plate (the upper bound of Next is exclusive). Each crag is offset
        /// within ±0.16, points along the plate normal tilted toward its offset, and gets a random
        /// yaw and scale. Every crag uses a random rock mesh with the given material.
        /// </summary>
        private static void Spikes(Transform plate, Vector3 dir, Random rng, Material rock)
        {
            int n = rng.Next(2, 5);
            for (int k = 0; k < n; k++)
            {
                Vector3 sk = new Vector3(Rnd(rng, -1, 1), Rnd(rng, -1, 1), Rnd(rng, -1, 1)) * 0.16f;
                Vector3 axis = (dir + sk * MapY).normalized;
                Transform s = Child(plate, "Crag", sk,
                    Quaternion.FromToRotation(Vector3.up, axis) * Quaternion.Euler(0, Rnd(rng, 0, 360), 0));
                float w = Rnd(rng, 0.1f, 0.17f);
                s.localScale = new Vector3(w, Rnd(rng, 0.22f, 0.4f), w * Rnd(rng, 0.8f, 1.2f));
                Render(s, CosmosAssets.Rocks[rng.Next(CosmosAssets.Rocks.Length)], rock);
            }
        }
    }
}
