using System.Collections.Generic;
using Prinodex.World;
using UnityEngine;
using UnityEngine.Rendering;

namespace Prinodex.Creatures
{
    /// <summary>
    /// Builds a little low-poly body out of blobs and boxes, so a creature needs no art assets.
    /// </summary>
    public static class CreatureBodies
    {
        /// <summary>
        /// Keyed by exact colour value, so two colours differing only slightly each get their own
        /// material; entries are never removed.
        /// </summary>
        private static readonly Dictionary<Color, Material> Materials = new();

        /// <summary>A flat-ish matte material for a body; one per colour, shared by every part in it.</summary>
        public static Material MaterialFor(Color colour)
        {
            // A material destroyed elsewhere compares equal to null, so its stale entry is rebuilt
            // rather than handed out.
            if (Materials.TryGetValue(colour, out Material material) && material != null) return material;
            // Only a pipeline whose type name starts with "HD" gets the HDRP shader; any other
            // pipeline, or none, gets URP Lit.
            bool hd = GraphicsSettings.currentRenderPipeline != null
                && GraphicsSettings.currentRenderPipeline.GetType().Name.StartsWith("HD");
            material = new Material(Shader.Find(hd ? "HDRP/Lit" : "Universal Render Pipeline/Lit")) { color = colour };
            // Guarded because not every shader exposes this property; the low value keeps bodies
            // matte.
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.1f);
            Materials[colour] = material;
            return material;
        }

        /// <summary>
        /// One lumpy part: a jittered low-poly blob, scaled into shape.
        /// </summary>
        public static Transform Blob(Transform parent, string name, Vector3 position, Vector3 scale,
            Color colour, int seed, float jitter = 0.15f)
        {
            var mesh = new LowPolyMesh(1);
            // Built at unit size around the origin, with the shape coming from localScale; the
            // same seed always gives the same lumps.
            mesh.Blob(Vector3.zero, Vector3.one, new System.Random(seed), jitter, 0, -1);
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh.ToMesh(name);
            part.AddComponent<MeshRenderer>().sharedMaterial = MaterialFor(colour);
            return part.transform;
        }

        /// <summary>A flat rectangular part.</summary>
        public static Transform Box(Transform parent, string name, Vector3 position, Vector3 scale,
            Color colour, Quaternion rotation = default)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            // Destroy is deferred, so the collider still exists until the end of this frame.
            Object.Destroy(part.GetComponent<Collider>()); // cosmetic only
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            // A default Quaternion is all zeros rather than identity, so it is replaced before
            // use.
            part.transform.localRotation = rotation == default ? Quaternion.identity : rotation;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = MaterialFor(colour);
            return part.transform;
        }
    }
}
