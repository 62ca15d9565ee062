/*
 * Drives the lab's deck walkthrough as one long coroutine that stages a real play session and
 * checks each step as it goes. It sets a slipway down at the spawn, builds the yacht through the
 * hull editor's design picker, and launches it. It then walks the player through the yacht's
 * levels, doors and windows, and places and removes furniture. It also checks the helm, measures
 * camera steadiness and climbs stairs in flight. Finally it launches the gunship from the same
 * slipway and repeats a shorter walk. Each check goes through Report with a pass flag. The fields
 * carry state between this coroutine and helpers such as TrackCamera and the placement checks, so
 * steps must run in the order written.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Prinodex.Combat;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player;

public sealed partial class IsleLabTest : MonoBehaviour
{
    /// <summary>
    /// Island the run starts on; the first spawn point is where the slipway goes down.
    /// </summary>
    Prinodex.World.Isle.Isle isle;
    PlayerInventory inventory;
    /// <summary>
    /// First slipway found after placement; it is reused later to launch the gunship, which
    /// replaces its berthed ship.
    /// </summary>
    ShipyardSlip slip;
    ShipController ship;
    ShipBlueprint built;
    /// <summary>
    /// Smallest cell X and Z of the launched yacht, used to anchor the cell coordinates that the
    /// deck walk refers to.
    /// </summary>
    int minX;
    int minZ;
    string saveTag;
    /// <summary>
    /// Locker count taken just before the hall locker is placed, so the placement can be judged
    /// against it.
    /// </summary>
    int lockersBefore;
    int lampsBefore;
    /// <summary>
    /// Camera-reach samples gathered while measuring is true; they are reset before the camera runs
    /// start.
    /// </summary>
    float reachWas;
    float reachMin;
    float reachMax;
    float biggestJump;
    /// <summary>
    /// Jump count for the current camera run, read after each NoteCameraRun and added into the
    /// run's total.
    /// </summary>
    int jumps;
    int measured;
    /// <summary>
    /// Gates sampling in the TrackCamera coroutine; it is cleared before that coroutine is stopped.
    /// </summary>
    bool measuring;
    ShipController bastion;
    ShipBlueprint gunship;
    /// <summary>
    /// Smallest cell X and Z of the gunship, playing the same anchoring role as minX and minZ.
    /// </summary>
    int gunX;
    int gunZ;

    /// <summary>Sets a slipway down at the spawn, picks and builds the test yacht, launches it,
    ///     and walks its decks, furniture, helm and camera; then launches the gunship and walks
    ///     that too.</summary>
    IEnumerator DecksTest()
    {
        // Receives the out note from both launches.
        string launchNote = null;
        inventory = _mover.GetComponent<PlayerInventory>();
        // Lifts the player 1.6 m above the spawn before settling, so they start clear of the
        // ground.
        yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);

        // Places exactly one slipway item in the bag, so at most one placement can succeed.
        inventory.AddItem("large_slipway", 1);
        slip = null;
        // Only whether the entry is zero matters. The first try keeps the current heading, and
        // each later try turns a further 45°, so eight tries cover the full circle (0, 45, 90 …
        // 315) until a placement sticks.
        foreach (float turn in new[] { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f })
        {
            _mover.LookTowards(_mover.Graphics.eulerAngles.y + (turn == 0f ? 0f : 45f));
            yield return new WaitForSeconds(0.3f);
            inventory.RequestPlaceSlipway(_mover.Graphics.eulerAngles.y, true);
            yield return new WaitForSeconds(0.8f);
            // Takes the first slipway in the world, so a slipway that existed before the run would
            // be picked up here instead.
            slip = ShipyardSlip.All.FirstOrDefault();
            if (slip != null)
                break;
        }
        // With no slipway nothing else can run, so the failure is reported and the coroutine ends.
        if (slip == null)
        {
            Report("decks: a slipway set down", false);
            yield break;
        }

        ShipBlueprint meridian = ShipPresets.Meridian();
        // LaunchProblems returns a list of reasons; an empty list means the design can launch, and
        // the report joins the reasons otherwise.
        List<string> problems = BlueprintEdits.LaunchProblems(meridian);
        ShipStats stats = ShipStats.Compute(meridian, null);
        Report($"decks: the test yacht can launch ({(problems.Count == 0 ? "yes" : string.Join(" ", problems))}; {meridian.Cells.Count} cells on {meridian.Cells.Select(c => c.Y).Distinct().Count()} levels, {stats.Mass:F1} t, {stats.Lift:F0} t of lift)",
            problems.Count == 0);

        HullEditor editor = slip.GetComponent<HullEditor>();
        editor.LabOpen();
        yield return new WaitForSeconds(1f);
        // An empty slipway's editor is expected to open in design-picking mode.
        Report($"picker: the editor of an empty slipway opens on the designs ({editor.LabPicking})", editor.LabPicking);
        foreach ((string design, string shot) in new[] { ("Tern", "decks-picker-tern"), ("Bastion", "decks-picker-bastion") })
        {
            editor.LabChoose(DesignIndex(design));
            yield return new WaitForSeconds(1.5f);
            yield return Picture(shot);
        }
        editor.LabChoose(DesignIndex("Meridian"));
        yield return new WaitForSeconds(1.5f);
        // Previewing designs must not write into the slipway's working blueprint, so the working
        // cell count has to stay at zero after browsing three designs.
        Report($"picker: browsing leaves the slipway's frame alone ({slip.Working.Cells.Count} cells)", slip.Working.Cells.Count == 0);
        yield return Picture("decks-picker");
        editor.LabConfirm();
        yield return new WaitForSeconds(1.5f);
        // Confirming builds the yacht onto the slipway. The check wants 24 cells on level 0, a
        // positive sheer and picking mode closed.
        Report($"picker: building the yacht puts it on the slipway ({slip.Working.Cells.FindAll(c => c.Y == 0).Count} deck cells, sheer {slip.Working.Sheer:F1}, picking {editor.LabPicking})",
            slip.Working.Cells.FindAll(c => c.Y == 0).Count == 24 && slip.Working.Sheer > 0f && !editor.LabPicking);
        yield return Picture("decks-picked");
        editor.LabClose();
        // ServerLaunch returns a refusal reason, or null when it launches; the reason is appended
        // to the report.
        string why = slip.ServerLaunch(_mover.OwnerId, out launchNote);
        yield return new WaitForSeconds(2f);

        // The launched ship is read back from the berth after a 2 s wait. A null here ends the
        // run, because every later step needs it.
        ship = slip.Berthed;
        Report($"decks: launched into the berth ({ship != null}{(why != null ? ": " + why : "")})", ship != null);
        if (ship == null)
            yield break;
        built = ship.GetComponent<ShipBuilder>().Blueprint;
        minX = built.Cells.Min(c => c.X);
        minZ = built.Cells.Min(c => c.Z);
        // The slipway must be the large kind, capped at 24 cells, with every built cell inside its
        // area.
        Report($"decks: a large slipway ({slip.Large}, {slip.MaxCells} cells), and the yacht inside its build area ({built.Cells.All(ScaleBuildable)})",
            slip.Large && slip.MaxCells == 24 && built.Cells.All(ScaleFits));
        // RoomOf gives the cells of the room holding a cell. Levels -1 and 0 are each expected to
        // be one 12-cell room.
        int hall = built.RoomOf(minX + 1, -1, minZ + 2).Count;
        int saloon = built.RoomOf(minX + 1, 0, minZ + 2).Count;
        Report($"decks: one room to a level ({hall} cells in the hall, {saloon} in the saloon)", hall == 12 && saloon == 12);
        yield return Settle(DeckPoint(1, -1, 2, 0f, 0f));

        // Levels sit 3 m apart: the hall floor is at -3, the saloon at 0 and the wheelhouse at 3,
        // each checked within 0.3 m.
        Report($"decks: standing in the hall (feet at {FeetHeight():F2} m, wants -3)", Mathf.Abs(FeetHeight() + 3f) < 0.3f);
        yield return WalkTo(DeckPoint(0, -1, 4, 0.5f, 0f), -90f, 3f);
        // Walking at the hull side toward a gunport must leave the feet on the hall floor, meaning
        // the player was not pushed out through the opening.
        Report($"decks: a gunport is too small to climb out of (feet at {FeetHeight():F2} m, wants -3)", Mathf.Abs(FeetHeight() + 3f) < 0.3f);
        // The last row's middle is cell minZ+5 in ship space. The aisle walk passes only if the
        // player gets 0.5 m beyond it.
        float lastRow = HullMesher.CellCentre(built, minX + 1, -1, minZ + 5).z;
        yield return WalkTo(DeckPoint(1, -1, 2, 0f, -0.6f), 0f, 5f);
        Report($"decks: down the hall's aisle from end to end ({ShipLocal().z:F1} m along, the last row's middle at {lastRow:F1})",
            ShipLocal().z > lastRow + 0.5f && Mathf.Abs(FeetHeight() + 3f) < 0.3f);
        // Crossing the hall passes once the player is past the middle of the far side's cell, with
        // a looser 0.6 m height tolerance.
        float farSide = HullMesher.CellCentre(built, minX + 2, -1, minZ + 2).x;
        yield return WalkTo(DeckPoint(0, -1, 2, 0f, 0f), 90f, 3f);
        Report($"decks: across the hall ({ShipLocal().x:F1} m across, the far side's middle at {farSide:F1})",
            ShipLocal().x > farSide && Mathf.Abs(FeetHeight() + 3f) < 0.6f);
        yield return PictureFrom(DeckPoint(1, -1, 2, 0f, -0.9f) + ship.transform.up * 0.4f,
            DeckPoint(1, -1, 5, 0f, 1.5f) - ship.transform.up * 0.3f, "decks-hold");
        // Walking aft up the stairs from the hall should end with feet at 0, on the saloon floor.
        yield return WalkTo(DeckPoint(2, -1, 3, -0.5f, 2.6f), 180f, 6f);
        Report($"decks: up the stairs from the hall into the saloon (feet at {FeetHeight():F2} m, wants 0)", Mathf.Abs(FeetHeight()) < 0.3f);
        yield return WalkTo(DeckPoint(2, 0, 2, -0.15f, 1.2f), 0f, 5f);
        Report($"decks: from the saloon's lobby down the stairs (feet at {FeetHeight():F2} m, wants -3; ended at {ShipLocal():F1})",
            Mathf.Abs(FeetHeight() + 3f) < 0.3f);
        yield return WalkTo(DeckPoint(1, 0, 3, -1.35f, 1.2f), 180f, 6f);
        // Cell walls lie 2 m either side of a cell centre. This is the aft edge of the upper cell
        // above the stairs, and the player must end 0.5 m short of it.
        float stairHead = HullMesher.CellCentre(built, minX + 1, 1, minZ + 2).z - 2f;
        Report($"decks: up the stairs and on across the floor at their top (feet at {FeetHeight():F2} m, wants 3; {ShipLocal().z:F1} m along, the stairs' head at {stairHead:F1})",
            Mathf.Abs(FeetHeight() - 3f) < 0.3f && ShipLocal().z < stairHead - 0.5f);
        yield return Picture("decks-upper");

        // Finds the wheelhouse door near its cell and opens it server-side only if shut. It is
        // closed again after the walk through.
        ShipDoor wheelhouseDoor = DoorNear(DeckPoint(1, 1, 4, 0f, -2f));
        if (wheelhouseDoor != null && !wheelhouseDoor.Open)
            ship.ServerSetDoor(wheelhouseDoor.Index, true, false);
        yield return new WaitForSeconds(0.8f);
        yield return WalkTo(DeckPoint(1, 1, 3, 0f, 0f), 0f, 3f);
        // The walk passes when the player is 0.3 m beyond the wheelhouse's aft wall at wheelhouse
        // height.
        float aftWall = HullMesher.CellCentre(built, minX + 1, 1, minZ + 4).z - 2f;
        Report($"decks: through the door into the wheelhouse ({ShipLocal().z:F1} m along, its aft wall at {aftWall:F1}; feet at {FeetHeight():F2})",
            ShipLocal().z > aftWall + 0.3f && Mathf.Abs(FeetHeight() - 3f) < 0.3f);
        if (wheelhouseDoor != null)
            ship.ServerSetDoor(wheelhouseDoor.Index, false, false);

        // The foredeck begins at the aft wall of cell minZ+5. The port walkway walk must get past
        // it while staying on the level-0 floor.
        float foredeck = HullMesher.CellCentre(built, minX, 0, minZ + 5).z - 2f;
        yield return WalkTo(DeckPoint(0, 0, 2, -1.3f, 0f), 0f, 5f);
        Report($"decks: along the port walkway past the saloon ({ShipLocal().z:F1} m along, the foredeck starts at {foredeck:F0}; feet at {FeetHeight():F2})",
            ShipLocal().z > foredeck && Mathf.Abs(FeetHeight()) < 0.3f);
        ShipDoor sideDoor = DoorNear(DeckPoint(0, 0, 2, -0.6f, 0f));
        // The door's ship-local X is the line the player may not cross while it is shut; it falls
        // back to 0 when no door is found.
        float sideDoorX = sideDoor != null ? ship.transform.InverseTransformPoint(sideDoor.Middle).x : 0f;
        yield return WalkTo(DeckPoint(0, 0, 2, -1.3f, 0f), 90f, 2f);
        // Facing the shut door, the player must stop at least 0.1 m short of it.
        Report($"decks: a shut door holds you on the walkway ({ShipLocal().x:F1} m across, the door at {sideDoorX:F1}; {ship.GetComponentsInChildren<ShipDoor>().Length} doors aboard)",
            sideDoor != null && !sideDoor.Open && ShipLocal().x < sideDoorX - 0.1f);
        if (sideDoor != null)
            ship.RequestDoor(sideDoor.Index, Vector3.Dot(_mover.transform.position - sideDoor.Middle, sideDoor.Normal) <= 0f, null);
        yield return new WaitForSeconds(1f);
        Report($"decks: E opens it ({sideDoor != null && sideDoor.Open})", sideDoor != null && sideDoor.Open);
        yield return WalkTo(DeckPoint(0, 0, 2, -1.3f, 0f), 90f, 3f);
        // With the door open, the same walk must carry the player 0.3 m past it. The door is then
        // shut again server-side.
        Report($"decks: in through the saloon's side door from the walkway ({ShipLocal().x:F1} m across, its wall at {sideDoorX:F1})",
            ShipLocal().x > sideDoorX + 0.3f && Mathf.Abs(FeetHeight()) < 0.3f);
        if (sideDoor != null)
            ship.ServerSetDoor(sideDoor.Index, false, false);
        yield return WalkTo(DeckPoint(1, 0, 4, 1.4f, 0f), 0f, 3f);

        // Distance forward of the front saloon cell's middle. The window wall is at 2 m, so a stop
        // between 1 and 1.9 m means the window held; for example, 1.5 m passes.
        float fromMiddle = ShipLocal().z - HullMesher.CellCentre(built, minX, 0, minZ + 4).z;
        Report($"decks: the saloon's front window holds you in ({fromMiddle:F2} m from the cell's middle, its wall at 2)",
            fromMiddle > 1f && fromMiddle < 1.9f && Mathf.Abs(FeetHeight()) < 0.3f);
        float eaves = 6f;
        // HeadRoom is sampled under the ridge and 1.6 m toward the side wall. The ridge must clear
        // the 6 m eaves by 0.7 m, the side by at least 5.95 m, and the side must be 0.5 m lower
        // than the ridge.
        float underRidge = HeadRoom(DeckPoint(1, 1, 4, 0f, -1.6f));
        float bySide = HeadRoom(DeckPoint(1, 1, 4, -1.6f, -1.6f));
        Report($"decks: the wheelhouse is open up into its roof ({underRidge:F2} m under the ridge, {bySide:F2} m by the side wall, the eaves at {eaves:F1})",
            underRidge > eaves + 0.7f && bySide > eaves - 0.05f && bySide < underRidge - 0.5f);
        // With no helm, the infinite position fails the height check below, so the report fails
        // instead of throwing.
        Vector3 helmAt = ship.Helm != null ? ship.transform.InverseTransformPoint(ship.Helm.position) : Vector3.positiveInfinity;
        float frontWindow = HullMesher.CellCentre(built, minX, 1, minZ + 4).z + 2f;
        // The helm must be 3 to 5 m up and between 0 and 2.7 m aft of the front window, which sits
        // 2 m forward of the front wheelhouse cell's centre.
        Report($"decks: the helm stands in the wheelhouse, behind its front window ({frontWindow - helmAt.z:F2} m behind it, {helmAt.y:F2} m up)",
            helmAt.y > 3f && helmAt.y < 5f && frontWindow - helmAt.z > 0f && frontWindow - helmAt.z < 2.7f);

        // The save tag is what ShipReviver.For looks up, so the bunk check depends on reading it
        // before placing.
        saveTag = _mover.GetComponent<PlayerSaving>().Tag;
        foreach (string item in new[] { "bunk", "ship_stove", "locker", "ship_table", "deck_lamp" })
            inventory.AddItem(item, 1);
        // Puts one of each furniture item in the bag, then places the bunk in the hall. The bunk
        // must become the player's reviver on this ship and leave none in the bag.
        yield return PlaceFurniture("bunk", 0, -1, 2, BunkPlaced, true);

        ShipReviver reviver = ShipReviver.For(saveTag);
        Report($"furniture: a bunk in the hall, where you'll come back ({(reviver != null ? reviver.Part.Type : "none")}; {inventory.Count("bunk")} left in the bag)",
            reviver != null && reviver.Part.Type == "bunk" && reviver.Ship == ship && inventory.Count("bunk") == 0);
        if (reviver != null)
        {
            _mover.LookTowards(Quaternion.LookRotation(reviver.transform.position - _mover.transform.position).eulerAngles.y);
            yield return Picture("decks-bunk");
        }
        yield return Settle(DeckPoint(2, 0, 4, -1.2f, 0.6f));

        inventory.AddItem("raw_meat", 1);
        yield return new WaitForSeconds(0.3f);
        PlayerCrafting crafting = _mover.GetComponent<PlayerCrafting>();
        // The stove is found by part type among all furniture. If it is missing, cooking stays
        // false and the check fails.
        ShipFurniture stove = ShipFurniture.All.FirstOrDefault(f => f.Part.Type == "stove");
        bool cooking = false;
        if (stove != null)
        {
            // Loads one raw meat into the stove's machine by its key. The stove counts as cooking
            // when the machine reports busy 0.5 s later.
            MachineWorld.Instance.RequestLoad(MachineWorld.KeyOf(stove), "raw_meat", 1, null);
            yield return new WaitForSeconds(0.5f);
            cooking = MachineWorld.Instance.Busy(MachineWorld.KeyOf(stove));
        }
        Report($"furniture: a stove in the saloon, and you can cook at it ({PartCount("stove")} aboard; cooking {cooking})",
            PartCount("stove") == 1 & cooking);
        if (stove != null)
        {
            _mover.LookTowards(Quaternion.LookRotation(stove.transform.position - _mover.transform.position).eulerAngles.y);
            yield return Picture("decks-galley");
        }

        // The yacht should come with three built-in lockers and a built-in part crafter.
        List<Placed> lockers = Placements("locker");
        Placed crafter = Placements("part_crafter").FirstOrDefault();
        Report($"base: it comes with lockers and a part crafter ({lockers.Count} lockers, crafter {crafter != null}; built in {lockers.All(p => p.BuiltIn)}, {crafter != null && crafter.BuiltIn})",
            lockers.Count == 3 && lockers.All(p => p.BuiltIn) && crafter != null && crafter.BuiltIn);
        // Crew access is judged on the first locker: it must be the player's and usable by the
        // owner.
        Report($"base: the crew can open a built-in locker ({lockers.FirstOrDefault()?.IsMine(_mover.OwnerId)})",
            lockers.Count > 0 && lockers[0].IsMine(_mover.OwnerId) && lockers[0].MayUse(_mover.Owner));
        if (crafter != null)
        {
            yield return Settle(DeckPoint(0, -1, 3, 1.2f, 0f));
            PartCrafterStation station = PartCrafterStation.Near(_mover.transform.position, 4f);
            bool canMake = crafting.CanMake(Recipes.Get("deck_lamp"), out string whyNot);
            // The check passes when the lamp can be made, or when the only objection is not about
            // a part crafter. Missing materials therefore don't count against the station.
            Report($"base: you can work at the crafter in the hall ({station == crafter.GetComponent<PartCrafterStation>()}; {(canMake ? "making yes" : whyNot)})",
                station != null && (canMake || !whyNot.Contains("part crafter")));
            // Picking up a built-in crafter must be refused, so one stays aboard and none reaches
            // the bag.
            crafter.RequestPickUp(null);
            yield return new WaitForSeconds(0.8f);
            Report($"base: a built-in crafter stays aboard ({Placements("part_crafter").Count}, {inventory.Count("part_crafter")} in the bag)",
                Placements("part_crafter").Count == 1 && inventory.Count("part_crafter") == 0);
        }
        yield return PictureFrom(DeckPoint(1, -1, 4, 1.2f, -1.2f) + ship.transform.up * 0.3f,
            DeckPoint(0, -1, 2, 1.2f, -0.5f) - ship.transform.up * 0.4f, "decks-workshop");

        // A separately carried crafter is placed on the saloon deck. It must ride with the ship
        // and then come back to the bag when picked up.
        inventory.AddItem("part_crafter", 1);
        yield return PlaceFurniture("part_crafter", 1, 0, 3, CrafterPlaced, false);
        Placed ownCrafter = Placements("part_crafter").FirstOrDefault(p => !p.BuiltIn);
        Report($"base: a part crafter set on a deck rides with the ship ({ownCrafter != null}, {inventory.Count("part_crafter")} left in the bag)",
            ownCrafter != null && inventory.Count("part_crafter") == 0);
        if (ownCrafter != null)
        {
            // Settles 1.5 m forward of and 1.2 m above the crafter so it is in reach for pickup.
            yield return Settle(ownCrafter.transform.position + ship.transform.forward * 1.5f + ship.transform.up * 1.2f);
            ownCrafter.RequestPickUp(null);
            yield return new WaitForSeconds(0.8f);
            Report($"base: and comes off again ({inventory.Count("part_crafter")} in the bag)", inventory.Count("part_crafter") == 1);
        }

        lockersBefore = Placements("locker").Count;
        yield return PlaceFurniture("locker", 2, -1, 2, LockerPlaced, false);
        Placed locker = Placements("locker").FirstOrDefault(p => !p.BuiltIn);
        Report($"furniture: a locker set in the hall, riding with the ship ({locker != null}; {locker?.GetComponent<ItemContainer>()?.Title})", locker != null);
        // Counts cargo aboard and built-in cargo. The lift-and-land round trip below, as stowing
        // does, must bring back every piece and keep each one built in.
        int aboard = ShipCargo.All.Count(AboardShip);
        int builtIn = ShipCargo.All.Count(BuiltInAboard);
        var lifted = ShipSpawner.TakeCargo(ship);
        yield return new WaitForSeconds(0.5f);
        ShipSpawner.LandCargo(ship, lifted);
        yield return new WaitForSeconds(1f);
        int stillBuiltIn = ShipCargo.All.Count(StillBuiltIn);
        Report($"base: lifted off and set down again, as stowing does ({aboard} aboard, {lifted.Count} lifted, {ShipCargo.All.Count(BackAboard)} back, {stillBuiltIn} of {builtIn} still built in)",
            lifted.Count == aboard && ShipCargo.All.Count(BackAboard) == aboard && stillBuiltIn == builtIn);

        lampsBefore = PartCount("lamp");
        yield return PlaceFurniture("deck_lamp", 1, 0, 5, LampPlaced, false);
        Report($"furniture: a table in the saloon and a lamp set on the foredeck ({PartCount("table")} table, {PartCount("lamp")} lamps)",
            PartCount("table") == 1 && PartCount("lamp") == lampsBefore + 1);
        // The lamp is looked up in the live blueprint. A placement with no Type means no lamp was
        // found, and pickup is skipped.
        PartPlacement lamp = ship.GetComponent<ShipBuilder>().Blueprint.Parts.FirstOrDefault(p => p.Type == "lamp");
        if (lamp.Type != null)
        {
            // Pickup is addressed by cell, offsets and type, so these must match the placed lamp
            // exactly.
            inventory.RequestPickUpFurniture(ship, lamp.X, lamp.Y, lamp.Z, lamp.OffsetX, lamp.OffsetZ, lamp.Type);
            yield return new WaitForSeconds(0.8f);
        }
        Report($"furniture: the lamp taken off again ({PartCount("lamp")} aboard, {inventory.Count("deck_lamp")} in the bag)",
            PartCount("lamp") == lampsBefore && inventory.Count("deck_lamp") == 1);
        yield return Settle(DeckPoint(1, 0, 5, 0f, 0f));

        _mover.LookTowards(ship.transform.eulerAngles.y + 180f);
        // The yacht is expected to carry eight guns counting cannon and swivels together.
        int guns = PartCount("cannon") + PartCount("swivel");
        Report($"decks: armed ({PartCount("cannon")} cannon, {PartCount("swivel")} swivel guns)", guns == 8);
        yield return Picture("decks-block");
        // The outside shots orbit a point 2 m above the ship's origin, each from a different side,
        // height or distance.
        Vector3 middle = ship.transform.position + ship.transform.up * 2f;
        yield return PictureFrom(middle + ship.transform.right * 22f + ship.transform.forward * 16f + ship.transform.up * 8f, middle, "decks-outside");
        yield return PictureFrom(middle - ship.transform.right * 18f - ship.transform.forward * 22f + ship.transform.up * 10f, middle, "decks-outside-astern");
        yield return PictureFrom(middle + ship.transform.right * 30f + ship.transform.up * 1f, middle, "decks-outside-side");
        yield return PictureFrom(DeckPoint(2, 0, 2, 0.2f, -1.6f) + ship.transform.up * 0.6f,
            DeckPoint(0, 0, 4, 0f, 0.5f) + ship.transform.up * 1.4f, "decks-cabin");
        yield return PictureFrom(DeckPoint(1, 0, 1, 0.4f, -1.6f) + ship.transform.up * 0.4f, DeckPoint(1, 0, 4, 0f, 2f), "decks-saloon");
        yield return PictureFrom(DeckPoint(1, 1, 3, -1.35f, 0f) + ship.transform.up * 1.2f, DeckPoint(1, 1, 1, -1.35f, -1f), "decks-stairhead");
        yield return PictureFrom(middle + ship.transform.right * 26f + ship.transform.forward * 30f + ship.transform.up * 2f, middle, "decks-outside-bow");
        yield return PictureFrom(middle + ship.transform.right * 22f - ship.transform.forward * 8f - ship.transform.up * 12f, middle, "decks-outside-below");

        yield return Settle(DeckPoint(1, 1, 4, 0f, -0.6f));
        // Takes the helm for the player and pictures the console. Passing -1 afterwards gives the
        // helm up before the camera runs.
        ship.LabTakeHelm(_mover.OwnerId);
        yield return new WaitForSeconds(2f);
        yield return Picture("decks-helm");
        // The console is the helm's parent, so the camera points are in console space: 1.8 m up
        // and 0.9 m back, looking at 1.15 m up and 0.2 m ahead.
        Transform console = ship.Helm.parent;
        yield return PictureFrom(console.TransformPoint(new Vector3(0f, 1.8f, -0.9f)),
            console.TransformPoint(new Vector3(0f, 1.15f, 0.2f)), "decks-console");
        ShipInstruments instruments = ship.GetComponentInChildren<ShipInstruments>();
        // The instruments need a compass and exactly four height digits.
        Report($"helm: the console has its instruments ({instruments != null})",
            instruments != null && instruments.Compass != null && instruments.HeightDigits.Length == 4);
        ship.LabTakeHelm(-1);

        // Resets the camera samples and pins the pitch at 8°. TrackCamera then samples in the
        // background while each measured walk or turn runs.
        reachWas = -1f;
        reachMin = 0f;
        reachMax = 0f;
        biggestJump = 0f;
        jumps = 0;
        measured = 0;
        measuring = true;
        _mover.LabCameraPitch = 8f;
        Coroutine tracking = StartCoroutine(TrackCamera());
        int allJumps = 0;
        yield return WalkMeasured(DeckPoint(1, -1, 2, 0f, -0.6f), 0f, 3.5f);
        NoteCameraRun("down the hall");
        allJumps += jumps;
        yield return WalkMeasured(DeckPoint(0, -1, 2, 0.4f, -1f), 0f, 3f);
        NoteCameraRun("along the hall's wall");
        allJumps += jumps;
        yield return TurnAround(DeckPoint(1, -1, 3, 0f, 0f), 6f);
        NoteCameraRun("turning round in the hall");
        allJumps += jumps;
        yield return WalkMeasured(DeckPoint(1, 0, 1, 0.4f, -1.2f), 0f, 2.5f);
        NoteCameraRun("in at the saloon's aft door");
        allJumps += jumps;
        yield return TurnAround(DeckPoint(1, 0, 4, 0f, -1f), 6f);
        NoteCameraRun("turning round in the saloon");
        allJumps += jumps;
        // The side door is opened only for the in-and-out runs through it, then shut again.
        if (sideDoor != null)
            ship.ServerSetDoor(sideDoor.Index, true, false);
        yield return new WaitForSeconds(0.8f);
        yield return WalkMeasured(DeckPoint(0, 0, 2, -1.3f, 0f), 90f, 2f);
        NoteCameraRun("in at the saloon's side door");
        allJumps += jumps;
        yield return WalkMeasured(DeckPoint(0, 0, 2, 0.4f, 0f), -90f, 2f);
        NoteCameraRun("out at the saloon's side door");
        allJumps += jumps;
        if (sideDoor != null)
            ship.ServerSetDoor(sideDoor.Index, false, false);
        yield return WalkMeasured(DeckPoint(2, -1, 3, -0.5f, 2.6f), 180f, 4f);
        NoteCameraRun("up the stairs from the hall");
        allJumps += jumps;
        // Stops sampling before stopping the tracker, and clears the pitch override so the
        // player's own camera pitch returns.
        measuring = false;
        StopCoroutine(tracking);
        _mover.LabCameraPitch = null;
        // Passes with at most three camera jumps summed over all eight runs.
        Report($"camera: it hardly jumps indoors ({allJumps} jumps in on all these ways; it was 7 before step 2)", allJumps <= 3);

        // Unmoors and sets the levers, then lets the ship fly 3 s. The stair climb must succeed
        // while the ship covers more than 5 m, after which the levers go back to zero.
        ship.ServerUnmoor();
        ship.LabLevers(0.5f, 0f, 0.6f);
        yield return new WaitForSeconds(3f);
        Vector3 setOff = ship.transform.position;
        yield return WalkTo(DeckPoint(2, -1, 3, -0.5f, 2.6f), 180f, 6f);
        float flown = Vector3.Distance(setOff, ship.transform.position);
        Report($"decks: up the stairs in flight (feet at {FeetHeight():F2} m, wants 0; the ship flew {flown:F0} m meanwhile)",
            Mathf.Abs(FeetHeight()) < 0.3f && flown > 5f);
        ship.LabLevers(0f, 0f, 0f);

        // Replaces the slipway's working design with the gunship and launches again. A failed
        // launch ends the run here.
        slip.LabSetWorking(ShipPresets.Bastion());
        string bastionWhy = slip.ServerLaunch(_mover.OwnerId, out launchNote);
        yield return new WaitForSeconds(2f);
        bastion = slip.Berthed;
        Report($"bastion: launched into the berth ({bastion != null}{(bastionWhy != null ? ": " + bastionWhy : "")})", bastion != null);
        if (bastion == null)
            yield break;
        gunship = bastion.GetComponent<ShipBuilder>().Blueprint;
        gunX = gunship.Cells.Min(c => c.X);
        gunZ = gunship.Cells.Min(c => c.Z);
        float gunLastRow = HullMesher.CellCentre(gunship, gunX + 1, -1, gunZ + 5).z;
        int cannons = gunship.Parts.Count(p => p.Type == "cannon");
        int bastionBuiltIn = ShipCargo.All.Count(BastionBuiltIn);
        // The gunship expects a 12-cell gun deck, a 9-cell saloon, six cannon and four built-in
        // pieces.
        Report($"bastion: one room to a level, {cannons} cannon, {bastionBuiltIn} built in ({gunship.RoomOf(gunX + 1, -1, gunZ + 2).Count} cells in the hall, {gunship.RoomOf(gunX + 1, 0, gunZ + 2).Count} in the saloon)",
            gunship.RoomOf(gunX + 1, -1, gunZ + 2).Count == 12 && gunship.RoomOf(gunX + 1, 0, gunZ + 2).Count == 9 && cannons == 6 && bastionBuiltIn == 4);
        // The gunship repeats the yacht's aisle and stair walks through its own helpers, using the
        // same 3 m level heights and stair-head rule.
        yield return WalkBastion(BastionPoint(1, -1, 2, 0f, -0.6f), 0f, 5f);
        Report($"bastion: down the gun deck's aisle ({BastionLocal().z:F1} m along, the last row's middle at {gunLastRow:F1})",
            BastionLocal().z > gunLastRow + 0.5f && Mathf.Abs(BastionFeet() + 3f) < 0.3f);
        yield return WalkBastion(BastionPoint(2, -1, 3, -0.5f, 2.6f), 180f, 6f);
        Report($"bastion: up the stairs into the saloon (feet at {BastionFeet():F2} m, wants 0)", Mathf.Abs(BastionFeet()) < 0.3f);
        yield return WalkBastion(BastionPoint(2, 0, 2, -0.15f, 1.2f), 0f, 5f);
        Report($"bastion: down the stairs from the lobby (feet at {BastionFeet():F2} m, wants -3)", Mathf.Abs(BastionFeet() + 3f) < 0.3f);
        yield return WalkBastion(BastionPoint(1, 0, 3, -1.35f, 1.2f), 180f, 6f);
        float gunStairHead = HullMesher.CellCentre(gunship, gunX + 1, 1, gunZ + 2).z - 2f;
        Report($"bastion: up the stairs and on across the floor at their top (feet at {BastionFeet():F2} m, wants 3; {BastionLocal().z:F1} m along, the stairs' head at {gunStairHead:F1})",
            Mathf.Abs(BastionFeet() - 3f) < 0.3f && BastionLocal().z < gunStairHead - 0.5f);
        yield return PictureFrom(BastionPoint(1, -1, 2, 0f, -0.9f) + bastion.transform.up * 0.4f,
            BastionPoint(1, -1, 5, 0f, 1.5f) - bastion.transform.up * 0.3f, "decks-bastion-hall");
        yield return PictureFrom(BastionPoint(1, 0, 1, 0.4f, -1.6f) + bastion.transform.up * 0.4f,
            BastionPoint(1, 0, 3, 0f, 2f), "decks-bastion-saloon");
        Vector3 bastionMiddle = bastion.transform.position + bastion.transform.up * 2f;
        yield return PictureFrom(bastionMiddle + bastion.transform.right * 30f + bastion.transform.up * 1f, bastionMiddle, "decks-bastion-side");
    }
}
