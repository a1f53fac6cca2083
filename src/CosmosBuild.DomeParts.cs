/*
 * Builds the parts of the dome and sky-layer pieces: biome weather emitters, a doorway with posts
 * and glow strips, meridian ribs with seam and oculus rings, box colliders for walls, roof and
 * floor, inlaid light rings, sky-layer setup, and an inward room-shell mesh. Each part is made as
 * a child object through the shared Child, Render, Emitter and Points helpers. The wall colliders
 * and FittedLayer both take their columns from RingAngles and leave out the segments that
 * InDoorway flags, so their openings line up for the same radius and door half-width.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---- Effects ----

        static void BiomeWeather(GameObject root, AlviLin.Procedural.SkyLayers.Weather w, float radius, Transform cap)
        {
            // None returns before any child is made, so no Weather object exists for that biome.
            if (w == AlviLin.Procedural.SkyLayers.Weather.None) return;
            // Example: radius 4 gives liftoff 3 + 2.8 = 5.8, and the holder sits at half that
            // height, 2.9.
            float liftoff = 3f + radius * 0.7f;
            Transform parented = Child(root.transform, "Weather", new Vector3(0, liftoff * 0.5f, 0), Quaternion.identity);
            var box = new Vector3(radius * 1.3f, liftoff, radius * 1.3f);
            // Example: radius 4 gives 40, radius 2 gives 10 which is raised to 40, and radius 13
            // gives 422.5 which is capped at 400.
            int count = Mathf.RoundToInt(Mathf.Clamp(radius * radius * 2.5f, 40f, 400f));
            ParticleSystem ps;
            switch (w)
            {
                case AlviLin.Procedural.SkyLayers.Weather.Rain:
                    ps = Emitter(parented, "Rain", new Vector3(0, liftoff * 0.45f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count, count / 1.2f, R(1f, 1.4f), R(0.03f, 0.05f));
                    // The box is flattened to 0.2 high, so drops start in a thin sheet near the
                    // top of the volume, and Velocity sends them down at 5 to 7.
                    Box(ps, new Vector3(box.x, 0.2f, box.z));
                    Velocity(ps, R(-0.2f, 0.2f), R(-7f, -5f), R(-0.2f, 0.2f));
                    Stretch(ps, 0.05f, 2f);
                    SetColors(ps, new Color(0.7f, 0.8f, 0.9f, 0.5f), new Color(0.6f, 0.7f, 0.8f, 0.4f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Snow:
                    ps = Emitter(parented, "Snow", new Vector3(0, liftoff * 0.45f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count, count / 7f, R(6f, 9f), R(0.04f, 0.08f));
                    Box(ps, new Vector3(box.x, 0.2f, box.z));
                    Velocity(ps, R(-0.2f, 0.2f), R(-0.9f, -0.5f), R(-0.2f, 0.2f));
                    Wander(ps, 0.4f);
                    SetColors(ps, Color.white, new Color(0.85f, 0.92f, 1f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Embers:
                    // Embers start below the holder's centre and get an upward speed of 0.4 to 1,
                    // the opposite of rain and snow.
                    ps = Emitter(parented, "Embers", new Vector3(0, -liftoff * 0.45f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count / 2, count / 10f, R(4f, 7f), R(0.03f, 0.07f));
                    Box(ps, new Vector3(box.x, 0.2f, box.z));
                    Velocity(ps, R(-0.2f, 0.2f), R(0.4f, 1f), R(-0.2f, 0.2f));
                    Wander(ps, 0.5f);
                    SetColors(ps, new Color(1f, 0.6f, 0.2f), new Color(1f, 0.3f, 0.1f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Wisps:
                    // Wisps use the full box at the holder's centre, so they spawn through the
                    // whole volume and not in a sheet.
                    ps = Emitter(parented, "Wisps", Vector3.zero, Quaternion.identity, CosmosAssets.WispMat, count / 6, count / 40f, R(6f, 9f), R(0.2f, 0.4f));
                    Box(ps, box);
                    Velocity(ps, R(-0.1f, 0.1f), R(-0.05f, 0.1f), R(-0.1f, 0.1f));
                    Wander(ps, 0.3f);
                    SetColors(ps, new Color(0.5f, 0.7f, 1f), new Color(0.7f, 0.6f, 1f));
                    break;
                case AlviLin.Procedural.SkyLayers.Weather.Fireflies:
                    // Fireflies spawn in a box 0.4 liftoff tall whose centre is a quarter of
                    // liftoff below the holder.
                    ps = Emitter(parented, "Fireflies", new Vector3(0, -liftoff * 0.25f, 0), Quaternion.identity, CosmosAssets.Sparkle0Mat, count / 4, count / 25f, R(4f, 7f), R(0.04f, 0.07f));
                    Box(ps, new Vector3(box.x, liftoff * 0.4f, box.z));
                    Velocity(ps, R(-0.1f, 0.1f), R(-0.05f, 0.1f), R(-0.1f, 0.1f));
                    Wander(ps, 0.6f);
                    SetColors(ps, new Color(0.8f, 1, 0.4f), new Color(1, 0.9f, 0.4f));
                    TwinkleSize(ps);
                    break;
                default:
                    // This branch takes Pollen and every other value not listed above, and only
                    // Pollen gets the paler start colour.
                    ps = Emitter(parented, "Motes", Vector3.zero, Quaternion.identity, CosmosAssets.Sparkle0Mat, count / 3, count / 30f, R(6, 10f), R(0.025f, 0.05f));
                    Box(ps, box);
                    Velocity(ps, R(-0.05f, 0.05f), R(-0.04f, 0.06f), R(-0.05f, 0.05f));
                    Wander(ps, 0.2f);
                    SetColors(ps, w == AlviLin.Procedural.SkyLayers.Weather.Pollen ? new Color(1, 0.95f, 0.7f) : new Color(1, 0.85f, 0.6f), new Color(1, 1, 0.9f));
                    break;
            }
            // Every branch assigns ps, so the fade and Play run for each weather kind.
            FadeColor(ps, 0.15f, 0.7f);
            ps.Play(true);
        }

        static void SetColors(ParticleSystem ps, Color a, Color b)
        {
            var m = ps.main;
            // A two-colour MinMaxGradient gives each particle a random start colour between a and
            // b.
            m.startColor = new ParticleSystem.MinMaxGradient(a, b);
        }

        static void Wander(ParticleSystem ps, float strength)
        {
            var n = ps.noise;
            // Only the strength varies between callers. Frequency and scroll speed are the same
            // for every effect.
            n.enabled = true; n.strength = strength; n.frequency = 0.4f;
            n.scrollSpeed = 0.2f;
        }

        static void DomeDoorway(GameObject root, float R, float door, Material bronze, Color fill)
        {
            // zf is where a chord of half-width door meets the circle on the -z side. Example: R 4
            // and door 1 give -√15 ≈ -3.87. The 0.01 floor keeps the root defined when door is at
            // least R.
            float zf = -Mathf.Sqrt(Mathf.Max(0.01f, R * R - door * door));
            var posts = new MeshData(); var glow = new MeshData();
            foreach (float sx in new[] { -door, door })
            {
                // The posts are 3 high, the same height as the wall boxes in DomeColliders.
                FloraShapes.AddSolidTube(posts, new List<Vector3> { new Vector3(sx, 0, zf), new Vector3(sx, 3f, zf) }, 0.09f, 0.09f, 8, false);
                // Each glow strip is inset 0.1 toward the middle of the doorway, so post x = -1
                // gives strip x = -0.9.
                float ix = sx - Mathf.Sign(sx) * 0.1f;
                FloraShapes.AddTube(glow, new List<Vector3> { new Vector3(ix, 0.1f, zf), new Vector3(ix, 2.9f, zf) }, 0.025f, 0.025f, 6);
            }
            Render(Child(root.transform, "DoorPosts", Vector3.zero, Quaternion.identity), posts.ToMesh("renreren_dome_doorposts"), bronze);
            Render(Child(root.transform, "DoorGlow", Vector3.zero, Quaternion.identity), glow.ToMesh("renreren_dome_doorglow"), CosmosAssets.SunMaterial(fill, 1.1f));
        }

        static void DomeRibs(Transform cap, float R, Material bronze, Color fill)
        {
            var ribs = new MeshData();
            // The ribs sit 0.12 outside the shell radius.
            float tr = R + 0.12f;
            for (int i = 0; i < 8; i++)
            {
                // The 8 ribs are 45° apart, and each runs from latitude 0 to 82° through 17
                // points.
                float az = i / 8f * Mathf.PI * 2f;
                var points = new List<Vector3>();
                for (int k = 0; k <= 16; k++)
                {
                    float lat = Mathf.Lerp(0f, 82f, k / 16f) * Mathf.Deg2Rad;
                    points.Add(new Vector3(Mathf.Cos(az) * Mathf.Cos(lat) * tr, Mathf.Sin(lat) * tr, Mathf.Sin(az) * Mathf.Cos(lat) * tr));
                }
                FloraShapes.AddSolidTube(ribs, points, 0.06f, 0.05f, 6, false);
            }
            Render(Child(cap, "Ribs", Vector3.zero, Quaternion.identity), ribs.ToMesh("renreren_dome_ribs"), bronze);

            // With major radius cos45·tr at height sin45·tr, the seam ring lies on the sphere of
            // radius tr. Example: R 4 gives tr 4.12, and the radius and height are both about
            // 2.91.
            float seamLat = 45f * Mathf.Deg2Rad;
            Render(Child(cap, "Seam", new Vector3(0, Mathf.Sin(seamLat) * tr, 0), Quaternion.identity),
                   MeshBuilder.Torus(Mathf.Cos(seamLat) * tr, 0.05f, 96, 6), bronze);
            // The oculus ring sits at 82°, where the ribs end, with radius cos82·tr ≈ 0.139·tr.
            // Its glow point is three times that width.
            float oculusLat = 82f * Mathf.Deg2Rad; float oculusMinor = 0.06f;
            Transform oculus = Child(cap, "Oculus", new Vector3(0, Mathf.Sin(oculusLat) * tr, 0), Quaternion.identity);
            Render(oculus, MeshBuilder.Torus(Mathf.Cos(oculusLat) * tr, oculusMinor, 48, 6), CosmosAssets.SunMaterial(fill, 1.2f));
            Points(oculus, "OculusGlow", CosmosAssets.GlowMat,
                   One(Mathf.Cos(oculusLat) * tr * 3f, 1f, 0.45f, 0f), 0.6f, tint: fill);
        }

        static void DomeColliders(GameObject root, float R, float door, bool roof = true)
        {
            // Every collider box goes on the "piece" layer. The local Box hides the particle Box
            // helper inside this method.
            int layer = LayerMask.NameToLayer("piece");
            var holder = new GameObject("Solid") { layer = layer };
            void Box(Vector3 pos, Quaternion rot, Vector3 size)
            {
                var b = new GameObject("Box") { layer = layer };
                b.transform.SetParent(holder.transform, false);
                b.transform.localPosition = pos;
                b.transform.localRotation = rot;
                b.AddComponent<BoxCollider>().size = size;
            }
            holder.transform.SetParent(root.transform, false);

            // Walls follow the facade's actual chords, and stop for the doorway.
            var wa = RingAngles(R, door, 12);
            // Each pair of neighbouring angles gives one wall box. 12 is only the minimum segment
            // count passed to RingAngles.
            for (int i = 0; i < wa.Count - 1; i++)
            {
                if (InDoorway(wa[i], wa[i + 1], R, door)) continue;
                float mid = (wa[i] + wa[i + 1]) * 0.5f;
                var c = new Vector3(Mathf.Cos(mid), 0, Mathf.Sin(mid));
                // The chord length is stretched by 1.05 so neighbouring boxes overlap. Example: R
                // 4 gives 32 segments of 0.196 rad, a chord of about 0.784 and a box of about
                // 0.82.
                float len = 2f * R * Mathf.Sin((wa[i + 1] - wa[i]) * 0.5f) * 1.05f;
                // Each box is centred on the circle at height 1.5 and is 3 high. LookRotation(c)
                // turns its thin 0.25 side toward the centre, so its length runs along the chord.
                Box(c * R + Vector3.up * 3f * 0.5f, Quaternion.LookRotation(c), new Vector3(len, 3f, 0.25f));
            }
            // Roof: seven latitude bands up to 84 degrees.
            if (roof) for (int i = 0; i < 7; i++)
            {
                // Each band covers 12° of latitude. The bands stop at 84°, and the square lid
                // below closes the rest.
                float lo = i * 84f / 7f * Mathf.Deg2Rad, hi = (i + 1) * 84f / 7f * Mathf.Deg2Rad;
                float lat = (lo + hi) * 0.5f;
                float ringR = Mathf.Cos(lat) * R;
                // The tile count is the band circumference divided by a tile width of max(1.2,
                // 0.2R), with at least 6. Example: R 4, band 0 at 6° gives ringR ≈ 3.98, a
                // circumference of about 25 and 21 tiles.
                int n = Mathf.Max(6, Mathf.RoundToInt(2 * Mathf.PI * ringR / Mathf.Max(1.2f, R * 0.2f)));
                for (int s = 0; s < n; s++)
                {
                    float az = (s + 0.5f) / n * Mathf.PI * 2f;
                    var up = new Vector3(Mathf.Cos(az) * Mathf.Cos(lat), Mathf.Sin(lat), Mathf.Sin(az) * Mathf.Cos(lat));
                    var tan = new Vector3(-Mathf.Cos(az) * Mathf.Sin(lat), Mathf.Cos(lat), -Mathf.Sin(az) * Mathf.Sin(lat));
                    // The width is 12% over each tile's share of the ring, and the height is 10%
                    // over the band's arc, so tiles overlap. The +3 lift puts the roof on top of
                    // the 3-high walls.
                    float w = 2 * Mathf.PI * ringR / n * 1.12f, h = R * (hi - lo) * 1.1f;
                    Box(up * (R + 0.04f) + Vector3.up * 3f, Quaternion.LookRotation(up, tan), new Vector3(w, h, 0.2f));
                }
            }
            // The lid is 2.2 times the ring radius at 84°. Example: R 4 gives 0.1045·4·2.2 ≈ 0.92
            // square.
            float seamAperture = Mathf.Cos(84f * Mathf.Deg2Rad) * R * 2.2f;
            if (roof)
                Box(new Vector3(0, 3 + R * Mathf.Sin(84f * Mathf.Deg2Rad), 0), Quaternion.identity,
                    new Vector3(seamAperture, 0.2f, seamAperture));
            // The floor is three overlapping slabs 2R long, at 60° steps. Each is centred at -0.04
            // and 0.14 thick, so its top is at 0.03.
            float sq = 2f * R * Mathf.Tan(30f * Mathf.Deg2Rad);
            for (int t = 0; t < 3; t++)
                Box(new Vector3(0, -0.04f, 0), Quaternion.Euler(0, t * 60f, 0), new Vector3(2f * R, 0.14f, sq));
        }

        static void InlayLines(GameObject root, Transform at, float r, Color tint, float alpha)
        {
            // Both rings are 0.035 wide. The outer one starts at r, and the inner one spans
            // r-0.155 to r-0.12 and is tinted at 70% alpha.
            var halo = RenderGet(Child(at, "Outer", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(r, r + 0.035f, 128), CosmosAssets.RingLightMat);
            Tint(root, halo, tint, alpha);
            var engraved = RenderGet(Child(at, "Inner", Vector3.zero, Quaternion.identity), MeshBuilder.Ring(r - 0.155f, r - 0.12f, 128), CosmosAssets.RingLightMat);
            Tint(root, engraved, tint, alpha * 0.7f);
        }

        public static void SkyLayer(GameObject root, int kind, int index, float radius)
        {
            // A snap point goes at the origin, and DomeSnaps adds twelve more at radius.
            Child(root.transform, "_snappoint", Vector3.zero, Quaternion.identity).gameObject.tag = "snappoint";
            DomeSnaps(root, radius);
            root.AddComponent<LayerFit>().BaseRadius = radius;
            Transform layer = Child(root.transform, "Layer", Vector3.zero, Quaternion.identity);
            // kind indexes LayerShell to scale the shell radius, and kind and index together pick
            // the material.
            Render(layer, DomeMesh(radius * LayerShell[kind], 32, 96, true), CosmosAssets.LayerMaterial(kind, index));
            root.AddComponent<CanopyShape>().Kind = kind;
            var night = root.AddComponent<LayerNight>();
            night.Kind = kind; night.Index = index;
            // Only kinds 2 and 0 add a Spinner, with 1200 and 3600 as the third argument. Other
            // kinds stay still.
            if (kind == 2) root.AddComponent<Spinner>().Add(layer, Vector3.up, 1200f, phase: 0f);
            else if (kind == 0) root.AddComponent<Spinner>().Add(layer, Vector3.up, 3600f, phase: 0f);
        }

        // Inward-facing room shell: a vertical band of height drop, then a hemisphere on top,
        // with the doorway cut out of the band.
        internal static Mesh FittedLayer(float r, float drop, float door, float doorAt)
        {
            // The angle list includes the doorway edges around doorAt, so the band's opening is
            // cut exactly.
            var az = RingAngles(r, door, 96, doorAt);
            int n = az.Count;
            // apex is the lowest V value. h runs from 0.135 at the bottom of the band to 1 at the
            // top.
            const float apex = 0.135f;
            var verts = new List<Vector3>(); var normals = new List<Vector3>(); var uv = new List<Vector2>();
            var tris = new List<int>();
            // Rows 0 to 8 form the vertical band, and rows 9 to 40 step the hemisphere's latitude.
            // Row 8 is at y 0 and distance r, which is the sphere's equator, so the two parts
            // join.
            const int bandGrid = 40; const int flatRows = 8;
            for (int j = 0; j <= bandGrid; j++)
            {
                float up, dist;
                if (j <= flatRows)
                {
                    // Example: drop 2 gives band rows at -2, -1.75, and so on up to 0.
                    up = -drop + (drop * j / flatRows);
                    dist = r;                                    // flat until it meets the real sphere
                }
                else
                {
                    float lat = (j - flatRows) / (float)(bandGrid - flatRows) * Mathf.PI * 0.5f;
                    up = r * Mathf.Sin(lat);
                    dist = r * Mathf.Cos(lat);
                }

                float denom = dist;
                // lift is the elevation angle seen from the axis at height -drop. The bottom row
                // gives 0 and h 0.135, and the top row's near-zero dist, floored at 1e-4, gives
                // about π/2 and h 1.
                float lift = Mathf.Atan2(up + drop, Mathf.Max(denom, 1e-4f));
                float h = apex + (1f - apex) * Mathf.Clamp01(lift / (Mathf.PI * 0.5f));
                foreach (float a in az)
                {
                    var dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    Vector3 v = dir * dist + Vector3.up * up;
                    verts.Add(v);
                    // Band normals point horizontally inward, and sphere normals point at the
                    // centre.
                    normals.Add(j <= flatRows ? -dir : -v.normalized);
                    uv.Add(new Vector2(a / (Mathf.PI * 2f), h));
                }
            }
            for (int j = 0; j < bandGrid; j++)
            {
                bool flat = j < flatRows;
                for (int i = 0; i < n - 1; i++)
                {
                    // The doorway is cut only from the band quads, so the hemisphere above stays
                    // closed.
                    if (flat && InDoorway(az[i], az[i + 1], r, door, doorAt)) continue;
                    // a and b are neighbours in row j, and c and d are the same columns one row
                    // up.
                    int a = j * n + i, b = a + 1, c = a + n, d = c + 1;
                    Vector3 at = (verts[a] + verts[d]) * 0.5f;
                    var away = flat ? -new Vector3(at.x, 0f, at.z).normalized : -at.normalized;
                    AddFacing(tris, verts, away, a, c, b);
                    AddFacing(tris, verts, away, b, c, d);
                }
            }
            var m = new Mesh { name = "renreren_layer_room" };
            // With 41 rows, 32-bit indices are needed only past about 1585 columns, which
            // RingAngles reaches only for r above about 200.
            if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            m.SetVertices(verts); m.SetNormals(normals); m.SetUVs(0, uv); m.SetTriangles(tris, 0);
            m.RecalculateBounds(); return m;
        }

        // Wide enough to walk without grazing, capped at a metre.
        internal static float DoorHalfWidth(float R) => Mathf.Min(1f, R * 0.35f);
    }
}
