using UnityEngine;

namespace Prinodex.Player;

/// <summary>
/// Blinks the model's lids on a slow random clock. Lid bones (orbicularis03 upper,
/// orbicularis04 lower) turn toward shut. Blink-lid bands (BlinkLid) tuck away and
/// hide while open. The eyes hide once the lids are mostly shut.
/// </summary>
public sealed class PlayerBlink : MonoBehaviour {
  /// <summary>
  /// Lid pulls are in degrees. The lower lid turns the other way, and by less. A blink lasts 0.16
  /// seconds.
  /// </summary>
  const float UpperClose = 30f, LowerClose = -8f, BlinkTime = 0.16f;

  // Per lid bone: its rest rotation and how far it turns when shut.
  (Transform Lid, Quaternion AtRest, float Pull)[] _lids = System.Array.Empty<(Transform, Quaternion, float)>();
  // Blink-lid bands: rest rotation and mesh; the band tucks back as the lid opens and
  // its mesh hides while open.
  (Transform Band, Quaternion AtRest, Renderer Mesh)[] _added = System.Array.Empty<(Transform, Quaternion, Renderer)>();
  /// <summary>
  /// Degrees a band is tucked back when the lids are fully open.
  /// </summary>
  const float AddedTuck = 85f;
  Renderer[] _eyes = System.Array.Empty<Renderer>();  // hidden while blink-lid bands are shut

  float _next;
  float _started = -1f;

  /// <summary>&lt; 0 — the random clock; ≥ 0 — holds the lids a given share closed.</summary>
  public float Hold { get; set; } = -1f;

  /// <summary>When set, holds the lids this share closed, ahead of <see cref="Hold"/> and the clock.</summary>
  public float? LabHold { get; set; }

  /// <summary>Hides the blink-lid meshes and the eyes.</summary>
  public bool Hidden { get; set; }

  void Awake() {
    var found = new System.Collections.Generic.List<(Transform, Quaternion, float)>();
    foreach (Transform t in GetComponentsInChildren<Transform>(true))
      if (t.name.StartsWith("orbicularis03")) found.Add((t, t.localRotation, UpperClose));
      else if (t.name.StartsWith("orbicularis04")) found.Add((t, t.localRotation, LowerClose));
    _lids = found.ToArray();

    var added = new System.Collections.Generic.List<(Transform, Quaternion, Renderer)>();
    foreach (Transform t in GetComponentsInChildren<Transform>(true))
      if (t.name.StartsWith("BlinkLid")) {
        Renderer mesh = t.GetComponentInChildren<Renderer>(true);
        if (mesh is not null) added.Add((t, t.localRotation, mesh));
      }
    _added = added.ToArray();
    // Eyes are only looked for when bands exist, so without bands the eyes never hide.
    if (_added.Length > 0)
      _eyes = System.Array.FindAll(GetComponentsInChildren<SkinnedMeshRenderer>(true), r => r.name.StartsWith("Eyes"));

    // The first blink comes 1 to 4 seconds in. Later ones come every 2 to 6 seconds.
    _next = Time.time + Random.Range(1f, 4f);
  }

  void LateUpdate() {
    if (_lids.Length == 0 && _added.Length == 0) return;
    float t;
    if (LabHold.HasValue) t = Mathf.Clamp01(LabHold.Value);
    else if (Hold >= 0f) t = Mathf.Clamp01(Hold);
    else {
      if (_started < 0f && Time.time >= _next) _started = Time.time;
      t = 0f;
      if (_started >= 0f) {
        float u = (Time.time - _started) / BlinkTime;
        // The first 40% of the time closes and the rest reopens. At 0.16 seconds the lids are shut
        // at 0.064 seconds, and at u = 0.7 they are half closed.
        t = u < 0.4f ? u / 0.4f : 1f - (u - 0.4f) / 0.6f;  // close, then reopen
        if (u >= 1f) { _started = -1f; _next = Time.time + Random.Range(2f, 6f); t = 0f; }
      }
    }
    // Posed in LateUpdate, after the animation has written its pose.
    foreach ((Transform band, Quaternion rest, Renderer mesh) in _added) {
      // At t = 0 the band is tucked the full 85°. At t = 1 it is at rest.
      band.localRotation = rest * Quaternion.Euler(-AddedTuck * (1f - t), 0f, 0f);
      mesh.enabled = !Hidden && t > 0.01f;
    }
    // The eyes hide once the lids are 70% or more shut.
    foreach (Renderer eye in _eyes) eye.enabled = !Hidden && t < 0.7f;
    foreach ((Transform lid, Quaternion rest, float pull) in _lids) {
      // Resetting to rest each frame keeps turns from piling up. The turn is about the character's
      // right axis, in world space.
      lid.localRotation = rest;
      if (t > 0.001f) lid.rotation = Quaternion.AngleAxis(t * pull, transform.right) * lid.rotation;
    }
  }
}
