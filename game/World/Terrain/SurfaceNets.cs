using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Prinodex.World.Terrain
{
    /// SurfaceNets isosurface extraction: one vertex per grid cell that
    /// contains the zero crossing, placed at the average of the cell's edge
    /// crossings, and a quad connecting the four cells around each crossing
    /// edge.
    public static class SurfaceNets
    {
        /// <summary>
        /// Each pair is two corners differing in one bit: the first four run along x, then y, then
        /// z.
        /// </summary>
        static readonly int[,] EdgeCorners =
        {
            { 0, 1 }, { 2, 3 }, { 4, 5 }, { 6, 7 },   // along x: y,z = (0,0)(1,0)(0,1)(1,1)
            { 0, 2 }, { 1, 3 }, { 4, 6 }, { 5, 7 },   // along y
            { 0, 4 }, { 1, 5 }, { 2, 6 }, { 3, 7 },   // along z
        };

        public sealed class Data
        {
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Color> Colors = new List<Color>();
            /// One index list per material factor: a chunk spanning grass and rock carries both submeshes
            public readonly List<int>[] Triangles;
            public Data(int submeshes) { Triangles = new List<int>[submeshes]; for (var i = 0; i < submeshes; i++) Triangles[i] = new List<int>(); }
            public bool Empty => Vertices.Count == 0;
        }

        /// Build one chunk of the field. `origin` is the world position of grid
        /// node (0,0,0); node (i,j,k) sits at origin + (i,j,k) * spacing, and
        /// vertices are relative to `origin`. `cells` is the number of cells
        /// along each axis; `overlap` extends the mesh by that many cells on
        /// each side.
        public static Data Build(ITerrainField shape, Vector3 origin, float spacing, int cells, int overlap = 0)
        {
            // Nodes run from lo to cells + overlap + 1, because the quad loop reads one cell
            // before each edge and one node after it. With cells 64 and overlap 1, lo is -2 and
            // count is 68.
            var lo = -1 - overlap; var count = cells + 2 * overlap + 3;
            // Thread-static and only ever grown, so builds on separate pool threads never share a
            // buffer. Only the first count³ entries are read.
            if (_grid == null || _grid.Length < count * count * count) _grid = new float[count * count * count];
            var field = _grid;
            shape.Fill(origin + Vector3.one * (lo * spacing), spacing, count, field);

            var result = new Data(shape.SubmeshCount);
            var anyNeg = false; var anyPos = false;
            // Zero counts as outside. If every node has the same sign there is no surface, and an
            // empty Data comes back.
            for (var i = 0; i < count * count * count && !(anyNeg && anyPos); i++)
            { if (field[i] > 0) anyPos = true; else anyNeg = true; }
            if (!anyNeg || !anyPos) return result;

            var cellCount = count - 1;
            int Index(int i, int j, int k) { return (i - lo) + count * ((j - lo) + count * (k - lo)); }
            int CellIndex(int i, int j, int k) { return (i - lo) + cellCount * ((j - lo) + cellCount * (k - lo)); }
            // Every cell in range is written below, either -1 or an index, so stale entries from
            // an earlier call are never read.
            if (_cellVertex == null || _cellVertex.Length < cellCount * cellCount * cellCount)
                _cellVertex = new int[cellCount * cellCount * cellCount];
            var cellVertex = _cellVertex;
            var solid = new float[8];
            for (var k = lo; k < lo + cellCount; k++)
                for (var j = lo; j < lo + cellCount; j++)
                    for (var i = lo; i < lo + cellCount; i++)
                    {
                        var mask = 0;
                        for (var c = 0; c < 8; c++)
                        {
                            solid[c] = field[Index(i + (c & 1), j + ((c >> 1) & 1), k + ((c >> 2) & 1))];
                            if (solid[c] > 0) mask |= 1 << c;
                        }
                        // A cell with all corners on one side gets no vertex, and -1 makes the
                        // quad loop drop faces that touch it.
                        if (mask == 0 || mask == 255) { cellVertex[CellIndex(i, j, k)] = -1; continue; }

                        // The vertex sits at the average of the cell's edge crossings.
                        var centroid = Vector3.zero;
                        var crossings = 0;
                        for (var e = 0; e < 12; e++)
                        {
                            int ca = EdgeCorners[e, 0], cb = EdgeCorners[e, 1];
                            var a = solid[ca]; var b = solid[cb];
                            if ((a > 0) == (b > 0)) continue;
                            // The two corners differ in sign and at most one is zero, so a - b is
                            // never zero. For example, a = 0.3 and b = -0.1 give 0.75 along the
                            // edge.
                            var param = a / (a - b);
                            centroid += Vector3.Lerp(CornerOffset(ca), CornerOffset(cb), param);
                            crossings++;
                        }
                        // crossings is at least 1 because the mask was mixed. The result is
                        // relative to origin, in world units.
                        var vert = (new Vector3(i, j, k) + centroid / crossings) * spacing;
                        cellVertex[CellIndex(i, j, k)] = result.Vertices.Count;
                        result.Vertices.Add(vert);
                        // The normal is sampled half a node spacing either side.
                        var n = shape.Normal(origin + vert, spacing * 0.5f);
                        result.Normals.Add(n);
                        result.Colors.Add(shape.LayerWeights(origin + vert, n));
                    }

            // Quads from crossing edges between adjacent cells; the winding
            // follows the sign at the edge's start so the surface faces outward.
            void Quad(int a, int b, int c, int d, bool flip)
            {
                // Swapping b and d reverses the winding.
                if (flip) { var t = b; b = d; d = t; }
                var p = (result.Vertices[a] + result.Vertices[b] + result.Vertices[c] + result.Vertices[d]) * 0.25f;
                // The material is picked from the quad's centre and the averaged normals of two
                // opposite corners.
                var list = result.Triangles[shape.Classify(origin + p, (result.Normals[a] + result.Normals[c]).normalized)];
                list.Add(a); list.Add(b); list.Add(c);
                list.Add(a); list.Add(c); list.Add(d);
            }

            // Only edges inside the chunk plus overlap make faces. The cells at lo exist only as
            // neighbours.
            for (var k = -overlap; k < cells + overlap; k++)
                for (var j = -overlap; j < cells + overlap; j++)
                    for (var i = -overlap; i < cells + overlap; i++)
                    {
                        var sign = field[Index(i, j, k)] > 0;
                        if (sign != (field[Index(i + 1, j, k)] > 0))
                        { int a = cellVertex[CellIndex(i, j - 1, k - 1)], b = cellVertex[CellIndex(i, j, k - 1)], c = cellVertex[CellIndex(i, j, k)], d = cellVertex[CellIndex(i, j - 1, k)]; if (a >= 0 && b >= 0 && c >= 0 && d >= 0) Quad(a, b, c, d, !sign); }
                        if (sign != (field[Index(i, j + 1, k)] > 0))
                        { int a = cellVertex[CellIndex(i - 1, j, k - 1)], b = cellVertex[CellIndex(i, j, k - 1)], c = cellVertex[CellIndex(i, j, k)], d = cellVertex[CellIndex(i - 1, j, k)]; if (a >= 0 && b >= 0 && c >= 0 && d >= 0) Quad(a, b, c, d, sign); }
                        if (sign != (field[Index(i, j, k + 1)] > 0))
                        { int a = cellVertex[CellIndex(i - 1, j - 1, k)], b = cellVertex[CellIndex(i, j - 1, k)], c = cellVertex[CellIndex(i, j, k)], d = cellVertex[CellIndex(i - 1, j, k)]; if (a >= 0 && b >= 0 && c >= 0 && d >= 0) Quad(a, b, c, d, !sign); }
                    }
            return result;
        }

        /// Corner c of a cell: bit 0 on x, bit 1 on y, bit 2 on z.
        static Vector3 CornerOffset(int c)
        {
            return new Vector3(c & 1, (c >> 1) & 1, (c >> 2) & 1);
        }

        [ThreadStatic] static float[] _grid;
        [ThreadStatic] static int[] _cellVertex;

        public static Mesh ToMesh(Data data, string name)
        {
            var mesh = new Mesh { name = name };
            // 16-bit indices reach vertex 65535, so larger meshes need 32-bit ones.
            if (data.Vertices.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(data.Vertices);
            mesh.SetNormals(data.Normals);
            mesh.SetColors(data.Colors);
            mesh.subMeshCount = data.Triangles.Length;
            // Per-submesh bounds are skipped and computed once afterwards.
            for (var s = 0; s < data.Triangles.Length; s++) mesh.SetTriangles(data.Triangles[s], s, false);
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
