/*
 * Adjusts a requested move offset for a selection of pieces. One method slides the offset along a
 * surface normal so the selection meets a surface. The other nudges it so a selected snap point
 * lines up with an unselected piece's snap point. Both return the requested offset when nothing
 * applies.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    static internal class SelectionSnap
    {
        /// <summary>
        /// Takes the smallest signed distance, over all pieces, from a bounding box's nearest face
        /// to the plane through point, then shifts by that amount along the normal. Example: normal
        /// up, plane at y 0, box centre y 2 with half-height 1 and no requested offset give a limit
        /// of 1, lowering the box onto y 0. A sunk box is lifted the same way.
        /// </summary>
        internal static Vector3 SurfaceOffset(IReadOnlyList<Piece> selected, Vector3 requested, Vector3 point, Vector3 normal)
        {
            normal = normal.sqrMagnitude > 0.001f ? normal.normalized : Vector3.up;
            var support = new Vector3(Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
            var limit = float.PositiveInfinity;
            foreach (var piece in selected)
            {
                var bounds = BuildAssembly.Bounds(piece);
                limit = Mathf.Min(limit, Vector3.Dot(bounds.center + requested - point, normal) - Vector3.Dot(bounds.extents, support));
            }
            return float.IsInfinity(limit) ? requested : requested - normal * limit;
        }

        internal static Vector3 Offset(IReadOnlyList<Piece> selected, Vector3 requested)
        {
            if (!WorldcraftPlugin.RestrictPlacement.Value) return requested;
            var points = new List<Transform>();
            var candidates = new List<Transform>();
            var nearby = new List<Piece>();
            foreach (var piece in selected)
            {
                piece.GetSnapPoints(points);
                Piece.GetSnapPoints(piece.transform.position + requested, 10f, candidates, nearby);
            }
            // Only snap pairs within 0.5 units of the requested alignment (squared 0.25) qualify,
            // and the closest one wins.
            var best = 0.25f;
            var offset = requested;
            foreach (var from in points)
                foreach (var to in candidates)
                {
                    var owner = to.GetComponentInParent<Piece>();
                    if (!owner || selected.Contains(owner)) continue;
                    var change = to.position - from.position - requested;
                    var distance = change.sqrMagnitude;
                    if (distance > best) continue;
                    var candidate = requested + change;
                    // Skips a candidate that would put a selected piece within 0.05 units of an
                    // unselected piece of the same name, unless rotated overlap is allowed and the
                    // two differ by at least 10 degrees.
                    if (selected.Any(p => nearby.Any(n => n && !selected.Contains(n) && n.m_name == p.m_name &&
                        Vector3.Distance(n.transform.position, p.transform.position + candidate) < 0.05f &&
                        (!p.m_allowRotatedOverlap || Quaternion.Angle(n.transform.rotation, p.transform.rotation) < 10f)))) continue;
                    best = distance;
                    offset = candidate;
                }
            return offset;
        }
    }
}
