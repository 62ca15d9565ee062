/*
 * Builds meshes in code (a smooth sphere, a two-sided ray body and a tapering, drooping tail tube)
 * and keeps each in a static string-keyed cache, so repeat requests with the same parameters share
 * one Mesh object. Part then makes a child GameObject under a given parent with a local pose and a
 * renderer drawing a shared mesh and material. A caller fetches meshes through Sphere, RayBody or
 * Tail and hands them to Part. RayBody and Tail put their float parameters into the cache key, so
 * each distinct combination builds and keeps its own mesh.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Creatures
{
    /// <summary>
    /// Authored real bodies -- menu-builds for creature figures (the player's own
    /// 2026-11-04 line: the authored art is the one body, on the prototype's own
    /// stand-ins until art lands). The meshes are shared through the cache; the
    /// caller parents and poses the returned holders.
    /// </summary>
    public static class RealBodies
    {
        /// <summary>
        /// Static and never cleared here, so every mesh built through Cached stays referenced for
        /// as long as the class is loaded.
        /// </summary>
        private static readonly Dictionary<string, Mesh> Cache = new();

        /// <summary>The smooth sphere the preview's own stand-ins are drawn from.</summary>
        public static Mesh Sphere => Cached("sphere", () => SphereMesh(20, 28));

        public static Mesh Cached(string key, System.Func<Mesh> make)
        {
            // The mesh == null test uses Unity's destroyed-object equality, so an entry whose Mesh
            // has been destroyed counts as missing: make() runs again and the new mesh replaces
            // the entry.
            if (!Cache.TryGetValue(key, out Mesh mesh) || mesh == null) Cache[key] = mesh = make();

            return mesh;
        }

        public static Transform Part(Transform parent, string name, Mesh mesh, Material material,
                                     Vector3 position, Vector3 scale, Quaternion rotation = default)
        {
            GameObject part = new(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            // default(Quaternion) is all zeros, which is not a valid rotation, so an omitted
            // rotation becomes identity.
            part.transform.localRotation = rotation == default ? Quaternion.identity : rotation;
            part.transform.localScale = scale;

            // Assigning the shared mesh and material makes no per-part copy, so an edit to either
            // shows on every part that uses it.
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;

            return part.transform;
        }

        /// <summary>A unit-diameter sphere with its own smooth normals.</summary>
        private static Mesh SphereMesh(int rings, int segments)
        {
            List<Vector3> vertices = new();
            List<Vector3> normals = new();
            List<Vector2> uvs = new();
            List<int> triangles = new();

            // Rings run pole to pole and segments run round the equator; the seam column and the
            // pole rows are repeated so the UVs can wrap. For (20, 28) that gives 21 × 29 = 609
            // vertices.
            for (int ring = 0; ring <= rings; ring++)
            {
                float v = ring / (float)rings;
                float polar = v * Mathf.PI;

                for (int segment = 0; segment <= segments; segment++)
                {
                    float u = segment / (float)segments;
                    float azimuth = u * Mathf.PI * 2f;
                    Vector3 normal = new(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar),
                                         Mathf.Sin(polar) * Mathf.Sin(azimuth));

                    // A radius of 0.5 gives the unit diameter, and the unit normal doubles as the
                    // direction from the centre.
                    vertices.Add(normal * 0.5f);
                    normals.Add(normal);
                    // Doubling u repeats the texture twice around the sphere.
                    uvs.Add(new Vector2(u * 2f, v));
                }
            }

            for (int ring = 0; ring < rings; ring++)
            {
                for (int segment = 0; segment < segments; segment++)
                {
                    // Vertices are stored row by row with a stride of segments + 1. Each quad
                    // makes two triangles, so (20, 28) gives 1120 triangles.
                    int here = ring * (segments + 1) + segment;
                    int below = here + segments + 1;

                    triangles.AddRange(new[] { here, here + 1, below, here + 1, below + 1, below });
                }
            }

            Mesh mesh = new() { name = "Smooth Sphere" };
            mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateTangents(); mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// The shell surface of the prototype's manta ray: upper and under skin
        /// as their own submeshes, wing centreline along the body's length; the tail
        /// lives in Tail().
        /// </summary>
        public static Mesh RayBody(float span, float length) =>
            Cached($"ray {span} {length}", () => {
                List<Vector3> vertices = new();
                List<Vector2> uvs = new();
                List<int> upper = new();
                List<int> under = new();

                // Side 0 is the upper skin and side 1 the under skin. Each side has its own 19 ×
                // 29 = 551 vertices, so the two skins share no normals where they meet.
                for (int side = 0; side < 2; side++)
                {
                    int first = vertices.Count;

                    for (int row = 0; row <= 18; row++)
                    {
                        for (int column = 0; column <= 28; column++)
                        {
                            // u and v both run from -1 to 1: u across the span and v along the
                            // length.
                            float u = column / 28f * 2f - 1f;
                            float v = row / 18f * 2f - 1f;

                            vertices.Add(Surface(u, v, side == 0));
                            uvs.Add(new Vector2((u + 1f) * 0.5f, (v + 1f) * 0.5f));
                        }
                    }

                    for (int row = 0; row < 18; row++)
                    {
                        for (int column = 0; column < 28; column++)
                        {
                            int i = first + row * 29 + column;
                            int n = i + 28 + 1;

                            // The under skin uses the opposite winding so that its faces point
                            // downward.
                            if (side == 0) upper.AddRange(new[] { i, n, i + 1, i + 1, n, n + 1 });
                            else under.AddRange(new[] { i, i + 1, n, i + 1, n + 1, n });
                        }
                    }
                }

                Mesh mesh = new() { name = "Ray Body" };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uvs);
                mesh.subMeshCount = 2;
                mesh.SetTriangles(upper, 0); mesh.SetTriangles(under, 1);
                mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();

                return mesh;

                Vector3 Surface(float u, float v, bool upper)
                {
                    // Width follows a sine along the length, zero at both ends. Past v = 0.1 it
                    // narrows further: at v = 0.5, sin(0.75π) ≈ 0.707 times (1 - 0.4 × 0.6) = 0.76
                    // gives about 0.54.
                    float sheet = Mathf.Sin(Mathf.Clamp01((v + 1f) * 0.5f) * Mathf.PI) *
                                  (v > 0.1f ? 1f - (v - 0.1f) * 0.6f : 1f);

                    // The 0.05 floor keeps the ends from collapsing to a single point.
                    float x = u * span * 0.5f * Mathf.Max(0.05f, sheet);
                    // Camber sweeps the wingtips back: at |u| = 1, z shifts by 0.3 × length.
                    float camber = Mathf.Pow(Mathf.Abs(u), 2.2f) * length * 0.3f;
                    float z = v * length * 0.5f - camber;
                    float thickness = 0.16f * length * (1f - Mathf.Pow(Mathf.Abs(u), 1.3f)) *
                                      (1f - v * v * 0.8f);

                    // The upper skin sits 55% of the thickness above the centreline and the under
                    // skin 45% below it.
                    float y = upper ? thickness * 0.55f : -thickness * 0.45f;

                    return new Vector3(x, y, z);
                }
            });

        /// <summary>The tail's ribbon: the prototype's own body of it.</summary>
        public static Mesh Tail(float length, float radius, float droop) =>
            Cached($"tail {length} {radius} {droop}", () => {
                // The tail has 11 rings of 7 vertices each (77 in all), and the last vertex of
                // each ring repeats the first for the UV seam.
                const int points = 10, segments = 6;
                List<Vector3> vertices = new();
                List<Vector2> uvs = new();
                List<int> triangles = new();

                for (int i = 0; i <= points; i++)
                {
                    float t = i / (float)points;
                    // The droop grows with t squared, so the tip sits a full droop below the root.
                    Vector3 centre = new(0f, -droop * t * t, -length * t);
                    // The radius tapers to 8% of its root value at the tip.
                    float taper = radius * (1f - t * 0.92f);

                    for (int segment = 0; segment <= segments; segment++)
                    {
                        float angle = segment * Mathf.PI * 2f / segments;
                        vertices.Add(centre + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * taper);
                        // The texture repeats four times along the tail.
                        uvs.Add(new Vector2(segment / (float)segments, t * 4f));
                    }
                }

                for (int i = 0; i < points; i++)
                {
                    for (int segment = 0; segment < segments; segment++)
                    {
                        int here = i * (segments + 1) + segment;
                        int across = here + segments + 1;
                        triangles.AddRange(new[] { here, across, here + 1, here + 1, across, across + 1 });
                    }
                }

                Mesh mesh = new() { name = "Tail" };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
                mesh.RecalculateNormals(); mesh.RecalculateTangents(); mesh.RecalculateBounds();

                return mesh;
            });

    }
}
