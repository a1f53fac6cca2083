/*
 * Builds a glowing tube-shaped structure on the given root, with the tunnel kind choosing the
 * colour and a clamped length setting every size, count and position. Tunnel adds a LightTunnel
 * component holding length, radius and centre height. It then hangs children off the root: the
 * tube mesh, a flow spiral, four rails, two particle emitters, evenly spaced lights and snap
 * points. TubeMesh builds the open cylinder for the tube, centred on its origin along local Z, so
 * the tube child at CenterY spans the whole length.
 */
using System.Collections.Generic;
using UnityEngine;
using AlviLin.Procedural;
namespace AlviLin
{
    internal static partial class CosmosBuild
    {
        public static void Tunnel(GameObject root, int kind, float length)
        {
            Color color = ToColor(Col.Hex(Tunnels[kind].Item3));
            const float radius = 1.6f;
            float len = Mathf.Max(4f, length);
            // Clamping len to at least 4 keeps units at least 1. For example, length 10 gives len
            // 10 and units Round(2.5) = 2, because Mathf.Round rounds halves to even.
            float units = Mathf.Max(1f, Mathf.Round(len / 4f));
            LightTunnel lt = root.AddComponent<LightTunnel>();
            lt.Length = len;
            lt.Radius = radius;
            lt.CenterY = 1.5f;
            lt.Icon = CosmosAssets.SkyIcon("hyperlight_buff", () => Sky.StarIcon(64, 4, Col.Hex("5AE6FF")));
            Transform tube = Child(root.transform, "Tube", new Vector3(0f, lt.CenterY, 0f), Quaternion.identity);
            Tint(root, RenderGet(tube, TubeMesh(radius, len, 40), CosmosAssets.OrbitMat), color, 0.035f);
            // The flow starts at the back end (-len/2). The 90° turn about X points its local Y
            // along +Z, down the tube.
            Transform flow = Child(root.transform, "Flow", new Vector3(0f, lt.CenterY, -len * 0.5f), Quaternion.Euler(90f, 0f, 0f));
            Spiral(root, flow, radius, len, units, 2, color, 0.8f, 6f);
            foreach (float ang in new[] { 45f, 135f, 225f, 315f })
            {
                float theta = ang * Mathf.Deg2Rad;
                // u is the radial direction at this angle in the XY cross-section and v is u
                // turned 90°. Each rail therefore sits 1.58 out, just inside the 1.6 tube radius.
                Vector3 u = new Vector3(Mathf.Cos(theta), Mathf.Sin(theta), 0f);
                Vector3 v = new Vector3(-Mathf.Sin(theta), Mathf.Cos(theta), 0f);
                // LookRotation(u, v) makes the quad's local X run along the tube axis, so scaling
                // X by len stretches each rail lengthwise while it stays 0.09 wide.
                Transform rail = Child(root.transform, "Rail", new Vector3(0f, lt.CenterY, 0f) + u * 1.58f, Quaternion.LookRotation(u, v));
                rail.localScale = new Vector3(len, 0.09f, 1f);
                Tint(root, RenderGet(rail, CosmosAssets.QuadMesh, CosmosAssets.TrailMat), color, 0.4f);
            }
            // Particle figures grow with s. At len 8, s is 2, which gives 120 and 140 for Streaks
            // and 32 and 18 for Riders.
            float s = len / 4f;
            // The range len/16 pairs with the 16 passed to Velocity below, as len/9.6 does with
            // 9.6 for Riders, so both scale with length.
            ParticleSystem smoke = Emitter(root.transform, "Streaks", new Vector3(0f, lt.CenterY, -len * 0.5f), Quaternion.identity, CosmosAssets.StarMat, Mathf.RoundToInt(60f * s), 70f * s, R(len / 16f * 0.9f, len / 16f), R(0.04f, 0.09f), true);
            ParticleSystem.ShapeModule sh = smoke.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle;
            // A radius of 1.45 keeps the streaks inside the rails at 1.58 and the tube wall at
            // 1.6.
            sh.radius = 1.45f;
            sh.radiusThickness = 0.35f;
            ParticleSystem.MainModule main = smoke.main;
            main.startColor = new ParticleSystem.MinMaxGradient(Color.white, Color.Lerp(color, Color.white, 0.4f));
            Velocity(smoke, R(0f, 0f), R(0f, 0f), R(16f, 16f));
            GradientColor(smoke, new[] { Color.white, color, color * 0.7f }, new[] { 0f, 1f, 0.9f, 0f });
            Stretch(smoke, 0.055f, 1.4f);
            smoke.Play(true);
            ParticleSystem riders = Emitter(root.transform, "Riders", new Vector3(0f, lt.CenterY, -len * 0.5f), Quaternion.identity, CosmosAssets.Sparkle4Mat, Mathf.RoundToInt(16f * s), 9f * s, R(len / 9.6f * 0.9f, len / 9.6f), R(0.1f, 0.2f), true);
            ParticleSystem.ShapeModule rs = riders.shape;
            rs.enabled = true;
            rs.shapeType = ParticleSystemShapeType.Circle;
            rs.radius = 1.3f;
            rs.radiusThickness = 1f;
            ParticleSystem.MainModule rmain = riders.main;
            rmain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(color, Color.white, 0.5f), color);
            rmain.startRotation = R(0f, Mathf.PI * 0.5f);
            Velocity(riders, R(0f, 0f), R(0f, 0f), R(9.6f, 9.6f));
            FadeColor(riders, 0.1f, 0.7f);
            TwinkleSize(riders);
            ParticleSystem.RotationOverLifetimeModule rrot = riders.rotationOverLifetime;
            rrot.enabled = true;
            rrot.z = R(-3f, 3f);
            riders.Play(true);
            // There is one light per 8 units, with at least one, each centred in an equal slice.
            // For len 20, RoundToInt(2.5) = 2 lights, placed at z = -5 and z = 5.
            int lightCount = Mathf.Max(1, Mathf.RoundToInt(len / 8f));
            for (int i = 0; i < lightCount; i++)
                AddLight(root.transform, new Vector3(0f, lt.CenterY,
                    -len * 0.5f + len * (i + 0.5f) / lightCount), color, 6f, 0.7f);
            // Six snap points sit at floor height (y 0): the centre and both side edges of each
            // end.
            foreach (Vector3 p in new[] { new Vector3(0f, 0f, -len * 0.5f), new Vector3(0f, 0f, len * 0.5f),
                new Vector3(-radius, 0f, -len * 0.5f), new Vector3(radius, 0f, -len * 0.5f),
                new Vector3(-radius, 0f, len * 0.5f), new Vector3(radius, 0f, len * 0.5f) })
                Child(root.transform, "_snappoint", p, Quaternion.identity).gameObject.tag = "snappoint";
        }

        /// <summary>
        /// Builds seg+1 columns of vertex pairs (back, front). The last column repeats the first
        /// position with U = 1, so the texture wraps once around. With seg 40 this gives 82
        /// vertices and 240 triangle indices.
        /// </summary>
        private static Mesh TubeMesh(float radius, float length, int seg)
        {
            var v = new List<Vector3>();
            var u = new List<Vector2>();
            var t = new List<int>();
            foreach (bool outward in new[] { true })
            {
                int b = v.Count;
                for (int i = 0; i <= seg; i++)
                {
                    float a = (float)i / seg * Mathf.PI * 2f;
                    Vector3 p = new Vector3(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius, 0f);
                    v.Add(p + new Vector3(0f, 0f, -length * 0.5f));
                    v.Add(p + new Vector3(0f, 0f, length * 0.5f));
                    u.Add(new Vector2((float)i / seg, 0f));
                    u.Add(new Vector2((float)i / seg, 1f));
                }
                for (int i = 0; i < seg; i++)
                {
                    // a and c are column i's back and front vertices, d and e are column i+1's,
                    // and each quad becomes triangles a-c-e and a-e-d.
                    int a = b + i * 2;
                    int c = a + 1;
                    int d = a + 2;
                    int e = a + 3;
                    if (outward) t.AddRange(new[] { a, c, e, a, e, d });
                    else t.AddRange(new[] { a, e, c, a, d, e });
                }
            }
            Mesh mesh = new Mesh { name = "renreren_tube" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, u);
            mesh.SetTriangles(t, 0);
            // Normals and bounds are computed only after the triangles are set, since both depend
            // on the finished geometry.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
