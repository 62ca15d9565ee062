/*
 * Handles the mouse each frame in the hull editor. The mouse's ray is met with the edited level's
 * floor in the slipway's frame and turned into a grid cell and an offset within it. The current
 * mode then places the hover box, fills the panel's hover text and turns a click into a request to
 * the slipway. The editor never changes the blueprint itself; it only reads the slipway's working
 * copy.
 */
using System;
using Prinodex.Combat;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Prinodex.Ship
{
    public sealed partial class HullEditor
    {
        /// <summary>
        /// The mouse on the level being edited: the hover box follows the cell (or, with walls, the side)
        /// under it, its words go in the panel, and a click asks the slipway for the mode's edit. Over the
        /// panel the mouse is the panel's.
        /// </summary>
        private void UpdatePointer(Mouse mouse)
        {
            // Cleared every frame so text from the last cell or mode does not stay when this frame
            // sets none.
            _hoverInfo = null;
            var screen = mouse.position.ReadValue();
            var camera = Camera.main;
            // The mouse's y is flipped to count from the top, the frame the panel's rectangle is
            // tested in.
            if (camera == null || _panel.Contains(new Vector2(screen.x, Screen.height - screen.y)))
            {
                _hover.gameObject.SetActive(false);
                return;
            }

            // Where the mouse's ray meets the level's floor, in the slipway's own frame.
            var ray = camera.ScreenPointToRay(screen);
            var from = transform.InverseTransformPoint(ray.origin);
            var along = transform.InverseTransformDirection(ray.direction);
            // Solves from.y + along.y * t = LevelHeight. For example, from.y = 20, LevelHeight = 0
            // and along.y = -0.5 give t = 40. A near-flat ray gets -1, and a plane behind the
            // camera gives a negative t; both hide the hover box.
            float distance = Mathf.Abs(along.y) > 1e-4f ? (LevelHeight - from.y) / along.y : -1f;
            if (distance <= 0f)
            {
                _hover.gameObject.SetActive(false);
                return;
            }
            // The offset is the mouse's place inside the cell; walls use it to pick the nearest
            // side, and parts use it as their spot.
            var (x, z, offset) = _slip.LocalToGrid(from + along * distance);
            var blueprint = _slip.Working;
            var middle = _slip.GridToLocal(x + 0.5f, z + 0.5f) + Vector3.up * LevelHeight;
            // Read as presses this frame, so holding a button sends one edit, not one every frame.
            bool left = mouse.leftButton.wasPressedThisFrame, right = mouse.rightButton.wasPressedThisFrame;
            _hover.gameObject.SetActive(true);

            switch (_mode)
            {
                case Mode.Frame:
                    Hover(middle, new Vector3(3.9f, 0.1f, 3.9f));
                    if (left) _slip.RequestAddCell(x, _level, z);
                    else if (right) _slip.RequestRemoveCell(x, _level, z);
                    break;

                case Mode.Walls:
                {
                    var side = NearestSide(offset);
                    var (dx, dz) = side.Step();
                    // The box moves 2 m from the cell's middle toward the side's step and rises to
                    // wall height. It is thin along the step axis, so a side stepping in x is a
                    // wall running along z.
                    Hover(middle + new Vector3(dx, 0f, dz) * 2f + Vector3.up * 1.2f,
                        dx != 0 ? new Vector3(0.2f, 2.4f, 3.9f) : new Vector3(3.9f, 2.4f, 0.2f));
                    var spot = blueprint.SpotOf(x, _level, z, side);
                    // FaceSpot.None means no cell at this spot on the level.
                    _hoverInfo = spot == FaceSpot.None
                        ? $"Cell {x}, {z}: no cell on this level."
                        : $"Cell {x}, {z}, {side.ToString().ToLowerInvariant()} side: {Describe(blueprint.FaceAt(x, _level, z, side), spot)}. Left click: the next kind. Right click: the default.";
                    // Right click passes true, which the hover text describes as setting the
                    // default.
                    if (left || right) _slip.RequestCycleFace(x, _level, z, (byte)side, right);
                    break;
                }

                case Mode.Roof:
                    Hover(middle + Vector3.up * ShipBlueprint.RoofedHeight, new Vector3(3.9f, 0.1f, 3.9f));
                    if (left) _slip.RequestToggleRoof(x, _level, z);
                    break;

                case Mode.Paint:
                {
                    Hover(middle, new Vector3(3.9f, 0.1f, 3.9f));
                    // A negative index means no cell, so no material is named and a right click
                    // picks nothing.
                    int at = blueprint.CellIndex(x, _level, z);
                    string made = at >= 0 ? HullMaterials.Of(blueprint.Cells[at]) : null;
                    _hoverInfo = made == null
                        ? $"Cell {x}, {z}: no cell on this level."
                        : $"Cell {x}, {z}: {Items.Name(made)}. Left click: {Items.Name(HullMaterials.All[_paint])} (Shift: its whole deck). Right click: pick up its material.";
                    var keyboard = Keyboard.current;
                    if (left) _slip.RequestPaintCell(x, _level, z, HullMaterials.All[_paint], keyboard != null && keyboard.shiftKey.isPressed);
                    else if (right && made != null) _paint = Mathf.Max(0, Array.IndexOf(HullMaterials.All, made));
                    break;
                }

                default:
                    // A part, where the mouse is on the cell (the server snaps it to the plank grid).
                    Hover(middle + new Vector3(offset.x, 0.4f, offset.y), new Vector3(0.8f, 0.8f, 0.8f));
                    if (left) _slip.RequestPlacePart(PartType(_mode), x, _level, z, offset.x, offset.y, _facing);
                    else if (right) _slip.RequestRemovePart(x, _level, z, offset.x, offset.y);
                    break;
            }
        }

        /// <summary>Sets the hover box, in the slipway's frame.</summary>
        private void Hover(Vector3 localPosition, Vector3 size)
        {
            _hover.localPosition = localPosition;
            // The rotation is reset so the box's size axes line up with the slipway's.
            _hover.localRotation = Quaternion.identity;
            _hover.localScale = size;
        }
    }
}
