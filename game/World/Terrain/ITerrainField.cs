using UnityEngine;

namespace Prinodex.World.Terrain
{
    /// A density field the terrain is built from: positive inside the rock, negative in the
    /// air, zero on the surface. SurfaceNets meshes it and ChunkStreamer streams it in cells.
    public interface ITerrainField
    {
        /// How many materials a chunk's mesh is split over.
        int SubmeshCount { get; }

        /// The field at count*count*count grid nodes from `origin`, `spacing` apart,
        /// x fastest, then y, then z.
        void Fill(Vector3 origin, float spacing, int count, float[] into);

        /// The surface's outward normal at a point, sampled `h` either side.
        Vector3 Normal(Vector3 p, float h);

        /// The blend of ground layers at a surface point, written to the mesh's colours.
        Color LayerWeights(Vector3 p, Vector3 normal);

        /// Which submesh a face at a point belongs to.
        int Classify(Vector3 centre, Vector3 normal);
    }
}
