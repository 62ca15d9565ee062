using System.Collections.Generic;
using UnityEngine;

namespace Prinodex.Ship
{
    /// <summary>
    /// The line a moored ship is made fast with: from the main deck's cell nearest its mooring to where the
    /// line is made fast there (a post's "Line Point", else the mooring itself). Drawn only while it is moored.
    /// </summary>
    public sealed class ShipMooringLine : MonoBehaviour
    {
        /// <summary>How high above the deck the line is made fast aboard, at the bulwark.</summary>
        private const float Bulwark = 0.5f;

        /// <summary>
        /// Resolved once in Start; LateUpdate reads it every frame after that.
        /// </summary>
        private ShipController _ship;
        private LineRenderer _line;
        /// <summary>
        /// Main-deck make-fast points in the ship's local space, so they follow the ship as it
        /// moves.
        /// </summary>
        private readonly List<Vector3> _deck = new List<Vector3>();

        private void Start()
        {
            _ship = GetComponentInParent<ShipController>();
            // With no ShipController above it, the component switches itself off and LateUpdate
            // never runs.
            if (_ship == null) { enabled = false; return; }
            var builder = _ship.GetComponent<ShipBuilder>();
            // Only level-0 cells (the main deck) offer a point, each raised Bulwark above its cell
            // centre.
            foreach (var cell in builder.Blueprint.Cells)
                if (cell.Y == 0) _deck.Add(HullMesher.CellCentre(builder.Blueprint, cell.X, 0, cell.Z) + Vector3.up * Bulwark);
            _line = gameObject.AddComponent<LineRenderer>();
            _line.sharedMaterial = builder.Materials.WoodDark;
            _line.positionCount = 2;
            _line.widthMultiplier = 0.06f;
            _line.enabled = false;
        }

        private void LateUpdate()
        {
            // The line shows only while the ship reports Moored, even if MooredTo still holds a
            // mooring.
            var mooring = _ship.Moored ? _ship.MooredTo : null;
            _line.enabled = mooring != null;
            if (mooring == null) return;
            var point = mooring.transform.Find("Line Point");
            var ashore = point != null ? point.position : mooring.transform.position;
            // Start from the first deck point and keep whichever lies nearest the shore end.
            // Squared lengths order the same as lengths, so no square root is needed.
            var aboard = _ship.transform.TransformPoint(_deck[0]);
            foreach (var local in _deck)
            {
                var at = _ship.transform.TransformPoint(local);
                if ((at - ashore).sqrMagnitude < (aboard - ashore).sqrMagnitude) aboard = at;
            }
            _line.SetPosition(0, aboard);
            _line.SetPosition(1, ashore);
        }
    }
}
