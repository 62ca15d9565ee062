using UnityEngine;

namespace Prinodex.Player;

/// <summary>Look-at, hand-reach and foot IK on the body's Animator, applied at
/// OnAnimatorIK on the base layer. Above a walking speed, the hips' side sway and
/// twist are eased out. After animation, the forward lean is trimmed across the
/// spine. Landings take a damped dip of the hips.</summary>
[RequireComponent(typeof(Animator))]
public sealed class PlayerBodyIK : MonoBehaviour {
  /// <summary>World point to gaze at.</summary>
  public Vector3 LookPoint { get; set; }
  /// <summary>0 off: restores the pose's head and neck rotations.</summary>
  public float Look { get; set; }
  /// <summary>World point the right hand reaches for.</summary>
  public Vector3 ReachPoint { get; set; }
  /// <summary>0 off: restores the right hand.</summary>
  public float Reach { get; set; }

  /// <summary>Locomotion speed (m/s), refreshed by the figure. The lean trim and the
  /// sway easing start above walking speed.</summary>
  public float Speed { get; set; }

  /// <summary>The rig's right hand bone — where the tool and materials draw.</summary>
  public Transform RightHand {
    get { return _animator != null ? _animator.GetBoneTransform(HumanBodyBones.RightHand) : null; }
  }

  /// <summary>
  /// The shares add up to 1, so the whole trim is spread when all three bones exist. A missing bone
  /// is skipped and its share goes untrimmed.
  /// </summary>
  static readonly (HumanBodyBones Bone, float Share)[] SpineShares = {
    (HumanBodyBones.Spine, 0.30f), (HumanBodyBones.Chest, 0.35f), (HumanBodyBones.UpperChest, 0.35f),
  };
  static readonly AvatarIKGoal[] Feet = { AvatarIKGoal.LeftFoot, AvatarIKGoal.RightFoot };

  const float FootRay = 0.6f;
  const float AnkleHeight = 0.085f;
  const float JogLean = 6f;      // degrees of lean let stand at a jog
  const float SprintLean = 10f;  // degrees of lean let stand at a sprint
  float _leanFix;

  /// <summary>False: ease the feet back to the pose's own placement.</summary>
  public bool PlantFeet { get; set; }
  Animator _animator;
  float _look, _plant, _hipsOffset, _dip, _dipVelocity, _reach;
  int _mask;

  void Awake() {
    _animator = GetComponent<Animator>();
    _mask = ~((1 << 8) | (1 << 9));  // every layer but 8 and 9
  }

  /// <summary>Starts a damped dip of the hips for a landing at the given fall speed;
  /// short falls give none.</summary>
  public void Land(float fallSpeed) {
    // No dip at or below 1.5 m/s, and the full dip from 14 m/s. At 8 m/s, mag = 6.5 / 12.5 = 0.52.
    float mag = Mathf.Clamp01((fallSpeed - 1.5f) / 12.5f);  // no dip under short falls
    if (mag <= 0f) return;
    // Min keeps the stronger downward kick when landings overlap. At mag 1 the kick is about -0.32
    // * 12.65 * 1.6 ≈ -6.5 m/s.
    _dipVelocity = Mathf.Min(_dipVelocity, -Mathf.Sqrt(mag) * LandMaxDip * Mathf.Sqrt(LandStiffness) * 1.6f);
  }

  const float LandFullSpeed = 14f, LandMaxDip = 0.32f, LandStiffness = 160f, LandDamping = 18f;

  /// <summary>Trims the hips-to-neck forward lean beyond a speed-dependent allowance,
  /// spread over the spine bones and eased in above walking speed.</summary>
  void LateUpdate() {
    if (_animator == null) return;
    var hips = _animator.GetBoneTransform(HumanBodyBones.Hips);
    var neck = _animator.GetBoneTransform(HumanBodyBones.Neck);
    if (hips == null || neck == null) return;
    var span = neck.position - hips.position;
    // Angle of hips-to-neck in the body's forward/up plane; forward lean is positive.
    float lean = Mathf.Atan2(Vector3.Dot(span, transform.forward),
                             Vector3.Dot(span, transform.up)) * Mathf.Rad2Deg;
    // 0 at 2.6 m/s, 1 at 4.6 m/s.
    float gate = Mathf.Clamp01((Speed - 2.6f) / 2f);  // off at a walk, full at a jog
    // 6° allowed up to 5.2 m/s, rising to 10° at 10 m/s.
    float counter = Mathf.Lerp(JogLean, SprintLean, Mathf.Clamp01((Speed - 5.2f) / 4.8f));
    float target = gate * Mathf.Max(0f, lean - counter);
    // Exponential easing at rate 10, independent of frame rate.
    _leanFix = Mathf.Lerp(_leanFix, target, 1f - Mathf.Exp(-10f * Time.deltaTime));
    if (_leanFix < 0.05f) return;
    foreach ((HumanBodyBones bone, float share) in SpineShares) {
      var t = _animator.GetBoneTransform(bone);
      // A negative angle about the body's right tips back. Each bone carries its children, so the
      // shares stack to the full trim.
      if (t != null) t.rotation = Quaternion.AngleAxis(-_leanFix * share, transform.right) * t.rotation;
    }
  }

  void OnAnimatorIK(int layer) {
    // OnAnimatorIK runs once per IK layer; only the base layer's pass is used.
    if (layer != 0 || _animator == null) return;
    float dt = Time.deltaTime;

    _look = Mathf.MoveTowards(_look, Look, dt * 3f);
    if (_look > 0.001f) {
      _animator.SetLookAtWeight(_look, 0.25f, 0.85f, 1f, 0.6f);
      _animator.SetLookAtPosition(LookPoint);
    }

    _reach = Mathf.MoveTowards(_reach, Reach, dt * 8f);
    var shoulder = _animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
    if (_reach > 0.001f && shoulder != null) {
      Vector3 toTarget = ReachPoint - shoulder.position;
      // Targets within 0.1 m of the shoulder give no usable direction to normalize.
      if (toTarget.sqrMagnitude > 0.01f) {
        // Reach an arm's length from the shoulder toward the target, the hand's up
        // axis turned back against the body's forward.
        Vector3 dir = toTarget.normalized;
        _animator.SetIKPositionWeight(AvatarIKGoal.RightHand, _reach);
        _animator.SetIKRotationWeight(AvatarIKGoal.RightHand, _reach * 0.7f);
        // The hand goes a fixed 0.58 m out, whatever the target's distance.
        _animator.SetIKPosition(AvatarIKGoal.RightHand, shoulder.position + dir * 0.58f);
        _animator.SetIKRotation(AvatarIKGoal.RightHand, Quaternion.LookRotation(dir, -transform.forward));
      }
    }

    // Above walking speed, ease out the hips' side sway and twist.
    float swayGate = Mathf.Clamp01((Speed - 2.6f) / 2f);
    if (swayGate > 0.01f) {
      Vector3 local = transform.InverseTransformPoint(_animator.bodyPosition);
      // At full gate, only 15% of the sideways offset is kept.
      local.x *= 1f - 0.85f * swayGate;
      _animator.bodyPosition = transform.TransformPoint(local);
      Quaternion fromWorld = Quaternion.Inverse(transform.rotation) * _animator.bodyRotation;
      // Keeps the body's facing but drops its roll, with world up as up.
      Quaternion calmer = Quaternion.LookRotation(fromWorld * Vector3.forward, Vector3.up);
      _animator.bodyRotation = transform.rotation * Quaternion.Slerp(fromWorld, calmer, 0.8f * swayGate);
    }

    _plant = Mathf.MoveTowards(_plant, PlantFeet ? 1f : 0f, dt * 4f);
    float drop = 0f;
    int planted = 0;
    foreach (var foot in Feet) {
      Vector3 pos = _animator.GetIKPosition(foot);
      // The ray starts 0.3 m above the foot and runs 0.6 m, finding ground from 0.3 m above to 0.3
      // m below.
      if (_plant > 0.001f && Physics.Raycast(pos + Vector3.up * FootRay * 0.5f, Vector3.down,
                                             out RaycastHit hit, FootRay, _mask, QueryTriggerInteraction.Ignore)) {
        Vector3 ankle = hit.point + Vector3.up * AnkleHeight;
        // Only ever negative: the hips drop so the lower foot can reach; they are never raised.
        drop = Mathf.Min(drop, ankle.y - pos.y);
        _animator.SetIKPositionWeight(foot, _plant);
        _animator.SetIKRotationWeight(foot, _plant * 0.8f);
        _animator.SetIKPosition(foot, ankle);
        // Bit per foot by AvatarIKGoal value, so the dip step knows which goals the ray already
        // set.
        planted |= 1 << (int)foot;
        // Lay the sole on the ground: keep its forward direction, projected onto the
        // hit plane, with the hit normal as up.
        Vector3 sole = Vector3.ProjectOnPlane(
            _animator.GetIKRotation(foot) * Vector3.forward, hit.normal);
        _animator.SetIKRotation(foot, Quaternion.LookRotation(sole, hit.normal));
      }
    }
    _hipsOffset = Mathf.Lerp(_hipsOffset, drop * _plant, 1f - Mathf.Exp(-12f * dt));

    // A touchdown's dip: a damped spring overrides for the drop, then hands back.
    _dipVelocity += (-LandStiffness * _dip - LandDamping * _dipVelocity) * dt;
    _dip = Mathf.Clamp(_dip + _dipVelocity * dt, -LandMaxDip, 0.05f);
    const float DipBlend = 0.04f;  // m of drop that takes full grip
    // A dip of -0.02 m gives blend 0.5.
    float blend = Mathf.Clamp01(-_dip / DipBlend);
    if (blend > 0.001f) {
      foreach (var foot in Feet) {
        bool raycastSet = (planted & (1 << (int)foot)) != 0;
        _animator.SetIKPositionWeight(foot, raycastSet ? Mathf.Max(_plant, blend) : blend);
        _animator.SetIKRotationWeight(foot, raycastSet ? Mathf.Max(_plant * 0.8f, blend) : blend);
        if (!raycastSet) {
          // Pins an unplanted foot at its animated goal, so lowering the hips bends the knees
          // instead of sinking the feet.
          _animator.SetIKPosition(foot, _animator.GetIKPosition(foot));
          _animator.SetIKRotation(foot, _animator.GetIKRotation(foot));
        }
      }
    }
    // Applied last, after the feet are pinned. The small upward overshoot the clamp allows is
    // discarded.
    _animator.bodyPosition += Vector3.up * (_hipsOffset + Mathf.Min(_dip, 0f));
  }
}
