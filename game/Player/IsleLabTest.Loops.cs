/*
 * Drives the player's bag and a cooking campfire through the same server requests a player would
 * make, then reports each result. Each step sends a request and waits a short real-time moment so
 * the server's answer can sync back before the state is read again. Counts taken before a request
 * are kept so each check measures only that request's effect. If the campfire cannot be found, the
 * machine loop stops early so nothing later runs without a fire.
 */
using System.Collections;
using System.Linq;
using Prinodex.Combat;
using Prinodex.World.Isle;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        /// <summary>The bag: a stack split off and tidied back, the glider worn, and the screen
        /// pictured.</summary>
        IEnumerator InventoryLoop()
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            InventoryPanel panel = _mover.GetComponent<InventoryPanel>();
            inventory.AddItem("wood", 30);
            inventory.AddItem("glider", 1);
            yield return new WaitForSeconds(0.3f);

            // The wood stack count before the split is the baseline: the split should add exactly
            // one stack, and the tidy should bring the count back to it.
            int stacks = inventory.Stacks.Count(s => s.Item == "wood");
            BagStack wood = inventory.Stacks.First(s => s.Item == "wood");
            Bag.FindRoom(inventory.Stacks.ToList(), "wood", out int x, out int y, out bool turned);
            // Splits off half the stack, rounded down: 30 wood sends 15 to the free spot that
            // Bag.FindRoom found for wood.
            inventory.RequestSplit(wood.Uid, wood.Amount / 2, x, y, turned);
            yield return new WaitForSeconds(0.3f);
            Report($"bag: a stack of {wood.Amount} wood split in two ({stacks} to {inventory.Stacks.Count(s => s.Item == "wood")} stacks, {inventory.Count("wood")} wood)",
                inventory.Stacks.Count(s => s.Item == "wood") == stacks + 1);
            inventory.RequestTidy();
            yield return new WaitForSeconds(0.3f);
            Report($"bag: tidied back together ({inventory.Stacks.Count(s => s.Item == "wood")} stacks)",
                inventory.Stacks.Count(s => s.Item == "wood") == stacks);

            inventory.RequestWear(inventory.Stacks.First(s => s.Item == "glider").Uid);
            yield return new WaitForSeconds(0.3f);
            Report($"bag: the glider worn ({inventory.Wearing("glider")})", inventory.Wearing("glider"));
            // The panel is shown only while the inventory picture is taken, then hidden again.
            panel.LabShow(true);
            yield return Picture("inventory");
            panel.LabShow(false);
        }

        /// <summary>A machine: raw meat loaded on a lit campfire cooks, and Take all brings it
        /// back to the bag.</summary>
        IEnumerator MachinesLoop(Isle isle)
        {
            PlayerInventory inventory = _mover.GetComponent<PlayerInventory>();
            MachineWorld machines = MachineWorld.Instance;
            yield return Settle(isle.Spawns[0].position + Vector3.up * 1.6f);
            inventory.AddItem("campfire", 1);
            // The campfire is aimed 2.5 m ahead of where the player faces and dropped to the
            // island's ground height there.
            Vector3 where = _mover.transform.position + _mover.Graphics.forward * 2.5f;
            where.y = isle.GroundHeight(where);
            inventory.RequestPlaceCampfire(where);
            yield return new WaitForSeconds(1f);
            // Searches within 6 m of the player, which covers the fire placed 2.5 m ahead.
            Campfire fire = Campfire.NearestLit(_mover.transform.position, 6f);
            Report($"machines: a campfire lit ({fire != null})", fire != null && machines != null);
            if (fire == null || machines == null) yield break;

            string key = MachineWorld.KeyOf(fire);
            // The cooked meat already in the bag is the baseline, so the Take all check counts
            // only the 2 that come back from the fire.
            int cooked = inventory.Count("cooked_meat");
            inventory.AddItem("raw_meat", 2);
            machines.RequestLoad(key, "raw_meat", 2);
            float until = Time.time + 20f;
            while (Time.time < until && CountOf(machines, key, "cooked_meat") < 2) yield return null;
            Report($"machines: 2 raw meat cooked on it ({CountOf(machines, key, "cooked_meat")} cooked)", CountOf(machines, key, "cooked_meat") == 2);
            machines.RequestTakeAll(key);
            yield return new WaitForSeconds(0.3f);
            Report($"machines: Take all gives it back ({inventory.Count("cooked_meat") - cooked} cooked meat)", inventory.Count("cooked_meat") == cooked + 2);
        }
    }
}
