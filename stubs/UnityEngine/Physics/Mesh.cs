// Stand-in for Unity's engine (UnityEngine): Mesh (vertex streams, submesh triangles, real RecalculateNormals/
// Bounds/Tangents; nothing is uploaded or drawn), MeshFilter and UnityEngine.Rendering.IndexFormat/MeshTopology.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed partial class Mesh : Object
    {
        static int s_version;
        Vector3[] _vertices = Array.Empty<Vector3>(), _normals = Array.Empty<Vector3>();
        Vector4[] _tangents = Array.Empty<Vector4>();
        Vector2[] _uv = Array.Empty<Vector2>(), _uv2 = Array.Empty<Vector2>(), _uv3 = Array.Empty<Vector2>(), _uv4 = Array.Empty<Vector2>();
        Color[] _colors = Array.Empty<Color>();
        Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();
        int[][] _indices = { Array.Empty<int>() };
        MeshTopology[] _topology = { MeshTopology.Triangles };
        internal int _version = ++s_version;
        internal MeshShape _shape;

        public Mesh() { }

        void Changed() => _version = ++s_version;
        static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();
        static T[] Copy<T>(List<T> a) => a == null ? Array.Empty<T>() : a.ToArray();

        /// <summary>
        /// indexFormat is only stored, and nothing limits vertices or indices by it. Unity reports
        /// an error when a UInt16 mesh gets more vertices than 16-bit indices can address.
        /// </summary>
        public Rendering.IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => _vertices.Length;

        public Vector3[] vertices { get => Copy(_vertices); set { _vertices = Copy(value); Changed(); } }
        public Vector3[] normals { get => Copy(_normals); set => _normals = Copy(value); }
        public Vector2[] uv { get => Copy(_uv); set => _uv = Copy(value); }
        public Color[] colors { get => Copy(_colors); set => _colors = Copy(value); }
        public Matrix4x4[] bindposes { get => Copy(_bindposes); set => _bindposes = Copy(value); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                for (int s = 0; s < _indices.Length; s++) if (_topology[s] == MeshTopology.Triangles) all.AddRange(_indices[s]);
                return all.ToArray();
            }
            set
            {
                // Indices are not checked for range or for coming in threes, unlike Unity, which
                // rejects such an array with an error. Out-of-range triples are skipped later by
                // ForEachTriangle.
                _indices = new[] { Copy(value) };
                _topology = new[] { MeshTopology.Triangles };
                Changed();
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _indices.Length;
            set
            {
                int n = Math.Max(1, value);
                var indices = new int[n][];
                var topology = new MeshTopology[n];
                for (int i = 0; i < n; i++)
                {
                    indices[i] = i < _indices.Length ? _indices[i] : Array.Empty<int>();
                    topology[i] = i < _topology.Length ? _topology[i] : MeshTopology.Triangles;
                }
                _indices = indices; _topology = topology;
                Changed();
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = Copy(inVertices);
        public void SetNormals(List<Vector3> inNormals) => _normals = Copy(inNormals);
        public void SetColors(List<Color> inColors) => _colors = Copy(inColors);
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, Copy(uvs));
        public void SetUVs(int channel, Vector2[] uvs)
        {
            var copy = Copy(uvs);
            // Channels other than 0 to 3 are dropped without notice, while Unity accepts UV
            // channels up to 7.
            if (channel == 0) _uv = copy; else if (channel == 1) _uv2 = copy; else if (channel == 2) _uv3 = copy; else if (channel == 3) _uv4 = copy;
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(Copy(triangles), submesh, true);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds) => SetTriangles(Copy(triangles), submesh, calculateBounds);
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            // A submesh index past the end grows subMeshCount here, where Unity refuses it with an
            // out-of-bounds error.
            if (submesh >= _indices.Length) subMeshCount = submesh + 1;
            var all = (int[][])_indices.Clone();
            var top = (MeshTopology[])_topology.Clone();
            all[submesh] = Copy(indices);
            top[submesh] = topology;
            _indices = all; _topology = top;
            Changed();
            if (calculateBounds) RecalculateBounds();
        }

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, so both overloads clear the same fields. In Unity, false
        /// also drops the vertex attribute layout.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _tangents = Array.Empty<Vector4>();
            _uv = _uv2 = _uv3 = _uv4 = Array.Empty<Vector2>(); _colors = Array.Empty<Color>();
            _indices = new[] { Array.Empty<int>() }; _topology = new[] { MeshTopology.Triangles };
            bounds = default;
            Changed();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 min = _vertices[0], max = min;
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            ForEachTriangle((a, b, c) =>
            {
                var face = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += face; n[b] += face; n[c] += face;
            });
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }

        public void RecalculateTangents()
        {
            int count = _vertices.Length;
            if (_uv.Length != count || _normals.Length != count) { _tangents = new Vector4[count]; return; }
            var tan = new Vector3[count];
            var bit = new Vector3[count];
            ForEachTriangle((a, b, c) =>
            {
                Vector3 e1 = _vertices[b] - _vertices[a], e2 = _vertices[c] - _vertices[a];
                Vector2 d1 = _uv[b] - _uv[a], d2 = _uv[c] - _uv[a];
                float det = d1.x * d2.y - d2.x * d1.y;
                if (Math.Abs(det) < 1e-12f) return;
                float r = 1f / det;
                Vector3 t = (e1 * d2.y - e2 * d1.y) * r, s = (e2 * d1.x - e1 * d2.x) * r;
                tan[a] += t; tan[b] += t; tan[c] += t;
                bit[a] += s; bit[b] += s; bit[c] += s;
            });
            var result = new Vector4[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 n = _normals[i], t = (tan[i] - n * Vector3.Dot(n, tan[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(n, t), bit[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(t.x, t.y, t.z, w);
            }
            _tangents = result;
        }

        void ForEachTriangle(Action<int, int, int> visit)
        {
            for (int s = 0; s < _indices.Length; s++)
            {
                if (_topology[s] != MeshTopology.Triangles) continue;
                var t = _indices[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                    if (t[i] < _vertices.Length && t[i + 1] < _vertices.Length && t[i + 2] < _vertices.Length) visit(t[i], t[i + 1], t[i + 2]);
            }
        }

        public void MarkDynamic() { }

        // The collision view of the mesh (all triangle submeshes), rebuilt when the mesh changes.
        internal MeshShape Shape()
        {
            if (_shape == null || _shape.Version != _version)
                _shape = new MeshShape(_vertices, triangles, _version);
            return _shape;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
