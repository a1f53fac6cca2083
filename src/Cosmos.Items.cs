/*
 * Builds a light tunnel: a faint open tube, a spiral flow, four rails along its length, two
 * particle streams that travel from one end to the other, evenly spaced lights and tagged snap
 * points at both ends. Tunnel clamps the length first, and every part is sized and placed from
 * that value. All parts share a centre line on local Z at height 1.5, with the tunnel running from
 * -l/2 to +l/2. TubeMesh supplies the cylinder drawn as the outer sleeve.
 */
using UnityEngine;
using AlviLin.Procedural;

namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        // ---- Light tunnel ------------------------------------------------------
        // One continuous bundle of light: a faint outer sleeve and a braided inner
        // flow that climbs from end to end.

        public static void Tunnel(GameObject root, int kind, float length)
        {
            Color accent = ToColor(Col.Hex(Tunnels[kind].Item3));
            // Lengths below 4 are raised to 4. k gives one unit per 4 of length, at least 1.
            // Mathf.Round rounds halves to even, so length 10 gives Round(2.5) = 2.
            float l = Mathf.Max(4f, length);
            float k = Mathf.Max(1f, Mathf.Round(l / 4f));
            LightTunnel tunnel = root.AddComponent<LightTunnel>();
            tunnel.Length = l;
            tunnel.Radius = 1.6f;
            tunnel.CenterY = 1.5f;
            tunnel.Icon = CosmosAssets.SkyIcon("hyperlight_buff",
                () => Sky.StarIcon(64, 4, Col.Hex("5AE6FF")));
            Transform group = Child(root.transform, "Tube", new Vector3(0f, 1.5f, 0f), Quaternion.identity);
            Tint(root, RenderGet(group, TubeMesh(1.6f, l, 40), CosmosAssets.OrbitMat), accent, 0.035f);
            // The flow axis starts at the -Z end and is turned 90° about X, so the spiral runs
            // along the tunnel.
            Transform axis = Child(root.transform, "Flow", new Vector3(0f, 1.5f, -l * 0.5f), Quaternion.Euler(90f, 0f, 0f));
            Spiral(root, axis, 1.6f, l, k, 2, accent, 0.8f, 6f);
            foreach (float angle in new[] { 45f, 135f, 225f, 315f })
            {
                float a = angle * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                Vector3 along = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0f);
                // Each rail sits just inside the 1.6 tube radius and faces outward. With this
                // LookRotation, the quad's local X points along -Z, so the X scale of l stretches
                // it over the full tunnel.
                Transform rail = Child(root.transform, "Rail", new Vector3(0f, 1.5f, 0f) + outward * 1.58f, Quaternion.LookRotation(outward, along));
                rail.localScale = new Vector3(l, 0.09f, 1f);
                Tint(root, RenderGet(rail, CosmosAssets.QuadMesh, CosmosAssets.TrailMat), accent, 0.4f);
            }
            // Counts and emission rates scale with length, so density per unit stays constant. For
            // example, l = 8 gives factor 2, 120 max particles and a rate of 140.
            float factor = l / 4f;
            // A lifetime of l/16 at the forward speed of 16 (set below) carries a streak the whole
            // length, from the -Z end to the +Z end.
            ParticleSystem streaks = Emitter(root.transform, "Streaks", new Vector3(0f, 1.5f, -l * 0.5f), Quaternion.identity, CosmosAssets.StarMat, Mathf.RoundToInt(60f * factor), 70f * factor, R(l / 16f * MapY, l / 16f), R(0.04f, 0.09f), true);
            ParticleSystem.ShapeModule sShape = streaks.shape;
            sShape.enabled = true; sShape.shapeType = ParticleSystemShapeType.Circle; sShape.radius = 1.45f; sShape.radiusThickness = BlackHoleR;
            ParticleSystem.MainModule sMain = streaks.main;
            sMain.startColor = new ParticleSystem.MinMaxGradient(Color.white, Color.Lerp(accent, Color.white, 0.4f));
            Velocity(streaks, R(0f, 0f), R(0f, 0f), R(16f, 16f));
            GradientColor(streaks, new[] { Color.white, accent, accent * 0.7f }, new[] { 0f, 1f, MapY, 0f });
            Stretch(streaks, 0.055f, BlackHoleY);
            streaks.Play(true);
            // Riders move at 9.6, so a lifetime of l/9.6 likewise spans the tunnel.
            ParticleSystem riders = Emitter(root.transform, "Riders", new Vector3(0f, 1.5f, -l * 0.5f), Quaternion.identity, CosmosAssets.Sparkle4Mat, Mathf.RoundToInt(16f * factor), 9f * factor, R(l / 9.6f * MapY, l / 9.6f), R(0.1f, 0.2f), true);
            ParticleSystem.ShapeModule rShape = riders.shape;
            rShape.enabled = true; rShape.shapeType = ParticleSystemShapeType.Circle; rShape.radius = BinaryY; rShape.radiusThickness = 1f;
            ParticleSystem.MainModule rMain = riders.main;
            rMain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(accent, Color.white, 0.5f), accent);
            rMain.startRotation = R(0f, Mathf.PI * 0.5f);
            Velocity(riders, R(0f, 0f), R(0f, 0f), R(9.6f, 9.6f));
            FadeColor(riders, 0.1f, 0.7f);
            TwinkleSize(riders);
            ParticleSystem.RotationOverLifetimeModule rRot = riders.rotationOverLifetime;
            rRot.enabled = true; rRot.z = R(-3f, 3f);
            riders.Play(true);
            // There is about one light per 8 units, with at least one.
            int lights = Mathf.Max(1, Mathf.RoundToInt(l / 8f));
            for (int i = 0; i < lights; i++)
            {
                // Lights sit at the centres of equal cells. For l = 16 that gives 2 lights, at z =
                // -4 and z = 4.
                float z = -l * 0.5f + l * (i + 0.5f) / lights;
                AddLight(root.transform, new Vector3(0f, 1.5f, z), accent, 6f, 0.7f);
            }
            // Snap points mark the centre and both tube-radius edges of each end, at floor height.
            foreach (Vector3 p in new[] { new Vector3(0f, 0f, -l * 0.5f), new Vector3(0f, 0f, l * 0.5f), new Vector3(-1.6f, 0f, -l * 0.5f), new Vector3(1.6f, 0f, -l * 0.5f), new Vector3(-1.6f, 0f, l * 0.5f), new Vector3(1.6f, 0f, l * 0.5f) })
            {
                Transform node = Child(root.transform, "_snappoint", p, Quaternion.identity);
                node.gameObject.tag = "snappoint";
            }
        }

        /// <summary>
        /// Builds an open cylinder along Z, centred on the origin, with no end caps.
        /// </summary>
        private static Mesh TubeMesh(float radius, float length, int seg)
        {
            System.Collections.Generic.List<Vector3> v = new System.Collections.Generic.List<Vector3>();
            System.Collections.Generic.List<Vector2> u = new System.Collections.Generic.List<Vector2>();
            System.Collections.Generic.List<int> tri = new System.Collections.Generic.List<int>();
            for (int side = 0; side < 1; side++)
            {
                int start = v.Count;
                // The loop runs seg+1 times, so the seam has duplicated vertices with U at 0 and
                // 1, keeping the texture continuous.
                for (int i = 0; i <= seg; i++)
                {
                    float a = i / (float)seg * Mathf.PI * 2f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
                    v.Add(p + new Vector3(0f, 0f, -length * 0.5f));
                    v.Add(p + new Vector3(0f, 0f, length * 0.5f));
                    u.Add(new Vector2(i / (float)seg, 0f));
                    u.Add(new Vector2(i / (float)seg, 1f));
                }
                for (int i = 0; i < seg; i++)
                {
                    // Each ring step adds two vertices (-Z end, then +Z end), so a and b belong to
                    // step i and c and d to step i+1. Two triangles join them into one quad.
                    int s = start + i * 2;
                    int a = s, b = s + 1, c = s + 2, d = s + 3;
                    if (side == 0) tri.AddRange(new[] { a, b, d, a, d, c });
                    else tri.AddRange(new[] { a, d, b, a, c, d });
                }
            }
            Mesh mesh = new Mesh { name = "renreren_tube" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, u);
            mesh.SetTriangles(tri, 0);
            // Normals follow the triangle winding, so the winding decides which side the tube
            // faces.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
