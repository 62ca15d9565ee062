/*
 * Turns the inspector settings into an island whenever the component is enabled. Generate clears
 * the children it made before, then takes either the low-poly path or the realistic path. Each
 * path seeds a Random from _seed and takes its first draw as the noise offset that HeightAt and
 * the colour noise read. It then builds the ground mesh, which records the edge angles and the
 * top, lip and dirt rings in fields that EdgeAt and the roots read. Further Randoms derived from
 * _seed place trees and rocks, then grass or ground cover. Cover heights come from a raycast
 * against the ground's MeshCollider, so cover is added only after that collider has its mesh.
 */
using System.Collections.Generic;
using Prinodex.World.Terrain;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;
namespace Prinodex.World;
/// <summary>
/// Builds one island under its own GameObject from a seed: ground with grass to
/// the water line, dirt down the face and rock at depth, a bumpy top with a flat
/// middle and a flat pad, plus scattered trees, rocks, bushes and grass. The simple
/// look uses low-poly meshes; the realistic look uses one vertex-coloured surface
/// with scanned props.
/// </summary>
[ExecuteAlways]
public sealed class IslandGenerator :
	MonoBehaviour
{
	/// <summary>
	/// Prefab trees for the realistic look; when this is empty, the realistic path falls back to
	/// the low-poly tree.
	/// </summary>
	[SerializeField]
	private TreeVariant[] _treeVariants = new TreeVariant[0];

	/// <summary>
	/// Scanned rock props; when this is empty, the realistic path places no rocks or ledges at all.
	/// </summary>
	[SerializeField]
	private RockProp[] _rockProps = new RockProp[0];

	/// <summary>
	/// x is the smallest and y the largest scale, picked by one draw per tree.
	/// </summary>
	[Tooltip("Generated trees are scaled to suit a small island.")]
	[SerializeField]
	private Vector2 _treeScale = new(0.5f, 0.75f);

	[SerializeField]
	private int _seed = 1;

	[Header("Shape (metres)")]
	[SerializeField]
	private float _radius = 22f;

	/// <summary>
	/// Values below 8 are raised to 8. The realistic path resamples each span into Subdivide
	/// samples.
	/// </summary>
	[SerializeField]
	private int _outlinePoints = 32;

	/// <summary>
	/// Each control radius is the radius times 1 plus up to this share either way, so 0.12 gives
	/// 0.88 to 1.12 before _minEdge clamps it.
	/// </summary>
	[SerializeField]
	[Range(0f, 0.3f)]
	private float _outlineNoise = 0.12f;

	[Tooltip("The edge never comes closer than this share of the radius (keeps the dock side solid).")]
	[SerializeField]
	[Range(0.5f, 1f)]
	private float _minEdge = 0.9f;

	/// <summary>
	/// At least 2 are used. The realistic look uses SmoothTopRings instead.
	/// </summary>
	[SerializeField]
	private int _topRings = 5;

	[SerializeField]
	private float _hillHeight = 1.4f;

	[Tooltip("Flat ground around the middle, where players spawn.")]
	[SerializeField]
	private float _flatRadius = 8f;

	[Tooltip("A flat area for the shipyard, in local space.")]
	[SerializeField]
	private Vector3 _padCentre = new(12f, 0f, 0f);

	/// <summary>
	/// HeightAt ramps from flat back to full hills over the 5 m beyond this radius. Decoration and
	/// cover keep clear of the pad by their own margins.
	/// </summary>
	[SerializeField]
	private float _padRadius = 7f;

	[SerializeField]
	private float _grassLip = 0.8f;

	[SerializeField]
	private float _dirtBand = 1.8f;

	/// <summary>
	/// The bottom point sits deeper still, at 1.05 (realistic) or 1.08 (low-poly) times this below
	/// the dirt ring.
	/// </summary>
	[SerializeField]
	private float _rockDepth = 26f;

	/// <summary>
	/// At least 2; the last band is replaced by the fan to the bottom point.
	/// </summary>
	[SerializeField]
	private int _rockRings = 6;

	[SerializeField]
	private float _rockJitter = 0.9f;

	[Header("Decoration")]
	[SerializeField]
	private int _trees = 14;

	/// <summary>
	/// Upper bounds: a tree or rock is dropped when TryPlace finds no spot.
	/// </summary>
	[SerializeField]
	private int _rocks = 10;

	[Tooltip("Rock shelves sticking out of the island's sides.")]
	[SerializeField]
	private int _ledges = 7;

	[Tooltip("Grass tufts per square metre of top.")]
	[SerializeField]
	private float _grassDensity = 0.7f;

	[SerializeField]
	private int _bushes = 12;

	[Tooltip("Roots hanging from the dirt band, per edge point.")]
	[SerializeField]
	private float _rootsPerPoint = 2.5f;

	[Header("Materials")]
	[Tooltip("Grass light, grass dark, dirt, rock light, rock mid, rock dark, grass sunlit.")]
	[SerializeField]
	private Material[] _groundMaterials = new Material[7];

	[Tooltip("Trunk, leaves, leaves alternative (leaves use the swaying Foliage shader).")]
	[SerializeField]
	private Material[] _treeMaterials = new Material[3];

	/// <summary>
	/// The low-poly cover is built only when at least 8 are set, in the order of the BladeDark to
	/// BushLeavesLight constants.
	/// </summary>
	[Tooltip(
		"Ground cover (Foliage shader): blade dark, blade light, flower white, flower yellow, flower pink, root, bush leaves, bush leaves light.")]
	[SerializeField]
	private Material[] _coverMaterials = new Material[8];

	[Header("Realistic look (HDRP)")]
	[SerializeField]
	private bool _realistic;

	[Tooltip(
		"Layered terrain material blended by vertex colour (red grass, green earth, rock elsewhere).")]
	[SerializeField]
	private Material _terrainMaterial;

	/// <summary>
	/// One clump mesh, copied many times by AddGrass; without it or its material no grass is made.
	/// </summary>
	[SerializeField]
	private Mesh _grassMesh;

	[SerializeField]
	private Material _grassMaterial;

	/// <summary>
	/// Samples per control span in the realistic outline; 32 points give 128 per ring.
	/// </summary>
	private const int Subdivide = 4;
	private const int SmoothTopRings = 20;
	private const int SmoothRockRings = 18;

	// Ground submeshes, in the order of the ground materials.
	public const int GrassLight = 0;
	public const int GrassDark = 1;
	public const int Dirt = 2;
	public const int RockLight = 3;
	public const int RockMid = 4;
	public const int RockDark = 5;
	public const int GrassSun = 6;

	// Ground cover submeshes, in the order of the cover materials.
	public const int BladeDark = 0;
	public const int BladeLight = 1;
	public const int FlowerWhite = 2;
	public const int FlowerYellow = 3;
	public const int FlowerPink = 4;
	public const int Root = 5;
	public const int BushLeaves = 6;
	public const int BushLeavesLight = 7;

	/// <summary>
	/// Set from the first draw of the ground Random, so each seed gets its own hills and patches.
	/// HeightAt and the shading read it, so it is assigned before any mesh is built.
	/// </summary>
	private float _noiseOffset;
	/// <summary>
	/// Filled by the last build and null until Generate has run. EdgeAt reads the angles and top
	/// ring, and the roots read the lip and dirt rings.
	/// </summary>
	private float[] _angles;
	private Vector3[] _outer;
	private Vector3[] _lip;
	private Vector3[] _dirt;

	/// <summary>
	/// True only in a standalone batch-mode build; there, colliders are still made but renderers
	/// and purely visual meshes are skipped.
	/// </summary>
	private static bool Headless =>
		Application.isBatchMode && !Application.isEditor;

	private void GenerateRealistic()
	{
		// Seeded as in the low-poly path, so a seed gives the same noise offset in both looks.
		Random random = new Random(_seed);
		_noiseOffset = (float)(random.NextDouble()) * 1000f;

		Mesh mesh = BuildSmoothGround(random, out var ledges);
		mesh.hideFlags = HideFlags.DontSave;
		GetOrAdd<MeshFilter>().sharedMesh = mesh;
		GetOrAdd<MeshRenderer>().sharedMaterials = new[] { _terrainMaterial };
		// Must be set before AddGrass, because SurfaceAt raycasts against this collider.
		GetOrAdd<MeshCollider>().sharedMesh = mesh;

		// A separate stream, so the number of draws spent on the ground does not move the trees
		// and rocks.
		Random decoration = new Random(_seed * 7919 + 13);
		for (int i = 0; i < _trees; i++)
		{
			if (TryPlace(decoration, 3f, out var position))
			AddRealisticTree(position, decoration, i);
		}
		for (int i = 0; i < _rocks; i++)
		{
			if (TryPlace(decoration, 2f, out var position))
			AddScannedRock(position, 0.9f + (float)(decoration.NextDouble()) * 1.3f,
				decoration, $"Rock {i}");
		}
		// Ledges reuse the scanned rocks at the spots and sizes BuildSmoothGround returned.
		for (int i = 0; i < ledges.Count; i++)
		AddScannedRock(ledges[i].position, ledges[i].size, decoration, $"Ledge {i}");

		// Grass blades over the top only.
		if (!Headless)
		AddGrass(new Random(_seed * 104729 + 7));
	}

	/// <summary>
	/// The realistic island is one smooth surface: grass (red) over the top to the
	/// water line, earth (green) down the face and rock (black) at depth, closed at
	/// the bottom. Also returns spots for rock shelves along the cliff.
	/// Deterministic per seed.
	/// </summary>
	private Mesh BuildSmoothGround(Random random, out List<(Vector3 position, float size)> ledges)
	{
		// With defaults this gives 32 control radii between 19.8 and 24.64 m (22 times 0.9 to
		// 1.12).
		int points = Mathf.Max(8, _outlinePoints);
		float[] angles = new float[points];
		float[] radii = new float[points];
		for (int i = 0; i < points; i++)
		{
			// Each angle is its even share of the circle plus up to a quarter step either way, so
			// the points keep their order around the circle.
			angles[i] = (i + ((float)random.NextDouble() - 0.5f) * 0.5f) / points * Mathf.PI * 2f;
			radii[i] = _radius * Mathf.Max(
				_minEdge, 1f + ((float)random.NextDouble() * 2f - 1f) * _outlineNoise);
		}

		// Smooth resampling of the outline (Catmull-Rom through the points) so the edge is
		// one clean curve.
		int n = points * Subdivide;
		float[] sampled = new float[n];
		float[] edge = new float[n];
		for (int i = 0; i < n; i++)
		{
			// Sample i falls in span i / Subdivide at t = 0, 0.25, 0.5 or 0.75; for example, i = 6
			// gives span 1 with t = 0.5.
			int span = i / Subdivide;
			float t = (i % Subdivide) / (float)Subdivide;
			float a0 = angles[span];
			// The last span ends at the first angle plus a full turn, so the lerp keeps increasing
			// instead of sweeping back around.
			float a1 = span + 1 < points ? angles[span + 1] : angles[0] + Mathf.PI * 2f;
			sampled[i] = Mathf.Lerp(a0, a1, t);
			// The curve passes through every control radius, but between them it can dip lower, so
			// it is clamped again to the minimum edge.
			edge[i] = Mathf.Max(_radius * _minEdge,
				CatmullRom(radii[(span - 1 + points) % points], radii[span],
					radii[(span + 1) % points], radii[(span + 2) % points], t));
		}

		Vector3 Outer(int i, float fraction, float y) =>
			new Vector3(Mathf.Cos(sampled[i]), 0f, Mathf.Sin(sampled[i])) *
				(edge[i] * fraction) + Vector3.up * y;

		// Vertex 0 is the centre of the top; every ring's triangles are indexed from this list.
		List<Vector3> vertices = new List<Vector3> { new Vector3(0f, HeightAt(0f, 0f), 0f) };
		List<Color> colours = new List<Color> { Grass(Vector3.zero) };
		List<int> rings = new List<int>();

		// Records where each ring starts. Every ring has exactly count vertices, which the
		// triangle loops below rely on.
		void AddRing(int count, System.Func<int, Vector3> position,
			System.Func<Vector3, Color> colour)
		{
			rings.Add(vertices.Count);
			for (int i = 0; i < count; i++)
			{
				Vector3 p = position(i);
				vertices.Add(p);
				colours.Add(colour(p));
			}
		}

		// Smooth grass top, rings out to the edge following the height field.
		for (int ring = 1; ring <= SmoothTopRings; ring++)
		{
			// Rings sit at 1/20 to 20/20 of the edge radius, so the last one is the edge itself.
			float fraction = ring / (float)SmoothTopRings;
			AddRing(n, i =>
			{
				Vector3 p = Outer(i, fraction, 0f);
				p.y = HeightAt(p.x, p.z);
				return p;
			}, Grass);
		}

		Vector3[] outer = new Vector3[n];
		for (int i = 0; i < n; i++)
		outer[i] = vertices[rings[^1] + i];

		// Grass rim, curling slightly outward and down to the water line.
		AddRing(n, i =>
		{
			// The first rim ring is 1 % further out and 40 % of the lip drop lower, still pure
			// grass; the second is 1.8 % out at the full drop and already blends toward earth.
			Vector3 o = outer[i];
			return new Vector3(o.x * 1.01f, o.y - _grassLip * 0.4f, o.z * 1.01f);
		}, _ => new Color(1f, 0f, 0f, 1f));

		AddRing(n, i =>
		{
			Vector3 o = outer[i];
			return new Vector3(o.x * 1.018f, o.y - _grassLip, o.z * 1.018f);
		}, _ => new Color(0.3f, 0.7f, 0f, 1f));

		// Water-line lip, the grass stratum's bottom edge.
		Vector3[] lip = new Vector3[n];
		// lip holds the ring just added, the bottom of the grass rim.
		for (int i = 0; i < n; i++)
		lip[i] = vertices[rings[^1] + i];

		// The earth rings tuck inward to 99 % and then 96 % while dropping half and then all of
		// the dirt band; green marks earth for the terrain material.
		AddRing(n, i =>
		{
			Vector3 l = lip[i];
			return new Vector3(l.x * 0.99f, l.y - _dirtBand * 0.5f, l.z * 0.99f);
		}, _ => new Color(0f, 1f, 0f, 1f));
		AddRing(n, i =>
		{
			Vector3 l = lip[i];
			return new Vector3(l.x * 0.96f, l.y - _dirtBand, l.z * 0.96f);
		}, _ => new Color(0f, 0.6f, 0f, 1f));

		// Dirt band, the earth stratum's bottom edge.
		Vector3[] dirt = new Vector3[n];
		// The lower earth ring, from which the rock rings and ledge spots are measured.
		for (int i = 0; i < n; i++)
		dirt[i] = vertices[rings[^1] + i];

		// Rock: rings narrowing down toward the bottom, roughened by noise.
		for (int r = 1; r <= SmoothRockRings; r++)
		{
			// t runs from 1/19 to 18/19 and never reaches 1, so no ring shrinks to a point. With a
			// depth of 26 the last ring sits about 24.4 m below the dirt ring and the bottom
			// vertex 27.3 m below it.
			float t = r / (float)(SmoothRockRings + 1);
			AddRing(n, i =>
			{
				// Noise along the angle makes each ring's width about 0.97 of the curve, give or
				// take 0.15; a second noise moves heights by up to _rockJitter either way.
				float jag = Mathf.PerlinNoise(
					sampled[i] * 2.2f + _noiseOffset, t * 3.5f) - 0.5f;
				float scale = Mathf.Pow(1f - t, 0.75f) * (0.97f + jag * 0.3f);
				Vector3 p = dirt[i];
				return new Vector3(p.x * scale,
					p.y - _rockDepth * Mathf.Pow(t, 1.15f) +
						(Mathf.PerlinNoise(sampled[i] * 3.1f,
								t * 5f + _noiseOffset) - 0.5f) * _rockJitter * 2f,
					p.z * scale);
			}, _ => new Color(0f, 0f, 0f, 1f));
		}

		// end indexes the single bottom vertex, placed within a metre of the axis.
		int end = vertices.Count;
		vertices.Add(new Vector3((float)random.NextDouble() * 2f - 1f,
			dirt[0].y - _rockDepth * 1.05f, (float)random.NextDouble() * 2f - 1f));
		colours.Add(new Color(0f, 0f, 0f, 1f));

		List<int> triangles = new List<int>();
		// Fan from the centre to the first ring. The bands and the bottom fan use the same
		// winding, so the recalculated normals all face out of the solid.
		for (int i = 0; i < n; i++)
		{
			triangles.AddRange(new[]
			{
				0, rings[0] + (i + 1) % n, rings[0] + i
			});
		}
		// Each pair of neighbouring rings becomes n quads of two triangles; % n makes the last
		// quad wrap around to the first vertex.
		for (int ring = 0; ring < rings.Count - 1; ring++)
		{
			for (int i = 0; i < n; i++)
			{
				int a = rings[ring] + i, b = rings[ring] + (i + 1) % n;
				int c = rings[ring + 1] + (i + 1) % n, d = rings[ring + 1] + i;
				triangles.AddRange(new[] { a, b, c, a, c, d });
			}
		}
		// Closed at the bottom with a fan to the lowest point.
		int last = rings[^1];
		for (int i = 0; i < n; i++)
		triangles.AddRange(new[] { last + i, last + (i + 1) % n, end });

		// Shared with EdgeAt and the ground-cover roots.
		_angles = sampled;
		_outer = outer;
		_lip = lip;
		_dirt = dirt;

		// Rock shelves: spots just inside the cliff below the dirt band, sized so
		// only part of each rock sticks out.
		ledges = new List<(Vector3, float)>();
		// Lift runs from 1.5 to 1.5 + min(8, 0.3 × depth), up to 9.3 m for a depth of 26. Radius
		// runs from 2.2 to 4.2 m.
		for (int i = 0; i < _ledges; i++)
		{
			int index = random.Next(n);
			Vector3 radial = new Vector3(dirt[index].x, 0f, dirt[index].z).normalized;
			float lift = 1.5f + (float)random.NextDouble() * Mathf.Min(8f, _rockDepth * 0.3f);
			float radius = 2.2f + (float)random.NextDouble() * 2f;
			// The spot is pulled in to 0.9 less 1.2 % per metre of lift (0.882 at a lift of 1.5),
			// pushed out a quarter of the radius and dropped a further 0.3 of it, so most of the
			// rock stays inside the cliff.
			Vector3 position = new Vector3(dirt[index].x, 0f, dirt[index].z) *
					(0.9f - lift * 0.012f) +
				radial * (radius * 0.25f) +
				Vector3.up * (dirt[index].y - lift - radius * 0.3f);
			ledges.Add((position, radius));
		}

		Mesh result = new Mesh { name = $"Island {_seed} (realistic)" };
		// 16-bit indices reach only 65535 vertices. With defaults there are 1 + 42 × 128 + 1 =
		// 5378 vertices, so 16-bit indices suffice.
		if (vertices.Count > 65000) result.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
		result.SetVertices(vertices);
		result.SetColors(colours);
		result.SetTriangles(triangles, 0);
		result.RecalculateNormals();
		result.RecalculateBounds();
		return result;
	}

	/// <summary>
	/// Top colour: red = grass, with noise patches raising green.
	/// </summary>
	private Color Grass(Vector3 p)
	{
		// Red is always 1. Green is 0 up to noise 0.62 and rises to its cap of 0.8 at noise 0.87;
		// for example, noise 0.745 gives 0.4.
		float noise = Mathf.PerlinNoise(p.x * 0.11f + _noiseOffset * 5f,
			p.z * 0.11f + 31f);
		float r = Mathf.Clamp01((noise - 0.62f) * 4f) * 0.8f;
		return new Color(1f, r, 0f, 1f);
	}

	/// <summary>
	/// Uniform Catmull-Rom segment from p1 (t = 0) to p2 (t = 1), shaped by the neighbours p0 and
	/// p3.
	/// </summary>
	private static float CatmullRom(float p0, float p1, float p2, float p3, float t) =>
		0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t * t +
			(-p0 + 3f * p1 - 3f * p2 + p3) * t * t * t);

	private void AddRealisticTree(Vector3 position, Random random, int index)
	{
		// The fallback keeps drawing from the same Random.
		if (_treeVariants == null || _treeVariants.Length == 0)
		{
			AddTree(position, random, index);
			return;
		}
		TreeVariant variant = _treeVariants[random.Next(_treeVariants.Length)];
		float scale = Mathf.Lerp(_treeScale.x, _treeScale.y, (float)random.NextDouble());
		GameObject tree = new GameObject($"Tree {index}")
		{
			hideFlags = HideFlags.DontSave,
			layer = gameObject.layer
		};
		tree.transform.SetParent(transform, false);
		tree.transform.localPosition = position + Vector3.down * 0.3f;
		tree.transform.localRotation =
			Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
		tree.transform.localScale = Vector3.one * scale;
		// In a headless build only the collider is added, so physics there still matches the
		// rendered island.
		if (!Headless)
		{
			tree.AddComponent<MeshFilter>().sharedMesh = variant.Mesh;
			tree.AddComponent<MeshRenderer>().sharedMaterials =
				new[] { variant.Bark, variant.Leaves };
		}
		// Fixed in the tree's local space and scaled with it: before scaling, the capsule spans
		// from 0.2 m below the pivot to 6.8 m above it.
		CapsuleCollider capsule = tree.AddComponent<CapsuleCollider>();
		capsule.radius = 0.45f;
		capsule.height = 7f;
		capsule.center = new Vector3(0f, 3.3f, 0f);
	}

	private void AddScannedRock(Vector3 position, float size, Random random, string name)
	{
		// Returns before any draw is made.
		if (_rockProps == null || _rockProps.Length == 0) return;
		// Props not marked Mossy are preferred; if every prop is mossy, the whole set is used.
		RockProp[] rocks = System.Array.FindAll(_rockProps, r => !r.Mossy);
		if (rocks.Length == 0) rocks = _rockProps;
		RockProp rock = rocks[random.Next(rocks.Length)];
		// A prop's base sits at its own pivot, not where its mesh begins, so shift
		// down by the scaled amount measured at import before sinking into the dirt.
		float scale = size / Mathf.Max(0.001f, rock.Size);
		// The scale makes the prop's measured Size equal size, guarded against zero. For example,
		// size 2, Size 4 and Base 0.6 give scale 0.5 and a drop of 0.3 + 0.4 = 0.7 m.
		GameObject body = new GameObject(name)
		{
			hideFlags = HideFlags.DontSave,
			layer = gameObject.layer
		};
		body.transform.SetParent(transform, false);
		body.transform.localPosition = position +
			Vector3.down * (rock.Base * scale + size * 0.2f);
		// Tilts up to 7° either way on x and z, with any heading on y.
		body.transform.localRotation = Quaternion.Euler(
			((float)random.NextDouble() - 0.5f) * 14f,
			(float)random.NextDouble() * 360f,
			((float)random.NextDouble() - 0.5f) * 14f);
		body.transform.localScale = Vector3.one * scale;
		if (!Headless)
		{
			body.AddComponent<MeshFilter>().sharedMesh = rock.Mesh;
			body.AddComponent<MeshRenderer>().sharedMaterial = rock.Material;
		}
		MeshCollider collider = body.AddComponent<MeshCollider>();
		collider.sharedMesh = rock.Mesh;
		collider.convex = true;
	}

	private void AddGrass(Random random)
	{
		if (_grassMesh == null || _grassMaterial == null) return;
		Vector3[] vertices = _grassMesh.vertices;
		Vector2[] uvs = _grassMesh.uv;
		Vector3[] normals = _grassMesh.normals;
		Color[] colours = _grassMesh.colors;
		int[] triangles = _grassMesh.triangles;

		List<Vector3> outVertices = new List<Vector3>();
		List<Vector2> outUvs = new List<Vector2>();
		List<Vector3> outNormals = new List<Vector3>();
		List<Color> outColours = new List<Color>();
		List<int> outTriangles = new List<int>();

		// With defaults the reach is 22 × 0.9 × 0.92 ≈ 18.2 m, giving about 1147 candidate clumps
		// (π × 18.2² × 1.1) before rejections.
		float maxRadius = _radius * _minEdge * 0.92f;
		int density = Mathf.RoundToInt(Mathf.PI * maxRadius * maxRadius * 1.1f);
		for (int i = 0; i < density; i++)
		{
			float angle = (float)random.NextDouble() * Mathf.PI * 2f;
			// The square root spreads spots evenly over the disc's area instead of crowding them
			// toward the middle.
			float distance = Mathf.Sqrt((float)random.NextDouble()) * maxRadius;
			Vector3 spot = new Vector3(Mathf.Cos(angle) * distance, 0f,
				Mathf.Sin(angle) * distance);
			// Keeps clear of the pad plus 1 m, and of the strip beyond the flat middle within 2.6
			// m of the +X axis.
			if (Vector3.Distance(spot, new Vector3(_padCentre.x, 0f, _padCentre.z)) <
				_padRadius + 1f) continue;
			if (spot.x > 0f && Mathf.Abs(spot.z) < 2.6f && distance > _flatRadius) continue;
			// Green above 0.5, which is grass noise over about 0.78, marks earthy patches that get
			// no blades.
			float noise = Grass(spot).g;
			if (noise > 0.5f) continue;
			// The collider gives the triangulated surface, which lies between ring vertices and
			// can differ from HeightAt. The clump is then set 4 cm lower.
			spot.y = SurfaceAt(spot.x, spot.z) - 0.04f;
			Quaternion rotation =
				Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
			float scale = 0.7f + (float)random.NextDouble() * 0.6f;
			// Each clump appends a full rotated and scaled copy of the source mesh, with its
			// indices shifted past the vertices already added.
			int offset = outVertices.Count;
			for (int v = 0; v < vertices.Length; v++)
			{
				outVertices.Add(spot + rotation * (vertices[v] * scale));
				outUvs.Add(uvs[v]);
				outNormals.Add(normals[v]);
				// Source meshes without vertex colours get white.
				outColours.Add(v < colours.Length ? colours[v] : Color.white);
			}
			foreach (int index in triangles)
				outTriangles.Add(offset + index);
		}

		Mesh blades = new Mesh
		{
			name = "Island Grass",
			hideFlags = HideFlags.DontSave
		};
		// Many copies of the clump can pass 65000 vertices, and then 32-bit indices are used.
		if (outVertices.Count > 65000) blades.indexFormat =
			UnityEngine.Rendering.IndexFormat.UInt32;
		blades.SetVertices(outVertices);
		blades.SetUVs(0, outUvs);
		blades.SetNormals(outNormals);
		blades.SetColors(outColours);
		blades.SetTriangles(outTriangles, 0);
		blades.RecalculateTangents();
		blades.RecalculateBounds();

		GameObject grass = MakeChild("Grass", Vector3.zero, blades,
			new[] { _grassMaterial });
		grass.GetComponent<MeshRenderer>().shadowCastingMode =
			UnityEngine.Rendering.ShadowCastingMode.Off;
	}

	/// <summary>
	/// With ExecuteAlways this also runs in the editor, so the island is rebuilt each time the
	/// component is enabled.
	/// </summary>
	private void OnEnable() => Generate();

	/// <summary>
	/// Wipes the previous generation and builds a new island from the inspector
	/// settings. Safe to call repeatedly; the same seed gives the same island.
	/// </summary>
	public void Generate()
	{
		// Runs backwards, because DestroyImmediate removes a child at once and shifts the later
		// indices. Only DontSave children, the ones generation makes, are removed; other children
		// stay.
		for (int i = transform.childCount - 1; i >= 0; i--)
		{
			GameObject child = transform.GetChild(i).gameObject;
			if ((child.hideFlags & HideFlags.DontSave) != 0)
				DestroyQuietly(child);
		}

		if (_realistic)
		{
			GenerateRealistic();
			return;
		}

		Random random = new Random(_seed);
		_noiseOffset = (float)(random.NextDouble()) * 1000f;

		// BuildGround draws from this Random after the noise offset, so the outline, rock jitter
		// and ledges depend on the order of those draws.
		Mesh mesh = BuildGround(random);
		mesh.hideFlags = HideFlags.DontSave;
		GetOrAdd<MeshFilter>().sharedMesh = mesh;
		// The ground's submesh indices are the GrassLight to GrassSun constants, so these
		// materials line up by position.
		GetOrAdd<MeshRenderer>().sharedMaterials = _groundMaterials;
		GetOrAdd<MeshCollider>().sharedMesh = mesh;

		Random decoration = new Random(_seed * 7919 + 13);
		for (int i = 0; i < _trees; i++)
		{
			if (TryPlace(decoration, 3f, out var position))
			AddTree(position, decoration, i);
		}
		for (int i = 0; i < _rocks; i++)
		{
			if (TryPlace(decoration, 2f, out var position))
			AddRock(position, decoration, i);
		}
		// Ground cover is only visual, so it is skipped in a headless build.
		if (Application.isBatchMode && !Application.isEditor) return;
		// The cover uses submesh indices up to 7, hence the check for eight materials.
		if (_coverMaterials != null && _coverMaterials.Length >= 8)
			AddGroundCover(new Random(_seed * 104729 + 7));
	}

	/// <summary>
	/// World position of the island's outer edge in the given compass direction
	/// (degrees, 0 = +X), used to line up the dock with the edge.
	/// </summary>
	public Vector3 EdgeAt(float degrees)
	{
		// Linear search for the sample with the nearest angle. DeltaAngle wraps, so 359° and 1°
		// count as 2° apart.
		int best = 0;
		float bestDiff = float.MaxValue;
		for (int i = 0; i < _angles.Length; i++)
		{
			float diff = Mathf.Abs(Mathf.DeltaAngle(_angles[i] * Mathf.Rad2Deg,
				degrees));
			if (diff < bestDiff)
			{
				bestDiff = diff;
				best = i;
			}
		}
		// The top-edge vertex at that sample, height included.
		return _outer[best];
	}

	/// <summary>
	/// Height of the island surface above (x, z), in local space. The top is flat
	/// around the middle and around the pad, with gentle hills between, lowered
	/// toward the edge.
	/// </summary>
	public float HeightAt(float x, float z)
	{
		// At the origin flatten is 0, so the centre is exactly 0 high. With defaults it eases up
		// to 1 between 8 and 14 m out.
		float distance = new Vector2(x, z).magnitude;
		float flatten = Smooth(_flatRadius, _flatRadius + 6f, distance);
		// 0 within _padRadius of the pad centre, 1 from 5 m beyond that.
		float valley = Smooth(_padRadius, _padRadius + 5f,
			Vector2.Distance(new Vector2(x, z), new Vector2(_padCentre.x, _padCentre.z)));
		// Near the edge the hills shrink: the factor falls from 1 at 0.8 of the radius (17.6 m
		// with defaults) to 0.4 at the radius.
		float shape = flatten * valley * (1f - 0.6f * Smooth(_radius * 0.8f, _radius,
			distance));
		// Two noise octaves, the second at 0.4 weight, span roughly -1.4 to 1.4. The -0.3 floor
		// keeps dips shallow while hills keep their full height.
		float bumps = Mathf.PerlinNoise(x * 0.07f + _noiseOffset, z * 0.07f + _noiseOffset) *
				2f - 1f +
			0.4f * (Mathf.PerlinNoise(x * 0.19f + _noiseOffset * 2f, z * 0.19f) * 2f - 1f);
		return Mathf.Max(bumps, -0.3f) * _hillHeight * shape;
	}

	private Mesh BuildGround(Random random)
	{
		LowPolyMesh builder = new LowPolyMesh(7);
		int n = Mathf.Max(8, _outlinePoints);
		float[] angles = new float[n];
		float[] edge = new float[n];
		for (int i = 0; i < n; i++)
		{
			// Same outline rule as the realistic path but without resampling: each point is a
			// corner of every ring.
			angles[i] = (i + ((float)random.NextDouble() - 0.5f) * 0.5f) / n * Mathf.PI * 2f;
			edge[i] = _radius * Mathf.Max(_minEdge,
				1f + ((float)random.NextDouble() * 2f - 1f) * _outlineNoise);
		}

		// i % n lets index n stand for the first point again.
		Vector3 Ring(int i, float fraction, float y)
		{
			float angle = angles[i % n];
			return new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) *
					(edge[i % n] * fraction) +
				Vector3.up * y;
		}

		// --- Grass cap: concentric rings over the plateau and out to the edge.
		int rings = Mathf.Max(2, _topRings);
		Vector3[][] topRing = new Vector3[rings + 1][];
		// The centre is the origin, which fits HeightAt(0, 0) = 0 at the flat middle.
		topRing[0] = new[] { Vector3.zero };
		for (int ring = 1; ring <= rings; ring++)
		{
			topRing[ring] = new Vector3[n];
			for (int i = 0; i < n; i++)
			{
				Vector3 point = Ring(i, ring / (float)rings, 0f);
				point.y = HeightAt(point.x, point.z);
				topRing[ring][i] = point;
			}
		}
		for (int i = 0; i < n; i++)
		{
			Vector3 a = topRing[1][i], b = topRing[1][(i + 1) % n];
			// The fan's third vertex is zero, so a + b is the full vertex sum and GrassShade's
			// division by 3 still gives the centroid.
			builder.Triangle(Vector3.zero, a, b, GrassShade(a + b), Vector3.up);
		}
		for (int ring = 1; ring < rings; ring++)
		{
			for (int i = 0; i < n; i++)
			{
				Vector3 a = topRing[ring][i], b = topRing[ring][(i + 1) % n];
				Vector3 c = topRing[ring + 1][(i + 1) % n], d = topRing[ring + 1][i];
				builder.Triangle(a, b, c, GrassShade(a + b + c), Vector3.up);
				builder.Triangle(a, c, d, GrassShade(a + c + d), Vector3.up);
			}
		}
		Vector3[] outer = topRing[rings];

		// --- Grass lip pushed slightly out, then the dirt band pulled inward.
		Vector3[] upper = new Vector3[n], dirtRing = new Vector3[n];
		Vector3 drop = Vector3.down * _grassLip;
		for (int i = 0; i < n; i++)
		{
			Vector3 flat = new Vector3(outer[i].x, 0f, outer[i].z);
			// The lip is 1.5 % further out and _grassLip lower; the dirt ring is 3 % inward and
			// _dirtBand below the lip.
			upper[i] = new Vector3(flat.x * 1.015f, outer[i].y, flat.z * 1.015f) + drop;
			dirtRing[i] = new Vector3(flat.x * 0.97f, upper[i].y - _dirtBand,
				flat.z * 0.97f);
		}
		Band(builder, outer, upper, GrassDark);
		Band(builder, upper, dirtRing, Dirt);

		_angles = angles;
		_outer = outer;
		_lip = upper;
		_dirt = dirtRing;

		// --- Rock: jittered rings pulled toward the middle, shaded lighter to
		// darker with depth, closed by a fan to a point below the last ring.
		Vector3[] top = dirtRing;
		{
			// With 6 bands t runs 1/6 to 1: 1/6 and 1/3 are light (0.333 < 0.34), 1/2 and 2/3 mid,
			// and 5/6 and the bottom fan dark.
			int banding = Mathf.Max(2, _rockRings);
			for (int b = 1; b <= banding; b++)
			{
				float t = b / (float)banding;
				Vector3[] next = new Vector3[n];
				for (int i = 0; i < n; i++)
				{
					// Each vertex shrinks toward the axis by (1 - t)^0.75 times 0.86 to 1.08. It
					// then shifts up to _rockJitter on x and z and drops by the depth curve, plus
					// or minus half the jitter.
					float scale = Mathf.Pow(1f - t, 0.75f) * (0.86f +
						(float)random.NextDouble() * 0.22f);
					Vector3 p = new Vector3(dirtRing[i].x * scale, 0f,
						dirtRing[i].z * scale);
					p += new Vector3((float)random.NextDouble() - 0.5f, 0f,
						(float)random.NextDouble() - 0.5f) * (_rockJitter * 2f);
					p.y = dirtRing[i].y - _rockDepth * Mathf.Pow(t, 1.15f) +
						((float)random.NextDouble() - 0.5f) * _rockJitter;
					next[i] = p;
				}
				int shade = t < 0.34f ? RockLight : t < 0.7f ? RockMid : RockDark;
				// At t = 1 the scale is 0, so the last step draws no band; a fan from the previous
				// ring closes the hull at floor.
				if (b < banding)
				{
					Band(builder, top, next, shade);
					top = next;
				}
				else
				{
					// The floor point lies 1.08 × depth below the first dirt vertex, within a
					// metre of the axis.
					Vector3 floor = new Vector3((float)random.NextDouble() * 2f - 1f,
						dirtRing[0].y - _rockDepth * 1.08f, (float)random.NextDouble() * 2f - 1f);
					for (int i = 0; i < n; i++)
						builder.Triangle(top[i], top[(i + 1) % n], floor, shade,
							((top[i] + top[(i + 1) % n]) * 0.5f - floor).normalized + Vector3.down);
				}
			}
		}

		// --- Ledges: flattened rock blobs clinging to the side below the dirt band.
		for (int l = 0; l < _ledges; l++)
		{
			// Same lift rule as the realistic ledges, with smaller radii (1.6 to 3.4 m), a 0.93
			// pull-in and no extra drop.
			int index = random.Next(n);
			Vector3 radial = new Vector3(dirtRing[index].x, 0f, dirtRing[index].z).normalized;
			float lift = 1.5f + (float)random.NextDouble() * Mathf.Min(8f, _rockDepth * 0.3f);
			float radius = 1.6f + (float)random.NextDouble() * 1.8f;
			Vector3 center = new Vector3(dirtRing[index].x, 0f, dirtRing[index].z) *
					(0.93f - lift * 0.012f) +
				radial * (radius * 0.3f) +
				Vector3.up * (dirtRing[index].y - lift);

			// Squashed to half the radius in height and 1.2 times it across, making a shelf rather
			// than a boulder.
			builder.Blob(center, new Vector3(radius * 1.2f, radius * 0.5f, radius * 1.2f),
				random, 0.18f, RockLight, RockMid);
		}

		return builder.ToMesh($"Island {_seed}");
	}

	private void Band(LowPolyMesh mesh, Vector3[] upper, Vector3[] lower, int submesh)
	{
		int n = upper.Length;
		for (int i = 0; i < n; i++)
		{
			Vector3 a = upper[i], b = upper[(i + 1) % n];
			Vector3 c = lower[(i + 1) % n], d = lower[i];
			Vector3 sum = a + b + c + d;
			// Normal hint: outward through the quad's centre, tilted down by 0.2.
			Vector3 radial = new Vector3(sum.x * 0.25f, 0f, sum.z * 0.25f).normalized +
				Vector3.down * 0.2f;
			mesh.Quad(a, b, c, d, submesh, radial);
		}
	}

	/// <summary>Grass shade for a cap triangle, patchy via low-frequency noise.</summary>
	private int GrassShade(Vector3 sum)
	{
		// For example, noise 0.6 gives GrassDark, 0.4 gives GrassLight and 0.3 gives GrassSun.
		Vector3 point = sum / 3f;
		float noise = Mathf.PerlinNoise(point.x * 0.12f + _noiseOffset * 3f,
			point.z * 0.12f);
		return noise > 0.58f ? GrassDark : noise < 0.36f ? GrassSun : GrassLight;
	}

	private bool TryPlace(Random random, float clearance, out Vector3 position)
	{
		// After 30 failed tries the caller skips the item.
		for (int attempt = 0; attempt < 30; attempt++)
		{
			float angle = (float)random.NextDouble() * Mathf.PI * 2f;
			// Candidates lie between 1 m inside the flat radius and 0.8 of the radius (7 to 17.6 m
			// with defaults); any closer than 6.5 m are rejected.
			float distance = Mathf.Lerp(_flatRadius - 1f, _radius * 0.8f,
				(float)random.NextDouble());
			Vector3 spot = new Vector3(Mathf.Cos(angle) * distance, 0f,
				Mathf.Sin(angle) * distance);
			if (distance < 6.5f) continue;
			// clearance widens both exclusions. Trees pass 3, so with defaults they stay 10 m from
			// the pad centre and, on the +X side, 6 m from the axis.
			if (Vector3.Distance(spot, new Vector3(_padCentre.x, 0f, _padCentre.z)) <
				_padRadius + clearance) continue;
			if (spot.x > 0f && Mathf.Abs(spot.z) < 3f + clearance) continue;
			// Height comes from HeightAt, not from the collider.
			spot.y = HeightAt(spot.x, spot.z);
			position = spot;
			return true;
		}
		position = default;
		return false;
	}

	private void AddTree(Vector3 position, Random random, int index)
	{
		// Submesh 0 is the trunk; 1 and 2 are the two leaf materials, in _treeMaterials order.
		LowPolyMesh mesh = new LowPolyMesh(3);
		float height = 1.6f + (float)random.NextDouble() * 1.4f;
		float width = 0.22f + (float)random.NextDouble() * 0.10f;

		// Trunk: a slim six-sided prism, sinking into the dirt.
		const int sides = 6;
		// Six quads rise from 0.4 m below the pivot to exactly height: a × 0.75 takes 0.3 off the
		// added height + 0.3. The top is 75 % as wide.
		for (int i = 0; i < sides; i++)
		{
			float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
			Vector3 a = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * width +
				Vector3.down * 0.4f;
			Vector3 b = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * width +
				Vector3.down * 0.4f;
			Vector3 c = a * 0.75f + Vector3.up * (height + 0.3f);
			Vector3 d = b * 0.75f + Vector3.up * (height + 0.3f);
			mesh.Quad(a, b, d, c, 0, (a + b).normalized);
		}
		// Weight is 0 at 80 % of the trunk height and grows by 1 per 3 m above that. It is
		// assigned after the trunk quads and before the canopy blobs.
		mesh.SwayWeight = p => (p.y - height * 0.8f) / 3f;

		// Canopy: overlapping blobs over the trunk top, swaying gently.
		int blobs = 2 + random.Next(2);
		// Two or three blobs, each 0.9 m higher and 0.2 m smaller in radius than the one before,
		// starting 0.6 m above the trunk top.
		for (int i = 0; i < blobs; i++)
		{
			float radius = 1.1f + (float)random.NextDouble() * 0.7f - i * 0.2f;
			Vector3 center = new Vector3(((float)random.NextDouble() - 0.5f) * 0.8f,
				height + 0.6f + i * 0.9f, ((float)random.NextDouble() - 0.5f) * 0.8f);
			mesh.Blob(center, new Vector3(radius, radius * 0.85f, radius),
				random, 0.22f, 1, 2);
		}

		GameObject tree = MakeChild($"Tree {index}", position, mesh.ToMesh("Tree"),
			_treeMaterials);
		tree.transform.localRotation =
			Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
		// Covers the trunk only, from 0.4 m below the pivot up to height, 5 cm wider than the
		// trunk.
		CapsuleCollider capsule = tree.AddComponent<CapsuleCollider>();
		capsule.radius = width + 0.05f;
		capsule.height = height + 0.4f;
		capsule.center = new Vector3(0f, height * 0.5f - 0.2f, 0f);
	}

	private void AddRock(Vector3 position, Random random, int index)
	{
		LowPolyMesh mesh = new LowPolyMesh(2);
		// Size is 0.6 to 1.5 m. The blob centre is raised 0.3 × size with a half-height of 0.8 ×
		// size, so its lowest half-size lies below the pivot.
		float size = 0.6f + (float)random.NextDouble() * 0.9f;
		mesh.Blob(Vector3.up * (size * 0.3f), new Vector3(size * 1.2f, size * 0.8f, size),
			random, 0.25f, 0, 1);
		Material[] materials =
			{ _groundMaterials[RockLight], _groundMaterials[RockMid] };
		GameObject rock = MakeChild($"Rock {index}", position, mesh.ToMesh("Rock"), materials);
		rock.transform.localRotation =
			Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
		// A convex collider made from the rock's own mesh.
		MeshCollider collider = rock.AddComponent<MeshCollider>();
		collider.sharedMesh = rock.GetComponent<MeshFilter>().sharedMesh;
		collider.convex = true;
	}

	/// <summary>
	/// Ground cover as one mesh over the Foliage-shader materials: grass tufts,
	/// flowers in noise patches, low bushes, and roots hanging from the dirt band.
	/// </summary>
	private void AddGroundCover(Random random)
	{
		LowPolyMesh mesh = new LowPolyMesh(8);
		float maxRadius = _radius * _minEdge * 0.9f;

		// Keeps cover off the pad and off the strip along +X toward the dock.
		bool Clear(Vector3 p, float margin)
		{
			// margin widens both rules; bushes pass 1.
			if (Vector3.Distance(p, new Vector3(_padCentre.x, 0f, _padCentre.z)) <
				_padRadius + 1f + margin) return false;
			if (p.x > 0f && Mathf.Abs(p.z) < 2.6f + margin &&
				p.magnitude > _flatRadius) return false;
			return true;
		}

		// Uniform over the disc by area, with the height read from the collider.
		Vector3 Spot()
		{
			float angle = (float)random.NextDouble() * Mathf.PI * 2f;
			float distance = Mathf.Sqrt((float)random.NextDouble()) * maxRadius;
			Vector3 spot = new Vector3(Mathf.Cos(angle) * distance, 0f,
				Mathf.Sin(angle) * distance);
			spot.y = SurfaceAt(spot.x, spot.z);
			return spot;
		}

		// Grass tufts: a few crossing blades per spot, each two-sided.
		int density = Mathf.RoundToInt(Mathf.PI * maxRadius * maxRadius * _grassDensity);
		// About 698 candidate tufts with defaults (π × 17.8² × 0.7).
		for (int i = 0; i < density; i++)
		{
			Vector3 spot = Spot();
			if (!Clear(spot, 0f)) continue;
			// Same noise as GrassShade, split at 0.5, so dark blades tend to sit on darker patches
			// of the cap.
			int shade = Mathf.PerlinNoise(spot.x * 0.12f + _noiseOffset * 3f,
				spot.z * 0.12f) > 0.5f ? BladeDark : BladeLight;
			// Three to five blades, each drawn twice with opposite facing hints so it shows from
			// both sides.
			int blades = 3 + random.Next(3);
			float baseY = spot.y - 0.06f;
			// The lambda captures this tuft's base, so it is reassigned for each tuft: weight is 0
			// at the base and 1 half a metre up.
			mesh.SwayWeight = p => (p.y - baseY) / 0.5f;
			for (int b = 0; b < blades; b++)
			{
				float angle = (float)random.NextDouble() * Mathf.PI * 2f;
				Vector3 facing = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
				Vector3 side = new Vector3(-facing.z, 0f, facing.x) *
					(0.035f + (float)random.NextDouble() * 0.03f);
				Vector3 root = spot + facing * ((float)random.NextDouble() * 0.12f) +
					Vector3.down * 0.06f;
				float height = 0.25f + (float)random.NextDouble() * 0.3f;
				Vector3 tip = root + Vector3.up * height +
					facing * (height * (0.25f + (float)random.NextDouble() * 0.3f));
				mesh.Triangle(root - side, root + side, tip, shade,
					facing + Vector3.up * 0.3f);
				mesh.Triangle(root - side, root + side, tip, shade,
					-facing + Vector3.up * 0.3f);
			}

			// Flowers ride noise patches, like meadows: five petals on a stalk.
			float flowerNoise = Mathf.PerlinNoise(spot.x * 0.09f + _noiseOffset * 5f,
				spot.z * 0.09f + 31f);
			// Flowers need noise above 0.57 plus a 70 % roll. Above 0.68 they are pink; otherwise
			// yellow (55 %) or white.
			if (flowerNoise > 0.57f && random.NextDouble() < 0.7)
			{
				int petal = flowerNoise > 0.68f ? FlowerPink
					: random.NextDouble() < 0.55 ? FlowerYellow : FlowerWhite;
				// The head sits 0.22 to 0.37 m up; the stalk is a thin two-sided triangle from the
				// spot to it.
				Vector3 centre = spot + new Vector3(((float)random.NextDouble() - 0.5f) * 0.2f,
					0.22f + (float)random.NextDouble() * 0.15f,
					((float)random.NextDouble() - 0.5f) * 0.2f);
				float size = 0.07f + (float)random.NextDouble() * 0.04f;
				Vector3 half = new Vector3(0.015f, 0f, 0f);
				mesh.Triangle(spot - half, spot + half, centre, BladeDark,
					Vector3.forward);
				mesh.Triangle(spot - half, spot + half, centre, BladeDark,
					Vector3.back);
				float phase = (float)random.NextDouble() * Mathf.PI;
				for (int p = 0; p < 5; p++)
				{
					// Five petals of 72° each, lifted slightly by the 0.15 y term and drawn facing
					// up and down.
					float a = phase + p * Mathf.PI * (2f / 5f);
					float a1 = a + Mathf.PI * (2f / 5f);
					Vector3 tip0 = centre + new Vector3(Mathf.Cos(a), 0.15f,
						Mathf.Sin(a)) * size;
					Vector3 tip1 = centre + new Vector3(Mathf.Cos(a1), 0.15f,
						Mathf.Sin(a1)) * size;
					mesh.Triangle(centre, tip0, tip1, petal, Vector3.up);
					mesh.Triangle(centre, tip0, tip1, petal, Vector3.down);
				}
			}
		}

		// Bushes: clusters of leafy blobs away from the middle.
		for (int i = 0; i < _bushes; i++)
		{
			Vector3 spot = Spot();
			// A rejected spot is not retried, so fewer bushes than _bushes can appear.
			if (!Clear(spot, 1f) || spot.magnitude < 6.5f) continue;
			float baseY = spot.y;
			// Weight is 0 at the ground and 1 at 2.5 m.
			mesh.SwayWeight = p => (p.y - baseY) / 2.5f;
			int blobs = 2 + random.Next(2);
			for (int b = 0; b < blobs; b++)
			{
				float size = 0.45f + (float)random.NextDouble() * 0.35f;
				Vector3 offset = new Vector3(((float)random.NextDouble() - 0.5f) * 0.9f,
					size * 0.6f, ((float)random.NextDouble() - 0.5f) * 0.9f);
				mesh.Blob(spot + offset, new Vector3(size, size * 0.8f, size),
					random, 0.25f, BushLeaves, BushLeavesLight);
			}
		}

		// Roots: thick at the dirt's lip, thinning as they hang, bent sideways so
		// they read as stringy bundles, a few per edge ring point.
		int points = _dirt.Length;
		// The dirt ring has one point per outline point, 32 with defaults, so 2.5 per point gives
		// 80 roots.
		int rootCount = Mathf.RoundToInt(points * _rootsPerPoint);
		for (int i = 0; i < rootCount; i++)
		{
			int index = random.Next(points);
			float between = (float)random.NextDouble();
			// A random spot along one edge segment, placed 30 % to 90 % of the way from the lip
			// down to the dirt ring, then 5 cm outward.
			Vector3 top = Vector3.Lerp(_lip[index], _lip[(index + 1) % points], between);
			Vector3 lower = Vector3.Lerp(_dirt[index], _dirt[(index + 1) % points],
				between);
			Vector3 start = Vector3.Lerp(top, lower, 0.3f + (float)random.NextDouble() * 0.6f);
			Vector3 radial = new Vector3(start.x, 0f, start.z).normalized;
			start += radial * 0.05f;
			float length = 1.5f + (float)random.NextDouble() * 3.5f;
			float startY = start.y;
			// Weight is 0 where the root starts and 0.5 at its tip.
			mesh.SwayWeight = p => (startY - p.y) / length * 0.5f;

			float radius = 0.12f + (float)random.NextDouble() * 0.10f;
			Vector3 point = start;
			float phase = (float)random.NextDouble() * 10f;
			Vector3 tangent = new Vector3(-radial.z, 0f, radial.x);
			// Four segments hang down the root's length and bow outward by a sine plus a steady
			// 0.3 drift; the ribbon's width runs along the edge tangent.
			for (int segment = 1; segment <= 4; segment++)
			{
				float fraction = segment / 4f;
				Vector3 next = start + Vector3.down * (length * fraction) +
					radial * (Mathf.Sin(fraction * 3f + phase) * 0.25f + fraction * 0.3f);
				// The first segment tapers from the full radius to 0.8 of it; the tip ends at 0.2.
				float r0 = radius * (1f - (fraction - 0.25f) * 0.8f);
				float r1 = radius * (1f - fraction * 0.8f);
				// Ribbon: two sides, faces front and back.
				mesh.Quad(point - tangent * r0, point + tangent * r0,
					next + tangent * r1, next - tangent * r1, Root, radial);
				mesh.Quad(point - tangent * r0, point + tangent * r0,
					next + tangent * r1, next - tangent * r1, Root, -radial);
				point = next;
			}
		}

		GameObject cover = MakeChild("Ground Cover", Vector3.zero, mesh.ToMesh("Ground Cover"),
			_coverMaterials);
		// The cover casts no shadows, like the realistic grass.
		cover.GetComponent<MeshRenderer>().shadowCastingMode =
			UnityEngine.Rendering.ShadowCastingMode.Off;
	}

	/// <summary>
	/// Height of the generated ground above (x, z), in local space, read by a
	/// raycast against the island's own collider; falls back to
	/// <see cref="HeightAt"/> when there is no hit.
	/// </summary>
	public float SurfaceAt(float x, float z)
	{
		// The ray starts _hillHeight + 5 above the point and reaches 2 × _hillHeight + 10, so it
		// ends as far below zero as it began above.
		MeshCollider collider = GetComponent<MeshCollider>();
		// Pushes pending transform changes to physics, so the collider is tested where the island
		// is now.
		Physics.SyncTransforms();
		Vector3 top = transform.TransformPoint(new Vector3(x, _hillHeight + 5f, z));
		if (collider != null && collider.Raycast(
			new Ray(top, -transform.up), out RaycastHit hit,
			_hillHeight * 2f + 10f))
		return transform.InverseTransformPoint(hit.point).y;
		// Used when there is no collider or the ray misses, as outside the outline.
		return HeightAt(x, z);
	}

	/// <summary>
	/// Each child is DontSave, so the next Generate removes it. It is on the island's layer and its
	/// position is local to the island.
	/// </summary>
	private GameObject MakeChild(string name, Vector3 localPosition, Mesh mesh,
		Material[] materials)
	{
		GameObject child = new GameObject(name)
		{
			hideFlags = HideFlags.DontSave,
			layer = gameObject.layer
		};
		child.transform.SetParent(transform, false);
		child.transform.localPosition = localPosition;
		// DontSave keeps the mesh out of the saved scene.
		mesh.hideFlags = HideFlags.DontSave;
		child.AddComponent<MeshFilter>().sharedMesh = mesh;
		child.AddComponent<MeshRenderer>().sharedMaterials = materials;
		return child;
	}

	/// <summary>
	/// Reuses an existing component, so repeated Generate calls do not stack filters, renderers or
	/// colliders.
	/// </summary>
	private T GetOrAdd<T>() where T : Component =>
		TryGetComponent(out T existing) ? existing : gameObject.AddComponent<T>();

	/// <summary>
	/// Eased ramp: 0 at or below from, 1 at or above to, 0.5 halfway.
	/// </summary>
	private static float Smooth(float from, float to, float value) =>
		Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(from, to, value));

	private static void DestroyQuietly(Object target)
	{
		// In play mode Destroy waits until the end of the frame; in edit mode DestroyImmediate
		// removes the object at once.
		if (Application.isPlaying) Destroy(target);
		else DestroyImmediate(target);
	}
}
