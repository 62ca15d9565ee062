using System.Diagnostics.CodeAnalysis;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Prinodex.Core;
using Prinodex.Net;
using UnityEngine;

namespace Prinodex.Player;

/// <summary>
/// Puts a character on a player's avatar. The server holds the look in a synced
/// variable, taken from the character service or sent by the owner. Every client
/// dresses the figure whenever the look changes.
/// </summary>
public sealed class PlayerAppearance : NetworkBehaviour {
  /// <summary>The synced look this player wears.</summary>
  public CharacterLook Look => _look.Value;

  public readonly SyncVar<CharacterLook> _look = new SyncVar<CharacterLook>();
  /// <summary>This player's figure to dress, found among the children.</summary>
  PlayerLook _figure;

  public override void Awake() {
    NetworkInitialize___Early();
    // On a host the change fires on both sides. The server-side call dresses only where no client
    // runs, so a host dresses once.
    _look.OnChange += (_, next, asServer) => { if (!asServer || !IsClientStarted) Dress(next); };
    NetworkInitialize___Late();
  }

  /// <summary>Applies the look the character service already holds for the owner, if any.</summary>
  public override void OnStartServer() {
    base.OnStartServer();
    CharacterLook granted = default;
    // A look held by the character service is applied here, and it makes SendLook ignore the
    // owner's own look.
    if (CharacterService.ChosenLook(Owner, out granted))
      _look.Value = granted.Clamped();
  }

  /// <summary>Dresses a look that is already set; the owner sends its local look.</summary>
  public override void OnStartClient() {
    base.OnStartClient();
    // A look that arrived before the client started is dressed here. Dress skips a look equal to
    // the one the figure already wears.
    if (_look.Value.IsSet) Dress(_look.Value);
    if (IsOwner) SendLook(CharacterLook.Local());
  }

  [ServerRpc]
  void SendLook(CharacterLook look) {
    CharacterLook held = default;
    if (CharacterService.ChosenLook(Owner, out held)) return;  // a grant holds the seat
    // What the client sends is clamped before anyone else sees it.
    CharacterLook next = look.Clamped();
    _look.Value = next;
    Debug.Log($"[Prinodex] Player {OwnerId}'s look: {next}.");
  }

  /// <summary>Applies a look to the child <see cref="PlayerLook"/> and logs it.</summary>
  void Dress(CharacterLook look) {
    if (!look.IsSet) return;  // a later set (late join) still fires
    // Found once, inactive children included, then cached.
    _figure ??= GetComponentInChildren<PlayerLook>(true);
    if (_figure == null || _figure.Look.Equals(look)) return;
    _figure.Apply(look);
    Debug.Log($"[Prinodex] Dressed player {OwnerId}{(IsOwner ? " (you)" : "")}: {look}.");
  }
}
