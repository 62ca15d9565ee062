using UnityEngine;
using UnityEngine.Rendering;

namespace Prinodex.World
{
/// <summary>
/// A spring's outflow: a strip of water along the stream from the spring to the isle's edge, then the
/// sheet of the fall itself down the cliff, widening as it drops. Generated from the stream's centre line.
/// </summary>
[ExecuteAlways]
public sealed class Waterfall : MonoBehaviour
{
[Tooltip("The stream's centre line in local space, from the spring to the lip of the edge.")]
[SerializeField] private Vector3[] _stream = new Vector3[0];
[SerializeField] private float _streamWidth = 1.4f;
[Tooltip("How far it falls before breaking up into spray.")][SerializeField] private float _drop = 34f;
[Tooltip("How far it's thrown out from the edge over the drop.")][SerializeField] private float _throw = 4f;
[SerializeField] private Vector2 _fallWidth = new Vector2(2f, 5.5f);
[SerializeField] private Material _streamMaterial;
[SerializeField] private Material _fallMaterial;
/// <summary>Where the fall breaks up into spray, in local space.</summary>
public Vector3 BottomLocal { get; private set; }
private void OnEnable()
{
// Not generated in a headless build; nothing is drawn there.
if (Application.isBatchMode && !Application.isEditor) return;
Generate();
}
public void Configure(Vector3[] stream, Material streamMaterial, Material fallMaterial,
float drop, float streamWidth, Vector2 fallWidth, float throwOut)
{
_drop = drop; _streamWidth = streamWidth; _fallWidth = fallWidth; _throw = throwOut;
// Neither Configure regenerates; call Generate afterwards.
Configure(stream, streamMaterial, fallMaterial);
}
public void Configure(Vector3[] stream, Material streamMaterial, Material fallMaterial)
{
_stream = stream; _streamMaterial = streamMaterial; _fallMaterial = fallMaterial;
}
public void Generate()
{
// Rebuilt each time rather than serialising the meshes. Old generated pieces, which aren't saved,
// are removed first.
for (int i = transform.childCount - 1; i >= 0; i--)
{
GameObject child = transform.GetChild(i).gameObject;
// Only DontSave children, the ones Strip makes, are removed; other children are kept.
if ((child.hideFlags & HideFlags.DontSave) != 0)
{
// Destroy is for play mode; in the editor outside play only DestroyImmediate takes effect.
if (Application.isPlaying) Destroy(child);
else DestroyImmediate(child);
}
}
// Two points are needed for the direction to the lip.
if (_stream == null || _stream.Length < 2) return;
// The stream itself, half as wide at the spring.
int n = _stream.Length;
var pts = new Vector3[n * 2];
var uvs = new Vector2[n * 2];
float total = 0f;
for (int i = 1; i < n; i++) total += Vector3.Distance(_stream[i - 1], _stream[i]);
float walked = 0f;
for (int i = 0; i < n; i++)
{
if (i > 0) walked += Vector3.Distance(_stream[i - 1], _stream[i]);
// Central difference inside, one-sided at the ends. Flattened so the width stays level; coinciding
// points give zero width there.
Vector3 along = _stream[Mathf.Min(i + 1, n - 1)] - _stream[Mathf.Max(i - 1, 0)];
along.y = 0f;
Vector3 cross = Vector3.Cross(Vector3.up, along.normalized);
float half = _streamWidth * (i == 0 ? 0.5f : 1f) * 0.5f;
pts[i * 2] = _stream[i] - cross * half;
pts[i * 2 + 1] = _stream[i] + cross * half;
// V runs from 1 at the spring to 0.5 at the lip, by distance walked.
float t = 1f - walked / total * 0.5f;
uvs[i * 2] = new Vector2(0f, t);
uvs[i * 2 + 1] = new Vector2(1f, t);
}
Strip("Stream", pts, uvs, _streamMaterial);
// The fall: from the edge out over the drop, curving down.
Vector3 lip = _stream[n - 1];
Vector3 outward = lip - _stream[n - 2];
outward.y = 0f;
outward.Normalize();
Vector3 right = Vector3.Cross(Vector3.up, outward);
const int bands = 14;
var fall = new Vector3[(bands + 1) * 2];
var fallUvs = new Vector2[(bands + 1) * 2];
for (int i = 0; i <= bands; i++)
{
float t = i / (float)bands;
// Horizontal reach along the square root of the fraction: out near at once, like a sheet leaving an
// edge, then gravity taking it down.
Vector3 centre = lip + outward * (0.2f + _throw * Mathf.Sqrt(t)) + Vector3.down * (_drop * t * t + 0.05f);
float half = Mathf.Lerp(_fallWidth.x, _fallWidth.y, t) * 0.5f;
fall[i * 2] = centre - right * half;
fall[i * 2 + 1] = centre + right * half;
fallUvs[i * 2] = new Vector2(0f, 1f - t);
fallUvs[i * 2 + 1] = new Vector2(1f, 1f - t);
}
// Where the sheet ends: about the centre line's last band.
BottomLocal = lip + outward * (0.2f + _throw) + Vector3.down * _drop;
Strip("Fall", fall, fallUvs, _fallMaterial);
}
private void Strip(string name, Vector3[] vertices, Vector2[] uvs, Material material)
{
// Two vertices per row, two triangles per gap: the fall's 15 rows give 14 quads and 84 indices.
var triangles = new int[(vertices.Length / 2 - 1) * 6];
int j = 0;
for (int i = 0; i < vertices.Length / 2 - 1; i++)
{
int a = i * 2;
triangles[j++] = a; triangles[j++] = a + 2; triangles[j++] = a + 1;
triangles[j++] = a + 1; triangles[j++] = a + 2; triangles[j++] = a + 3;
}
// DontSave keeps the mesh out of the scene file; the next Generate finds and removes it.
var mesh = new Mesh { name = name, hideFlags = HideFlags.DontSave };
mesh.vertices = vertices;
mesh.uv = uvs;
mesh.triangles = triangles;
mesh.RecalculateNormals();
mesh.RecalculateBounds();
var child = new GameObject(name) { hideFlags = HideFlags.DontSave };
child.transform.SetParent(transform, false);
child.AddComponent<MeshFilter>().sharedMesh = mesh;
var renderer = child.AddComponent<MeshRenderer>();
renderer.sharedMaterial = material;
renderer.shadowCastingMode = ShadowCastingMode.Off;
renderer.receiveShadows = false;
}
}
}
