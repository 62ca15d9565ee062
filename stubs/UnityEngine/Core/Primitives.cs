// Stand-in for Unity's engine (UnityEngine): GameObject.CreatePrimitive — Unity's built-in shapes as shared meshes
// (unit cube, quad, low-poly sphere), a MeshFilter and MeshRenderer, and the collider Unity gives each shape.
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    internal static partial class Runtime
    {
        static readonly Dictionary<PrimitiveType, Mesh> s_primitiveMeshes = new Dictionary<PrimitiveType, Mesh>();

        static partial void AddPrimitiveParts(GameObject go, PrimitiveType type)
        {
            var mesh = PrimitiveMesh(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
        }

        static Mesh PrimitiveMesh(PrimitiveType type)
        {
            if (s_primitiveMeshes.TryGetValue(type, out var cached)) return cached;
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int i = vertices.Count;
                vertices.AddRange(new[] { a, b, c, d });
                triangles.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 });
            }
            switch (type)
            {
                case PrimitiveType.Quad:
                case PrimitiveType.Plane:
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    if (type == PrimitiveType.Plane) Quad(new Vector3(-h, 0, -h), new Vector3(-h, 0, h), new Vector3(h, 0, h), new Vector3(h, 0, -h));
                    else Quad(new Vector3(-h, -h, 0), new Vector3(-h, h, 0), new Vector3(h, h, 0), new Vector3(h, -h, 0));
                    break;
                case PrimitiveType.Sphere:
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    // Cylinder gets the same rounded, stretched shape as Capsule here, while
                    // Unity's cylinder has flat caps; 8 rings by 12 segments is also far coarser
                    // than Unity's built-in sphere.
                    const int rings = 8, segments = 12;
                    float stretch = type == PrimitiveType.Sphere ? 0f : 0.5f;
                    for (int r = 0; r <= rings; r++)
                        for (int s = 0; s <= segments; s++)
                        {
                            float v = Mathf.PI * r / rings, u = 2f * Mathf.PI * s / segments;
                            float y = Mathf.Cos(v) * 0.5f;
                            vertices.Add(new Vector3(Mathf.Sin(v) * Mathf.Cos(u) * 0.5f, y + (y > 0 ? stretch : y < 0 ? -stretch : 0f), Mathf.Sin(v) * Mathf.Sin(u) * 0.5f));
                        }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < segments; s++)
                        {
                            int a = r * (segments + 1) + s, b = a + segments + 1;
                            triangles.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                        }
                    break;
                default:
                    for (int axis = 0; axis < 3; axis++)
                        for (int sign = -1; sign <= 1; sign += 2)
                        {
                            Vector3 n = default, t = default, bt = default;
                            n[axis] = sign * 0.5f; t[(axis + 1) % 3] = 0.5f; bt[(axis + 2) % 3] = 0.5f * sign;
                            Quad(n - t - bt, n + t - bt, n + t + bt, n - t + bt);
                        }
                    break;
            }
            // No UVs or tangents are set on these meshes, unlike Unity's primitives, which come
            // with UVs.
            var mesh = new Mesh { name = type.ToString() };
            mesh.vertices = vertices.ToArray();
            mesh.triangles = triangles.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            s_primitiveMeshes[type] = mesh;
            return mesh;
        }
    }
}
