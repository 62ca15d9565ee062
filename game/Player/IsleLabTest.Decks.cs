using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player;

// The yacht's side of DecksTest: points in its cells, where the player stands in its frame,
// walks across its decks, and what is set on them.
public sealed partial class IsleLabTest : MonoBehaviour
{
    // A point over a cell of the yacht, counted from its first cell, at the height a player
    // stands there; offsets across and along the cell.
    Vector3 DeckPoint(int x, int y, int z, float offsetX, float offsetZ)
        => ship.transform.TransformPoint(HullMesher.CellCentre(built, minX + x, y, minZ + z) + new Vector3(offsetX, 1.2f, offsetZ));

    /// <summary>
    /// Mover position in the yacht's local frame, so heights and distances hold however the yacht
    /// is turned or moving.
    /// </summary>
    Vector3 ShipLocal() => ship.transform.InverseTransformPoint(_mover.transform.position);

    /// <summary>
    /// The mover stands 1.05 m above its feet: a reading of -3 means the mover is at -1.95 local.
    /// </summary>
    float FeetHeight() => ShipLocal().y - 1.05f;

    // Walks forward on the yacht at a yaw off its heading, then lets go and waits a moment.
    IEnumerator WalkTo(Vector3 from, float localYaw, float seconds)
    {
        yield return Settle(from);
        float end = Time.time + seconds;
        while (Time.time < end)
        {
            _mover.Scripted = new PlayerMover.ScriptedControls { Move = Vector2.up, Yaw = ship.transform.eulerAngles.y + localYaw };
            yield return null;
        }
        _mover.Scripted = default(PlayerMover.ScriptedControls);
        yield return new WaitForSeconds(0.6f);
    }

    // How high the roof over a point is, in the yacht's frame.
    float HeadRoom(Vector3 at)
        => Physics.Raycast(at, ship.transform.up, out RaycastHit roof, 20f, ~0, QueryTriggerInteraction.Ignore)
            ? ship.transform.InverseTransformPoint(roof.point).y : float.PositiveInfinity;

    /// <summary>
    /// Gives null when the yacht has no doors.
    /// </summary>
    ShipDoor DoorNear(Vector3 at)
        => ship.GetComponentsInChildren<ShipDoor>().OrderBy(d => Vector3.Distance(d.Middle, at)).FirstOrDefault();

    // Sets a piece from the bag down in a cell of the yacht, standing beside it: held in the
    // hand and set down where aimed, as a player does, or asked for straight. A few spots
    // across the cell are tried until it's there.
    IEnumerator PlaceFurniture(string item, int x, int y, int z, Func<bool> placed, bool inHand)
    {
        yield return Settle(DeckPoint(x, y, z, 0f, -1.4f));
        PlayerPlacing placer = _mover.GetComponent<PlayerPlacing>();
        foreach (float across in new[] { 0f, -0.8f, 0.8f })
        {
            Vector3 at = DeckPoint(x, y, z, across, 0.4f);
            if (inHand)
            {
                placer.Select(item);
                placer.LabAimAt(at);
                yield return new WaitForSeconds(0.5f);
                placer.LabPlaceNow();
                // The aim is cleared after each try so a later try starts from a fresh aim.
                placer.LabAimAt(null);
            }
            else
                inventory.RequestPlace(item, at);
            yield return new WaitForSeconds(0.8f);
            if (placed())
                yield break;
        }
    }

    // What's placed aboard the yacht from this item.
    List<Placed> Placements(string item)
        => Placed.All.Where(p => p.Item == item && p.GetComponent<ShipCargo>() is { } c && c.Ship == ship).ToList();

    int PartCount(string type) => ship.GetComponent<ShipBuilder>().Blueprint.Parts.Count(p => p.Type == type);

    bool ScaleBuildable(FrameCell cell) => BlueprintEdits.InBuildArea(cell.X, cell.Z, slip.Area);

    bool ScaleFits(FrameCell cell) => ScaleBuildable(cell);

    bool BunkPlaced() => ShipReviver.For(saveTag) != null;

    bool CrafterPlaced() => Placements("part_crafter").Any(p => !p.BuiltIn);

    /// <summary>
    /// Compares with lockersBefore, which the caller must set before placing.
    /// </summary>
    bool LockerPlaced() => Placements("locker").Count > lockersBefore;

    /// <summary>
    /// Compares with lampsBefore, which the caller must set before placing.
    /// </summary>
    bool LampPlaced() => PartCount("lamp") > lampsBefore;

    bool AboardShip(ShipCargo cargo) => cargo.Ship == ship;

    bool BuiltInAboard(ShipCargo cargo) => AboardShip(cargo) && cargo.GetComponent<Placed>().BuiltIn;

    bool StillBuiltIn(ShipCargo cargo) => BuiltInAboard(cargo);

    bool BackAboard(ShipCargo cargo) => AboardShip(cargo);

    bool BastionBuiltIn(ShipCargo cargo) => OnBastion(cargo) && cargo.GetComponent<Placed>().BuiltIn;
}
