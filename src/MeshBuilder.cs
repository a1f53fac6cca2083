/*
 * Builds Unity meshes in code: UV spheres and noise-displaced rocks, surfaces of revolution, tori,
 * cylinders, discs, rings, ribbons, line strips, crystal clusters and flat-shaded copies of
 * existing meshes. Most builders fill parallel lists of positions, normals, UVs and triangle
 * indices and hand them to Build, which also switches to 32-bit indices for large meshes. Triangle
 * winding comes from geometry rather than corner order: AddOutward faces a triangle away from the
 * origin, AddFacing faces it toward a wanted direction, and both pass the choice to AddWinding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AlviLin
{
internal static class MeshBuilder
{
public static Mesh UvSphere(int lonSeg, int latSeg) { return Sphereish(lonSeg, latSeg, null); }
// Rock form: a sphere displaced by two octaves of fractal noise.
public static Mesh Rock(int seed) {
// With both noise calls returning 0.5 the radius is exactly 1; if the first returns 1 and the
// second 0.5, it is 1 + 0.55 * 0.5 = 1.275.
Mesh m = Sphereish(40, 20, d => 1f + 0.55f * (Procedural.Noise.Fbm(d * 1.1f, seed, 4, 2f, 0.5f) - 0.5f) + 0.12f * (Procedural.Noise.Fbm(d * 4f, seed + 7, 3, 2f, 0.5f) - 0.5f));
// Sphereish leaves normals unset when a radius function is given, so they are computed here;
// WeldNormals then runs before tangents are computed from the welded normals.
m.RecalculateNormals(); WeldNormals(m); m.RecalculateTangents(); return m;
}

public static Mesh Sphereish(int lonSeg, int latSeg, Func<Procedural.V3, float> radius) {
// Grid of (lonSeg + 1) * (latSeg + 1) vertices: the first and last column and row are separate
// vertices at the seam so UVs can run 0 to 1. For example, 40 by 20 gives 861 vertices.
var v = new List<Vector3>(); var uv = new List<Vector2>();
for (int la = 0; la <= latSeg; la++)
for (int lo = 0; lo <= lonSeg; lo++) {
float u = (float)lo / lonSeg, vv = (float)la / latSeg;
var d = Procedural.PlanetPainter.Dir(u, vv);
// Without a radius function the vertex position is used unchanged as its normal.
float r = radius != null ? radius(d) : 1f;
v.Add(new Vector3(d.X * r, d.Y * r, d.Z * r)); uv.Add(new Vector2(u, vv));
}
var tri = new List<int>();
int row = lonSeg + 1;
for (int la = 0; la < latSeg; la++)
for (int lo = 0; lo < lonSeg; lo++) {
// a and b are neighbours in longitude, c and d the same two one latitude row further on. With
// lonSeg 4 (row 5), la 1 and lo 2 give a 7, b 8, c 12, d 13.
int a = la * row + lo, b = a + 1, c = a + row, d = c + 1;
// Triangles whose corners coincide, as along a row where all directions meet, are dropped by
// AddOutward, so a grid can yield fewer than 2 * lonSeg * latSeg triangles.
AddOutward(tri, v, a, b, d); AddOutward(tri, v, a, d, c);
}
Mesh m2 = new Mesh();
m2.SetVertices(v); m2.SetUVs(0, uv);
if (radius == null) m2.SetNormals(v);
m2.SetTriangles(tri, 0); m2.RecalculateBounds();
if (radius == null) m2.RecalculateTangents();
return m2;
}

// Flat-shaded copy named name: every triangle gets its own three vertices (uv kept) and its face normal.
public static Mesh Faceted(Mesh src, string name) {
// When the source has no UV per vertex, every copied corner gets UV zero; trailing indices that do
// not make a whole triangle are skipped.
Vector3[] sv = src.vertices; Vector2[] su = src.uv; int[] st = src.triangles;
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
for (int i=0;i+2<st.Length;i+=3){
 Vector3 f=Vector3.Cross(sv[st[i+1]]-sv[st[i]], sv[st[i+2]]-sv[st[i]]).normalized;
 for (int k=0;k<3;k++){ tri.Add(v.Count); v.Add(sv[st[i+k]]); n.Add(f); uv.Add(su.Length==sv.Length ? su[st[i+k]] : Vector2.zero); }
}
Mesh m=Build(v,n,uv,tri); m.name=name; return m;
}

// Surface of revolution about Y: profile points are (radius, height), turned in seg steps.
// Faces point out of the region the profile encloses with the axis; degenerate ones (on the axis) are dropped.
public static Mesh Revolve(Vector2[] profile, int seg) {
var v=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
int row=profile.Length;
// Together with the loop below this is twice the signed area of the profile closed through the
// axis. For the wall (1,0),(1,2) it is 2 + 2 = 4, positive, so side is -1.
float area=profile[row-1].x*profile[row-1].y-profile[0].x*profile[0].y; // closing along the axis
for (int j=0;j+1<row;j++) area+=profile[j].x*profile[j+1].y-profile[j+1].x*profile[j].y;
float side=area<0f ? 1f : -1f; // clockwise in (radius, height): outside is left of the travel
for (int i=0;i<=seg;i++){ float a=(float)i/seg*Mathf.PI*2f;
 for (int j=0;j<row;j++){ v.Add(new Vector3(Mathf.Cos(a)*profile[j].x, profile[j].y, Mathf.Sin(a)*profile[j].x)); uv.Add(new Vector2((float)i/seg,(float)j/(row-1))); } }
for (int i=0;i<seg;i++) for (int j=0;j+1<row;j++){
 Vector2 d=profile[j+1]-profile[j]; float a=(i+0.5f)/seg*Mathf.PI*2f;
 // For that wall d is (0,2), so want is (-2cos a, 0, -2sin a) times -1, the outward radial
 // direction, and the wall faces away from the axis.
 Vector3 want=new Vector3(Mathf.Cos(a)*-d.y, d.x, Mathf.Sin(a)*-d.y)*side;
 int p=i*row+j, q=p+row;
 // Each quad between profile points j and j+1 and turns i and i+1 is split into two triangles;
 // ones that collapse, such as where the profile touches the axis, fail the area test.
 foreach (var t in new[]{ (p,q,q+1), (p,q+1,p+1) })
  if (Vector3.Cross(v[t.Item2]-v[t.Item1], v[t.Item3]-v[t.Item1]).sqrMagnitude>1e-12f) AddFacing(tri,v,want,t.Item1,t.Item2,t.Item3);
}
Mesh m=new Mesh(); m.SetVertices(v); m.SetUVs(0,uv); m.SetTriangles(tri,0); m.RecalculateNormals(); m.RecalculateBounds(); return m;
}

// Normalize+average normals across coincident vertices: removes the shading seams
// where duplicated vertices meet on displaced surfaces.
static void WeldNormals(Mesh m) {
Vector3[] vs = m.vertices; Vector3[] ns = m.normals;
var acc = new Dictionary<Vector3Int, Vector3>();
// Positions are grouped on a 1e-4 grid, so 0.12344 and 0.12346 round to 1234 and 1235 and stay
// apart; vertices closer than that but across a rounding boundary are not merged.
Func<Vector3, Vector3Int> key = p => new Vector3Int(Mathf.RoundToInt(p.x * 1e4f), Mathf.RoundToInt(p.y * 1e4f), Mathf.RoundToInt(p.z * 1e4f));
// Normals are summed unnormalized, so larger faces that produced longer normals weigh more before
// the final normalize.
for (int i = 0; i < vs.Length; i++) { var k = key(vs[i]); acc[k] = (acc.TryGetValue(k, out var s) ? s : Vector3.zero) + ns[i]; }
for (int i = 0; i < vs.Length; i++) ns[i] = acc[key(vs[i])].normalized;
m.normals = ns;
}

public static Mesh Torus(float radius, float tube, int seg, int tubeSeg) {
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
for (int i=0;i<=seg;i++){
float a=(float)i/seg*Mathf.PI*2f;
Vector3 c=new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius);
Vector3 outward=c.normalized;
for (int j=0;j<=tubeSeg;j++){
float b=(float)j/tubeSeg*Mathf.PI*2f;
// outward is horizontal and unit length and up is perpendicular to it, so nn is already a unit
// normal for the tube point at angle b.
Vector3 nn=outward*Mathf.Cos(b)+Vector3.up*Mathf.Sin(b);
v.Add(c+nn*tube); n.Add(nn); uv.Add(new Vector2((float)i/seg,(float)j/tubeSeg));
}}
int row=tubeSeg+1;
for (int i=0;i<seg;i++) for(int j=0;j<tubeSeg;j++){
// The wanted direction is the normal at the quad's first corner, which points out of the tube.
int a=i*row+j,b=a+row,c=a+1,d=b+1; Vector3 outward=n[a];
AddFacing(tri,v,outward,a,b,d); AddFacing(tri,v,outward,a,d,c);
}
return Build(v,n,uv,tri);
}

public static Mesh Cylinder(float radius, float height, int seg) {
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
// Side vertices come in bottom/top pairs per column, so column i uses indices 2i and 2i + 1.
for (int i=0;i<=seg;i++){ float a=(float)i/seg*Mathf.PI*2f; Vector3 p=new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)); Vector3 o=p;
 v.Add(p*radius); n.Add(o); uv.Add(new Vector2((float)i/seg,0));
 v.Add(p*radius+Vector3.up*height); n.Add(o); uv.Add(new Vector2((float)i/seg,1)); }
for (int i=0;i<seg;i++){ int a=i*2,b=a+1,c=a+2,d=a+3; AddFacing(tri,v,n[a],a,b,d); AddFacing(tri,v,n[a],a,d,c); }
// Caps get their own vertices with flat up or down normals, keeping a hard edge where they meet
// the radially shaded wall.
AddCap(v,n,uv,tri,radius,height,seg,Vector3.up);
AddCap(v,n,uv,tri,radius,0,seg,Vector3.down);
return Build(v,n,uv,tri);
}

public static Mesh ScaleUV(Mesh m, float su, float sv) {
// Changes the given mesh in place and returns that same mesh.
Vector2[] u = m.uv; for (int i = 0; i < u.Length; i++) u[i] = new Vector2(u[i].x * su, u[i].y * sv); m.uv = u; return m;
}

public static Mesh Disc(int seg) {
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
// Two caps at height 0 with opposite normals make a unit disc visible from both sides.
AddCap(v,n,uv,tri,1f,0,seg,Vector3.up);
AddCap(v,n,uv,tri,1f,0,seg,Vector3.down);
return Build(v,n,uv,tri);
}

static void AddCap(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris, float radius, float y, int seg, Vector3 n) {
// Adds a fan of seg triangles around one centre vertex, seg + 2 vertices in all, with UVs mapping
// the circle into the unit square around (0.5, 0.5).
int center=verts.Count;
verts.Add(new Vector3(0,y,0)); norms.Add(n); uvs.Add(new Vector2(0.5f,0.5f));
for (int i=0;i<=seg;i++){
 float a=(float)i/seg*Mathf.PI*2f;
 float cx=Mathf.Cos(a), cz=Mathf.Sin(a);
 verts.Add(new Vector3(cx*radius,y,cz*radius)); norms.Add(n);
 uvs.Add(new Vector2(cx*0.5f+0.5f,cz*0.5f+0.5f));
}
for (int i=0;i<seg;i++) AddFacing(tris,verts,n,center,center+1+i,center+2+i);
}

public static Mesh Ribbon(float length, float height, int segX, int segY) {
// Flat ribbon in the XY plane, centered on X and rising from the origin, facing -Z.
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
for(int j=0;j<=segY;j++) for(int i=0;i<=segX;i++){
float u=(float)i/segX, vv=(float)j/segY;
// U is doubled so the texture repeats twice along the length.
v.Add(new Vector3((u-0.5f)*length, vv*height, 0)); n.Add(Vector3.back); uv.Add(new Vector2(u*2f, vv));
}
int row=segX+1;
for(int j=0;j<segY;j++) for(int i=0;i<segX;i++){
int a=j*row+i,b=a+1,c=a+row,d=c+1;
AddFacing(tri,v,Vector3.back,a,b,d); AddFacing(tri,v,Vector3.back,a,d,c);
}
return Build(v,n,uv,tri);
}

// Crystal cluster: nine seeded six-sided shards with pointed tips, the first one
// upright and tallest, the others leaning outward around it.
public static Mesh CrystalCluster(int seed) {
 // The same seed rebuilds the same cluster only while the order of draws stays as it is; shard 0
 // takes fewer draws because the skipped ternary branches draw nothing.
 var rng = new System.Random(seed);
 var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
 for (int shard=0; shard<9; shard++) {
  float az = (float)rng.NextDouble() * Mathf.PI * 2f;
  float lean = shard == 0 ? 0f : 0.08f + 0.20f * (float)rng.NextDouble();
  Vector3 root = new Vector3(Mathf.Cos(az) * lean, 0f, Mathf.Sin(az) * lean);
  // The tilt grows with the root's offset: lean 0.2 with a factor of 2 gives a horizontal part of
  // 0.4, about 22 degrees from vertical.
  Vector3 dir = (Vector3.up + new Vector3(root.x, 0f, root.z) * (1.6f + (float)rng.NextDouble())).normalized;
  // lean is at most 0.28, so the last factor stays at or above 0.44; the steepest lean with a draw
  // of 1 gives 0.35 + 0.5 * 0.44 = 0.57.
  float height = shard==0 ? 0.95f : 0.35f + 0.50f * (float)rng.NextDouble() * (1f-lean*2f);
  float radius = shard==0 ? 0.10f : 0.045f + 0.05f*(float)rng.NextDouble();
  // A spin of up to 60 degrees covers every distinct orientation of a six-sided shard.
  Quaternion rot = Quaternion.FromToRotation(Vector3.up, dir) * Quaternion.Euler(0f,(float)rng.NextDouble()*60f,0f);
  Vector3[] bottom=new Vector3[6]; Vector3[] top=new Vector3[6];
  for (int k=0;k<6;k++){ float a=k*Mathf.PI*2f/6f;
   Vector3 ring=new Vector3(Mathf.Cos(a)*radius,0,Mathf.Sin(a)*radius);
   // The base ring is sunk 0.05 below the root along the shard so it meets the ground; the top
   // ring sits at 78% height, narrowed to 92%.
   bottom[k]=root+rot*(ring+Vector3.down*0.05f);
   top[k]=root+rot*(ring*0.92f+Vector3.up*height*0.78f);
  }
  Vector3 tip=root+rot*(Vector3.up*height);
  Vector3 axis=rot*Vector3.up;
  for (int k=0;k<6;k++) {
   // Side quads take V 0 to 0.78 and tip triangles 0.78 to 1, matching the heights where the ring
   // and tip meet.
   int j=(k+1)%6; Quad(v,n,uv,tri,bottom[k],bottom[j],top[j],top[k],0f,.78f,root,axis); Tri(v,n,uv,tri,top[k],top[j],tip,.78f,1f);
  }
 }
 return Build(v,n,uv,tri);
}

// Flat quad a-b-c-d with one shared face direction. The normal points
// outward from the given axis.
static void Quad(List<Vector3> v,List<Vector3> n,List<Vector2> uv,List<int> tris,
 Vector3 a,Vector3 b,Vector3 c,Vector3 d,float v0,float v1,Vector3 axisOrigin,Vector3 axis){
 Vector3 center=(a+b+c+d)*0.25f;
 Vector3 dir=Vector3.Cross(b-a,d-a).normalized;
 // nearest is the point on the axis line closest to the quad centre; the normal is flipped when it
 // points back toward that line.
 Vector3 nearest=axisOrigin+axis*Vector3.Dot(center-axisOrigin,axis);
 if(Vector3.Dot(dir,center-nearest)<0f) dir=-dir;
 int o=v.Count;
 v.Add(a);v.Add(b);v.Add(c);v.Add(d);
 n.Add(dir);n.Add(dir);n.Add(dir);n.Add(dir);
 uv.Add(new Vector2(0f,v0));uv.Add(new Vector2(1f,v0));uv.Add(new Vector2(1f,v1));uv.Add(new Vector2(0f,v1));
 AddFacing(tris,v,dir,o,o+1,o+2); AddFacing(tris,v,dir,o,o+2,o+3);
}

static void Tri(List<Vector3> v,List<Vector3> n,List<Vector2> uv,List<int> tris,Vector3 a,Vector3 b,Vector3 c,float v0,float v1){
Vector3 dir=Vector3.Cross(c-a,b-a).normalized;
int o=v.Count;
v.Add(a);v.Add(b);v.Add(c);n.Add(dir);n.Add(dir);n.Add(dir);
uv.Add(new Vector2(0,v0));uv.Add(new Vector2(1,v0));uv.Add(new Vector2(.5f,v1));
// The triangle is added with both windings so the tip face shows from either side, both sharing
// one normal.
tris.Add(o);tris.Add(o+1);tris.Add(o+2);tris.Add(o);tris.Add(o+2);tris.Add(o+1);
}

// Flat line strip: one quad per (from -> to) segment, widened in the XY plane and
// facing -Z. width = quad thickness.
public static Mesh Lines(List<KeyValuePair<Vector3,Vector3>> segments, float width) {
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
foreach (var seg in segments) {
 Vector3 d=(seg.Value-seg.Key).normalized;
 // Only the X and Y of the direction are used; a zero-length segment normalizes to zero and gives
 // a quad of no width.
 Vector3 p=new Vector3(-d.y, d.x, 0f)*(width*0.5f);
 int o=v.Count;
 v.Add(seg.Key-p);v.Add(seg.Key+p);v.Add(seg.Value+p);v.Add(seg.Value-p);
 for(int k=0;k<4;k++) n.Add(Vector3.back);
 uv.Add(new Vector2(0,0));uv.Add(new Vector2(0,1));uv.Add(new Vector2(1,1));uv.Add(new Vector2(1,0));
 AddFacing(tri,v,Vector3.back,o,o+1,o+2); AddFacing(tri,v,Vector3.back,o,o+2,o+3);
}
return Build(v,n,uv,tri);
}

static Mesh Build(List<Vector3> verts, List<Vector3> norms, List<Vector2> uvs, List<int> tris){
Mesh m=new Mesh();
// Unity's default 16-bit index format holds at most 65535 vertices, so larger meshes need 32-bit
// indices.
if (verts.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
m.SetVertices(verts);m.SetNormals(norms);m.SetUVs(0,uvs);m.SetTriangles(tris,0);
m.RecalculateBounds();m.RecalculateTangents();return m;
}

public static Mesh Ring(float inner, float outer, int seg) {
var v=new List<Vector3>(); var n=new List<Vector3>(); var uv=new List<Vector2>(); var tri=new List<int>();
// two-sided so it reads from above and below
for (int side = 0; side < 2; side++) {
 // Each side has its own vertices so the upper and lower faces keep opposite normals.
 int o=v.Count;
 Vector3 up = side==0 ? Vector3.up : Vector3.down;
 for (int i=0;i<=seg;i++){ float a=(float)i/seg*Mathf.PI*2f; float cx=Mathf.Cos(a), cz=Mathf.Sin(a);
  v.Add(new Vector3(cx*inner,0,cz*inner)); v.Add(new Vector3(cx*outer,0,cz*outer));
  // U runs from the inner edge (0) to the outer edge (1), V once around the ring.
  n.Add(up); n.Add(up); uv.Add(new Vector2(0,(float)i/seg)); uv.Add(new Vector2(1,(float)i/seg)); }
 for (int i=0;i<seg;i++){ int a=o+i*2,b=a+1,c=a+2,d=a+3; AddFacing(tri,v,up,a,b,d); AddFacing(tri,v,up,a,d,c); }
}
Mesh m=new Mesh(); m.SetVertices(v);m.SetNormals(n);m.SetUVs(0,uv);m.SetTriangles(tri,0);m.RecalculateBounds();return m;
}

// Winds the triangle so its face points away from the mesh origin, regardless of the
// order its corners were given in. Degenerate triangles are dropped.
static void AddOutward(List<int> tris, List<Vector3> v, int a, int b, int c) {
Vector3 normal = Vector3.Cross(v[b]-v[a], v[c]-v[a]);
if (normal.sqrMagnitude < 1e-12f) return;
Vector3 centroid = (v[a]+v[b]+v[c]) / 3f;
// Correct for surfaces that surround the origin, as the spheres here do; a zero dot product keeps
// the given order.
bool keep = Vector3.Dot(normal, centroid) >= 0f;
AddWinding(tris, keep, a, b, c);
}
static void AddFacing(List<int> tris, List<Vector3> v, Vector3 want, int a, int b, int c) {
Vector3 normal=Vector3.Cross(v[b]-v[a],v[c]-v[a]);
// No area test here, so degenerate triangles are kept; a tie keeps the given order.
AddWinding(tris, Vector3.Dot(normal,want) >= 0, a, b, c);
}
static void AddWinding(List<int> tris, bool keep, int a, int b, int c) {
// Swapping the last two corners reverses the winding and with it which side Unity treats as the
// front face.
tris.Add(a);tris.Add(keep?b:c);tris.Add(keep?c:b);
}
}
}
