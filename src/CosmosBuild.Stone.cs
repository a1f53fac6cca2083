/*
 * Builds procedural stone scenery as child objects of a given transform, either by cloning the
 * visible renderers of a stock prefab or by generating meshes from scratch. The mesh builders
 * share one approach: each face gets its own vertices, UVs run at half a unit per meter of
 * position, and each triangle's winding is flipped as needed to face a wanted outward direction
 * before normals are recalculated. StoneRing places Voussoir meshes around a circle, RuneStones
 * combines Flagstone slabs with carved line layers and star points, and Spiral hangs HelixMesh
 * strands that are registered with a Spinner on the root. All jitter is drawn from the caller's
 * System.Random, so a repeated seed repeats the layout.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Random = System.Random;

namespace AlviLin;

internal static partial class CosmosBuild
{
    // Copies the mesh renderers of a vanilla prefab (its "New" child when present) under a new holder,
    // skipping snow/destruction/worn/broken variants, and returns their bounds in the holder's space.
    private static Bounds VanillaVisual(Transform parent, string prefab, Vector3 pos, Quaternion rot, out Transform holder)
    {
        // holder stays null whenever the prefab cannot be found, so callers must check it; the
        // bounds returned in that case have zero size at the origin.
        holder = null;
        // ZNetScene is asked first; PrefabManager is used only when the scene is absent or does
        // not have the prefab.
        var source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (!source && PrefabManager.Instance != null)
            source = PrefabManager.Instance.GetPrefab(prefab);
        if (!source) return new Bounds(Vector3.zero, Vector3.zero);

        holder = Child(parent, prefab, pos, rot);
        Transform visual = source.transform.Find("New");
        // The object cast tests the plain reference and skips Unity's overloaded null check; Find
        // returns null when there is no child named "New", and then the whole prefab root is
        // copied.
        if ((object)visual == null) visual = source.transform;

        // any records whether bounds has been seeded, because encapsulating into the default
        // bounds would always stretch the result to include the origin.
        var any = false;
        var bounds = default(Bounds);
        foreach (var renderer in visual.GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            var lower = renderer.name.ToLowerInvariant();
            // The name test is done on a lowercase copy, so a renderer is skipped whatever the
            // case of the substring, and skipped renderers add nothing to the bounds either.
            if (!filter || !filter.sharedMesh || lower.Contains("snow") || lower.Contains("destruction")
                || lower.Contains("worn") || lower.Contains("broken"))
                continue;

            var copy = new GameObject(renderer.name).transform;
            copy.SetParent(holder, false);
            // Pose is taken relative to the source root, so the copy sits in holder space where
            // the renderer sat in prefab space, wherever the prefab object itself is placed;
            // lossyScale folds all parent scaling into one local scale.
            copy.localPosition = source.transform.InverseTransformPoint(renderer.transform.position);
            copy.localRotation = Quaternion.Inverse(source.transform.rotation) * renderer.transform.rotation;
            copy.localScale = renderer.transform.lossyScale;
            // The mesh and materials are assigned by reference, not duplicated, so any change to
            // them also reaches the stock prefab.
            copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            copy.gameObject.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;

            var meshBounds = filter.sharedMesh.bounds;
            // The three low bits of k pick the sign on each axis; for example k = 5 (binary 101)
            // gives the corner at (+x, -y, +z) of the mesh's own box.
            for (var k = 0; k < 8; k++)
            {
                var sign = new Vector3((k & 1) == 0 ? -1f : 1f, (k & 2) == 0 ? -1f : 1f, (k & 4) == 0 ? -1f : 1f);
                var corner = meshBounds.center + Vector3.Scale(meshBounds.extents, sign);
                // The corner is scaled, rotated and offset in the same order Unity applies a local
                // transform, so the result is the axis-aligned box around the rotated corners in
                // holder space.
                var local = copy.localPosition + copy.localRotation * Vector3.Scale(copy.localScale, corner);
                if (!any)
                {
                    bounds = new Bounds(local, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(local);
                }
            }
        }
        // When every renderer was skipped, this is still the default bounds even though holder has
        // been created.
        return bounds;
    }

    // An axis-aligned box with UVs at half a unit per meter.
    private static Mesh MeterBox(Vector3 size)
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        var half = size * 0.5f;
        foreach (var normal in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
        {
            // Top and bottom faces use world right as u and the four sides use up, so v = normal ×
            // u always lies in the face plane; for the right face, v = right × up = forward.
            var u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.up;
            var v = Vector3.Cross(normal, u);
            var face = Vector3.Scale(normal, half);
            var du = Vector3.Scale(u, half);
            var dv = Vector3.Scale(v, half);
            var start = verts.Count;
            foreach (var p in new[] { face - du - dv, face + du - dv, face + du + dv, face - du + dv })
            {
                verts.Add(p);
                // UV is the vertex's offset along u and v from the box centre, halved, so a 2 m
                // face spans one UV unit whatever the box size.
                uvs.Add(new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v)) * 0.5f);
            }
            foreach (var tri in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } })
            {
                // Comparing the triangle's cross product with the face normal makes each face
                // point outward regardless of the handedness of u and v; a zero-size face keeps
                // the listed order.
                var cross = Vector3.Cross(verts[start + tri[1]] - verts[start + tri[0]], verts[start + tri[2]] - verts[start + tri[0]]);
                if (Vector3.Dot(cross, normal) >= 0f)
                    tris.AddRange(new[] { start + tri[0], start + tri[1], start + tri[2] });
                else
                    tris.AddRange(new[] { start + tri[0], start + tri[2], start + tri[1] });
            }
        }
        // With four separate vertices per face, RecalculateNormals gives flat faces and hard
        // edges.
        var mesh = new Mesh { name = "renreren_meter_box" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // One arch stone between radii rIn/rOut and angles a0..a1 (radians), centred on z = 0.
    private static Mesh Voussoir(float rIn, float rOut, float a0, float a1, float depth)
    {
        // P places a point at radius r and the given angle in the XY plane, at depth z.
        Vector3 P(float r, float angle, float z) => new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);

        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();

        // Quad appends four vertices and two triangles, reversing each triangle whose front does
        // not face want, the same test MeterBox uses.
        void Quad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3, Vector3 want)
        {
            var start = verts.Count;
            verts.Add(p0);
            verts.Add(p1);
            verts.Add(p2);
            verts.Add(p3);
            uvs.Add(u0);
            uvs.Add(u1);
            uvs.Add(u2);
            uvs.Add(u3);
            foreach (var tri in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } })
            {
                var cross = Vector3.Cross(verts[start + tri[1]] - verts[start + tri[0]], verts[start + tri[2]] - verts[start + tri[0]]);
                if (Vector3.Dot(cross, want) >= 0f)
                    tris.AddRange(new[] { start + tri[0], start + tri[1], start + tri[2] });
                else
                    tris.AddRange(new[] { start + tri[0], start + tri[2], start + tri[1] });
            }
        }

        var halfDepth = depth * 0.5f;
        // The curved faces are cut into three equal angular slices, so each arc is drawn as three
        // flat facets.
        for (var s = 0; s < 3; s++)
        {
            var from = Mathf.Lerp(a0, a1, s / 3f);
            var to = Mathf.Lerp(a0, a1, (s + 1) / 3f);
            var mid = (from + to) * 0.5f;
            var radial = new Vector3(Mathf.Cos(mid), Mathf.Sin(mid), 0f);
            // u along the curved faces is arc length on the outer radius measured from a0, halved;
            // with rOut = 2 and a slice from a0 to a0 + 0.2 it runs from 0 to 0.2, and the inner
            // face reuses these values.
            var uFrom = Mathf.Abs(from - a0) * rOut * 0.5f;
            var uTo = Mathf.Abs(to - a0) * rOut * 0.5f;

            Quad(P(rOut, from, -halfDepth), P(rOut, to, -halfDepth), P(rOut, to, halfDepth), P(rOut, from, halfDepth),
                new Vector2(uFrom, 0f), new Vector2(uTo, 0f), new Vector2(uTo, depth * 0.5f), new Vector2(uFrom, depth * 0.5f), radial);
            Quad(P(rIn, from, -halfDepth), P(rIn, to, -halfDepth), P(rIn, to, halfDepth), P(rIn, from, halfDepth),
                new Vector2(uFrom, 0f), new Vector2(uTo, 0f), new Vector2(uTo, depth * 0.5f), new Vector2(uFrom, depth * 0.5f), -radial);

            var b0 = P(rIn, from, -halfDepth);
            var b1 = P(rIn, to, -halfDepth);
            var b2 = P(rOut, to, -halfDepth);
            var b3 = P(rOut, from, -halfDepth);
            // The back and front caps use their XY position halved as UV, the same half-per-meter
            // scale as the other faces.
            Quad(b0, b1, b2, b3, b0 * 0.5f, b1 * 0.5f, b2 * 0.5f, b3 * 0.5f, Vector3.back);

            var f0 = P(rIn, from, halfDepth);
            var f1 = P(rIn, to, halfDepth);
            var f2 = P(rOut, to, halfDepth);
            var f3 = P(rOut, from, halfDepth);
            Quad(f0, f1, f2, f3, f0 * 0.5f, f1 * 0.5f, f2 * 0.5f, f3 * 0.5f, Vector3.forward);
        }

        // want is the circle tangent at that angle, turned away from the stone at both ends (back
        // past a0, on past a1, whichever way the angles run), so the two end faces get opposite windings.
        foreach (var (angle, sign) in new[] { (a0, -Mathf.Sign(a1 - a0)), (a1, Mathf.Sign(a1 - a0)) })
        {
            var want = new Vector3(-Mathf.Sin(angle), Mathf.Cos(angle), 0f) * sign;
            Quad(P(rIn, angle, -halfDepth), P(rOut, angle, -halfDepth), P(rOut, angle, halfDepth), P(rIn, angle, halfDepth),
                new Vector2(0f, 0f), new Vector2((rOut - rIn) * 0.5f, 0f), new Vector2((rOut - rIn) * 0.5f, depth * 0.5f), new Vector2(0f, depth * 0.5f), want);
        }

        var mesh = new Mesh { name = "renreren_voussoir" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // A flat ring of slightly jittered voussoirs with thin gaps between them.
    private static void StoneRing(Transform parent, string name, float rIn, float rOut, float height, int stones, float bottom, Material stone, Random rng)
    {
        // gap is an angle: 0.012 m of arc at the mean radius, so with rIn 1 and rOut 1.4 it is
        // 0.012 / 1.2 = 0.01 rad, split half to each end of every stone.
        var gap = 0.012f / ((rIn + rOut) * 0.5f);
        // A random starting angle moves the joints to a different place on each ring.
        var offset = Rnd(rng, 0f, Mathf.PI * 2f);
        for (var i = 0; i < stones; i++)
        {
            var from = offset + i * Mathf.PI * 2f / stones + gap * 0.5f;
            var to = offset + (i + 1) * Mathf.PI * 2f / stones - gap * 0.5f;
            var h = height + Rnd(rng, -0.01f, 0.01f);
            // Height and both radii are jittered per stone, so neighbouring stones are not flush.
            var mesh = Voussoir(rIn + Rnd(rng, -0.006f, 0.006f), rOut + Rnd(rng, -0.01f, 0.01f), from, to, h);
            // Turning 90° about X lays the voussoir's XY arc flat and makes its depth vertical;
            // lifting it by bottom + h/2 puts its lower face at bottom, and the small Y angle
            // gives each stone a slight random turn.
            Render(Child(parent, name, new Vector3(0f, bottom + h * 0.5f, 0f), Quaternion.Euler(90f, Rnd(rng, -0.6f, 0.6f), 0f)), mesh, stone);
        }
    }

    /// <summary>
    /// The collider lives on its own child on the "piece" layer, apart from the visuals, with
    /// center and size in root's local space.
    /// </summary>
    private static void SolidBox(GameObject root, Vector3 center, Vector3 size)
    {
        var solid = new GameObject("Solid") { layer = LayerMask.NameToLayer("piece") };
        solid.transform.SetParent(root.transform, false);
        solid.transform.localPosition = center;
        solid.AddComponent<BoxCollider>().size = size;
    }

    // Three flagstones in a row, each carved with a broken circle and a rune glyph, with glowing grooves and star sparkles.
    private static void RuneStones(GameObject root, Color main, Color accent, Random rng)
    {
        var stoneMat = Grausten(1f);
        // Every carved segment goes into this one list as (x, z) stored in XY; the three line
        // layers below all reuse it, and their 90° X rotation maps y onto world z so the carvings
        // lie over the stones.
        var lines = new List<KeyValuePair<Vector3, Vector3>>();

        void Seg(Vector2 from, Vector2 to) =>
            lines.Add(new KeyValuePair<Vector3, Vector3>(new Vector3(from.x, from.y, 0f), new Vector3(to.x, to.y, 0f)));

        var stars = new List<Pt>();
        // The three stones sit at z = -1, 0 and 1, each nudged up to 0.1 along x.
        var rows = new[] { -1f, 0f, 1f };
        // The glyph is picked once; row r then uses (firstGlyph + 2r) modulo the table length, so
        // with 5 glyphs and firstGlyph 3 the rows get glyphs 3, 0 and 2.
        var firstGlyph = rng.Next(RuneGlyphs.Length);
        for (var row = 0; row < rows.Length; row++)
        {
            var pos = new Vector3(Rnd(rng, -0.1f, 0.1f), 0f, rows[row]);
            var radius = Rnd(rng, 0.42f, 0.48f);
            var outline = StoneOutline(rng, radius, 12);
            Render(Child(root.transform, "Stone", pos, Quaternion.identity), Flagstone(outline, 0.08f, 0.14f), stoneMat);

            var center = new Vector2(pos.x, pos.z);
            // The broken circle sits at 68% of the stone radius and the glyph is scaled to 42%,
            // keeping both inside the slab's top.
            var circleR = radius * 0.68f;
            var glyphScale = radius * 0.42f;
            var turn = Rnd(rng, -0.25f, 0.25f);

            // Rot turns a glyph point by turn radians, at most about 14° either way, around the
            // stone centre.
            Vector2 Rot(Vector2 p) => new Vector2(
                p.x * Mathf.Cos(turn) - p.y * Mathf.Sin(turn),
                p.x * Mathf.Sin(turn) + p.y * Mathf.Cos(turn));

            // The circle is drawn as 28 chords, and each is dropped with 8% chance, which leaves
            // the gaps that break the circle.
            for (var t = 0; t < 28; t++)
            {
                if (rng.NextDouble() < 0.08) continue;
                var from = t / 28f * Mathf.PI * 2f;
                var to = (t + 1) / 28f * Mathf.PI * 2f;
                Seg(center + new Vector2(Mathf.Cos(from), Mathf.Sin(from)) * circleR,
                    center + new Vector2(Mathf.Cos(to), Mathf.Sin(to)) * circleR);
            }

            // Next(3, 6) yields 3 to 5 stud stars, spread evenly around the circle with up to 0.3
            // rad of jitter each.
            var studs = rng.Next(3, 6);
            var studOffset = Rnd(rng, 0f, 6.28f);
            for (var s = 0; s < studs; s++)
            {
                var angle = studOffset + s * Mathf.PI * 2f / studs + Rnd(rng, -0.3f, 0.3f);
                var at = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * circleR;
                // Star positions are lifted to 0.12f and tinted 30% of the way from
                // accent toward white.
                stars.Add(new Pt(new Vector3(at.x, 0.12f, at.y), Rnd(rng, 0.15f, 0.2f), 0, 1.7f, 1f, Rnd(rng, 0f, 90f))
                    .WithColor(Color.Lerp(accent, Color.white, 0.3f)));
            }

            var glyph = RuneGlyphs[(firstGlyph + row * 2) % RuneGlyphs.Length];
            foreach (var stroke in glyph)
                for (var i = 0; i + 1 < stroke.Length; i++)
                    Seg(center + Rot(stroke[i] * glyphScale), center + Rot(stroke[i + 1] * glyphScale));

            // One brighter star, 50% toward white, marks the first point of the glyph's first
            // stroke.
            var glyphStart = center + Rot(glyph[0][0] * glyphScale);
            stars.Add(new Pt(new Vector3(glyphStart.x, 0.12f, glyphStart.y), 0.22f, 0, 1.8f, 1f, Rnd(rng, 0f, 90f))
                .WithColor(Color.Lerp(accent, Color.white, 0.5f)));
        }

        // The same segments are drawn three times at rising heights and narrowing widths (0.05 at
        // 0.088, 0.032 at 0.096, 0.014 at 0.102), each layer above the previous one and the slab
        // top at 0.08; only the widest groove layer is made two-sided.
        Render(Child(root.transform, "RuneGrooves", new Vector3(0f, 0.088f, 0f), Quaternion.Euler(90f, 0f, 0f)),
            TwoSided(MeshBuilder.Lines(lines, 0.05f)), CosmosAssets.GrooveMat);
        var glow = Child(root.transform, "RuneGlow", new Vector3(0f, 0.096f, 0f), Quaternion.Euler(90f, 0f, 0f));
        Tint(root, RenderGet(glow, MeshBuilder.Lines(lines, 0.032f), CosmosAssets.LineFlatMat), main, 0.8f);
        var runes = Child(root.transform, "Runes", new Vector3(0f, 0.102f, 0f), Quaternion.Euler(90f, 0f, 0f));
        Tint(root, RenderGet(runes, MeshBuilder.Lines(lines, 0.014f), CosmosAssets.LineFlatMat), Color.Lerp(main, Color.white, 0.55f), 1f);
        SpinParticles(Points(root.transform, "RuneStars", CosmosAssets.Sparkle4FlatMat, stars, 0.16f, null, 1, null, 0, default(Color?)), 0.05f);
        // Snap is called at z = -1.5 and 1.5, half a stone spacing beyond the outer stone centres
        // at ±1.
        Snap(root.transform, new Vector3(0f, 0f, -1.5f));
        Snap(root.transform, new Vector3(0f, 0f, 1.5f));
    }

    // Duplicates every vertex with a flipped normal and adds back faces with reversed winding.
    private static Mesh TwoSided(Mesh m)
    {
        // Normals and UVs may be missing, so their lengths are checked against the vertex count
        // below.
        var srcVerts = m.vertices;
        var srcNormals = m.normals;
        var srcUv = m.uv;
        var srcTris = m.triangles;
        var count = srcVerts.Length;
        var verts = new Vector3[count * 2];
        var normals = new Vector3[count * 2];
        var uv = new Vector2[count * 2];
        for (var i = 0; i < count; i++)
        {
            verts[i] = verts[i + count] = srcVerts[i];
            // When normals are missing, up is used, so the two copies still get opposite normals.
            normals[i] = srcNormals.Length == count ? srcNormals[i] : Vector3.up;
            normals[i + count] = -normals[i];
            uv[i] = uv[i + count] = srcUv.Length == count ? srcUv[i] : Vector2.zero;
        }
        var tris = new int[srcTris.Length * 2];
        for (var i = 0; i < srcTris.Length; i += 3)
        {
            tris[i] = srcTris[i];
            tris[i + 1] = srcTris[i + 1];
            tris[i + 2] = srcTris[i + 2];
            // The back copy indexes the second set of vertices and swaps the last two indices;
            // triangle (0, 1, 2) on a 4-vertex mesh becomes (4, 6, 5).
            tris[srcTris.Length + i] = srcTris[i] + count;
            tris[srcTris.Length + i + 1] = srcTris[i + 2] + count;
            tris[srcTris.Length + i + 2] = srcTris[i + 1] + count;
        }
        // Vertices are set before triangles so every index is within range when the triangles are
        // checked; only positions, normals, UVs and triangles are carried over.
        var mesh = new Mesh { name = m.name + "_2s", vertices = verts, normals = normals, uv = uv, triangles = tris };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Corner i lies at angle i / corners of a turn, jittered by a quarter step either way, so
    /// corners stay in angle order; with 12 corners the step is 30° and the jitter ±7.5°, and each
    /// radius is scaled by 0.85 to 1.08.
    /// </summary>
    private static List<Vector2> StoneOutline(Random rng, float radius, int corners)
    {
        var outline = new List<Vector2>();
        for (var i = 0; i < corners; i++)
        {
            var angle = (i + Rnd(rng, -0.25f, 0.25f)) / corners * Mathf.PI * 2f;
            outline.Add(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * Rnd(rng, 0.85f, 1.08f));
        }
        return outline;
    }

    // A flat stone slab from a 2D outline: fan top, a small bevel to the rim, and vertical sides down to top - depth.
    private static Mesh Flagstone(List<Vector2> outline, float top, float depth)
    {
        var verts = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();

        // Tri appends one triangle, reversed if its front does not face want.
        void Tri(int i0, int i1, int i2, Vector3 want)
        {
            if (Vector3.Dot(Vector3.Cross(verts[i1] - verts[i0], verts[i2] - verts[i0]), want) >= 0f)
            {
                tris.AddRange(new[] { i0, i1, i2 });
                return;
            }
            tris.AddRange(new[] { i0, i2, i1 });
        }

        var count = outline.Count;
        var centroid = Vector2.zero;
        // This is the mean of the corner points; it serves as the fan centre of the top and as the
        // reference for every outward direction.
        foreach (var p in outline) centroid += p / count;

        var centerIndex = verts.Count;
        verts.Add(new Vector3(centroid.x, top, centroid.y));
        uvs.Add(centroid * 0.5f);
        var rimStart = verts.Count;
        foreach (var p in outline)
        {
            // The top's rim is pulled 0.025 toward the centroid, leaving room for the bevel below.
            var inset = p - (p - centroid).normalized * 0.025f;
            verts.Add(new Vector3(inset.x, top, inset.y));
            uvs.Add(inset * 0.5f);
        }
        for (var i = 0; i < count; i++)
            Tri(centerIndex, rimStart + i, rimStart + (i + 1) % count, Vector3.up);

        // The bevel runs from the inset top rim down 0.02 to the true outline; want mixes outward
        // with up so the strip faces up and out.
        for (var i = 0; i < count; i++)
        {
            var next = (i + 1) % count;
            var a = outline[i];
            var b = outline[next];
            var aIn = a - (a - centroid).normalized * 0.025f;
            var bIn = b - (b - centroid).normalized * 0.025f;
            var start = verts.Count;
            verts.Add(new Vector3(aIn.x, top, aIn.y));
            verts.Add(new Vector3(bIn.x, top, bIn.y));
            verts.Add(new Vector3(a.x, top - 0.02f, a.y));
            verts.Add(new Vector3(b.x, top - 0.02f, b.y));
            uvs.Add(aIn * 0.5f);
            uvs.Add(bIn * 0.5f);
            uvs.Add(a * 0.5f);
            uvs.Add(b * 0.5f);
            var outward = ((a + b) * 0.5f - centroid).normalized;
            var want = new Vector3(outward.x, 1f, outward.y);
            Tri(start, start + 1, start + 2, want);
            Tri(start + 1, start + 3, start + 2, want);
        }

        // The sides drop from the bevel's lower edge to top - depth; run accumulates perimeter
        // length so u continues around the stone, while v spans a fixed 0 to 0.1 whatever the
        // depth.
        var run = 0f;
        for (var i = 0; i < count; i++)
        {
            var next = (i + 1) % count;
            var a = outline[i];
            var b = outline[next];
            var length = (b - a).magnitude;
            var start = verts.Count;
            verts.Add(new Vector3(a.x, top - 0.02f, a.y));
            verts.Add(new Vector3(b.x, top - 0.02f, b.y));
            verts.Add(new Vector3(a.x, top - depth, a.y));
            verts.Add(new Vector3(b.x, top - depth, b.y));
            uvs.Add(new Vector2(run * 0.5f, 0.1f));
            uvs.Add(new Vector2((run + length) * 0.5f, 0.1f));
            uvs.Add(new Vector2(run * 0.5f, 0f));
            uvs.Add(new Vector2((run + length) * 0.5f, 0f));
            var outward = ((a + b) * 0.5f - centroid).normalized;
            var want = new Vector3(outward.x, 0f, outward.y);
            Tri(start, start + 1, start + 2, want);
            Tri(start + 1, start + 3, start + 2, want);
            run += length;
        }

        var mesh = new Mesh { name = "renreren_flagstone" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // A flat ribbon wound around the Y axis, rising `length` over `turns` turns.
    internal static Mesh HelixMesh(float radius, float length, float turns, float width, int segPerTurn = 48)
    {
        // Segments are turns × segPerTurn rounded up, at least 8: 2.5 turns gives 120, and 0.1
        // turns gives 5, raised to 8.
        var segments = Mathf.Max(8, Mathf.CeilToInt(turns * segPerTurn));
        var verts = new List<Vector3>(2 * (segments + 1));
        var uvs = new List<Vector2>(2 * (segments + 1));
        var tris = new List<int>(6 * segments);
        for (var i = 0; i <= segments; i++)
        {
            // t runs from 0 to 1, so the angle sweeps turns full circles while height rises
            // linearly to length.
            var t = (float)i / segments;
            var angle = t * turns * Mathf.PI * 2f;
            var y = t * length;
            var around = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
            // Each step adds a bottom and a top vertex, making the ribbon vertical with width
            // centred on the helix curve.
            verts.Add(around + Vector3.up * (y - width * 0.5f));
            verts.Add(around + Vector3.up * (y + width * 0.5f));
            // u runs 0 to 1 along the whole ribbon and v from bottom 0 to top 1.
            uvs.Add(new Vector2(t, 0f));
            uvs.Add(new Vector2(t, 1f));
            if (i < segments)
            {
                var j = i * 2;
                // Vertices j and j + 1 are one bottom/top pair, and these two triangles join them
                // to the next pair in a fixed winding.
                tris.AddRange(new[] { j, j + 1, j + 2, j + 1, j + 3, j + 2 });
            }
        }
        var mesh = new Mesh { name = "renreren_helix" };
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Evenly spaced glowing helix strands, each with a soft halo, scrolled along the axis by a Spinner.
    internal static void Spiral(GameObject root, Transform parent, float radius, float length, float turns, int strands, Color color, float alpha, float speed)
    {
        var spinner = root.AddComponent<Spinner>();
        // period is the rise of one turn divided by speed; length 6, turns 3 and speed 0.5 give 2
        // / 0.5 = 4, and the sign of speed only picks the direction.
        var period = Mathf.Abs(length / turns / speed);
        var direction = speed > 0f ? Vector3.down : Vector3.up;
        // The core and halo meshes are built once and shared by every strand.
        var core = HelixMesh(radius, length, turns, 0.07f);
        var halo = HelixMesh(radius, length, turns, 0.42f);
        for (var i = 0; i < strands; i++)
        {
            // Strands are spread evenly about Y; three strands sit at 0°, 120° and 240°.
            var strand = Child(parent, "Spiral" + i, Vector3.zero, Quaternion.Euler(0f, i * 360f / strands, 0f));
            // The core is pulled toward white by 0.35f, while the halo keeps the base colour
            // at half alpha.
            Tint(root, RenderGet(strand, core, CosmosAssets.RingLightMat), Color.Lerp(color, Color.white, 0.35f), alpha);
            var haloT = Child(strand, "Halo", Vector3.zero, Quaternion.identity);
            Tint(root, RenderGet(haloT, halo, CosmosAssets.SoftRingMat), color, alpha * 0.5f);
            // Every strand is registered with the same spinner, direction and period, so all
            // strands move together.
            spinner.Add(strand, direction, period, 0f);
        }
    }
}
