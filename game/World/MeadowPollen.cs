using UnityEngine;

namespace Prinodex.World
{
/// <summary>
/// Pollen that drifts up round whoever's watching a meadow from up close, so it's there over open ground
/// and not under cover.
/// </summary>
[RequireComponent(typeof(ParticleSystem))]
public sealed class MeadowPollen : MonoBehaviour
{
[SerializeField] private float _rate = 12f;
[Tooltip("How high above the ground the camera may be and still have pollen round it.")]
[SerializeField] private float _groundWithin = 25f;
private ParticleSystem _system;
private float _target;
private float _current;
private float _nextCheck;
private void Awake()
{
_system = GetComponent<ParticleSystem>();
// Nothing is drawn in batch mode, so it never runs there.
if (Application.isBatchMode) enabled = false;
}
private void LateUpdate()
{
Camera cam = Camera.main;
if (cam == null) return;
// Follows the camera so the pollen is always round the viewer.
transform.position = cam.transform.position;
// The raycasts run twice a second, not every frame.
if (Time.time >= _nextCheck)
{
_nextCheck = Time.time + .5f;
_target = OverMeadow(cam.transform.position) ? _rate : 0f;
}
// Eases in and out rather than popping when the camera comes in among them or leaves again.
_current = Mathf.MoveTowards(_current, _target, _rate * Time.deltaTime * .5f);
var emission = _system.emission;
emission.rateOverTime = _current;
}
/// <summary>Over an isle's own ground, with nothing between it and the sky.</summary>
private bool OverMeadow(Vector3 at)
{
// The player's and ship bumper's colliders are left out, so they are never taken for ground or
// cover.
int layers = ~((1 << Prinodex.Core.Layers.Player) | (1 << Prinodex.Core.Layers.ShipBumper));
Ray down = new Ray(at + Vector3.up * .5f, Vector3.down);
// Ground steeper than about 45° does not count.
if (!Physics.Raycast(down, out RaycastHit ground, _groundWithin, layers, QueryTriggerInteraction.Ignore) ||
ground.normal.y < .7f || ground.collider.GetComponentInParent<Prinodex.World.Isle.Isle>() == null)
return false;
// Open to the sky rather than under a canopy or an overhang.
return !Physics.Raycast(at, Vector3.up, 40f, layers, QueryTriggerInteraction.Ignore);
}
}
}
