using Prinodex.Net;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

namespace Prinodex.Player
{
    /// <summary>
    /// The crew's stores: a chest that belongs to a crew. Crewmates may open it; once the crew no
    /// longer exists anyone may.
    /// </summary>
    [RequireComponent(typeof(Placed))]
    public sealed class CrewChest : NetworkBehaviour
    {
        /// <summary>
        /// 0 means the chest belongs to nobody, which is what ServerSetCrew stores for "no crew".
        /// </summary>
        public readonly SyncVar<int> _crew = new SyncVar<int>(0, default(SyncTypeSettings));
        public readonly SyncVar<string> _crewName = new SyncVar<string>("", default(SyncTypeSettings));

        public int Crew => _crew.Value;
        public string CrewName => _crewName.Value;

        /// <summary>The crew is gone (or there are no crews), so anyone may open it.</summary>
        public bool CrewGone => Crews.Instance == null || !Crews.Instance.Exists(_crew.Value);

        /// <summary>
        /// CrewGone is checked first, so Crews.Instance is never null by the time CrewOf is called.
        /// </summary>
        public bool MayOpen(int clientId) => CrewGone || Crews.Instance.CrewOf(clientId) == _crew.Value;

        /// <summary>Server side: hands the chest to a crew (0 for nobody) and records the crew's label.</summary>
        public void ServerSetCrew(int crew)
        {
            _crew.Value = crew;
            // The label is empty for crew 0, with no Crews, or for a crew that no longer exists.
            // The log below reads that empty label as "nobody's".
            _crewName.Value = crew != 0 && Crews.Instance != null && Crews.Instance.Exists(crew)
                ? Crews.Instance.ServerOwnerLabel(crew, -1) : "";
            Debug.Log($"[Prinodex] A crew chest at {transform.position} is " +
                      (_crewName.Value.Length > 0 ? _crewName.Value + "'s" : "nobody's") + ".");
        }
    }
}
