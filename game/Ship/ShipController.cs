using System.Collections;
using System.Collections.Generic;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using FishNet.Serializing;
using FishNet.Transporting;
using Prinodex.Core;
using Prinodex.Weather;
using Prinodex.Combat;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>The helm and the ship's physics. The server is the authority: it reads the levers,
    /// flies the ship, and FishNet's NetworkTransform tells everyone what happened.</summary>
    public sealed class ShipController : NetworkBehaviour, ITravelling
    {
        /// <summary>
        /// IsNearHelm allows a further 0.5 m on top of this.
        /// </summary>
        [Tooltip("How far from the helm a player can take it, metres.")]
        [SerializeField] private float _helmReach = 2.5f;

        public readonly SyncVar<float> _throttle = new(0f);
        public readonly SyncVar<float> _wheel = new(0f);
        public readonly SyncVar<float> _lift = new(0f);
        /// <summary>
        /// -1 means nobody is at the helm. Every check on it treats any negative value as empty.
        /// </summary>
        public readonly SyncVar<int> _pilot = new(-1);
        public readonly SyncVar<bool> _moored = new(false);
        /// <summary>
        /// -1 when not moored. ServerUnmoor always resets it to -1.
        /// </summary>
        public readonly SyncVar<int> _mooredBy = new(-1);
        /// <summary>Who owns the ship: a crew's id here, or a solo player's client id in the one
        /// below.</summary>
        public readonly SyncVar<int> _ownerCrew = new(0);
        /// <summary>
        /// -1 means no player owner. _ownerCrew uses 0 for no crew.
        /// </summary>
        public readonly SyncVar<int> _ownerPlayer = new(-1);
        /// <summary>Whose it is, for the sign on it.</summary>
        public readonly SyncVar<string> _ownerName = new("");
        /// <summary>Your own key for a ship you raised or claimed - what the service files it
        /// under, and what raises it back when a ship of yours finds itself unbound.</summary>
        public string OwnerTag { get; private set; }
        /// <summary>Whether a crew that still exists, or a player, owns the ship.</summary>
        public bool Owned => (_ownerCrew.Value != 0 && Crews.Instance != null && Crews.Instance.Exists(_ownerCrew.Value))
                          || _ownerPlayer.Value != -1;
        public int OwnerCrew => _ownerCrew.Value;
        public int OwnerPlayer => _ownerPlayer.Value;
        public string OwnerName => _ownerName.Value;
        /// <summary>Whether the client is in the owning crew, or in the same crew as the owning
        /// player.</summary>
        public bool IsOwners(int clientId)
        {
            var crews = Crews.Instance;
            // The crew check comes first. For a player-owned ship, crewmates of that player count
            // as owners too.
            if (_ownerCrew.Value != 0 && crews != null && crews.CrewOf(clientId) == _ownerCrew.Value) return true;
            return _ownerPlayer.Value != -1 && Crews.SameCrew(clientId, _ownerPlayer.Value);
        }

        public bool Moored => _moored.Value;
        public int MooredBy => _mooredBy.Value;
        public NetworkObject MooredTo => _mooredTo.Value;

        /// <summary>Only the ship's own crew may take a moored ship: its owners, or for an unowned
        /// one the crew of whoever moored it. A ship under way lets anyone.</summary>
        public bool IsCrew(int clientId) => !Moored || (Owned ? IsOwners(clientId) : Crews.SameCrew(clientId, _mooredBy.Value));

        /// <summary>What to save about who owns the ship: the crew for a crew's ship, the tag for a
        /// player's, and nothing when it is unowned.</summary>
        public ShipOwnership ServerOwnership => !Owned
            ? new ShipOwnership()
            : new ShipOwnership
            {
                Crew = _ownerPlayer.Value == -1 ? _ownerCrew.Value : 0,
                Tag = OwnerTag,
                Name = _ownerName.Value
            };

        /// <summary>Makes the ship belong to the claimer's crew, or to the claimer when they have
        /// none. Does nothing if they own it already.</summary>
        /// <param name="by">The client taking the ship.</param>
        public void ServerClaim(int by)
        {
            // Not the server, a negative id, or a claimer who already counts as an owner
            // (including a crewmate of the owning player) changes nothing.
            if (!IsServerStarted || by < 0 || (Owned && IsOwners(by))) return;
            var crews = Crews.Instance;
            int crew = crews != null ? crews.CrewOf(by) : 0;
            // Taken before the fields change, so the log can name the previous owner.
            string before = Owned ? _ownerName.Value : null;
            _ownerCrew.Value = crew;
            // A crewed ship belongs to the crew, so the player's own id is cleared.
            _ownerPlayer.Value = crew != 0 ? -1 : by;
            // Raising your own back keeps the service's handle on it: you said its tag before,
            // which is exactly what makes the ocean give it to you next time.
            OwnerTag = crew == 0 && crews != null ? crews.ServerTagOf(by) : null;
            // Without Crews the label falls back to the client id.
            _ownerName.Value = crews != null ? crews.ServerOwnerLabel(crew, by) : $"Player {by}";
            NoteKeeper(by);
            Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' is now {_ownerName.Value}'s" +
                      (before != null ? $" (was {before}'s)" : "") + ".");
        }

        /// <summary>Puts back an ownership saved earlier: a crew that still exists, or else the
        /// player whose tag it carries.</summary>
        public void ServerRestoreOwnership(ShipOwnership owned)
        {
            if (!IsServerStarted) return;
            var crews = Crews.Instance;
            // A saved crew wins only if it still exists. Otherwise the tag is tried, and with
            // neither the current ownership is left as it is.
            if (owned.Crew != 0 && crews != null && crews.Exists(owned.Crew))
            {
                _ownerCrew.Value = owned.Crew;
                _ownerPlayer.Value = -1;
                OwnerTag = null;
                _ownerName.Value = owned.Name ?? "";
            }
            else if (!string.IsNullOrEmpty(owned.Tag) && crews != null)
            {
                _ownerCrew.Value = 0;
                _ownerPlayer.Value = crews.ServerIdOfTag(owned.Tag);
                OwnerTag = owned.Tag;
                _ownerName.Value = owned.Name ?? "";
            }
        }

        /// <summary>Hands a player-owned ship to another player; a ship with no player owner is
        /// left alone.</summary>
        /// <param name="id">The client who now owns it.</param>
        public void ServerSetOwnerPlayer(int id)
        {
            // Crew-owned and unowned ships keep _ownerPlayer at -1, so only a player-owned ship
            // changes hands here.
            if (_ownerPlayer.Value != -1) _ownerPlayer.Value = id;
        }

        /// <summary>Clears the ship's ownership, for the test lab.</summary>
        public void LabDisown()
        {
            _ownerCrew.Value = 0;
            _ownerPlayer.Value = -1;
            _ownerName.Value = "";
            OwnerTag = null;
        }

        /// <summary>The NetworkObject it is made fast to, so the rope and the hull can be drawn
        /// to hit the same point. A jetty, or another ship made fast alongside it.</summary>
        public readonly SyncVar<NetworkObject> _mooredTo = new();

        /// <summary>Tie up at a jetty and stay there until someone mans the helm. Used when a ship
        /// is loaded into the world and when a player first raises one.</summary>
        public void ServerMoor(NetworkObject to, Vector3 holdAt, int by,
                               System.Nullable<Quaternion> holdRotation = null,
                               bool instant = false, bool claim = true)
        {
            if (!IsServerStarted) return;
            _moored.Value = true;
            _mooredBy.Value = by;
            // A saved ship is already somebody's. Claiming there too would fire the ownership save
            // before the original, saved when it was travelling, has been read back in.
            if (claim) ServerClaim(by);
            NoteKeeper(by);
            _mooredTo.Value = to;
            // HoldMoored eases from this pose to holdAt and _holdRotation over WinchSeconds.
            _holdFrom = transform.position;
            _holdFromRotation = transform.rotation;
            _holdAt = holdAt;
            // The mooring point's own heading, when it has one, so a ship drawn in lines up with
            // where it berths rather than taking whatever way it happened to be left.
            _holdRotation = holdRotation ?? Quaternion.Euler(0f, Yaw, 0f);
            // Placing it rather than arriving at it, for a world that is assembled on the spot.
            _winch = instant ? 1f : 0f;
            // With _winch already at 1, HoldMoored's lerp sits at holdAt from its first tick.
            if (instant)
            {
                transform.SetPositionAndRotation(holdAt, _holdRotation);
                _attitude = _holdRotation;
            }
            // The ship starts its stay at rest with every lever at zero, so nothing carries over
            // to the moment it is untied.
            _velocity = Vector3.zero;
            _spin = Vector3.zero;
            _throttle.Value = _wheel.Value = _lift.Value = 0f;
            Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' moored by player {by}.");
        }

        public void ServerSetMooredBy(int by)
        {
            if (_moored.Value) _mooredBy.Value = by;
        }

        /// <summary>Let go and carry on. The caller is expected to have made sure somebody can
        /// still fly the thing.</summary>
        public void ServerUnmoor()
        {
            if (!IsServerStarted || !_moored.Value) return;
            _moored.Value = false;
            _mooredBy.Value = -1;
            _mooredTo.Value = null;
            // The attitude is resynced from the transform HoldMoored last wrote.
            _attitude = transform.rotation;
            _velocity = Vector3.zero;
            _spin = Vector3.zero;
            // Lift starts at exactly gravity, capped by capacity, so the ship hovers on release.
            // With capacity 6 and gravity 9.81 it would instead sink at 3.81 m/s².
            _liftAcceleration = Mathf.Min(Tuning.Gravity, LiftCapacity(Stats, Tuning));
            Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' untied.");
        }

        /// <summary>Made fast at one of the jetty's own slips rather than at somewhere it happens
        /// to be, so there is no port belonging to another crew's ship to refuse it.</summary>
        public bool Berthed => _moored.Value && _mooredTo.Value != null
                             && _mooredTo.Value.GetComponent<ShipyardSlip>() != null;
        private Vector3 _holdFrom;
        private Vector3 _holdAt;
        private Quaternion _holdFromRotation;
        private Quaternion _holdRotation;
        /// <summary>0 while drawing level, 1 once it is there. Drives the pitch and roll back to
        /// the moorings' own, so the ship does not come in nose down.</summary>
        private float _winch;
        private const float WinchSeconds = 3f;

        private bool HoldMoored(float dt)
        {
            // Returning false lets ServerTick fly the ship as normal.
            if (!_moored.Value) return false;
            // A moored ship is still somebody's to sail, but a deliberate steer off a berth at
            // one of the jetty's own slips means the captain means to go - standing on a lift
            // with no thrust does not move it, so that has to be the thing that unties it.
            if (_pilot.Value >= 0 && IsCrew(_pilot.Value)
                && Mathf.Abs(_throttle.Value) > 0.05f && Berthed)
            {
                Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' cast off from its berth.");
                ServerUnmoor();
                return false;
            }
            // Each second adds a third to _winch, so the draw takes 3 s whatever the tick rate.
            // SmoothStep then eases it in and out at both ends.
            _winch = Mathf.Min(1f, _winch + dt / WinchSeconds);
            float step = Mathf.SmoothStep(0f, 1f, _winch);
            _velocity = Vector3.zero;
            _spin = Vector3.zero;
            _attitude = Quaternion.Slerp(_holdFromRotation, _holdRotation, step);
            transform.SetPositionAndRotation(Vector3.Lerp(_holdFrom, _holdAt, step), _attitude);
            // Ropes read the mooring points from the collider positions, and a transform moved
            // straight on the rigidbody is not seen until the next physics step.
            Physics.SyncTransforms();
            // Rope forces collected while held are thrown away. They would otherwise build up and
            // fire all at once on unmooring.
            _ropePull = Vector3.zero;
            _ropeTorque = Vector3.zero;
            return true;
        }

        private Vector3 _ropePull;
        private Vector3 _ropeTorque;
        /// <summary>Asked of each rope every tick. The rope reads the ship, not the other way
        /// round, so nothing here learns which ropes it has.</summary>
        public void AddRopePull(Vector3 force) => _ropePull += force;

        /// <summary>The same hold, with the part of it that cannot simply drag the ship along:
        /// a rope holds where IT is made fast, so off the centre of mass it spins, and a ship
        /// with a tow line run off one side comes round on it. A straight tow - passed through
        /// the tug's own centre of mass - is the clean case and spins nothing.</summary>
        public void AddRopePull(Vector3 force, Vector3 at)
        {
            _ropePull += force;
            // The lever arm is measured from the centre of mass as placed by _attitude, the same
            // orientation the physics uses.
            _ropeTorque += Vector3.Cross(at - (transform.position + _attitude * Stats.CentreOfMass), force);
        }

        public float Throttle => _throttle.Value;
        public float Wheel => _wheel.Value;
        public float Lift => _lift.Value;
        public int PilotId => _pilot.Value;
        public Transform Helm => _builder != null ? _builder.Helm : null;
        public float HelmReach => _helmReach;

        /// <summary>
        /// Recomputed only when the blueprint reference or the health version changes.
        /// _statsVersion starts at -1, so the first read always computes.
        /// </summary>
        public ShipStats Stats
        {
            get
            {
                var blueprint = _builder != null ? _builder.Blueprint : null;
                var version = _health != null ? _health.Version : 0;
                if (blueprint != _statsFor || version != _statsVersion)
                {
                    _statsFor = blueprint;
                    _statsVersion = version;
                    _cachedStats = ShipStats.Compute(blueprint, _health != null ? _health.Parts : null);
                }
                return _cachedStats;
            }
        }

        /// <summary>The speed, smoothed. The raw rate bounces at every hitch, and carrying that onto
        /// the camera would make the chase shake.</summary>
        public float Speed => _speed;

        /// <summary>What the ship is doing, for anything close: its own velocity on the server,
        /// the movement NetworkTransform has been shown from the client. The rigidbody's velocity is
        /// never on a client - the transform is set over the network, not simulated - so watching it
        /// tells you nothing. A real velocity is worked out rather than guessed, and it eases towards
        /// that: the arrivals come in steps, so the step is what shows on a rolling ship.</summary>
        public Vector3 ClientVelocity => IsServerStarted ? _velocity : _clientVelocity;
        private Vector3 _clientVelocity;

        public Vector3 Velocity => _velocity;
        /// <summary>Where the ship is pointing, as a heading in degrees.</summary>
        public float Yaw => HeadingOf(_attitude);

        /// <summary>How far the bow is pitched, in degrees from level.</summary>
        public float PitchAngle => Mathf.Asin(Mathf.Clamp(-(_attitude * Vector3.forward).y, -1f, 1f)) * Mathf.Rad2Deg;
        /// <summary>Heel by the wing, in degrees from level.</summary>
        public float RollAngle => Mathf.Atan2((_attitude * Vector3.right).y, (_attitude * Vector3.up).y) * Mathf.Rad2Deg;
        /// <summary>
        /// Spin about world up, in degrees per second.
        /// </summary>
        public float TurnRate => _spin.y * Mathf.Rad2Deg;

        /// <summary>The way the ship is facing, as a heading. The ship no longer keeps its
        /// transform upright, so the transform's own eulerAngles.y is a
        /// decomposition of the full rotation rather than a yaw: at 90 degrees of pitch it jumps
        /// to degenerate values as the forward vector crosses vertical, so steering had been
        /// reading garbage once the hull leaned.</summary>
        private static float HeadingOf(Quaternion attitude)
        {
            Vector3 forward = attitude * Vector3.forward;
            forward.y = 0f;
            // A squared length under 1e-6 is a horizontal part under about 0.001. At that point
            // forward is near vertical, so the ship's down axis, which is then horizontal, gives
            // the heading instead.
            if (forward.sqrMagnitude < 1e-6f)
            {
                forward = attitude * Vector3.down;
                forward.y = 0f;
                if (forward.sqrMagnitude < 1e-6f) return 0f;
            }
            return Quaternion.LookRotation(forward).eulerAngles.y;
        }

        /// <summary>No-network levers for the test lab, which has no server's worth of authority.</summary>
        public void LabLevers(float throttle, float wheel, float lift)
        {
            if (!IsServerStarted) return;
            // Once set, SetLevers ignores every pilot and ServerTick skips the level-off, for the
            // rest of this instance's life.
            _labDriven = true;
            _throttle.Value = Mathf.Clamp(throttle, -1f, 1f);
            _wheel.Value = Mathf.Clamp(wheel, -1f, 1f);
            _lift.Value = Mathf.Clamp(lift, -1f, 1f);
        }

        public void LabReset(Vector3 position, float heading)
        {
            LabLevers(0f, 0f, 0f);
            // A fitting that burned out has to come back before the next run at the sea.
            if (_health != null) _health.ServerRepairAll();
            // A test puts the ship back pointing where it means to go rather than on whatever
            // heading the last one held.
            _holdHeading = float.NaN;
            _velocity = Vector3.zero;
            _ropePull = Vector3.zero;
            _attitude = Quaternion.Euler(0f, heading, 0f);
            _spin = Vector3.zero;
            _liftAcceleration = Mathf.Min(Tuning.Gravity, LiftCapacity(Stats, Tuning));
            // The reset spot is taken as clear, so the bumpers collide from the first tick.
            _clearing = false;
            transform.SetPositionAndRotation(position, _attitude);
            Physics.SyncTransforms();
        }

        public void LabVelocity(Vector3 velocity) => _velocity = velocity;

        public void LabTakeHelm(int clientId)
        {
            if (!IsServerStarted) return;
            _pilot.Value = clientId;
            // Taking the helm counts as acting for spawn protection, just as it does through
            // ToggleHelm.
            if (clientId >= 0)
            {
                SpawnProtection.Act(clientId);
                _lastPilot = clientId;
                NoteKeeper(clientId);
            }
        }

        public int LastPilot => _lastPilot;

        public float LeftSince { get; set; } = -1f;

        /// <summary>Who is keeping the ship: their service key and their player id. Looking it
        /// up later does not give it back: a leaver has gone already, and the player with that id
        /// next join can be somebody else. Server-side, not synced, because nobody elsewhere has
        /// any use for it.</summary>
        public string Keeper { get; set; }

        /// <summary>Remembers who is keeping the ship, by their service key, unless it is owned by
        /// somebody else.</summary>
        private void NoteKeeper(int clientId)
        {
            // A ship owned by somebody else keeps its keeper.
            if (Owned && !IsOwners(clientId)) return;
            // A client who has already left has no connection, so the keeper stays as it was.
            if (ServerManager == null || !ServerManager.Clients.TryGetValue(clientId, out var connection)) return;
            var key = CharacterService.KeyOf(connection).Tag;
            // A player with no service key has nothing to be remembered by.
            if (!string.IsNullOrEmpty(key)) Keeper = ShipStowing.Identity(key, clientId);
        }
        private int _lastPilot = -1;
        private float _holdHeading = float.NaN;

        /// <summary>Has the wheel hold a heading, for tests and the wall-test autopilot.</summary>
        public void LabHoldHeading(float heading) => _holdHeading = heading;

        private void HoldHeading()
        {
            if (float.IsNaN(_holdHeading)) return;
            float error = Mathf.DeltaAngle(_holdHeading, Yaw);
            // A 15° error gives full wheel, and turning at 20°/s takes a full wheel back off.
            // Sitting 7.5° past the heading and not yet turning gives a wheel of -0.5. While a
            // heading is held, this overwrites the pilot's wheel every tick.
            _wheel.Value = Mathf.Clamp(-error / 15f - TurnRate / 20f, -1f, 1f);
        }

        /// <summary>Turns the ship to a heading straight away, without dragging it through a turn,
        /// keeping its pitch and roll.</summary>
        public void LabHeading(float heading)
        {
            // Rotating about world up by the difference keeps pitch and roll as they were.
            _attitude = Quaternion.Euler(0f, heading - Yaw, 0f) * _attitude;
            _spin = Vector3.zero;
        }

        /// <summary>Straight onto a pitch and a roll, keeping the heading.</summary>
        public void LabTilt(float pitch, float roll)
        {
            _attitude = Quaternion.Euler(pitch, Yaw, roll);
            _spin = Vector3.zero;
        }

        /// <summary>An impulse at a point in the ship's frame: it moves the ship and spins it about
        /// its centre of mass.</summary>
        public void LabShove(Vector3 impulse, Vector3 localPoint)
        {
            var stats = Stats;
            // The 0.1 floor, used throughout, keeps a massless or missing blueprint from dividing
            // by zero.
            float mass = Mathf.Max(0.1f, stats.Mass);
            _velocity += impulse / mass;
            // The impulse goes into the ship's frame because Spin divides by inertia one local
            // axis at a time.
            Vector3 local = Quaternion.Inverse(_attitude) * impulse;
            _spin += _attitude * Spin(stats, Vector3.Cross(localPoint - stats.CentreOfMass, local));
        }

        /// <summary>Angular acceleration from a torque in the ship's frame: each axis divided by
        /// the ship's own inertia about it.</summary>
        private static Vector3 Spin(ShipStats stats, Vector3 torque) => new(
            torque.x / Mathf.Max(0.1f, stats.PitchInertia),
            torque.y / Mathf.Max(0.1f, stats.YawInertia),
            torque.z / Mathf.Max(0.1f, stats.RollInertia));

        /// <summary>How much of the wind carries this ship: all of it for a light one, less by
        /// HeavyWindReduction for a heavy one, and in between by mass.</summary>
        private static float WindShare(ShipStats stats, FlightTuning tuning)
        {
            // With light 10, heavy 50, reduction 0.6 and mass 30, heaviness is 0.5 and the share
            // is 0.7. Below the light mass the share is 1, and above the heavy mass it is 0.4. The
            // floor guards equal light and heavy masses.
            float heaviness = Mathf.Clamp01((stats.Mass - tuning.WindLightMass)
                / Mathf.Max(0.1f, tuning.WindHeavyMass - tuning.WindLightMass));
            return 1f - tuning.HeavyWindReduction * heaviness;
        }

        /// <summary>A spin worked out from a world-space torque.</summary>
        private Vector3 SpinWorld(ShipStats stats, Vector3 torque) =>
            _attitude * Spin(stats, Quaternion.Inverse(_attitude) * torque);

        private static float LiftCapacity(ShipStats stats, FlightTuning tuning)
        {
            if (stats.Mass <= 0f) return 0f;
            // Lift is measured in mass, so Lift equal to Mass just balances gravity. Lift 120 on
            // mass 100 gives 11.77 m/s² at gravity 9.81. A ship with no mass gets no lift at all.
            return tuning.Gravity * stats.Lift / stats.Mass;
        }

        public override void Awake()
        {
            base.Awake();
            _builder = GetComponent<ShipBuilder>();
            _health = GetComponent<ShipHealth>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Where the hull already stands, not leaning: forward in the plane of the world.
            // This used to be identity, back when the hull went up with the transform, but the
            // ship now works out its own lean to suit the sea, and identity threw it straight
            // off that lean for the first second of its life.
            _attitude = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            _spin = Vector3.zero;
            _stats = Stats;
            _liftAcceleration = Mathf.Min(Tuning.Gravity, LiftCapacity(_stats, Tuning));
            // Unsubscribed in OnStopServer. ChunkFocus below is removed there too.
            TimeManager.OnTick += ServerTick;
            // So the island under the ship loads before it arrives, and stays loaded while it is near.
            ChunkFocus.Add(transform);
            if (LaunchArgs.Current.HelmTest)
                StartCoroutine(HelmTest());
            // Spawn points bound to their own ship move with it, because the spawner asks for
            // them every time somebody appears - and somebody appears every time a voyage ends.
            if (LaunchArgs.Current.ShipTest && _builder.DeckSpawns.Length > 0)
            {
                var spawner = Object.FindAnyObjectByType<FishNet.Component.Spawning.PlayerSpawner>();
                if (spawner != null) spawner.Spawns = _builder.DeckSpawns;
                // And where the ship table reads from, since it asks for the points itself and
                // otherwise keeps the ones it was started with.
                PlayerSpawns.Points = _builder.DeckSpawns;
            }
        }

        private IEnumerator HelmTest()
        {
            NetworkObject player = null;
            // Polls every half second until some client has a player object. The last one found is
            // used.
            while (player == null)
            {
                foreach (var connection in ServerManager.Clients.Values)
                    if (connection.FirstObject != null) player = connection.FirstObject;
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(3f);

            // Beside the helm-holder, not the hull: a spawn point on the deck moves with the
            // ship now, so the hull is no longer where the stair is, and a teleport placed where
            // it loses the body - the collider has gone - and the ocean takes it.
            player.gameObject.SendMessage("ServerTeleport", Helm.position + Vector3.up * 0.1f);
            yield return new WaitForSeconds(1.5f);
            Trace("standing by the helm", player);
            // Set directly, without ToggleHelm's reach and crew checks.
            _pilot.Value = player.OwnerId;

            yield return new WaitForSeconds(1f);
            Trace("at the helm", player);
            _throttle.Value = -0.4f;
            _lift.Value = -0.36f;         // sink faster than the push forward hauls it, so it goes down
            yield return new WaitForSeconds(4f);
            Trace("at the helm, sinking in reverse", player);

            _pilot.Value = -1;
            yield return new WaitForSeconds(0.5f);
            Trace("just after letting go", player);

            yield return new WaitForSeconds(3.5f);
            Trace("4 s after letting go", player);
            _throttle.Value = 0f;
            _lift.Value = 0f;
            Debug.Log("[Prinodex] Helm test finished.");
        }

        private void Trace(string when, NetworkObject player) => Debug.Log(
            $"[Prinodex] Helm test, {when}: the player at " +
            $"{transform.InverseTransformPoint(player.transform.position):F2} in the ship's frame, " +
            $"the helm point at {transform.InverseTransformPoint(Helm.position):F2}.");

        public override void OnStopServer()
        {
            base.OnStopServer();
            ChunkFocus.Remove(transform);
            if (TimeManager != null) TimeManager.OnTick -= ServerTick;
        }

        private void ServerTick()
        {
            float dt = (float)TimeManager.TickDelta;
            var tuning = Tuning;
            // Runs before anything else reads the pilot, so a departed pilot never flies this
            // tick.
            ReleaseHelmIfPilotLeft();

            // Tied up, the ship is held in place rather than carried on, so the levers below have
            // no say in it.
            if (HoldMoored(dt)) return;

            // With nobody at the helm, a test world flies the ship itself rather than leaving it
            // dead in the water; the lag probe runs its own fixed cycle.
            if (LaunchArgs.Current.LagProbe)
                LagProbeLevers();
            else if (LaunchArgs.Current.ShipTest || LaunchArgs.Current.WallTestThrottle > 0f)
            {
                if (_pilot.Value < 0) Autopilot();
            }

            HoldHeading();

            // Built from the tick count, so the wind sample advances exactly one TickDelta per
            // tick.
            double worldTime = TimeManager.Tick * TimeManager.TickDelta;
            _stats = Stats;
            var wind = WindCurrent.Sample(transform.position, worldTime) * WindShare(_stats, tuning);

            var headingRotation = Quaternion.Euler(0f, Yaw, 0f);

            // Accelerate, not position: the deck belongs to the body, so the crew is carried
            // without this having to know about them.
            var stats = _stats;
            float along = _throttle.Value;
            // Reverse pushes only ReverseShare as hard as forward.
            float power = along * (along < 0f ? tuning.ReverseShare : 1f);
            float shipMass = Mathf.Max(0.1f, stats.Mass);
            // Thrust follows the full attitude, so a pitched hull pushes partly up or down. It is
            // per unit mass, an acceleration.
            var thrust = _attitude * new Vector3(stats.SideThrust, 0f, stats.Thrust) * (power / shipMass);
            // Air-relative velocity in a yaw-only frame. Its z is forward speed through the air,
            // which sets how much the rudder bites.
            var relative = Quaternion.Inverse(headingRotation) * (_velocity - wind);
            var air = _velocity - wind;
            float moving = air.magnitude;
            if (moving > 0.001f)
            {
                // Pushes back, hardest when it is going fastest; and limited to the air it is
                // actually pushing aside, so it can check the ship but cannot send it back the
                // way it came.
                float pushed = Mathf.Min(tuning.DragCoefficient * Mathf.Pow(moving, tuning.DragPower),
                                         moving / dt);
                thrust -= air / moving * pushed;
            }
            float lift = _lift.Value;
            float climb = lift * tuning.ClimbAcceleration;
            // Climb stops adding once vertical speed reaches MaxClimbSpeed in that direction.
            if ((climb > 0f && _velocity.y >= tuning.MaxClimbSpeed)
                || (climb < 0f && _velocity.y <= -tuning.MaxClimbSpeed))
                climb = 0f;
            // Off throttle, lift levels off speed rather than stopping: the rest of the climb is
            // reached exponentially, so the ship comes off its rate gradually instead of all at once.
            // Only when it is nothing at all - a test sets the rate directly and wants it left alone.
            if (lift == 0f && !_labDriven)
                climb = Mathf.Clamp(-_velocity.y * tuning.LevelOffRate, -tuning.ClimbAcceleration, tuning.ClimbAcceleration);
            float capacity = LiftCapacity(stats, tuning);
            // Lift can never push down (its floor is 0, which is free fall) or exceed capacity. At
            // capacity 11.77, gravity 9.81 and climb 3, the target 12.81 is held to 11.77, a net
            // 1.96 upward.
            float target = Mathf.Clamp(tuning.Gravity + climb, 0f, capacity);
            // A first-order lag. At dt 0.02 and LiftSmoothing 0.5, lift closes 4% of the gap each
            // tick.
            float ease = Mathf.Min(1f, dt / Mathf.Max(0.01f, tuning.LiftSmoothing));
            _liftAcceleration += (target - _liftAcceleration) * ease;
            thrust.y += _liftAcceleration - tuning.Gravity;
            // A rope takes whatever force the levers have left: what is asked of it is what it does
            // not have. Upward until the rope has used all the lift, then sideways and downward -
            // a tow line can still check the ship when gravity has to be balanced first.
            if (_ropePull != Vector3.zero)
            {
                // The same rope pulls a heavier hull less, which is what it takes to drag one.
                float mass = Mathf.Max(1f, stats.Mass * tuning.RopeMassPerTonne);
                // Rope acceleration is capped at 4 m/s² however hard the ropes pull.
                Vector3 pull = Vector3.ClampMagnitude(_ropePull / mass, 4f);
                float vacant = capacity - _liftAcceleration;
                float asked = _liftAcceleration;
                // Spare lift cancels a downward pull first, and lift already in use cancels an
                // upward one. At capacity 12 and lift 9.81, a pull of -3 leaves -0.81, and a pull
                // of +3 leaves 0.
                pull.y = pull.y < 0f ? Mathf.Min(0f, pull.y + vacant) : Mathf.Max(0f, pull.y - asked);
                thrust += pull;
                // Ropes have to add their pull again every tick, because it is cleared here.
                _ropePull = Vector3.zero;
            }

            if (_ropeTorque != Vector3.zero)
            {
                var ropeSpin = SpinWorld(stats, _ropeTorque / Mathf.Max(1f, tuning.RopeMassPerTonne));
                // MaxRopeSpin caps the angular acceleration from ropes before it is scaled by dt.
                _spin += Vector3.ClampMagnitude(ropeSpin, tuning.MaxRopeSpin) * dt;
                _ropeTorque = Vector3.zero;
            }

            // Velocity is updated before position, so the move below uses this tick's velocity.
            _velocity += thrust * dt;
            Rotate(tuning, stats, power, relative, air, (float)worldTime, dt);
            // Reads the transform before this tick's move is applied.
            TrackWalls();
            // The way it is leaning, not the direction it is travelling.
            var lean = _attitude;

            var position = transform.position + _velocity * dt;
            Collide(tuning, ref position, lean);
            // Below LostHeight the ship is pinned at that height and stopped.
            if (position.y < tuning.LostHeight) { position.y = tuning.LostHeight; _velocity = Vector3.zero; }
            // The ship goes where its own collider found room for it, along with the lean that
            // keeps its wings out of the water - both set before anything else moves it this
            // tick, so rigidbodies that were standing on the deck come along with it.
            transform.SetPositionAndRotation(position, lean);
            // A rigidbody moved straight on the transform is not counted again until a physics
            // step, and ropes read those marks.
            Physics.SyncTransforms();

            // The NetworkTransform is looked up the first time it is needed, and a send is forced
            // every 30 ticks.
            if (TimeManager.Tick % 30 == 0)
            {
                if (_sync == null) _sync = GetComponent<NetworkTransform>();
                if (_sync != null) _sync.ForceSend();
            }

            // A headless server logs every 60 ticks, and only while anyone is connected.
            if (!IsClientStarted && TimeManager.Tick % 60 == 0 && ServerManager.Clients.Count > 0)
                Debug.Log($"[Prinodex] Ship {ObjectId} at tick {TimeManager.Tick}: {position:F2} " +
                          $"heading {Yaw:F2}, moving {_velocity:F2}, turning {_spin.y * Mathf.Rad2Deg:F2} deg/s.");
        }

        /// <summary>Turns the ship: the engines, the wheel and the air make a torque against the
        /// ship's inertia, and turbulence, righting and angular drag act on its spin.</summary>
        private void Rotate(FlightTuning tuning, ShipStats stats, float power,
                            Vector3 relative, Vector3 air, float time, float dt)
        {
            float mass = Mathf.Max(0.1f, stats.Mass);
            Vector3 torque = Vector3.zero;
            // Engines mounted off the centreline turn the ship as they push.
            torque.y += stats.YawTorque * power;

            // Yaw needs relative motion to bite on - do not spin up a stationary ship.
            // The quadratic resistance gives the heading its character: a ship leaves its course
            // quickly and comes back onto it slowly, which is what a ship is.
            if (air.magnitude > 0.01f)
            {
                // Drag force in the ship frame, scaled by mass. It acts at the ship's origin, so
                // its lever arm is -CentreOfMass.
                var resistance = Quaternion.Inverse(_attitude)
                                 * (air / air.magnitude * (tuning.DragCoefficient
                                                           * Mathf.Pow(air.magnitude, tuning.DragPower)
                                                           * mass));
                // Working on the surface rather than through the ship: what is made fast at the
                // bow carries the heading, what is made fast at the stern carries it back.
                torque += Vector3.Cross(-stats.CentreOfMass, resistance);
            }

            // The differential works off the engines' power, so a ship turns on them at a
            // standstill too.
            torque.y += _wheel.Value * power * tuning.DifferentialShare * stats.EngineSpread;
            // Standing still a rudder barely bites: the moment grows with forward speed up to
            // HelmFullSpeed.
            float speed = Mathf.Abs(relative.z);
            // With TurnAtRest 0.2 and HelmFullSpeed 10, a forward air speed of 5 gives 0.6.
            float helm = Mathf.Lerp(tuning.TurnAtRest, 1f, Mathf.Clamp01(speed / Mathf.Max(0.1f, tuning.HelmFullSpeed)));
            // And by how heavy the ship is, so the same wheel swing does not turn a river barge
            // and a sailing vessel alike, and by what is left of the steering gear.
            float inertia = Mathf.Clamp(Mathf.Sqrt(tuning.ReferenceMass / mass), 0.5f, 1.3f);
            float helmShare = _health != null ? _health.HelmShare : 1f;
            // Multiplying by AngularDrag and YawInertia cancels them out at steady state. Full
            // wheel at full speed, reference mass and full health settles at MaxTurnRate degrees
            // per second, if no other torque acts.
            torque.y += _wheel.Value * tuning.MaxTurnRate * Mathf.Deg2Rad * tuning.AngularDrag
                        * helm * inertia * Mathf.Max(0.1f, stats.YawInertia) * helmShare;

            // Expressed in the ship's own frame before being applied, so the correction applies to
            // the world rotation rather than compounding on top of the yaw sequence.
            var spinChange = _attitude * Spin(stats, torque);

            // Turbulence rocks the ship in pitch and roll, more the faster the air and the lighter
            // the ship.
            float buffeting = air.magnitude * WindCurrent.SampleTurbulence(transform.position);
            if (buffeting > 0.01f)
            {
                // Seeded by ObjectId, so ships rock differently and each one consistently.
                float seed = ObjectId * 0.37f;
                float amplitude = Mathf.Clamp(Mathf.Sqrt(tuning.ReferenceMass / mass), 0.5f, 1.5f)
                                * buffeting * tuning.Turbulence * Mathf.Deg2Rad;
                // Perlin values in 0..1 map to -1..1, and pitch rocks at 0.6 of the roll
                // amplitude. This is added straight as angular acceleration, not through inertia.
                spinChange += _attitude * new Vector3(
                    (Mathf.PerlinNoise(seed, time * 0.7f) * 2f - 1f) * amplitude * 0.6f,
                    0f,
                    (Mathf.PerlinNoise(time * 0.9f, seed) * 2f - 1f) * amplitude);
            }
            // A ship with no lift gets no righting pull.
            if (stats.Lift > 0f)
            {
                // A ship riding the upward force is a buoyant body rather than a balanced hull, so
                // it gets a righting pull back towards level. Without it the wings let it roll onto
                // beam ends. The torque comes from how far its own deck has come off level, so a
                // shoved ship pulls back towards level and then settles.
                spinChange += Vector3.Cross(_attitude * Vector3.up, Vector3.up) * tuning.RightingStrength;
            }
            spinChange -= _spin * tuning.AngularDrag;   // angular drag
            _spin += spinChange * dt;
            float angle = _spin.magnitude * dt;
            if (angle > 1e-7f)
                _attitude = Quaternion.AngleAxis(angle * Mathf.Rad2Deg, _spin.normalized) * _attitude;
            // Normalised every tick, so accumulated rounding never skews the rotation.
            _attitude = Quaternion.Normalize(_attitude);
        }

        private void Collide(FlightTuning tuning, ref Vector3 position, Quaternion rotation)
        {
            var bumpers = _builder.Bumpers;

            // Just loaded: the plan may not fit the hull and must not catch anything, so the
            // bumpers are inert until the ship has been free of them once.
            if (_clearing)
            {
                // While clearing, nothing is pushed and the position is left alone. Only the tick
                // with no overlap at all switches collisions on.
                if (!ShipCollision.Overlapping(bumpers, position, rotation, IsOwnCollider))
                {
                    _clearing = false;
                    Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' is clear and now collides.");
                }
                return;
            }

            var contact = ShipCollision.Resolve(bumpers, ref position, rotation, IsOwnCollider, 3);
            if (!contact.Hit) return;

            var normal = contact.Normal;
            var stats = _stats;
            float mass = Mathf.Max(0.1f, stats.Mass);
            // Point is the bumper centre in the pose it was tested in. The centre of mass is taken
            // after the pushes.
            Vector3 toPoint = contact.Point - (position + rotation * stats.CentreOfMass);

            // How fast the ship's hull is meeting the surface, at the point it landed, along the
            // normal.
            float closing = Vector3.Dot(_velocity + Vector3.Cross(_spin, toPoint), normal);

            if (closing < 0f)
            {
                // The impulse that stops the closing, with the turn it puts on the ship counted in.
                float angularReach = Vector3.Dot(normal,
                    Vector3.Cross(SpinWorld(stats, Vector3.Cross(toPoint, normal)), toPoint));
                // With no spin term, mass 100, closing -2 and restitution 0.2, the impulse is 240.
                // The ship leaves at 0.4 m/s.
                Vector3 impulse = -(1f + tuning.Restitution) * closing / (1f / mass + angularReach) * normal;
                _velocity += impulse / mass;
                _spin += SpinWorld(stats, Vector3.Cross(toPoint, impulse));

                // Friction: a glancing hit bleeds speed along the surface rather than just
                // bouncing straight off it.
                Vector3 alongSurface = _velocity - Vector3.Dot(_velocity, normal) * normal;
                // Each hit removes ScrapeFriction's fraction of the speed along the surface.
                _velocity -= alongSurface * tuning.ScrapeFriction;
                if (_health != null) _health.ServerImpact(contact.Point, -closing);
                // Logged at most once a second, and only above 1.5 m/s.
                if (-closing > 1.5f && Time.time >= _nextBumpLog)
                {
                    _nextBumpLog = Time.time + 1f;
                    Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' hit something at {-closing:F1} m/s.");
                }
            }
        }

        private float _nextBumpLog;
        /// <summary>The ship's own colliders are not something for it to hit.</summary>
        private bool IsOwnCollider(Collider collider) => collider.GetComponentInParent<ShipController>() == this;

        /// <summary>
        /// Every new instance starts inert until its bumpers are clear once.
        /// </summary>
        private bool _clearing = true;
        /// <summary>Which side of each weather wall the ship was on last tick, so crossing one can
        /// be logged.</summary>
        private int[] _wallSides = new int[0];

        private void TrackWalls()
        {
            var walls = WeatherWall.All;
            // When the wall count changes, sides are re-seeded without logging, so adding a wall
            // never reports a crossing. Sides are kept by index.
            if (_wallSides.Length != walls.Count)
            {
                _wallSides = new int[walls.Count];
                for (int i = 0; i < walls.Count; i++)
                    _wallSides[i] = walls[i].Side(transform.position, -1);
                return;
            }
            for (int i = 0; i < walls.Count; i++)
            {
                int side = walls[i].Side(transform.position, _wallSides[i]);
                if (side == _wallSides[i]) continue;
                // Side 0 is inside a wall, 1 is through it, and anything else is before it.
                string verb = side == 0 ? "entered"
                            : side == 1 ? "got through"
                            : _wallSides[i] == 0 ? "was pushed back out of" : "is back before";
                Debug.Log($"[Prinodex] Ship '{_builder.Blueprint?.Name}' {verb} {walls[i].DisplayName} at {transform.position}.");
                _wallSides[i] = side;
            }
        }

        public static readonly List<ShipController> All = new();
        private void OnEnable() => All.Add(this);
        private void OnDisable() => All.Remove(this);

        private static FlightTuning _sharedTuning;

        /// <summary>The flight tuning, loaded once from the file the launch named.</summary>
        public static FlightTuning Tuning =>
            _sharedTuning ?? (_sharedTuning = FlightTuning.Load(LaunchArgs.Current.TuningPath));

        /// <summary>
        /// The server's own orientation of the hull. The transform gets it each tick.
        /// </summary>
        private Quaternion _attitude = Quaternion.identity;

        /// <summary>Which quarter of a two-minute cycle the lag probe is in at the given time.</summary>
        public static int LagProbePhase(double seconds) => (int)(seconds % 120d / 30d);

        /// <summary>The lag probe flies the ship on a fixed cycle: standing still, then full ahead,
        /// and in the last quarter with the first player on the server at the helm.</summary>
        private void LagProbeLevers()
        {
            int phase = LagProbePhase(TimeManager.Tick * TimeManager.TickDelta);
            _throttle.Value = phase == 0 ? 0f : 1f;
            _wheel.Value = 0f;
            _lift.Value = 0f;
            int pilot = -1;
            if (phase == 3)
            {
                // Whichever client id the enumeration yields first takes the helm.
                foreach (int clientId in ServerManager.Clients.Keys)
                {
                    pilot = clientId;
                    break;
                }
            }
            _pilot.Value = pilot;
        }

        /// <summary>Flies a test ship with nobody at the helm: straight on at the wall test's
        /// throttle holding its heading, or else ahead on a slowly swinging wheel.</summary>
        private void Autopilot()
        {
            if (LaunchArgs.Current.WallTestThrottle > 0f)
            {
                _throttle.Value = LaunchArgs.Current.WallTestThrottle;
                _lift.Value = 0f;
                // The heading is fixed once, when the wall test first runs, and held after that.
                if (float.IsNaN(_holdHeading)) _holdHeading = Yaw;
                return;
            }
            float time = (float)(TimeManager.Tick * TimeManager.TickDelta);
            _throttle.Value = 0.85f;
            // The wheel swings with a period of 2π/0.12, about 52 s.
            _wheel.Value = Mathf.Sin(time * 0.12f);
            _lift.Value = 0f;
        }

        /// <summary>Lets go of the helm for a pilot who has left the server.</summary>
        private void ReleaseHelmIfPilotLeft()
        {
            if (_pilot.Value >= 0 && !ServerManager.Clients.ContainsKey(_pilot.Value))
                _pilot.Value = -1;
        }

        /// <summary>Somebody who is in the crew whether or not they are holding a wheel: whoever
        /// is at it, else whoever moored it, else whoever left it.</summary>
        public bool ServerCrewmateOf(int player)
        {
            // An owned ship answers to its owners, not to whoever holds the wheel.
            if (Owned) return IsOwners(player);
            // -1 means there is nobody to compare with, so nobody is a crewmate.
            int crew = _pilot.Value >= 0 ? _pilot.Value : _moored.Value ? _mooredBy.Value : _lastPilot;
            return crew != -1 && Crews.SameCrew(player, crew);
        }

        /// <summary>
        /// Takes someone aboard and puts them at the wheel, or sets them down if they were
        /// already there - so one key steps you on and off, and a leaver does not hold a
        /// ship's throttle up against the next person who comes along.
        /// </summary>
        [ServerRpc(RequireOwnership = false)]
        public void ToggleHelm(NetworkConnection caller = null)
        {
            // A null caller never reaches the helm.
            if (caller == null) return;
            // Whoever holds the helm can always let go, without any reach or crew check.
            if (_pilot.Value == caller.ClientId) { _pilot.Value = -1; return; }
            if (_pilot.Value >= 0 || !IsNearHelm(caller) || !IsCrew(caller.ClientId)) return;
            // Anyone taking the helm leaves every gun first.
            ShipGuns.ServerLeaveAll(caller.ClientId);
            // Taking the helm counts as acting for spawn protection.
            SpawnProtection.Act(caller.ClientId);
            _pilot.Value = caller.ClientId;
            _lastPilot = caller.ClientId;
            NoteKeeper(caller.ClientId);
        }

        /// <summary>The throttle, forward and reverse, the wheel and the lift, from whoever holds
        /// the helm. The client keeps sending while a lever is held, so steering is a stream of
        /// these rather than one press.</summary>
        [ServerRpc(RequireOwnership = false)]
        public void SetLevers(float throttle, float wheel, float lift, NetworkConnection caller = null)
        {
            // Only the current pilot's levers count, and none count in lab mode.
            if (caller == null || caller.ClientId != _pilot.Value || _labDriven) return;
            _throttle.Value = Mathf.Clamp(throttle, -1f, 1f);
            _wheel.Value = Mathf.Clamp(wheel, -1f, 1f);
            _lift.Value = Mathf.Clamp(lift, -1f, 1f);
        }

        /// <summary>Whether any of the connection's objects is within reach of the helm.</summary>
        private bool IsNearHelm(NetworkConnection connection)
        {
            if (Helm == null) return false;
            foreach (var o in connection.Objects)
            {
                // Any of the connection's objects within reach, plus 0.5 m, is enough.
                if (o != null && Vector3.Distance(o.transform.position, Helm.position) <= _helmReach + 0.5f)
                    return true;
            }
            return false;
        }

        /// <summary>Which hatches are open, a bit per door, keyed by the index a door keeps for
        /// the life of the ship.</summary>
        public readonly SyncVar<ulong> _doorsOpen = new();
        /// <summary>Bit by bit, the doors that open towards the deck rather than down into it.</summary>
        public readonly SyncVar<ulong> _doorsSwing = new();

        /// <summary>
        /// Only indices 0 to 63 fit in the ulong. Any other index reads as closed.
        /// </summary>
        public bool DoorOpen(int index) => index >= 0 && index < 64 && (_doorsOpen.Value & (1UL << index)) != 0UL;
        public bool DoorSwing(int index) => index >= 0 && index < 64 && (_doorsSwing.Value & (1UL << index)) != 0UL;


        public void ServerSetDoor(int index, bool open, bool swing)
        {
            if (!IsServerStarted || index < 0 || index >= 64) return;
            var bit = 1UL << index;
            _doorsOpen.Value = open ? _doorsOpen.Value | bit : _doorsOpen.Value & ~bit;
            // The swing bit changes only on opening, so a closed door keeps its last swing.
            if (open) _doorsSwing.Value = swing ? _doorsSwing.Value | bit : _doorsSwing.Value & ~bit;
        }

        [ServerRpc(RequireOwnership = false)]
        public void RequestDoor(int index, bool swing, NetworkConnection caller = null)
        {
            // The caller needs a player object within 3.5 m of the door's middle. The first door
            // found with that index is toggled, and if none is in reach nothing changes.
            if (caller == null || caller.FirstObject == null) return;
            // Within reach of where it opens, not of wherever each leaf is left lying.
            foreach (var door in GetComponentsInChildren<ShipDoor>())
                if (door.Index == index && Vector3.Distance(door.Middle, caller.FirstObject.transform.position) <= 3.5f)
                {
                    ServerSetDoor(index, !DoorOpen(index), swing);
                    return;
                }
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            DebugReadout.Remove($"ship {ObjectId}");
        }

        private float _nextSightCheck;

        /// <summary>Far away, the hull - and everything standing on it: fittings, doors, ropes,
        /// lifts - stops being drawn. Two decks of fit-out per ship are what makes a world full of
        /// them slow, and none of what is on deck reads that far off over the water. Switching
        /// renderers' own rendering off, rather than each system turning itself down.</summary>
        private void HideWhenFar()
        {
            // Checked twice a second on unscaled time, so it keeps working while time is scaled or
            // paused.
            if (Time.unscaledTime < _nextSightCheck) return;
            _nextSightCheck = Time.unscaledTime + 0.5f;
            var camera = UnityEngine.Camera.main;
            if (camera == null) return;
            float distance = Vector3.Distance(camera.transform.position, transform.position);
            // Hidden beyond 1250 m and shown again inside 900 m, so a ship at the edge does not
            // flicker.
            bool hide = _hidden ? distance > 900f : distance > 1250f;
            // A hidden ship walks its renderers again at every check, so renderers added later are
            // hidden too.
            if (!hide && !_hidden) return;
            _hidden = hide;
            foreach (var renderer in GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = hide;
        }

        private bool _hidden;

        private void Update()
        {
            // Clients only, since everything below is for display and readouts.
            if (!IsClientStarted) return;
            HideWhenFar();
            var position = transform.position;

            if (Time.deltaTime > 0f)
            {
                float moved = (position - _lastPosition).magnitude / Time.deltaTime;
                // A hitch is a frame that travels at the wrong speed for its neighbours, in
                // either direction.
                if (_speed > 1.5f && (moved < 0.4f * _speed || moved > 1.8f * _speed)) _hitches++;
                if (_speed > 1.5f) { _movingFrames++; _wobble += Mathf.Abs(moved - _speed) / _speed; }
                // A 0.1 blend per frame, so how fast it settles depends on the frame rate.
                _speed = Mathf.Lerp(_speed, moved, 0.1f);
                // Smoothed separately, because the raw rate turns at a hitch and a wake written the
                // same frame moves with it.
                _clientVelocity = Vector3.Lerp(_clientVelocity, (position - _lastPosition) / Time.deltaTime, 0.1f);
            }
            _lastPosition = position;

            float yaw = transform.eulerAngles.y;
            if (Time.deltaTime > 0f)
            {
                float turn = Mathf.DeltaAngle(_lastYaw, yaw) / Time.deltaTime;
                // Wobble counts what is left once the turn itself is taken out.
                if (Mathf.Abs(_yawRate) > 4f) { _turningFrames++; _turnWobble += Mathf.Abs(turn - _yawRate) / Mathf.Abs(_yawRate); }
                _yawRate = Mathf.Lerp(_yawRate, turn, 0.1f);
            }
            _lastYaw = yaw;

            // The hitch and wobble rates need time to mean anything, so they run over their own
            // window and the display holds the last reading in between.
            if (Time.time >= _hitchWindowEnd)
            {
                _hitchReport = _movingFrames > 0
                    ? $"  hitches {_hitches} in {_movingFrames} moving frames, wobble {100f * _wobble / _movingFrames:F1}%"
                    : "";
                if (_turningFrames > 0)
                    _hitchReport += $", turn wobble {100f * _turnWobble / _turningFrames:F1}% in {_turningFrames} turning frames";
                // A 10 s window, after which the counters reset.
                _hitchWindowEnd = Time.time + 10f;
                _hitches = _movingFrames = _turningFrames = 0;
                _wobble = _turnWobble = 0f;
            }

            // What the ship is doing, drawn down one corner so a feel report can name the
            // numbers instead of the colour.
            DebugReadout.Set($"ship {ObjectId}",
                $"ship ({position.x:F2}, {position.y:F2}, {position.z:F2}) heading {transform.eulerAngles.y:F1} speed {_speed:F1}  " +
                $"throttle {Throttle:+0.00;-0.00} wheel {Wheel:+0.00;-0.00} lift {Lift:+0.00;-0.00}  pilot {(PilotId < 0 ? "none" : PilotId.ToString())}{_hitchReport}");

            var launch = LaunchArgs.Current;
            // The periodic log is only written in bot or ship-test launches.
            if (!launch.Bot && !launch.ShipTest) return;
            if (Time.time < _nextLogTime) return;
            _nextLogTime = Time.time + 2f;
            Debug.Log($"[Prinodex] Ship at ({position.x:F1}, {position.y:F1}, {position.z:F1}) " +
                      $"heading {transform.eulerAngles.y:F0} throttle {Throttle:F2} wheel {Wheel:F2}.");
        }

        private Vector3 _lastPosition;
        private Vector3 _velocity;
        private Vector3 _spin;
        private float _liftAcceleration;
        private float _nextLogTime;
        private ShipBuilder _builder;
        private bool _labDriven;
        private ShipStats _stats;
        private float _speed;
        private int _hitches;
        private int _movingFrames;
        private float _hitchWindowEnd;
        private float _wobble;
        private float _lastYaw;
        private float _yawRate;
        private float _turnWobble;
        private int _turningFrames;
        private string _hitchReport = "";
        private ShipBlueprint _statsFor;
        private ShipHealth _health;
        private int _statsVersion = -1;
        private ShipStats _cachedStats;
        private NetworkTransform _sync;

        public bool Travelling => true; // ship mode works everywhere now, including over land

        /// <summary>Ships may travel anywhere, not only in open sky.</summary>
        public bool OnlyInOpenSky => false;
    }
}
