using UnityEngine;

namespace Prinodex.World;

/// <summary>
/// The starting temple. The player begins in here, and the dead respawn at
/// the nearest one.
/// </summary>
public sealed class HomeTemple : MonoBehaviour
{
    public static readonly System.Collections.Generic.List<HomeTemple> All = new();

    [SerializeField] private Transform[] _spawns = new Transform[0];
    [SerializeField] private Transform _glow;
    [SerializeField] private Light _light;
    private Vector3 _glowRest;
    private float _lightRest;

    /// <summary>PrinodexScene wires these, since the set is built in code.</summary>
    public void Configure(Transform[] spawns, Transform glow, Light light)
    {
        _spawns = spawns;
        _glow = glow;
        _light = light;
    }

    /// <summary>
    /// All holds only enabled temples, so a disabled one is never chosen.
    /// </summary>
    private void OnEnable() => All.Add(this);
    private void OnDisable() => All.Remove(this);

    private void Start()
    {
        if (_glow != null) _glowRest = _glow.localPosition;
        if (_light != null) _lightRest = _light.intensity;
    }

    private void Update()
    {
        // A slow bob and spin of the glow and an unsteady flame, so the
        // place does not sit still.
        float seconds = Time.time;
        if (_glow != null)
        {
            _glow.localPosition = _glowRest + Vector3.up * (Mathf.Sin(seconds * 0.8f) * 0.12f);
            _glow.localRotation = Quaternion.Euler(0f, seconds * 25f, 0f) * Quaternion.Euler(35f, 0f, 45f);
        }

        // The flicker stays between 0.8 and 1.0 of the rest intensity.
        if (_light != null) _light.intensity = _lightRest * (0.9f + 0.1f * Mathf.Sin(seconds * 1.7f));
    }

    /// <summary>Where a player starts, spread over the spawns by player number.</summary>
    public Vector3 SpawnPoint(int player)
    {
        if (_spawns.Length == 0) return transform.position + Vector3.up * 1.5f;
        // Player numbers wrap over the spawns, and a negative number shares its positive's slot:
        // with 3 spawns, players 5 and -5 both use index 2.
        return _spawns[Mathf.Abs(player) % _spawns.Length].position;
    }

    /// <summary>
    /// The temple nearest to a point, measured across the ground and
    /// ignoring height.
    /// </summary>
    public static HomeTemple Nearest(Vector3 from)
    {
        HomeTemple best = null;
        float bestD = float.MaxValue;
        foreach (HomeTemple t in All)
        {
            // Squared distance keeps the ordering without a square root; height is dropped.
            float d = new Vector2(t.transform.position.x - from.x, t.transform.position.z - from.z).sqrMagnitude;
            // On a tie, the strict comparison keeps the earlier temple in All.
            if (d < bestD) { best = t; bestD = d; }
        }

        // Null when no temple is enabled, which sends RespawnNear to the fallback.
        return best;
    }

    public static Vector3 RespawnNear(Vector3 from, int player)
    {
        HomeTemple t = Nearest(from);
        return t == null ? Prinodex.Core.FallbackSpawn.Position : t.SpawnPoint(player);
    }
}
