/*
 * Runs the grapple rope, crouching, slope footing and ship riding for the predicted body.
 * TryGrapple chooses a hook in this order: a client-claimed ship point checked by ClaimedHook,
 * then a shield crossing, then a cast hit. HookAt then stores the anchor in the hooked ship's
 * frame so it moves with that ship. Reel, UpdateBends, RopePull and ApplyRopeLimit share _rope,
 * _bends and _bendCount, where bend 0 is the one nearest the body. UpdateShip picks the frame that
 * _velocity and _shipLocal are measured in, and CreateReconcile packs all of this state. Logs and
 * events are skipped on replayed ticks, so a tick that is replayed does not repeat them.
 */
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using Prinodex.Core;
using Prinodex.Ship;
using UnityEngine;

namespace Prinodex.Player
{
	/// <summary>
	/// The body: walking, the grapple, and boarding a ship, as a predicted
	/// simulation with the server's corrections.
	/// </summary>
	public sealed partial class PlayerMover : NetworkBehaviour, ITravelling
	{
		/// <summary>
		/// Gives the anchor in the riding ship's local space, or in world space when the body rides
		/// no ship, so it can be compared with FramePosition.
		/// </summary>
		private Vector3 AnchorInFrame()
		{
			var anchor = AnchorWorld();
			return _ship == null ? anchor : _ship.transform.InverseTransformPoint(anchor);
		}

		/// <summary>
		/// Crouching down is always allowed, but standing up first sweeps the space the capsule
		/// would grow into.
		/// </summary>
		private void UpdateCrouch(bool wantCrouch)
		{
			if (wantCrouch == _crouched)
			{
				return;
			}
			//rising needs the ceiling above to be clear first
			if (!wantCrouch && Physics.SphereCast(transform.position + Vector3.up * (_crouchHeight - _standHeight * .5f - _controller.radius), _controller.radius * .9f, Vector3.up, out var _, _standHeight - _crouchHeight + ThrottleCreep, _rayMask, QueryTriggerInteraction.Ignore))
			{
				return;
			}
			_crouched = wantCrouch;
			ApplyHeight();
		}

		/// <summary>
		/// Shifts the centre so the capsule's bottom stays at -stand/2 whatever the height. With
		/// stand 2 and crouch 1.2, the centre is -0.4 and the bottom is -0.4 - 0.6 = -1, the same
		/// as when standing.
		/// </summary>
		private void ApplyHeight()
		{
			var height = _crouched ? _crouchHeight : _standHeight;
			_controller.height = height;
			_controller.center = new Vector3(0f, (height - _standHeight) * .5f, 0f);
		}

		/// <summary>
		/// The aim is given in the riding frame and is turned to world space by FrameRotation. A
		/// near-zero aim (squared length under 0.5) means no shot.
		/// </summary>
		private void TryGrapple(Vector3 aim, int claimedShip, Vector3 claimedPoint, ReplicateState state)
		{
			if (aim.sqrMagnitude < .5f)
			{
				return;
			}
			var direction = (FrameRotation * aim).normalized;
			//A hook the client says it aimed at, checked by the same rules as
			//a cast: crew touching a collider, within reach of the body.
			//Refusals are logged, so you can tell whether the server refused
			//or never heard.
			var claimed = ClaimedHook(claimedShip, claimedPoint, out var claimedOf, out var worldClaimed);
			// A claimedShip of 0 means the client made no claim, so only real refusals are logged,
			// and only on the server's first run of the tick.
			if (claimedShip != 0 && !claimed && IsServerStarted && !state.IsReplayed())
			{
				Debug.Log($"[Prinodex] Player {OwnerId} claimed a hook on ship {claimedShip - 1} at {claimedPoint:F2} that was refused (" + (claimedOf == null ? "no such ship" : !claimedOf.IsCrew(OwnerId) ? "not crew" : $"{Vector3.Distance(worldClaimed, transform.position):F1} m away or off its hull") + ").");
			}
			// A valid claim wins unless a shield field lies between the head and the claimed
			// point.
			if (claimed && !Ship.ShipyardField.Crossing(Head, direction, Vector3.Distance(Head, worldClaimed), out _, out _))
			{
				HookAt(worldClaimed, claimedOf, null, state, "a ship");
				return;
			}
			var hit = GrappleCast(Head, direction, out var finalHit);
			// The shield test stops at the surface hit, so a shield behind a wall is ignored. With
			// no hit, it spans the cast's full range + 5 m.
			if (Ship.ShipyardField.Crossing(Head, direction, hit ? finalHit.distance : _grappleRange + 5f, out var distance, out var field))
			{
				var point = Head + direction * distance;
				// Reach is measured from the body, not the head, as in the other checks.
				if (Vector3.Distance(point, transform.position) > _grappleRange)
				{
					return;
				}
				// The anchor is backed 0.15 m toward the head so it sits outside the shield
				// surface.
				HookAt(point - direction * .15f, null, field, state, "a shield");
				//the server fires the shield's ripple
				if (IsServerStarted && !state.IsReplayed())
				{
					field.ServerRipple(point);
				}
				return;
			}
			if (!hit || Vector3.Distance(finalHit.point, transform.position) > _grappleRange)
			{
				return;
			}
			// The anchor is lifted 0.15 m off the surface along its normal, the same offset
			// ClaimShipHook uses for claims.
			var anchor = finalHit.point + finalHit.normal * .15f;
			var ship = finalHit.collider.GetComponentInParent<Ship.ShipController>();
			// A ship's hull can be hooked only by its crew. Terrain and islands need no check.
			if (ship != null && !ship.IsCrew(OwnerId))
			{
				return;
			}
			HookAt(anchor, ship, null, state, ship != null ? "a ship" : finalHit.collider.name);
		}

		/// <summary>
		/// For a ship, the anchor is kept in that ship's local space. The set rope length starts as
		/// the straight distance from the body, so the first pull happens only once the body moves
		/// farther out.
		/// </summary>
		private void HookAt(Vector3 point, Ship.ShipController ship, ShipyardField field, ReplicateState state, string what)
		{
			_anchorShip = ship;
			_anchorField = field;
			_anchor = _anchorShip != null ? _anchorShip.transform.InverseTransformPoint(point) : point;
			_rope = Vector3.Distance(transform.position, point);
			_reel = 0;
			_bendCount = 0;
			_ropeHealth = 1f;
			_rappelling = false;
			_grappling = true;
			if (IsServerStarted && !state.IsReplayed())
			{
				Debug.Log($"[Prinodex] Player {OwnerId} grappled {what} at {_rope:F1} m.");
			}
		}

		/// <summary>
		/// The claim id is ObjectId + 1, so 0 means no claim; a claim of 8 looks for the ship with
		/// ObjectId 7. If several ships match, the last one in the list is kept.
		/// </summary>
		private bool ClaimedHook(int claimed, Vector3 local, out Ship.ShipController ship, out Vector3 point)
		{
			ship = null;
			point = default;
			if (claimed != 0)
			{
				foreach (var candidate in Ship.ShipController.All)
				{
					if (candidate != null && candidate.ObjectId == claimed - 1)
					{
						ship = candidate;
					}
				}
			}
			if (ship == null || !ship.IsCrew(OwnerId))
			{
				return false;
			}
			point = ship.transform.TransformPoint(local);
			// ClaimSlack gives the claim extra room beyond grapple range, since the client cast
			// from its own predicted position.
			if (Vector3.Distance(point, transform.position) > _grappleRange + ClaimSlack)
			{
				return false;
			}
			//within a metre of one of the ship's solid colliders
			foreach (var collider in ship.GetComponentsInChildren<Collider>())
			{
				// The test uses axis-aligned bounds: SqrDistance of at most 1 means within 1 m of
				// a collider's box, not necessarily of its surface.
				if (collider.enabled && !collider.isTrigger && collider.bounds.SqrDistance(point) <= 1f)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Lab: the server-side claim rule for a point in a ship's frame.
		/// </summary>
		public bool LabClaimAccepted (ShipController ship, Vector3 local) => ClaimedHook(ship.ObjectId + 1, local, out _, out _);

		/// <summary>
		/// Builds the client side of a claim for TryGrapple to check. The result is (0, default)
		/// unless the cast hits a ship within range.
		/// </summary>
		private void ClaimShipHook(Vector3 aim, out int ship, out Vector3 local)
		{
			ship = 0;
			local = default;
			if (aim.sqrMagnitude < .5f)
			{
				return;
			}
			var direction = (FrameRotation * aim).normalized;
			if (!GrappleCast(Head, direction, out var hit) || Vector3.Distance(hit.point, transform.position) > _grappleRange)
			{
				return;
			}
			var hooked = hit.collider.GetComponentInParent<Ship.ShipController>();
			if (hooked == null)
			{
				return; // island and terrain are still the server's own casts
			}
			ship = hooked.ObjectId + 1;
			local = hooked.transform.InverseTransformPoint(hit.point + hit.normal * .15f);
		}

		/// <summary>
		/// Tries an exact ray first, then a 0.3 m sphere, then a 1 m sphere, all over range + 5 m.
		/// Each cast overwrites hit, so the hit returned is the last cast's.
		/// </summary>
		private bool GrappleCast(Vector3 from, Vector3 direction, out RaycastHit hit)
		{
			var distance = _grappleRange + 5f;
			if (Physics.Raycast(from, direction, out hit, distance, _rayMask, QueryTriggerInteraction.Ignore))
			{
				return true;
			}
			return Forgiven(Physics.SphereCast(from, .3f, direction, out hit, distance, _rayMask, QueryTriggerInteraction.Ignore), hit) ||
				//a fatter sphere forgives a near miss of the crosshair
				Forgiven(Physics.SphereCast(from, 1f, direction, out hit, distance, _rayMask, QueryTriggerInteraction.Ignore), hit);
		}

		/// <summary>
		/// A sphere hit counts only if it is not on the ship the body is riding, so the wider casts
		/// cannot settle on the deck around the player. The exact ray has no such filter.
		/// </summary>
		private bool Forgiven(bool cast, RaycastHit hit)
		{
			return cast && (_ship == null || hit.collider.GetComponentInParent<Ship.ShipController>() != _ship);
		}

		/// <summary>
		/// Caps the exit speed at _releaseSpeedCap and starts the normal cooldown. Snap and Boost
		/// then replace that cooldown.
		/// </summary>
		private void LetGo()
		{
			_grappling = false;
			_reel = 0;
			_bendCount = 0;
			_rappelling = false;
			_velocity = Vector3.ClampMagnitude(_velocity, _releaseSpeedCap);
			_grappleCooldown = _grappleCooldownTime;
		}

		/// <summary>
		/// Reel code 1 hauls in, 2 pays out to _maxRope, and 0 holds. _ropeRate is nonzero only
		/// while hauling.
		/// </summary>
		private void Reel(byte reel, float dt)
		{
			var before = _rope;
			if (reel == 0 && _reel != 0)
			{
				//the reel released: the set length takes up the rope's current length
				_rope = Mathf.Clamp(RopeLength(), _minRope, _maxRope);
			}
			if (reel == 1)
			{
				// Hauling starts from the shorter of the set and real lengths, so slack is taken
				// up at once. For example, a set 10, a real 8, speed 4 and dt 0.05 give 7.8, and a
				// rate of (7.8 - 10) / 0.05 = -44.
				_rope = Mathf.Max(_minRope, Mathf.Min(_rope, RopeLength()) - _reelSpeed * dt);
			}
			else if (reel == 2)
			{
				_rope = _maxRope;
			}
			_reel = reel;
			_ropeRate = reel == 1 ? (_rope - before) / dt : 0f;
		}

		private void RopePull(float dt, Vector3 tickStartVelocity, bool server, ReplicateState state)
		{
			// Only the first segment, toward bend 0 or the anchor, steers the pull. Measuring it
			// in the riding frame keeps it consistent with _velocity.
			var ahead = ToFrame(RopeNext()) - FramePosition();
			var now = ahead.magnitude;
			var stretch = RopeLength() - _rope;
			if (stretch <= 0f || now < .001f)
			{
				return;
			}
			var toward = ahead / now;
			// This is the speed away from the next point, plus the haul speed, so damping also
			// pulls harder while reeling in.
			var outward = -Vector3.Dot(tickStartVelocity, toward) - _ropeRate;
			var pull = _ropeStiffness * stretch + _ropeDamping * outward;
			if (_ropeRate < 0f)
			{
				// reeling in: the damping adds at most _reelPull to the spring
				pull = Mathf.Min(pull, _ropeStiffness * stretch + _reelPull);
			}
			if (pull <= 0f)
			{
				return;
			}
			_velocity += toward * (pull * dt);
			// A pull that gives upward speed lifts the body off the ground.
			_grounded = _grounded && _velocity.y <= 0f;
			if (pull > _overloadPull)
			{
				// Health starts at 1 in HookAt, so about one second of overload in total snaps the
				// rope and knocks the player down.
				_ropeHealth -= dt;
				if (_ropeHealth <= 0f)
				{
					Snap(true, state);
					return;
				}
			}
			// The server pushes the anchoring ship toward the rope's last bend or the body, but
			// not the ship being ridden. The force is scaled by RopeBodyMass and capped at 400.
			if (server && _anchorShip != null && _anchorShip != _ship)
			{
				//the anchoring ship feels the pull too
				var worldAnchor = AnchorWorld();
				var next = _bendCount > 0 ? _bends[_bendCount - 1] : transform.position;
				var onShip = (next - worldAnchor).normalized;
				_anchorShip.AddRopePull(onShip * Mathf.Min(pull * RopeBodyMass, 400f), worldAnchor);
			}
		}

		private Vector3 ToFrame(Vector3 world) => _ship != null ? _ship.transform.InverseTransformPoint(world) : world;
		/// <summary>
		/// This is the point the body's segment runs to: the nearest bend, or the anchor when there
		/// are no bends.
		/// </summary>
		private Vector3 RopeNext() => _bendCount > 0 ? _bends[0] : AnchorWorld();

		/// <summary>
		/// The length runs body → bend 0 → … → last bend → anchor. With no bends it is just body →
		/// anchor.
		/// </summary>
		private float RopeLength()
		{
			var length = Vector3.Distance(transform.position, RopeNext());
			for (byte i = 0; i + 1 < _bendCount; i++)
			{
				length += Vector3.Distance(_bends[i], _bends[i + 1]);
			}
			if (_bendCount > 0)
			{
				length += Vector3.Distance(_bends[_bendCount - 1], AnchorWorld());
			}
			return length;
		}

		//the taut line's bends and then the anchor, for drawing the rope (the body's end is drawn without help)
		public int RopePoints(Vector3[] into)
		{
			var count = 0;
			for (byte i = 0; i < _bendCount && count < into.Length - 1; i++)
			{
				into[count++] = _bends[i];
			}
			into[count++] = AnchorWorld();
			return count;
		}

		private bool Clear(Vector3 a, Vector3 b) => !Physics.Linecast(a, b, _rayMask, QueryTriggerInteraction.Ignore);

		/// <summary>
		/// Unwraps the nearest bend first, then wraps at most one new bend per call. previous is
		/// the body's position before this step's move.
		/// </summary>
		private void UpdateBends(Vector3 previous)
		{
			var me = transform.position;
			if (_bendCount > 0)
			{
				// the nearest bend goes once the body sees past it to the next point
				var pivot = _bendCount > 1 ? _bends[1] : AnchorWorld();
				// Besides the straight line, three points along the bend-to-pivot segment must be
				// visible, so a bend is not dropped while an edge still cuts across it.
				if (Clear(me, pivot) && Clear(me, Vector3.Lerp(_bends[0], pivot, .1f)) && Clear(me, Vector3.Lerp(_bends[0], pivot, .5f)) && Clear(me, Vector3.Lerp(_bends[0], pivot, .9f)))
				{
					for (byte i = 0; i + 1 < _bendCount; i++)
					{
						_bends[i] = _bends[i + 1];
					}
					_bendCount--;
				}
			}
			var next = RopeNext();
			// A wrap happens only when the line of sight to the next point was clear from the
			// previous position and is blocked now, and only while there is room in _bends.
			if (_bendCount >= _bends.Length || Clear(me, next) || !Clear(previous, next))
			{
				return;
			}
			var lo = previous;
			var hi = me;
			// Eight halvings narrow the crossing to 1/256 of this step's movement. lo stays on the
			// clear side and hi on the blocked side.
			for (byte i = 0; i < 8; i++)
			{
				var mid = (lo + hi) * .5f;
				if (Clear(mid, next))
				{
					lo = mid;
				}
				else
				{
					hi = mid;
				}
			}
			// Casting from the next point toward the first blocked position finds the edge that
			// the rope caught on.
			if (!Physics.Linecast(next, hi, out var hit, _rayMask, QueryTriggerInteraction.Ignore))
			{
				return;
			}
			var point = hit.point + hit.normal * .15f;
			// a point still inside geometry is no bend
			if (Physics.CheckSphere(point, .04f, _rayMask, QueryTriggerInteraction.Ignore))
			{
				return;
			}
			// Shifts every bend outward by one so the new bend takes slot 0, the one nearest the
			// body. The check above guarantees slot _bendCount exists.
			for (var i = _bendCount; i > 0; i--)
			{
				_bends[i] = _bends[i - 1];
			}
			_bends[0] = point;
			_bendCount++;
		}

		/// <summary>
		/// Unity calls this during CharacterController.Move for each contact.
		/// </summary>
		private void OnControllerColliderHit(ControllerColliderHit hit)
		{
			var up = FrameRotation * Vector3.up;
			// A contact counts as floor only if it is in the lower part of the capsule. Of those,
			// the normal that faces most nearly up, in the frame's sense, is kept.
			if (Vector3.Dot(hit.point - (transform.position + _controller.center), up) < -(_controller.height * .5f - _controller.radius) * .5f && Vector3.Dot(hit.normal, up) > Vector3.Dot(_floorNormal, up))
			{
				_floorNormal = hit.normal;
			}
			// A wall here is judged in world space, by normal.y between -0.3 and 0.8.
			if (hit.normal.y < .8f && hit.normal.y > -.3f)
			{
				_touchedWall = true;
				_touchedNormal = hit.normal;
			}
			if (hit.normal.y >= .5f) // real floors only (a wall ahead is not one, and neither is a side hit on a ship's tall edge)
			{
				var ship = hit.collider.GetComponentInParent<Ship.ShipController>();
				if (ship != null)
				{
					_floorShip = ship;
				}
			}
		}

		private void UpdateRappel()
		{
			// Rappelling needs the rope's next point more than 0.5 m above the body and the body
			// off the ground.
			var blocking = RopeNext().y > transform.position.y + .5f;
			if (_grounded || !blocking)
			{
				_rappelling = false;
				return;
			}
			if (_touchedWall)
			{
				_rappelling = true;
				// The downward part of the wall normal is dropped, so the stored normal never tips
				// downward.
				_wallNormal = new Vector3(_touchedNormal.x, Mathf.Max(0f, _touchedNormal.y), _touchedNormal.z).normalized;
				return;
			}
			// Without a fresh wall contact, rappelling lasts only while a ray toward the old wall,
			// radius + 0.4 m long, still hits.
			if (_rappelling && !Physics.Raycast(transform.position, -_wallNormal, _controller.radius + .4f, _rayMask, QueryTriggerInteraction.Ignore))
			{
				_rappelling = false;
			}
		}

		private void Snap(bool knockdown, ReplicateState state)
		{
			LetGo();
			// The snap lockout replaces LetGo's normal cooldown.
			_grappleCooldown = _snapLockout;
			if (knockdown)
			{
				_knockdown = _knockdownTime;
			}
			if (!state.IsReplayed())
			{
				if (IsServerStarted)
				{
					Debug.Log($"[Prinodex] Player {OwnerId}'s rope snapped.");
				}
				Snapped?.Invoke(knockdown);
			}
		}

		public bool SimRappelling => _rappelling;
		public int SimBends => _bendCount;
		public float SimKnockdown => _knockdown;

		private void ApplyRopeLimit()
		{
			// Applies a hard limit after the spring, with 4 m of give.
			var next = RopeNext();
			var offset = transform.position - next;
			var outward = offset.magnitude;
			// Despite its name, stretch is the rope's length beyond the first segment. With a rope
			// of 10 and 7 m past bend 0, the body may be at most 7 m from that bend; at 9 m it is
			// moved back to 7 m.
			var stretch = RopeLength() - outward;
			//the first segment may reach what the rope's length, plus four metres of give, leaves past the bends
			var limit = Mathf.Max(0f, Mathf.Max(0f, _rope) + 4f - stretch);
			if (outward <= limit || outward < .001f)
			{
				return;
			}
			var toward = offset / outward;
			Place(next + toward * limit);
			// _velocity is in the riding frame, so the world direction is turned into that frame
			// before the outward part is removed.
			var inward = Quaternion.Inverse(FrameRotation) * toward;
			var away = Vector3.Dot(_velocity, inward);
			if (away > 0f)
			{
				_velocity -= inward * away;
			}
		}

		private void Boost(ReplicateState state)
		{
			var direction = AnchorInFrame() - FramePosition();
			LetGo();
			// This overrides LetGo's cooldown.
			_grappleCooldown = 0f; // the grapple is ready again at once
			_velocity.y += _boostUp;
			// the boost heads toward where the anchor was
			_boostDirection = direction.sqrMagnitude > .0001f ? direction.normalized : Vector3.up;
			_boostLeft = _boostTime;
			_boostCharge = 0f;
			if (!state.IsReplayed())
			{
				Debug.Log($"[Prinodex] Player {OwnerId} boosted ({(IsServerStarted ? "server" : "client")}).");
				Boosted?.Invoke(true);
			}
		}

		private bool RopeAbove() => Vector3.Dot(RopeNext() - transform.position, FrameRotation * Vector3.up) > .3f;

		/// <summary>
		/// Bracing holds only while hanging idle on a nearly taut rope whose next point is more
		/// than 0.3 m above the body, with no glide, boost, knockdown or reel.
		/// </summary>
		private bool HoldBraced(Vector3 wish, bool jumpNow) =>
			_braced && _grappling && !_gliding && _boostLeft <= 0f && _knockdown <= 0f &&
			_reel == 0 && !jumpNow && wish.sqrMagnitude < .01f && RopeLength() - _rope < BraceStretch && RopeAbove();

		public bool Settling => _settling > 0;

		// Standing on a face too steep to walk; the slide keeps going on gentler faces while fast
		private bool SteepUnderfoot(out Vector3 normal)
		{
			normal = Quaternion.Inverse(FrameRotation) * _floorNormal;
			if (Vector3.Dot(_floorNormal, FrameRotation * Vector3.up) < -.5f)
			{
				return false;
			}
			// A fast slide keeps going on gentler faces, because the SlideCatchSlope limit is used
			// instead of WalkableSlope.
			var limit = _sliding && _velocity.magnitude > SlideKeepSpeed ? SlideCatchSlope : WalkableSlope;
			return Vector3.Angle(_floorNormal, FrameRotation * Vector3.up) > limit;
		}

		// Keeps a walking body on its floor down steps and slopes instead of leaving it in the air
		private void SnapToGround(float dt)
		{
			var speed = new Vector2(_velocity.x, _velocity.z).magnitude;
			// Faster walking reaches farther down, so the body stays on the ground at speed over
			// steps and slopes.
			var reach = CorrectionEaseTime + speed * dt * SlipHoldSeconds;
			var radius = _controller.radius;
			var ground = transform.position + _controller.center;
			var down = FrameRotation * Vector3.down;
			// The sweep starts at the capsule centre and runs to the bottom hemisphere's centre,
			// plus reach and the skin width.
			if (!Physics.SphereCast(ground, radius * .95f, down, out var hit, _controller.height * .5f - radius + reach + _controller.skinWidth, _rayMask, QueryTriggerInteraction.Ignore))
			{
				return;
			}
			if (Vector3.Angle(hit.normal, -down) > WalkableSlope) // a face to slide on rather than stand
			{
				return;
			}
			if ((_controller.Move(down * reach) & CollisionFlags.Below) == 0)
			{
				return;
			}
			_grounded = true;
			// A small downward speed keeps the body pressed against the floor.
			_velocity.y = -1f;
		}

		// Puts a body that has sunk below its ship's deck back on top of it
		private void KeepOutOfHull(bool log)
		{
			var up = _ship.transform.up;
			var feet = transform.position + _controller.center + Vector3.down * (_controller.height * .5f);
			//the deck seen from below is its back face
			var was = Physics.queriesHitBackfaces;
			// queriesHitBackfaces is a global physics setting, so it is put back right after the
			// one raycast.
			Physics.queriesHitBackfaces = true;
			var inside = Physics.Raycast(feet + up * .05f, up, out var hit, 4f, _rayMask, QueryTriggerInteraction.Ignore) && hit.collider is MeshCollider && hit.collider.GetComponentInParent<Ship.ShipController>() == _ship && Vector3.Dot(hit.normal, up) > .5f;
			Physics.queriesHitBackfaces = was;
			if (!inside)
			{
				return;
			}
			if (log)
			{
				Debug.Log($"[Prinodex] Player {OwnerId} was inside '{_ship.name}' {Vector3.Distance(feet, hit.point):F2} m under its deck ({hit.collider.name}), " + $"feet at {_ship.transform.InverseTransformPoint(feet):F2} in its frame: put back on the deck.");
			}
			// The feet go onto the deck's hit point plus CorrectionThreshold. Adding the
			// feet-to-position offset moves the whole capsule with them.
			Place(hit.point + up * CorrectionThreshold + (transform.position - feet));
			_velocity.y = 0f;
			_grounded = true;
		}

		// Which ship's frame the body rides in; changing frames carries the velocity over
		private void UpdateShip(bool log)
		{
			var was = _ship;
			string why = "";
			if (_grounded) // on the ground only: in the air the frame holds until the drop below it
			{
				Ship.ShipController bumped = null;
				var feet = transform.position + _controller.center;
				if (Physics.Raycast(feet, Vector3.down, out var hit, _controller.height * .5f + .3f, _rayMask, QueryTriggerInteraction.Ignore))
				{
					bumped = hit.collider.GetComponentInParent<Ship.ShipController>();
				}
				if (bumped == null)
				{
					bumped = _floorShip;
				}
				if (bumped == null && Physics.SphereCast(feet, _controller.radius * .9f, Vector3.down, out var edge, _controller.height * .5f - _controller.radius + .3f, _rayMask, QueryTriggerInteraction.Ignore))
				{
					bumped = edge.collider.GetComponentInParent<Ship.ShipController>();
				}
				_ship = bumped;
				why = hit.collider != null ? "standing on " + hit.collider.name : "standing on nothing under its middle";
			}
			else if (_ship != null && transform.position.y < _ship.transform.position.y - _shipDropDistance)
			{
				//fallen far below the ship: free of its frame
				_ship = null;
				why = $"more than {_shipDropDistance:F0} m below it";
			}
			if (log && was != null && _ship != was)
			{
				Debug.Log($"[Prinodex] Player {OwnerId} stopped riding '{was.name}': {why}, at {was.transform.InverseTransformPoint(transform.position):F2} in its frame, " + $"moving {(was.transform.rotation * _velocity):F1}; the ship moving {was.Velocity:F1}.");
			}
			if (_ship != was)
			{
				// The velocity is carried from frame to frame in world terms. Standing still on a
				// ship moving at 5 m/s and stepping onto land leaves the body moving at 5 m/s;
				// FrameRotation is read after _ship has changed.
				var world = (was != null ? was.transform.rotation : Quaternion.identity) * _velocity;
				if (was != null)
				{
					world += was.ClientVelocity;
				}
				if (_ship != null)
				{
					world -= _ship.ClientVelocity;
				}
				_velocity = Quaternion.Inverse(FrameRotation) * world;
			}
			if (_ship != null)
			{
				// Saving the ship-local position here is what CreateReconcile sends as Position
				// while riding.
				_shipLocal = _ship.transform.InverseTransformPoint(transform.position);
			}
		}

		/// <summary>
		/// Position is ship-local when riding and world otherwise, matching UpdateShip. The bends
		/// go in four fixed slots, so _bends must hold at least four.
		/// </summary>
		public override void CreateReconcile()
		{
			var state = new MoveState
			{
				Ship = _ship ? _ship.NetworkObject : null,
				Position = _ship ? _shipLocal : transform.position,
				Velocity = _velocity,
				Grounded = _grounded,
				Wedged = _wedged,
				Settling = _settling,
				Sliding = _sliding,
				Braced = _braced,
				Crouched = _crouched,
				JumpBuffer = _jumpBuffer,
				Coyote = _coyote,
				SprintAcceleration = _sprintAcceleration,
				Grappling = _grappling,
				AnchorShip = _anchorShip ? _anchorShip.NetworkObject : null,
				AnchorField = _anchorField ? _anchorField.NetworkObject : null,
				Anchor = _anchor,
				RopeLength = _rope,
				Reel = _reel,
				GrappleCooldown = _grappleCooldown,
				BoostCharge = _boostCharge,
				BoostArmed = _boostArmed,
				BoostLeft = _boostLeft,
				BoostDirection = _boostDirection,
				AirBonus = _airBonus,
				Gliding = _gliding,
				GlidePitch = _glidePitch,
				GlideHeading = _glideHeading,
				GlideBank = _glideBank,
				GlideFlare = _glideFlare,
				GlideOpen = _glideOpen,
				Bend0 = _bends[0],
				Bend1 = _bends[1],
				Bend2 = _bends[2],
				Bend3 = _bends[3],
				BendCount = _bendCount,
				RopeHealth = _ropeHealth,
				Knockdown = _knockdown,
				Rappelling = _rappelling,
				WallNormal = _wallNormal,
			};
			Correct(state);
		}

		/// <summary>
		/// A CharacterController that is enabled overwrites direct transform moves, so it is
		/// switched off for the teleport.
		/// </summary>
		private void Place(Vector3 position)
		{
			//the controller is switched off so it doesn't fight the move
			_controller.enabled = false;
			transform.position = position;
			_controller.enabled = true;
		}
	}
}
