using Prinodex.World.Terrain;
using UnityEngine;

namespace Prinodex.World.Isle
{
    /// <summary>
    /// One sheet of a wall (<see cref="WorldWalls"/>): a grid standing on the wall's line and
    /// billowing out of it by the noise of its seed. It is built centred on its own run along
    /// the line, from <c>from</c> for <c>length</c>; the billow and the texture go by where along
    /// the whole wall a point is, so the pieces of one wall meet without a seam.
    /// </summary>
    public static class WallMesh
    {
        /// <param name="height">How tall the sheet stands, centred on its middle.</param>
        /// <param name="bulge">How far the sheet billows out of its line at most, metres.</param>
        /// <param name="tile">How many metres the texture repeats over, and the billow's scale.</param>
        /// <param name="bottom">Where the whole wall's run starts along its line, and <paramref name="top"/>
        /// where it ends (its first and last sheets' ends): the billow comes to nothing there.</param>
        public static Mesh Make(string name, float from, float length, float height, float bulge, int seed,
                                int columns, int rows, float tile, float bottom, float top)
        {
            var noise = new Noise(seed);
            // The billow fades to nothing within fadeOver of either end: the smaller of tile and a
            // quarter of the run, but at least 1 m. With tile 4 over a 10 m wall it is 2.5 m.
            var fadeOver = Mathf.Max(1f, Mathf.Min(tile, (top - bottom) * 0.25f));
            var vertices = new Vector3[(columns + 1) * (rows + 1)];
            var uvs = new Vector2[vertices.Length];
            // columns and rows must be at least 1, since both are divided by here.
            for (var j = 0; j <= rows; j++)
                for (var i = 0; i <= columns; i++)
                {
                    // along is measured on the whole wall, so noise and texture agree where sheets
                    // meet.
                    var along = from + length * i / columns;
                    var y = height * ((float)j / rows - 0.5f);
                    var fade = Mathf.Clamp01(Mathf.Min(along - bottom, top - along) / fadeOver);
                    var billow = noise.Fractal(along / tile * 2f, y / tile * 2f, 0.5f, 3, 0.5f) * bulge * fade;
                    // x is re-centred on this sheet's own run, and the billow goes into z.
                    vertices[j * (columns + 1) + i] = new Vector3(along - from - length * 0.5f, y, billow);
                    uvs[j * (columns + 1) + i] = new Vector2(along / tile, y / tile);
                }

            var triangles = new int[columns * rows * 6];
            var t = 0;
            for (var j = 0; j < rows; j++)
                for (var i = 0; i < columns; i++)
                {
                    // b is the vertex one row above a; each cell makes two triangles.
                    var a = j * (columns + 1) + i;
                    var b = a + columns + 1;
                    triangles[t++] = a; triangles[t++] = b; triangles[t++] = a + 1;
                    triangles[t++] = a + 1; triangles[t++] = b; triangles[t++] = b + 1;
                }

            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
