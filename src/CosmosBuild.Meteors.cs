/*
 * Builds procedural sky effects by attaching child transforms, particle systems, point clouds,
 * lights and animation components to a root GameObject the caller supplies. Meteor and Supernova
 * read a style object and branch on its flags. Meteor hands shower styles to MeteorShower, and
 * Supernova builds either a planetary shell or an exploding shell driven by a SupernovaCycle.
 * ImpactNova calls Supernova and then retunes what it created, so it depends on the Center child
 * and the cycle component being there. ShatterSphere cuts a sphere mesh into thick plates and uses
 * EdgeKey and Quant to find each plate's open border.
 */
using System; using System.Collections.Generic; using System.Linq;
using AlviLin.Procedural; using UnityEngine; using Jotunn.Utils; using Random = System.Random;

namespace AlviLin {
/// <summary>
/// Meteor strike + meteor shower, supernova + impact-fired shared nova-impact effect,
/// shattered sphere plates and galaxy models.
/// </summary>
internal static partial class CosmosBuild {
    /// <summary>
    /// Splits a sphere-like mesh into at most n plates and returns each as a recentred two-submesh
    /// mesh together with the offset that puts it back in place. Seed directions follow a spiral in
    /// which point i gets height y = 1 - 2(i+0.5)/n. With n = 4, point 0 has y = 0.75 and ring
    /// radius sqrt(0.4375) ≈ 0.661, before jitter of up to 0.25 per axis and renormalizing. A seed
    /// that wins no triangle yields no plate.
    /// </summary>
    private static List<(Mesh mesh, Vector3 offset)> ShatterSphere(Mesh src, int n, Random rng) {
        var centers = new Vector3[n];
        for (int i = 0; i < n; i++) {
            float y = 1f - 2f * (i + 0.5f) / n, rr = Mathf.Sqrt(1f - y * y);
            float th = i * 2.39996f;
            centers[i] = (new Vector3(Mathf.Cos(th) * rr, y, Mathf.Sin(th) * rr) + new Vector3(Rnd(rng, -.25f, .25f), Rnd(rng, -.25f, .25f), Rnd(rng, -.25f, .25f))).normalized;
        }
        var verts = src.vertices; var norms = src.normals; var uv = src.uv; var tan = src.tangents; var tris = src.triangles;
        var faces = new List<int>[n]; for (int i = 0; i < n; i++) faces[i] = new List<int>();
        for (int t = 0; t < tris.Length; t += 3) {
            Vector3 fc = (verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]).normalized;
            // A position-based sine wobble makes plate borders zigzag instead of running straight
            // between seeds, and the same mesh and seeds always split the same way.
            fc = (fc + new Vector3(Mathf.Sin(fc.y * 23f), Mathf.Sin(fc.z * 19f), Mathf.Sin(fc.x * 21f)) * .07f).normalized;
            // A start of -2 is below any dot product of unit vectors, so some seed always wins. A
            // face whose centroid sits at the origin has every dot equal to 0 and lands in plate
            // 0.
            int best = 0; float bd = -2f;
            for (int i = 0; i < n; i++) { float dd = Vector3.Dot(fc, centers[i]); if (dd > bd) { bd = dd; best = i; } }
            faces[best].Add(t);
        }
        var plates = new List<(Mesh, Vector3)>();
        for (int pi = 0; pi < n; pi++) {
            if (faces[pi].Count == 0) continue;
            var map = new Dictionary<int, int>(); var V = new List<Vector3>(); var N = new List<Vector3>(); var U = new List<Vector2>(); var T = new List<Vector4>(); var T1 = new List<int>();
            // An edge seen a second time, from its neighbouring triangle in the same plate, is
            // removed, so only the plate's border edges are left.
            var edges = new Dictionary<long, (int, int)>();
            foreach (int f in faces[pi]) {
                var loc = new int[3];
                for (int k = 0; k < 3; k++) {
                    int gv = tris[f + k];
                    if (!map.TryGetValue(gv, out int li)) { li = V.Count; map[gv] = li; V.Add(verts[gv]); N.Add(norms[gv]); U.Add(uv[gv]); T.Add(tan.Length > gv ? tan[gv] : new Vector4(1, 0, 0, 1)); }
                    loc[k] = li; T1.Add(li);
                }
                for (int k = 0; k < 3; k++) {
                    int a = loc[k], b = loc[(k + 1) % 3];
                    // Keys come from quantized positions instead of indices, so vertices
                    // duplicated at the same spot, such as along UV seams, still pair up as one
                    // edge.
                    long key = EdgeKey(V[a], V[b]);
                    if (!edges.Remove(key)) edges[key] = (a, b);
                }
            }
            var T2 = new List<int>();
            // Inner twin of local vertex i is i + rim, placed at 0.8 of the radius with its normal
            // flipped. Swapping the last two indices below reverses the winding to match those
            // normals.
            int rim = V.Count;
            for (int i = 0; i < rim; i++) { V.Add(V[i] * .8f); N.Add(-N[i]); U.Add(U[i]); T.Add(new Vector4(1, 0, 0, 1)); }
            for (int t = 0; t < T1.Count; t += 3) { T2.Add(T1[t] + rim); T2.Add(T1[t + 2] + rim); T2.Add(T1[t + 1] + rim); }
            // Each border edge gets a quad that joins outer edge a0-b0 to inner edge a1-b1. The
            // quad has four vertices of its own, so the wall keeps one flat normal and does not
            // share the curved ones.
            foreach (var e in edges.Values) {
                int a = e.Item1, b = e.Item2;
                Vector3 a0 = V[a], b0 = V[b], a1 = a0 * .8f, b1 = b0 * .8f;
                Vector3 nn = Vector3.Cross(a0 - b0, a1 - b0).normalized;
                int vi = V.Count;
                V.Add(b0); V.Add(a0); V.Add(a1); V.Add(b1);
                for (int k = 0; k < 4; k++) { N.Add(nn); T.Add(new Vector4(1, 0, 0, 1)); }
                U.Add(U[b]); U.Add(U[a]); U.Add(U[a]); U.Add(U[b]);
                T2.AddRange(new[] { vi, vi + 1, vi + 2, vi, vi + 2, vi + 3 });
            }
            // Recentres the plate on the mean of all its vertices, including the inner and wall
            // copies. A plate placed at off therefore sits where its faces were in the source
            // sphere.
            Vector3 off = Vector3.zero;
            foreach (var v in V) off += v; off /= V.Count;
            for (int i = 0; i < V.Count; i++) V[i] -= off;
            var m = new Mesh { name = "renreren_moon_plate" + pi };
            m.SetVertices(V); m.SetNormals(N); m.SetUVs(0, U); m.SetTangents(T);
            m.subMeshCount = 2; m.SetTriangles(T1, 0); m.SetTriangles(T2, 1); m.RecalculateBounds();
            plates.Add((m, off));
        }
        return plates;
    }

    /// <summary>
    /// Puts the smaller quantized end first, so an edge walked in either direction gets the same
    /// key.
    /// </summary>
    private static long EdgeKey(Vector3 a, Vector3 b) {
        long qa = Quant(a), qb = Quant(b);
        return qa < qb ? qa * 1000003L + qb : qb * 1000003L + qa;
    }

    /// <summary>
    /// Snaps each coordinate to a 1/4096 grid, multiplies it by a constant for its axis and XORs
    /// the three results. For example, (0.5, 0, 0) rounds x to 2048 and gives 2048 × 73856093 =
    /// 151257278464.
    /// </summary>
    private static long Quant(Vector3 p) => Mathf.RoundToInt(p.x * 4096f) * 73856093L ^ Mathf.RoundToInt(p.y * 4096f) * 19349663L ^ Mathf.RoundToInt(p.z * 4096f) * 83492791L;

    /// <summary>
    /// Angle is uniform over a full turn, radius is uniform between r0 and r1, and height is
    /// uniform within ±h.
    /// </summary>
    private static Vector3 RingPoint(Random rng, float r0, float r1, float h) {
        float a = Rnd(rng, 0f, Mathf.PI * 2f); float rr = Rnd(rng, r0, r1);
        return new Vector3(Mathf.Cos(a) * rr, Rnd(rng, -h, h), Mathf.Sin(a) * rr);
    }

    /// <summary>
    /// Shower styles return right after the colour conversion. With Trail, the group is tilted 32°
    /// about Z and flame, trail and ember velocities run along its local X, so they stream out
    /// diagonally. Without Trail, the rock sits level, spins faster and its particles rise along Y.
    /// </summary>
    public static void Meteor(GameObject root, MeteorStyle s) {
        Color hot = CosmosBuild.ToColor(s.Hot), mid = CosmosBuild.ToColor(s.Mid), cool = CosmosBuild.ToColor(s.Cool);
        if (s.Shower) { MeteorShower(root, hot, mid); return; }

        // Streak group: aligned diagonally for streaks, horizontal at the crash.
        var streak = Child(root.transform, "Dive", new Vector3(0f, 1.8f,0f), s.Trail ? Quaternion.Euler(0f, 0f, 32f) : Quaternion.identity);
        // Hot rock: ember or ice body.
        var rock = Child(streak, "Rock", Vector3.zero, Quaternion.Euler(15f, 30f, 0f));
        rock.localScale = new Vector3(0.32f, 0.26f, 0.28f);
        Render(rock, CosmosAssets.Rocks[2], s.Ice ? CosmosAssets.Look(PlanetSpec.Ice).Body : CosmosAssets.Look(PlanetSpec.Ember).Body);
        root.AddComponent<Spinner>().Add(rock, new Vector3(0.3f, 1f, 0.2f), s.Trail ? 2.5f : 9f);
        // Heat glow around the rock
        Points(streak, "Heat", CosmosAssets.GlowMat, One(1.4f, 1f, 0.5f),
            1f, null, 1, null, 0, Color.Lerp(hot, mid, 0.4f));
        // Incandescent flames licking off the surface
        var flames = Emitter(streak, "Flames", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat, 60, 70f, R(0.3f, 0.55f), R(0.35f, 0.55f), true);
        Sphere(flames, 0.12f, 1f); ShrinkSize(flames, .2f);
        GradientColor(flames, new[] { hot, mid, cool }, new[] { 0f, 0.9f, 0.7f, 0f });
        if (s.Trail) Velocity(flames, R(0.6f, 1.2f), R(-0.15f, 0.15f), R(-0.15f, 0.15f));
        else Velocity(flames, R(-0.15f, 0.15f), R(0.6f, 1.1f), R(-0.15f, 0.15f));
        flames.Play(true);

        if (s.Trail) {
            // Bright trail particles spawn along the path (lag behind the diving rock)
            float menu = s.TrailLen;
            // TrailLen scales the first three figures given to Emitter together, and the int cast
            // truncates, so TrailLen 0.5 gives 70 and 50. Ice trails use smaller particles, and
            // their size grows to 1.4× by the end of life instead of 2.4×.
            var trail = Emitter(streak, "Trail", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat, (int)(140f * menu), 100f * menu, R(1.2f * menu, 1.5f * menu), R(s.Ice ? 0.16f : 0.22f, s.Ice ? 0.22f : 0.32f), true);
            Sphere(trail, 0.08f, 1f);
            var tsm = trail.sizeOverLifetime; tsm.enabled = true; tsm.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, s.Ice ? 1.4f : 2.4f));
            GradientColor(trail, new[] { mid, cool, new Color(0.3f,0.1f,0.45f) }, new[] { 0.6f, 0.35f, 0f });
            Velocity(trail, R(2.2f, 2.6f), R(-0.1f, 0.1f), R(-0.1f, 0.1f));
            trail.Play(true);
        }
        // Molten debris (ember) / frost shatter (ice).
        var embers = Emitter(streak, "Embers", Vector3.zero, Quaternion.identity, CosmosAssets.StarMat, 50, 30f, R(0.6f, 1.2f), R(0.03f, 0.06f), true);
        Sphere(embers, 0.12f, 1f); var em = embers.main; em.startColor = new ParticleSystem.MinMaxGradient(hot, mid);
        if (s.Trail) Velocity(embers, R(2.5f, 4.5f), R(-0.5f, 0.5f), R(-0.5f, 0.5f));
        else Velocity(embers, R(-0.4f, 0.4f), R(1f, 2f), R(-0.4f, 0.4f));
        FadeColor(embers, 0.05f, 0.6f); Stretch(embers, 0.06f, 1f);
        embers.Play(true);

        var light = AddLight(streak, Vector3.zero, mid, 7f, 1.6f);
        // Base repeats the 1.6 passed to AddLight, so the flicker swings around the light's
        // starting value. Changing only one of the two shifts the meteor's brightness.
        var flick = root.AddComponent<LightFlicker>();
        flick.Target = light; flick.Base = 1.6f; flick.Amplitude = 0.5f;
    }

    /// <summary>
    /// A dim static glow at height 2 plus a tilted box emitter off to the left. The box spans 4 ×
    /// 0.6 × 0.2, so streaks start spread along a band and launch at 6–7.5 with trails.
    /// </summary>
    private static void MeteorShower(GameObject root, Color hot, Color mid) {
        Points(root.transform, "Anchor", CosmosAssets.GlowMat, new List<Pt> { new Pt(new Vector3(0, 2f, 0), 0.5f, 0, 1f, 0.35f,0f) }, 0.30f, null, 1, null, 0, mid);
        var shower = Emitter(root.transform, "Shower", new Vector3(-3f, 3.4f, 0f), Quaternion.Euler(28f, 90f, 0f), CosmosAssets.Sparkle4Mat, 12, 1.6f, R(0.8f, 1.1f), R(0.2f, 0.32f), false);
        Box(shower, new Vector3(4f, .6f, .2f));
        var main = shower.main;
        main.startSpeed = R(6f, 7.5f);
        main.startColor = new ParticleSystem.MinMaxGradient(hot, Color.Lerp(hot, mid, .5f));
        FadeColor(shower, 0.05f, 0.7f);
        Trails(shower, 0.30f, 0.12f);
        shower.GetComponent<ParticleSystemRenderer>().trailMaterial = CosmosAssets.TrailMat;
        shower.Play(true);
        AddLight(root.transform, new Vector3(0, 2f, 0), mid, 6f, .5f);
    }

    /// <summary>
    /// Random scatter is seeded from the hash of s.Id, so equal Ids give the same layout within a
    /// process. Only the non-planetary branch adds a SupernovaCycle, and that branch hands the
    /// cycle its shell, gas, shock rings, remnant and flash.
    /// </summary>
    public static void Supernova(GameObject root, NovaStyle s) {
        Color core = ToColor(s.Core), a = ToColor(s.A), b = ToColor(s.B), c = ToColor(s.C), rem1 = ToColor(s.Rem1), rem2 = ToColor(s.Rem2);
        var rng = new Random(s.Id.GetHashCode());
        var c0 = Child(root.transform, "Center", new Vector3(0f, 2f, 0f), Quaternion.identity);
        var spin = root.AddComponent<Spinner>();

        if (s.Planetary) {
            var inner = Child(c0, "InnerShell", Vector3.zero, Quaternion.Euler(60f, 0f, 20f));
            var outer = Child(c0, "OuterShell", Vector3.zero, Quaternion.Euler(-20f, 30f, 0f));
            var inPts = new List<Pt>();
            for (int i = 0; i < 44; i++) { float th = (i / 44f) * Mathf.PI * 2f; inPts.Add(new Pt(new Vector3(Mathf.Cos(th) * .6f, Rnd(rng, -.08f, .08f), Mathf.Sin(th) * .6f), Rnd(rng, .35f, .55f), 0, 1f, .26f, Rnd(rng, 0f, 360f)).WithColor(a)); }
            var outPts = new List<Pt>();
            // Normalized triples of Gaussian draws would spread evenly over the sphere. Squashing
            // Y by 0.7 before normalizing flattens the shell, and the radius is then set to
            // 1–1.25.
            for (int i = 0; i < 60; i++) { Vector3 d = new Vector3(Gauss(rng), Gauss(rng) * .7f, Gauss(rng)).normalized * Rnd(rng, 1f, 1.25f); outPts.Add(new Pt(d, Rnd(rng, .45f, .7f), 0, 1f, .16f, Rnd(rng, 0f, 360f)).WithColor(Color.Lerp(b, c, (float)rng.NextDouble()))); }
            Points(inner, "Ring", CosmosAssets.WispMat, inPts, 1f);
            Points(outer, "Shell", CosmosAssets.WispMat, outPts, 1.2f);
            spin.Add(inner, Vector3.up, 200f); spin.Add(outer, Vector3.down, 320f);
            var dwarf = Child(c0, "Dwarf", Vector3.zero, Quaternion.identity);
            SpinParticles(Points(dwarf, "Star", CosmosAssets.Sparkle4Mat, One(0.6f, 1.5f, 1f), 0.5f, null, 1, null, 0, core), 0.1f);
            Points(dwarf, "Glow", CosmosAssets.GlowMat, One(0.9f, 0.9f, 0.45f), 0.5f, null, 1, null, 0, core);
            var tw = root.AddComponent<Twinkle>(); tw.Target = dwarf; tw.Depth = .15f;
            var lp = AddLight(c0, Vector3.zero, a, 8, 1.0f);
            var pu = root.AddComponent<LightPulse>(); pu.Target = lp; pu.Base = 1f; pu.Amplitude = .25f; pu.Period = 5f;
        } else {
            var cc = Child(c0, "Core", Vector3.zero, Quaternion.identity);
            SpinParticles(Points(cc, "Flare", CosmosAssets.Sparkle8Mat, One(1.6f, 1.4f, 1f), 1f, null, 1, null, 0, core), .05f);
            Points(cc, "Hot", CosmosAssets.Sparkle0Mat, One(.5f, 1.6f, 1f), 1f, null, 1, null, 0, core);
            Points(cc, "Glow", CosmosAssets.GlowMat, One(2.2f, .9f, .5f), 1.5f, null, 1, null, 0, Color.Lerp(core, b, .3f));
            // ShellCounts later pairs 420 with this emitter and 70 with the gas, and both stay
            // under the 520 and 90 given here.
            var shell = Emitter(c0, "Shell", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle4Mat, 520, 0f, R(3f, 4f), R(0.05f, 0.13f), false);
            Sphere(shell, 0.12f, 0f);
            var main = shell.main;
            // Speed 5 gives starts of 4–6, and the 0.6 × Speed limit with 0.04 dampening eases the
            // faster particles toward 3.
            main.startSpeed = R(s.Speed * .8f, s.Speed * 1.2f); main.startRotation = R(0f, Mathf.PI / 2f);
            GradientColor(shell, new[] { a, b, c }, new[] { 1f, 0.85f, 0f });
            ShrinkSize(shell, .4f);
            var lim = shell.limitVelocityOverLifetime; lim.enabled = true; lim.limit = s.Speed * .6f; lim.dampen = 0.04f;
            shell.Play(true);
            // Gas cloud lagging the shock
            var gas = Emitter(c0, "ShellGas", Vector3.zero, Quaternion.identity, CosmosAssets.GlowMat, 90, 0f, R(4f, 5f), R(0.4f, 0.8f), false);
            Sphere(gas, 0.1f, 0f);
            // Gas at 0.55–0.8 × Speed leaves at 2.75–4 when Speed is 5, so it trails the shell.
            var gm = gas.main; gm.startSpeed = R(s.Speed * 0.55f, s.Speed * 0.8f);
            GradientColor(gas, new[] { b, c }, new[] { 0.5f, 0.3f, 0f });
            gas.Play(true);
            // Soft shock ring + ring of light
            var shock = Child(c0, "Shock", Vector3.zero, Quaternion.identity);
            var shockRend = new List<Renderer>();
            // One flat pair and one pair tilted by (70, 30, 0). Each pair is a thin 0.92–1.0 ring
            // plus a wider 0.72–1.22 soft halo, and their renderers are collected in ring, glow,
            // ring, glow order.
            foreach (var rot in new[] { Vector3.zero, new Vector3(70f, 30f, 0f) }) {
                var sh = Child(shock, "Ring", Vector3.zero, Quaternion.Euler(rot));
                shockRend.Add(RenderGet(sh, MeshBuilder.Ring(0.92f, 1.0f, 96), CosmosAssets.ShockMat));
                var glow = Child(shock, "RingGlow", Vector3.zero, Quaternion.Euler(rot));
                shockRend.Add(RenderGet(glow, MeshBuilder.Ring(0.72f, 1.22f, 96), CosmosAssets.SoftRingMat)); }
            // Settled neutron-star gas cloud
            var nstar = Child(c0, "Remnant", Vector3.zero, Quaternion.identity);
            var gasPts = new List<Pt>();
            for (int i = 0; i < 40; i++) { Vector3 d = new Vector3(Gauss(rng), Gauss(rng), Gauss(rng)).normalized * Rnd(rng, .9f, 1.4f); gasPts.Add(new Pt(d, Rnd(rng, .5f, .9f), 0, 1f, Rnd(rng, .1f, .16f), Rnd(rng, 0f, 360f)).WithColor(Color.Lerp(rem1, rem2, (float)rng.NextDouble()))); }
            Points(nstar, "Gas", CosmosAssets.WispMat, gasPts, 1.2f);
            spin.Add(nstar, Vector3.up, 400f);
            var flash = AddLight(c0, Vector3.zero, Color.Lerp(core, b, .4f), 10, 1f);
            var cycle = root.AddComponent<SupernovaCycle>();
            cycle.Period = s.Period;
            // A fifth of the period, capped at 3, so Period 10 gives 2 and Period 20 gives 3.
            cycle.BurstAt = Mathf.Min(3f, s.Period * 0.2f);
            cycle.Core = cc;
            // Shells and ShellCounts are parallel, with index 0 for the shell and index 1 for the
            // gas, so reordering one means reordering the other.
            cycle.Shells = new[] { shell, gas };
            cycle.ShellCounts = new[] { 420, 70 };
            // Multiplying a Color by a float scales alpha too, so alpha is set to 0.6 afterwards.
            cycle.Shock = shock; cycle.ShockRenderers = shockRend.ToArray(); var shockColor = b * 0.5f; shockColor.a = 0.6f; cycle.ShockColor = shockColor;
            cycle.Remnant = nstar; cycle.Flash = flash;
        }
    }

    /// <summary>
    /// Must run on a root that Supernova has not yet built. It relies on ImpactStyle taking the
    /// non-planetary branch, because cy is read without a null check.
    /// </summary>
    public static void ImpactNova(GameObject root, float scale) {
        root.transform.localScale = Vector3.one * scale;
        Supernova(root, ImpactStyle);
        var c = root.transform.Find("Center");
        // Local position is scaled by root, so with scale 3 the centre sits 1.5 above root instead
        // of 6.
        if (c) c.localPosition = new Vector3(0f, 0.5f, 0f);
        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true)) {
            var main = ps.main;
            // Budgets are only raised, never lowered. Only the system named Shell gets 1800, and
            // every other system, ShellGas included, gets 320, which leaves room for the 1600 and
            // 280 set next.
            main.maxParticles = Mathf.Max(main.maxParticles, ps.name == "Shell" ? 1800 : 320);
        }
        var cy = root.GetComponent<SupernovaCycle>();
        cy.ShellCounts = new[] { 1600, 280 };
        var shock = ToColor(ImpactStyle.B); shock.a = 0.9f; cy.ShockColor = shock;
        cy.LightPeak = 9f;
        // Transform scale does not change a Light's range, so range is scaled here by hand: scale
        // 3 gives 30.
        if (cy.Flash) cy.Flash.range = 10f * scale;
        cy.OneShotAt = CosmosTime.Now;
    }

    /// <summary>
    /// Galaxies is indexed with kind before the switch, so kind must be a valid index there even
    /// though every value above 2 falls to the default pair. The seed 500 + kind makes each kind
    /// look the same every time.
    /// </summary>
    public static void GalaxyBig(GameObject root, int kind) {
        var g = Galaxies[kind];
        var rng = new Random(500 + kind);
        var c0 = Child(root.transform, "Center", new Vector3(0f, g.Item4, 0f), Quaternion.identity);
        var spin = root.AddComponent<Spinner>();
        switch (kind) {
            case 0:
                SpiralGalaxy(c0, "Spiral", rng, spin, 4f, 4500, 2, 5.5f, 0f,
                    new Color(0.84f, 0.89f, 1.0f), new Color(0.62f, 0.75f, 1.0f), new Color(1.0f, 0.88f, 0.66f),
                    Quaternion.Euler(14f, 0f, 0f), 400, default);
                break;
            case 1:
                SpiralGalaxy(c0, "Barred", rng, spin, 3.5f, 4000, 2, 4.2f, 0.35f,
                    new Color(0.81f, 0.88f, 1f), new Color(0.7f, 0.8f, 1f), new Color(1f, 0.82f, 0.48f),
                    Quaternion.Euler(20f, 0f, 0f), 360, default);
                break;
            case 2:
                StarburstGalaxy(c0, rng, spin);
                break;
            default:
                // Left, Right and the tidal streams draw from one random source, so changing the
                // order or point counts of an earlier call shifts the scatter of the later ones.
                SpiralGalaxy(c0, "Left", rng, spin, 1.7f, 1800, 2, 5f, 0f,
                    new Color(0.84f, 0.89f, 1.0f), new Color(0.62f, 0.75f, 1.0f), new Color(1.0f, 0.88f, 0.66f),
                    Quaternion.Euler(25f, 0f, 10f), 260, new Vector3(-1.5f, 0.2f, 0f));
                SpiralGalaxy(c0, "Right", rng, spin, 1.5f, 1500, 2, 5f, 0f,
                    new Color(0.9f, 0.86f, 1f), new Color(0.75f, 0.7f, 1f), new Color(1f, 0.8f, 0.62f),
                    Quaternion.Euler(-15f, 40f, -20f), 220, new Vector3( 1.6f,-0.1f, 0.4f));
                TidalStreams(c0, rng);
                break;
        }
        AddLight(c0, Vector3.zero, new Color(1f, 0.85f, 0.7f), 10f, 1f);
    }
}
}
