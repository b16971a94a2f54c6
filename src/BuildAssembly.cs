/*
 * Decides which placed pieces count as hammer builds and gathers them. A piece qualifies when a
 * player placed it, it can be removed and its network prefab hash matches a hammer piece. Bounds
 * merges a piece's solid colliders, and Connected spreads from one piece through touching
 * qualifying pieces to collect a whole structure.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    internal static class BuildAssembly
    {
        /// <summary>
        /// Compares the stable hash of each non-null hammer piece's name; with no hammer loaded the
        /// answer is false.
        /// </summary>
        internal static bool IsHammerPrefab(int hash)
        {
            return Catalogue.Hammer && Catalogue.Hammer.m_pieces.Any(p => p && p.name.GetStableHashCode() == hash);
        }

        internal static bool IsBuild(Piece piece)
        {
            if (!piece || !piece.IsPlacedByPlayer() || !piece.m_canBeRemoved || !ZNetScene.instance || !Catalogue.Hammer)
                return false;
            ZNetView view = piece.GetComponent<ZNetView>();
            return view && view.IsValid() && IsHammerPrefab(view.GetZDO().GetPrefab());
        }

        internal static Bounds Bounds(Piece piece)
        {
            // Falls back to a zero-size box at the piece's position when it has no enabled
            // non-trigger collider; otherwise the first solid collider replaces it.
            Bounds bounds = new Bounds(piece.transform.position, Vector3.zero);
            bool first = true;
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger)
                    continue;
                if (first) { bounds = collider.bounds; first = false; }
                else bounds.Encapsulate(collider.bounds);
            }
            return bounds;
        }

        /// <summary>
        /// Breadth-first: pieces join seen when queued, so each is visited once, and a start piece
        /// that isn't a build gives an empty list.
        /// </summary>
        internal static List<Piece> Connected(Piece first)
        {
            List<Piece> result = new List<Piece>();
            HashSet<Piece> seen = new HashSet<Piece> { first };
            Queue<Piece> waiting = new Queue<Piece>();
            int mask = LayerMask.GetMask("piece", "piece_nonsolid");
            waiting.Enqueue(first);
            while (waiting.Count > 0)
            {
                Piece piece = waiting.Dequeue();
                if (!IsBuild(piece))
                    continue;
                result.Add(piece);
                foreach (Collider collider in piece.GetComponentsInChildren<Collider>())
                {
                    if (!collider.enabled || collider.isTrigger)
                        continue;
                    Bounds bounds = collider.bounds;
                    // Padding by 0.08 finds neighbours that only touch; the next check drops any
                    // whose surfaces lie over 0.2 apart (0.04 squared).
                    foreach (Collider other in Physics.OverlapBox(bounds.center, bounds.extents + Vector3.one * 0.08f, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                    {
                        Piece next = other.GetComponentInParent<Piece>();
                        if (!next || seen.Contains(next) || !IsBuild(next))
                            continue;
                        Vector3 point = collider.ClosestPoint(other.bounds.center);
                        if ((other.ClosestPoint(point) - point).sqrMagnitude > 0.04f)
                            continue;
                        seen.Add(next);
                        waiting.Enqueue(next);
                    }
                }
            }
            return result;
        }
    }
}
