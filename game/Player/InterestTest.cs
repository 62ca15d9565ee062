using System.Collections;
using System.Linq;
using UnityEngine;
using Prinodex.Core;
using Prinodex.Creatures;
using Prinodex.Ship;
using Prinodex.World.Isle;

namespace Prinodex.Player;

/// <summary>
/// The checks that sort what a player is told about by whether it's near them. It runs as
/// two instances, because one player has to see another. "admin" signs in as an admin,
/// sees the other present and the island around it, travels to another island far off and
/// sees only that one's things and the other player there, then comes home and sees its
/// things again. Any other role stays home. It sees the admin go out of sight and come back,
/// and is never told of the ship spawned far off.
/// </summary>
public sealed class InterestTest : MonoBehaviour
{
    // what a player's machine takes a moment to tell itself was heard and acted on
    const float Settle = 15f;

    AdminPanel _me;
    int _failed;

    /// <summary>
    /// Every FAIL raises the count that decides the exit code at the end.
    /// </summary>
    void Report(string what, bool pass)
    {
        if (!pass) _failed++;
        Debug.Log($"[Prinodex] INTEREST {(pass ? "PASS" : "FAIL")} {LaunchArgs.Current.InterestTest}: {what}");
    }

    void OnEnable()
    {
        // a test harness wants an exception as a FAIL line in its log
        if (LaunchArgs.Current.InterestTest != null)
            Application.logMessageReceived += ReportException;
    }

    void OnDisable()
        => Application.logMessageReceived -= ReportException;

    /// <summary>
    /// Static, so the same delegate can be added and removed. It only logs: _failed is left alone,
    /// so an exception by itself doesn't change the exit code.
    /// </summary>
    static void ReportException(string message, string stack, LogType type)
    {
        if (type == LogType.Exception) Debug.Log($"[Prinodex] INTEREST FAIL exception: {message}");
    }

    /// <summary>
    /// The first panel that isn't ours. It is null while this player knows of no one else.
    /// </summary>
    AdminPanel Other => AdminPanel.All.FirstOrDefault(p => p != _me);

    Vector3 Here => _me.transform.position;

    /// <summary>Checks that every container and animal this player knows of is within interest range.</summary>
    void CheckAround(string where)
    {
        var containers = ItemContainer.All.Where(c => c != null).Select(c => Vector3.Distance(c.transform.position, Here)).ToList();
        var creatures = Creature.All.Where(c => c != null).Select(c => Vector3.Distance(c.transform.position, Here)).ToList();
        float furthest = 1470f;
        Report($"{where}: {containers.Count} containers, the furthest {(containers.Count > 0 ? containers.Max() : 0f):F0} m", containers.All(d => d < furthest));
        Report($"{where}: {creatures.Count} animals, the furthest {(creatures.Count > 0 ? creatures.Max() : 0f):F0} m", creatures.All(d => d < furthest));
    }

    /// <summary>
    /// Returns as soon as the condition holds or time runs out, and never says which. Callers test
    /// the condition again before reporting.
    /// </summary>
    IEnumerator WaitFor(System.Func<bool> what, float seconds)
    {
        float until = Time.time + seconds;
        while (!what() && Time.time < until) yield return null;
    }

    IEnumerator Start()
    {
        string role = LaunchArgs.Current.InterestTest;
        if (role == null) yield break;

        yield return WaitFor(() =>
        {
            // The local player's own panel is the one this instance owns.
            _me = AdminPanel.All.FirstOrDefault(p => p.IsOwner);
            return _me != null;
        }, 90f);
        // Exit codes: 1 if never in the world, 2 if any check failed, 0 if all passed.
        if (_me == null) { Report("never got into the world", false); Application.Quit(1); yield break; }

        // nobody has left the spawn yet: see the other player and the things around
        yield return WaitFor(() => Other != null, 120f);
        Report($"sees the other player at home ({AdminPanel.All.Count} players)", Other != null);
        yield return new WaitForSeconds(Settle);
        CheckAround("at home");

        yield return role == "admin" ? Admin() : Stays();

        Debug.Log($"[Prinodex] INTEREST {role} done, {_failed} failed.");
        Application.Quit(_failed == 0 ? 0 : 2);
    }

    /// <summary>The one who stays: sees the other leave and come back, and never hears of the far ship.</summary>
    IEnumerator Stays()
    {
        yield return WaitFor(() => Other == null, 150f);
        Report("the other player went out of sight when they left", Other == null);
        yield return WaitFor(() => Other != null, 150f);
        Report("and came back into sight when they came home", Other != null);
        yield return new WaitForSeconds(Settle);
        Report($"never told of the ship spawned far off ({ShipController.All.Count} ships)", ShipController.All.Count == 0);
        CheckAround("at the end");
    }

    /// <summary>The admin: travel, look around the far island, travel back, find home again.</summary>
    IEnumerator Admin()
    {
        // admins see every player — the moderation panel needs it, always
        yield return WaitFor(() => _me.IsAdmin, Settle);
        Report("is an admin", _me.IsAdmin);
        var waker = Object.FindAnyObjectByType<WorldWaker>();
        Vector3 home = Here;
        // Nearest by edge rather than centre, so standing inside a big island ranks it first. A
        // centre 300 m off with a 500 m radius scores -200.
        var homeEntry = waker.Entries.OrderBy(e => Vector3.Distance(e.Position, home) - e.Radius).First();
        // The island whose centre is furthest from where the admin stands.
        var far = waker.Entries.OrderByDescending(e => Vector3.Distance(e.Position, home)).First();

        _me.RequestTravel(_me, far.Plan.Id);
        // Arrival counts anywhere within 200 m past the island's radius.
        yield return WaitFor(() => Vector3.Distance(Here, far.Position) < far.Radius + 200f, 30f);
        Report($"travelled to {far.Plan.Name}, {Vector3.Distance(Here, home) / 1000f:F1} km off", Vector3.Distance(Here, far.Position) < far.Radius + 200f);
        // Gives the far island's things time to be told of before counting them.
        yield return new WaitForSeconds(25f);
        Report("an admin still sees the other player, for the panel", Other != null);
        CheckAround("far off");
        Report($"told of what's on the island here ({ItemContainer.All.Count} containers)", ItemContainer.All.Count > 0);
        _me.RequestSpawnShip(0);
        yield return WaitFor(() => ShipController.All.Count > 0, Settle);
        // Exactly one ship, the one just spawned. None from anywhere else should be known.
        Report("sees the ship spawned beside them", ShipController.All.Count == 1);
        yield return new WaitForSeconds(5f);

        // Goes back by the entry chosen before leaving, not the one nearest now.
        _me.RequestTravel(_me, homeEntry.Plan.Id);
        yield return WaitFor(() => Vector3.Distance(Here, homeEntry.Position) < homeEntry.Radius + 200f, 30f);
        yield return new WaitForSeconds(25f);
        // the far ship is forgotten with the far island, and the home island's things are known again
        Report($"home again, the far ship is forgotten ({ShipController.All.Count} ships)", ShipController.All.Count == 0);
        Report($"and the home island's things are back ({ItemContainer.All.Count} containers)", ItemContainer.All.Count > 0);
        CheckAround("home again");
        yield return new WaitForSeconds(Settle);
    }
}
