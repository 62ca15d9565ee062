/*
 * Keeps a static table of configured trees, veins and plants by id for lookup, and hides or shows
 * each one's renderers and collider when it is felled or restored. Configure must run before
 * SetFelled, since it fills the renderer and collider fields that SetFelled uses.
 */
using System.Collections.Generic;

using UnityEngine;

namespace Prinodex.World
{
public sealed class IsleTree : MonoBehaviour
{
public const string FruitName = "Fruit";
private static readonly Dictionary<int, IsleTree> ById = new Dictionary<int, IsleTree>();
public enum Kind : byte { Tree, Vein, Plant }
public static System.Func<int, bool> IsFelled;
private Renderer[] _renderers;
private Collider _collider;
public int Id { get; private set; }
public string Item { get; private set; }
public int Amount { get; private set; }
public string Label { get; private set; }
public Kind What { get; private set; }
public bool Vein => What == Kind.Vein;
public bool Plant => What == Kind.Plant;
public bool Felled { get; private set; }
public void Configure(int id, string item, int amount, string label, Kind what = Kind.Tree)
{
Id = id;
Item = item;
Amount = amount;
Label = label;
What = what;
Transform fruit = what == Kind.Plant ? transform.Find(FruitName) : null;
// A plant hides only the renderers under its Fruit child, so its body stays visible; with no such
// child nothing is hidden.
_renderers = what == Kind.Plant
? fruit != null ? fruit.GetComponentsInChildren<Renderer>() : new Renderer[0]
: GetComponentsInChildren<Renderer>();
// Plants get no collider here, so felling never disables their collision.
_collider = what == Kind.Plant ? null : GetComponent<Collider>();
// A later Configure with the same id replaces the earlier entry.
ById[id] = this;
// Whoever respawns an isle says here which trees were felled, so trees felled before the isle
// re-exists come back felled.
if (IsFelled != null && IsFelled(id)) SetFelled(true);
}
private void OnDestroy()
{
// Removes the entry only if it still points at this object, so destroying a replaced tree leaves
// its successor registered.
if (ById.TryGetValue(Id, out IsleTree existing) && existing == this) ById.Remove(Id);
}
public static IsleTree Find(int id) => ById.TryGetValue(id, out IsleTree it) ? it : null;
/// <summary>Hides or restores the tree after the owner fells or respawns it.</summary>
public void SetFelled(bool felled)
{
Felled = felled;
foreach (Renderer r in _renderers)
if (r != null) r.enabled = !felled;
if (_collider != null) _collider.enabled = !felled;
}
}
}
