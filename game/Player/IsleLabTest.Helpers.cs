using System.Collections;
using System.Linq;
using FishNet.Object;
using Prinodex.Combat;
using Prinodex.Creatures;
using Prinodex.World;
using UnityEngine;

namespace Prinodex.Player
{
    public sealed partial class IsleLabTest : MonoBehaviour
    {
        // A creature of the run's, spawned on the server where it's put.
        private T Arrange<T>(NetworkObject prefab, Vector3 at, ref Run run) where T : Creature
            => SpawnAt<T>(run.Manager, prefab, at);

        // A spot on the island, metres off where the run stands, a metre over the ground.
        private Vector3 GroundSpot(float x, float z, ref Run run)
        {
            // The ground height is read at the shifted point, so the spot follows the slope there,
            // not the height where the run stands.
            var at = run.Here + new Vector3(x, 0f, z);
            at.y = isle.GroundHeight(at) + 1f;
            return at;
        }

        // Keeps the player going through the fight.
        private void Keep(ref Run run) => FeedAPerson(run.Vitals);

        // How many pieces of the island's fill go by this name.
        private int Has(string name) => CountNamed(isle, name);

        // How many of an item a container holds; none when there's no container.
        private static int Have(ItemContainer container, string item)
            => container != null ? Bag.Count(container.Stacks.ToList(), item) : 0;

        // Stands by a tree and fells it.
        private IEnumerator FellTree(IsleTree tree)
        {
            var away = _mover.transform.position - tree.transform.position;
            // Flattened so the stand spot is level with the tree. If the mover is right over the
            // tree the offset is zero, and normalized gives zero, so the stand spot falls on the
            // tree.
            away.y = 0f;
            yield return Settle(tree.transform.position + away.normalized * 2.5f + Vector3.up * 1.6f);
            TreeFelling.Instance.RequestFell(tree.Id);
            // The pause gives the fell request time to land before the caller reads the tree or
            // the bag.
            yield return new WaitForSeconds(0.6f);
        }
    }
}
