using System;
using System.Collections.Generic;

using UnityEngine;

namespace Prinodex.World
{
/// <summary>
/// Builds low-poly geometry face by face, each with its own normal, so everything lit reads its shape as
/// flat planes rather than smooth curves. A triangle's outward direction is given by the caller; normals
/// are flipped towards it when needed, so callers don't have to get the winding right.
/// </summary>
public sealed class LowPolyMesh
{
// Golden ratio.
private static readonly float Phi = (1f + Mathf.Sqrt(5f)) * 0.5f;
/// <summary>
/// Normalised rewrites the array in place, putting all 12 vertices on the unit sphere.
/// </summary>
private static readonly Vector3[] Icosahedron = Normalised(new Vector3[]
{
new Vector3(-1, Phi, 0), new Vector3(1, Phi, 0), new Vector3(-1, -Phi, 0), new Vector3(1, -Phi, 0),
new Vector3(0, -1, Phi), new Vector3(0, 1, Phi), new Vector3(0, -1, -Phi), new Vector3(0, 1, -Phi),
new Vector3(Phi, 0, -1), new Vector3(Phi, 0, 1), new Vector3(-Phi, 0, -1), new Vector3(-Phi, 0, 1),
});
/// <summary>
/// 20 faces, three indices each into Icosahedron.
/// </summary>
private static readonly int[] IcosahedronFaces =
{
0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
};
private readonly List<Vector3> _vertices = new List<Vector3>();
private readonly List<Vector3> _normals = new List<Vector3>();
private readonly List<Vector2> _uvs = new List<Vector2>();
private readonly List<int>[] _triangles;
/// <summary>
/// Every submesh index later passed to Triangle or Blob must be in [0, submeshes).
/// </summary>
public LowPolyMesh(int submeshes)
{
_triangles = new List<int>[submeshes];
for (int i = 0; i < submeshes; i++) _triangles[i] = new List<int>();
}
/// <summary>How much a point should move in the wind, from 0 fixed-at-the-base to 1 free tip. Recorded
/// in the UVs for the scene shader.</summary>
public System.Func<Vector3, float> SwayWeight { get; set; }
public void Triangle(Vector3 a, Vector3 b, Vector3 c, int submesh, Vector3 outward)
{
Vector3 n = Vector3.Cross(b - a, c - a);
// Zero-area triangles are dropped, since they have no normal to flip.
if (n.sqrMagnitude < 1e-10f) return;
// Swapping b and c reverses the winding so the front face agrees with the flipped normal.
if (Vector3.Dot(n, outward) < 0f)
{
(b, c) = (c, b);
n = -n;
}
n.Normalize();
// Each triangle gets three fresh vertices; sharing them would average normals and smooth the
// facets.
int first = _vertices.Count;
_vertices.Add(a); _vertices.Add(b); _vertices.Add(c);
_normals.Add(n); _normals.Add(n); _normals.Add(n);
// UV x holds the sway weight and y is always 0.
_uvs.Add(new Vector2(Weight(a), 0f));
_uvs.Add(new Vector2(Weight(b), 0f));
_uvs.Add(new Vector2(Weight(c), 0f));
var t = _triangles[submesh];
t.Add(first); t.Add(first + 1); t.Add(first + 2);
}
public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, int submesh, Vector3 outward)
{
Triangle(a, b, c, submesh, outward);
Triangle(a, c, d, submesh, outward);
}
/// <summary>
/// A randomly jittered low-poly ellipsoid, each triangle with its own outward normal and some of them on
/// the alternate submesh.
/// </summary>
public void Blob(Vector3 centre, Vector3 scale, System.Random random, float jitter, int submesh, int altSubmesh = -1)
{
Vector3[] points = Icosahedron;
var ring = new Vector3[points.Length];
for (int i = 0; i < points.Length; i++)
{
// Radius factor in [1 - jitter, 1 + jitter); jitter 0.2 gives 0.8 to 1.2 before scaling.
float noise = 1f + ((float)random.NextDouble() * 2f - 1f) * jitter;
ring[i] = centre + Vector3.Scale(points[i] * noise, scale);
}
for (int f = 0; f < IcosahedronFaces.Length; f += 3)
{
Vector3 a = ring[IcosahedronFaces[f]], b = ring[IcosahedronFaces[f + 1]], c = ring[IcosahedronFaces[f + 2]];
// From the centre to the face centroid, which stays outward for moderate jitter.
Vector3 outward = (a + b + c) / 3f - centre;
// About 35% of faces go to altSubmesh. The 12 vertex draws come first, so the shape from a seed
// doesn't depend on altSubmesh.
int sub = altSubmesh >= 0 && random.NextDouble() < 0.35 ? altSubmesh : submesh;
Triangle(a, b, c, sub, outward);
}
}
/// <summary>A point's sway weight, written to its UV for the scene shader. Zero where nothing is
/// recorded.</summary>
private float Weight(Vector3 p)
{
return SwayWeight != null ? Mathf.Clamp01(SwayWeight(p)) : 0f;
}
public Mesh ToMesh(string name)
{
var mesh = new Mesh { name = name };
// 16-bit indices stop at 65535 vertices.
if (_vertices.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
mesh.SetVertices(_vertices);
mesh.SetNormals(_normals);
mesh.SetUVs(0, _uvs);
mesh.subMeshCount = _triangles.Length;
for (int i = 0; i < _triangles.Length; i++) mesh.SetTriangles(_triangles[i], i);
mesh.RecalculateBounds();
return mesh;
}
private static Vector3[] Normalised(Vector3[] points)
{
for (int i = 0; i < points.Length; i++) points[i] = points[i].normalized;
return points;
}
}
}
