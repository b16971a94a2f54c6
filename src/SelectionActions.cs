/*
 * Runs a request, grant and acknowledge exchange so a client can move or remove a selected group
 * of build pieces while the server keeps the final word. Submit sends piece IDs with their current
 * positions. Receive checks the sender and each piece, reserves the IDs and grants the same
 * payload back. The client's ApplyAuthorized then rechecks wards, stations and placement, applies
 * the change and acknowledges. The server waits, polled every network update, until the pieces'
 * data shows the change or 30 seconds pass, broadcasts moved positions to every peer, and replies
 * with the result, which clears the client's Pending flag. On a host these steps are direct calls
 * instead of RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    static internal class SelectionActions
    {
        /// <summary>
        /// RPC names for the request, the result reply, the moved-position broadcast, the server's
        /// grant and the client's acknowledgement.
        /// </summary>
        private const string Request = "ValhAllCraft_Selection";
        private const string Result = "ValhAllCraft_SelectionResult";
        private const string Moved = "ValhAllCraft_Moved";
        private const string Grant = "ValhAllCraft_SelectionGrant";
        private const string Acknowledgement = "ValhAllCraft_SelectionAck";
        /// <summary>
        /// Server-side open operations keyed by requesting peer; a peer holds at most one at a
        /// time.
        /// </summary>
        private static readonly Dictionary<long, Operation> operations = new();
        /// <summary>
        /// IDs held by any open operation, so a later request naming a piece already in flight is
        /// refused until Release frees it.
        /// </summary>
        private static readonly HashSet<ZDOID> reserved = new();
        /// <summary>
        /// Client side: Submit sets Pending and only Reply clears it; LastResult stays null until
        /// that reply arrives.
        /// </summary>
        internal static bool Pending;
        internal static bool? LastResult;
        /// <summary>
        /// Delegates bound once to non-public ward and wear methods through AccessTools, so later
        /// calls don't repeat the reflection lookup.
        /// </summary>
        private static readonly Func<PrivateArea, bool> Enabled = AccessTools.MethodDelegate<Func<PrivateArea, bool>>(AccessTools.Method(typeof(PrivateArea), "IsEnabled"));
        private static readonly Func<PrivateArea, long, bool> Permitted = AccessTools.MethodDelegate<Func<PrivateArea, long, bool>>(AccessTools.Method(typeof(PrivateArea), "IsPermitted"));
        private static readonly Func<PrivateArea, Vector3, float, bool> Inside = AccessTools.MethodDelegate<Func<PrivateArea, Vector3, float, bool>>(AccessTools.Method(typeof(PrivateArea), "IsInside"));
        private static readonly Action<WearNTear> SetupColliders = AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "SetupColliders"));
        private static readonly Action<WearNTear> ClearSupport = AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));

        /// <summary>
        /// Runs after ZNet.Awake, so each network session starts with no pending request,
        /// operations or reservations before the handlers are registered.
        /// </summary>
        static void Postfix()
        {
            Pending = false;
            operations.Clear();
            reserved.Clear();
            ZRoutedRpc.instance.Register<ZPackage>(Request, Receive);
            ZRoutedRpc.instance.Register<ZPackage>(Grant, ApplyAuthorized);
            ZRoutedRpc.instance.Register<bool>(Acknowledgement, Acknowledge);
            ZRoutedRpc.instance.Register<bool, int>(Result, Reply);
            ZRoutedRpc.instance.Register<ZPackage>(Moved, ApplyRemote);
        }

        /// <summary>
        /// Accepts a sender only if it is the server: on a host its own session ID, on a client the
        /// server peer's ID. Without a ZNet instance nothing is accepted.
        /// </summary>
        private static bool FromServer(long sender)
        {
            if (!ZNet.instance) return false;
            if (ZNet.instance.IsServer()) return sender == ZDOMan.GetSessionID();
            return ZNet.instance.GetServerPeer()?.m_uid == sender;
        }

        /// <summary>
        /// Client entry point. Refuses while a request is pending, when the hammer isn't active,
        /// when the player is missing or dead, when the selection is empty, or when the matching
        /// option is off. Packet layout is remove flag, delta, count, then one ID and position per
        /// piece, the order Receive and ApplyAuthorized read back.
        /// </summary>
        internal static bool Submit(IReadOnlyList<Piece> selection, bool remove, Vector3 delta)
        {
            if (Pending || !HammerMenu.IsHammer || !Player.m_localPlayer || Player.m_localPlayer.IsDead() ||
                selection.Count == 0 || !(remove ? WorldcraftPlugin.RemoveSelection.Value : WorldcraftPlugin.MovePieces.Value)) return false;
            var payload = new ZPackage();
            payload.Write(remove);
            payload.Write(delta);
            payload.Write(selection.Count);
            foreach (var piece in selection)
            {
                // A piece that isn't a build piece aborts before Pending is set, so nothing is
                // left waiting.
                if (!BuildAssembly.IsBuild(piece)) return false;
                payload.Write(piece.GetComponent<ZNetView>().GetZDO().m_uid);
                payload.Write(piece.transform.position);
            }
            Pending = true;
            LastResult = null;
            // A fresh package over the written bytes lets Receive on a host read from the first
            // field.
            if (ZNet.instance.IsServer()) Receive(ZDOMan.GetSessionID(), new ZPackage(payload.GetArray()));
            else ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, Request, payload);
            return true;
        }

        /// <summary>
        /// Ignores replies that don't come from the server. On success the selection is cleared,
        /// and the message shows the number of pieces in the operation.
        /// </summary>
        private static void Reply(long sender, bool success, int count)
        {
            if (!FromServer(sender)) return;
            Pending = false;
            LastResult = success;
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                success ? string.Format(Words.Local("$wc_selection_done"), count) : Words.Local("$wc_selection_blocked"));
            if (success) BuildSelection.Clear();
        }

        /// <summary>
        /// Decides whether the player may act at a point, given every enabled ward covering it. A
        /// ward piece being moved tests overlap using its own radius and is refused by any
        /// untrusted ward it touches. Any other piece passes if at least one covering ward trusts
        /// the player or no ward covers the point. For example, a point inside one trusted and one
        /// foreign ward passes, while a point inside only a foreign ward fails.
        /// </summary>
        internal static bool Access(Piece piece, Vector3 point, long player)
        {
            var allowed = false;
            var denied = false;
            var movedZone = piece.GetComponent<PrivateArea>();
            foreach (var zone in (List<PrivateArea>)AccessTools.Field(typeof(PrivateArea), "m_allAreas").GetValue(null))
            {
                if (!zone || !Enabled(zone) || !Inside(zone, point, movedZone ? movedZone.m_radius : 0f)) continue;
                // Trust means the player built the ward or is on its permitted list.
                var trusted = zone.GetComponent<Piece>().GetCreator() == player || Permitted(zone, player);
                if (movedZone && !trusted) return false;
                allowed |= trusted;
                denied |= !trusted;
            }
            return allowed || !denied;
        }

        /// <summary>
        /// Testing the squared length catches NaN or infinity in any component, and also components
        /// so large that the square overflows to infinity.
        /// </summary>
        private static bool Finite(Vector3 point) => !float.IsNaN(point.sqrMagnitude) && !float.IsInfinity(point.sqrMagnitude);

        /// <summary>
        /// Server side of the request. The reason string tracks the stage reached so the refusal
        /// log can name it. Every early return or thrown read error leaves replied false, and
        /// finally then sends the sender a failure reply.
        /// </summary>
        private static void Receive(long sender, ZPackage packet)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            var replied = false;
            var reason = "player identity";
            try
            {
                // A sender whose operation is still open gets the refusal reply from finally.
                if (operations.ContainsKey(sender)) return;
                var peer = ZNet.instance.GetPeer(sender);
                var local = sender == ZDOMan.GetSessionID() ? Player.m_localPlayer : null;
                // The requester's player data comes from the local player on a host, or from the
                // peer's character ID otherwise, so the checks use the server's view of that
                // player.
                var playerZdo = local ? local.GetComponent<ZNetView>().GetZDO() : peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
                if (playerZdo == null) return;
                reason = "equipped hammer";
                // The hammer check reads the right-hand item recorded in the player's data and
                // compares its build piece table with the catalogue's hammer table.
                var weapon = ObjectDB.instance.GetItemPrefab(playerZdo.GetInt(ZDOVars.s_rightItem))?.GetComponent<ItemDrop>();
                if (!weapon || weapon.m_itemData.m_shared.m_buildPieces != Catalogue.Hammer) return;
                var operation = new Operation { Remove = packet.ReadBool(), Delta = packet.ReadVector3() };
                var count = packet.ReadInt();
                reason = "option and selection size";
                // The count must be between 1 and 10000 before any per-piece reads.
                if (!(operation.Remove ? WorldcraftPlugin.RemoveSelection.Value : WorldcraftPlugin.MovePieces.Value) || !Finite(operation.Delta) || count <= 0 || count > 10000) return;
                var seen = new HashSet<ZDOID>();
                for (var i = 0; i < count; ++i)
                {
                    var id = packet.ReadZDOID();
                    var saved = packet.ReadVector3();
                    var zdo = ZDOMan.instance.GetZDO(id);
                    reason = "saved piece identity, position or reservation #" + i;
                    // Each entry must name an existing, unreserved, not-in-use hammer piece with a
                    // nonzero creator, listed only once. Its saved position must lie within 0.1
                    // units of the server's copy (squared distance 0.01).
                    if (zdo == null || !seen.Add(id) || reserved.Contains(id) || !Finite(saved) || !BuildAssembly.IsHammerPrefab(zdo.GetPrefab()) ||
                        zdo.GetLong(ZDOVars.s_creator) == 0 || (zdo.GetPosition() - saved).sqrMagnitude > 0.01f || zdo.GetInt(ZDOVars.s_inUse) != 0) return;
                    reason = "selection outside player's active area";
                    // The source, and for moves also the destination, must lie in the active area
                    // around the player's recorded position.
                    if (!ZNetScene.InActiveArea(saved, playerZdo.GetPosition()) || !operation.Remove && !ZNetScene.InActiveArea(saved + operation.Delta, playerZdo.GetPosition())) return;
                    operation.Ids.Add(id);
                    operation.Positions.Add(saved);
                }
                // Registration and reservation happen only after every entry passes, so a refused
                // request holds nothing.
                operations.Add(sender, operation);
                foreach (var id in operation.Ids) reserved.Add(id);
                replied = true;
                // The grant carries the request's own bytes, so the client re-reads exactly the
                // payload it sent.
                var payload = new ZPackage(packet.GetArray());
                if (local) ApplyAuthorized(ZDOMan.GetSessionID(), payload);
                else ZRoutedRpc.instance.InvokeRoutedRPC(sender, Grant, payload);
            }
            catch (Exception e) { WorldcraftPlugin.Log.LogWarning("Selection authorization failed: " + e.Message); }
            finally
            {
                if (!replied)
                {
                    WorldcraftPlugin.Log.LogInfo("Selection action refused at " + reason);
                    SendReply(sender, false, 0);
                }
            }
        }

        /// <summary>
        /// Delivers the result to the requester, calling Reply directly when the requester is this
        /// process.
        /// </summary>
        private static void SendReply(long recipient, bool success, int count)
        {
            if (recipient == ZDOMan.GetSessionID()) Reply(recipient, success, count);
            else ZRoutedRpc.instance.InvokeRoutedRPC(recipient, Result, success, count);
        }

        /// <summary>
        /// Frees the sender's slot and every ID it reserved; used both on failure and on
        /// completion.
        /// </summary>
        private static void Release(long sender, Operation operation)
        {
            operations.Remove(sender);
            foreach (var id in operation.Ids) reserved.Remove(id);
        }

        /// <summary>
        /// Server handler for the client's acknowledgement; unknown senders are ignored. A failed
        /// apply releases the operation at once and reports failure. A success is marked and
        /// checked immediately rather than waiting for the next update.
        /// </summary>
        private static void Acknowledge(long sender, bool success)
        {
            if (!ZNet.instance.IsServer() || !operations.TryGetValue(sender, out var operation)) return;
            if (!success)
            {
                Release(sender, operation);
                SendReply(sender, false, 0);
                return;
            }
            operation.Acknowledged = true;
            CompleteOperations();
        }

        /// <summary>
        /// Walks a copy of the open operations because Release removes entries during the loop.
        /// </summary>
        private static void CompleteOperations()
        {
            foreach (var pending in operations.ToArray())
            {
                var operation = pending.Value;
                // An acknowledged operation is complete when each removed piece's data is gone, or
                // when each moved piece sits within 0.01 units of its saved position plus delta.
                // Example: saved (10,0,5) with delta (2,0,0) needs the data at about (12,0,5).
                var complete = operation.Acknowledged && operation.Ids.Select((id, i) =>
                {
                    var zdo = ZDOMan.instance.GetZDO(id);
                    return operation.Remove ? zdo == null : zdo != null && (zdo.GetPosition() - operation.Positions[i] - operation.Delta).sqrMagnitude < 0.0001f;
                }).All(v => v);
                // An incomplete operation waits up to 30 seconds from its creation; after that it
                // is released and reported as failed.
                if (!complete && Time.realtimeSinceStartup - operation.Started < 30) continue;
                Release(pending.Key, operation);
                // Only finished moves are broadcast. Target 0 sends to every peer, and each peer
                // relocates its local instances in ApplyRemote.
                if (complete && !operation.Remove)
                {
                    var movement = new ZPackage();
                    movement.Write(operation.Ids.Count);
                    for (var i = 0; i < operation.Ids.Count; ++i)
                    {
                        movement.Write(operation.Ids[i]);
                        movement.Write(operation.Positions[i] + operation.Delta);
                    }
                    ZRoutedRpc.instance.InvokeRoutedRPC(0, Moved, movement);
                }
                SendReply(pending.Key, complete, operation.Ids.Count);
            }
        }

        /// <summary>
        /// Client handler for the grant; it needs the server as sender and a request of its own
        /// still pending. It re-reads the payload and repeats the checks the server can't make.
        /// Pieces change only after every piece passes, so a refusal leaves the whole group
        /// untouched.
        /// </summary>
        private static void ApplyAuthorized(long sender, ZPackage packet)
        {
            // Returning here sends no acknowledgement, so the server times the operation out after
            // 30 seconds.
            if (!FromServer(sender) || !Pending) return;
            var success = false;
            var count = 0;
            var reason = "player identity";
            try
            {
                var player = Player.m_localPlayer;
                if (!player || player.IsDead() || !HammerMenu.IsHammer) return;
                var playerId = player.GetPlayerID();
                var remove = packet.ReadBool();
                var delta = packet.ReadVector3();
                count = packet.ReadInt();
                reason = "enabled option and packet size";
                if (!(remove ? WorldcraftPlugin.RemoveSelection.Value : WorldcraftPlugin.MovePieces.Value) || !Finite(delta) || count <= 0 || count > 10000) return;
                var selection = new List<Piece>();
                var seen = new HashSet<ZDOID>();
                for (var i = 0; i < count; ++i)
                {
                    reason = "piece identity and current position #" + i;
                    var id = packet.ReadZDOID();
                    var snapshot = packet.ReadVector3();
                    var piece = ZNetScene.instance.FindInstance(id)?.GetComponent<Piece>();
                    // Each piece must be loaded locally and still be within 0.1 units of the
                    // position sent.
                    if (!seen.Add(id) || !BuildAssembly.IsBuild(piece) || !Finite(snapshot) || (piece.transform.position - snapshot).sqrMagnitude > 0.01f) return;
                    selection.Add(piece);
                }
                // The player must be within 8 units of the first piece's bounds, and for moves
                // also of those bounds shifted by delta. Subtracting delta from the pivot and
                // adding it back measures against the moved box without building it.
                var pivot = player.transform.position;
                reason = "pivot distance";
                if (Vector3.Distance(BuildAssembly.Bounds(selection[0]).ClosestPoint(pivot), pivot) > 8f) return;
                if (!remove && Vector3.Distance(BuildAssembly.Bounds(selection[0]).ClosestPoint(pivot - delta) + delta, pivot) > 8f) return;

                foreach (var piece in selection)
                {
                    var source = piece.transform.position;
                    var destination = source + delta;
                    reason = "ward or protected location: " + piece.name;
                    // The source, and for moves the destination, must pass the ward test. With
                    // placement restricted, neither may be in a no-build location. Removal checks
                    // only the source.
                    if (!Access(piece, source, playerId) || !remove && !Access(piece, destination, playerId) ||
                        WorldcraftPlugin.RestrictPlacement.Value && (Location.IsInsideNoBuildLocation(source) || !remove && Location.IsInsideNoBuildLocation(destination))) return;
                    reason = "crafting station: " + piece.name;
                    // With stations required, a station of the piece's kind must be in range of
                    // the source for a removal, or of the destination for a move. Removing a piece
                    // whose name is a key in Catalogue.ByToken skips this check.
                    if (WorldcraftPlugin.RequireStation.Value && (!remove || !Catalogue.ByToken.ContainsKey(piece.m_name)) && piece.m_craftingStation &&
                        !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, remove ? source : destination)) return;
                    reason = "removable or occupied piece: " + piece.name;
                    // Refuses a piece that can't be removed (for removal), is marked in use, holds
                    // a container in use or, for removal, one that can't be removed, or has a
                    // player attached to it.
                    if (remove && !piece.CanBeRemoved()) return;
                    if (piece.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_inUse) != 0) return;
                    foreach (var container in piece.GetComponentsInChildren<Container>())
                        if (container.IsInUse() || remove && !container.CanBeRemoved()) return;
                    foreach (var occupant in Player.GetAllPlayers())
                        if (occupant.GetAttachPoint() && occupant.GetAttachPoint().IsChildOf(piece.transform)) return;
                    reason = "destination placement: " + piece.name;
                    // For moves with placement restricted, the destination must pass CanPlace with
                    // the rest of the selection ignored, and teleport-only pieces must stay inside
                    // a teleport area.
                    if (!remove && WorldcraftPlugin.RestrictPlacement.Value && !CanPlace(piece, destination, selection)) return;
                    if (!remove && WorldcraftPlugin.RestrictPlacement.Value && piece.m_onlyInTeleportArea && !EffectArea.IsPointInsideArea(destination, EffectArea.Type.Teleport)) return;
                    // With stations required, a station extension must still find a station in
                    // range at its destination.
                    if (!remove && WorldcraftPlugin.RequireStation.Value && piece.TryGetComponent(out StationExtension extension) &&
                        !extension.FindClosestStationInRange(destination)) return;
                }

                // Claiming ownership first lets this client write each piece's data.
                foreach (var piece in selection)
                {
                    var view = piece.GetComponent<ZNetView>();
                    view.ClaimOwnership();
                    if (remove)
                    {
                        piece.GetComponent<IRemoved>()?.OnRemoved();
                        var wear = piece.GetComponent<WearNTear>();
                        if (wear) wear.Remove(false);
                        else { piece.DropResources(); ZNetScene.instance.Destroy(piece.gameObject); }
                    }
                    else
                    {
                        // The position is written to the network data, the local object is moved
                        // to match, and the data is pushed at once so the server's completion
                        // check can see it.
                        var destination = piece.transform.position + delta;
                        view.GetZDO().SetPosition(destination);
                        Relocate(piece, destination);
                        ZDOMan.instance.ForceSendZDO(view.GetZDO().m_uid);
                    }
                }
                success = true;
            }
            catch (Exception e) { WorldcraftPlugin.Log.LogWarning("Selection request rejected: " + e.Message); }
            finally
            {
                if (!success) WorldcraftPlugin.Log.LogInfo("Selection action refused at " + reason);
                // The outcome is reported whenever the handler got past its first check, so a
                // refused or failed apply releases the server's reservation at once.
                if (ZNet.instance.IsServer()) Acknowledge(ZDOMan.GetSessionID(), success);
                else ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.instance.GetServerPeer().m_uid, Acknowledgement, success);
            }
        }

        /// <summary>
        /// Repeats placement rules for a moved piece at a new point. Other selected pieces are
        /// treated as absent, since they move with it.
        /// </summary>
        private static bool CanPlace(Piece piece, Vector3 point, List<Piece> selected)
        {
            if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(point) & piece.m_onlyInBiome) == 0) return false;
            var heightmap = Heightmap.FindHeightmap(point);
            // Ground pieces must end within 0.5 units of terrain height. Vegetation-ground pieces
            // need a vegetation mask of at least 0.25, except in the Ash Lands, where the mask
            // must not exceed 0.1.
            if (piece.m_groundOnly || piece.m_groundPiece || piece.m_cultivatedGroundOnly || piece.m_vegetationGroundOnly)
            {
                if (!heightmap || Mathf.Abs(ZoneSystem.instance.GetGroundHeight(point) - point.y) > 0.5f) return false;
                if (piece.m_cultivatedGroundOnly && !heightmap.IsCultivated(point)) return false;
                if (piece.m_vegetationGroundOnly)
                {
                    var mask = heightmap.GetVegetationMask(point);
                    if (heightmap.GetBiome(point) == Heightmap.Biome.AshLands ? mask > 0.1f : mask < 0.25f) return false;
                }
            }
            // Water pieces must sit within 1 unit of water level, and no-water pieces at or above
            // it. Points above height 3000 need the dungeon-build global key unless the piece is
            // allowed in dungeons.
            var water = ZoneSystem.instance.m_waterLevel;
            if (piece.m_waterPiece && Mathf.Abs(point.y - water) > 1f) return false;
            if (piece.m_noInWater && point.y < water) return false;
            if (!piece.m_allowedInDungeons && point.y > 3000f && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.DungeonBuild)) return false;
            if (piece.m_requireDeepSnow && (!heightmap || heightmap.GetBiome(point) != Heightmap.Biome.DeepNorth || heightmap.GetCultivationMask(point) <= 0f)) return false;

            // A blocking piece within the block radius counts only when its name matches and it is
            // outside the selection.
            if (piece.m_blockRadius > 0 && piece.m_blockingPieces.Count > 0)
                foreach (var hit in Physics.OverlapSphere(point, piece.m_blockRadius, LayerMask.GetMask("piece")))
                {
                    var other = hit.GetComponentInParent<Piece>();
                    if (other && !selected.Contains(other) && piece.m_blockingPieces.Any(p => p.m_name == other.m_name)) return false;
                }
            // Station extensions keep their spacing from other extensions, except those belonging
            // to selected pieces.
            if (piece.GetComponent<StationExtension>() && piece.m_spaceRequirement > 0)
                foreach (var extension in UnityEngine.Object.FindObjectsByType<StationExtension>(FindObjectsSortMode.None))
                    if (!selected.Any(p => extension.transform.IsChildOf(p.transform)) && Vector3.Distance(extension.transform.position, point) < piece.m_spaceRequirement) return false;

            if (!piece.m_noClipping) return true;
            // For no-clipping pieces, each solid collider's world bounds are shifted by the move
            // and tested against piece colliders. A penetration deeper than 0.05 units into any
            // unselected piece refuses the move.
            foreach (var collider in piece.GetComponentsInChildren<Collider>())
            {
                if (!collider.enabled || collider.isTrigger) continue;
                var offset = point - piece.transform.position;
                foreach (var overlap in Physics.OverlapBox(collider.bounds.center + offset, collider.bounds.extents, Quaternion.identity,
                    LayerMask.GetMask("piece", "piece_nonsolid"), QueryTriggerInteraction.Ignore))
                    if (!selected.Contains(overlap.GetComponentInParent<Piece>()) && Physics.ComputePenetration(collider, collider.transform.position + offset,
                        collider.transform.rotation, overlap, overlap.transform.position, overlap.transform.rotation, out _, out var distance) && distance > 0.05f) return false;
            }
            return true;
        }

        /// <summary>
        /// Server record of one granted request. Ids and Positions are parallel lists in payload
        /// order, and Started, taken at creation, drives the 30-second timeout.
        /// </summary>
        private sealed class Operation
        {
            internal bool Remove, Acknowledged;
            internal float Started = Time.realtimeSinceStartup;
            internal Vector3 Delta;
            internal readonly List<ZDOID> Ids = new();
            internal readonly List<Vector3> Positions = new();
        }

        [HarmonyPatch(typeof(ZNet), "Update")]
        static private class Completion
        {
            /// <summary>
            /// Polling on every server network update lets operations finish once their data
            /// arrives and lets stalled ones time out.
            /// </summary>
            static void Postfix() { if (ZNet.instance && ZNet.instance.IsServer()) CompleteOperations(); }
        }

        /// <summary>
        /// Moves a piece's local object and refreshes state that depends on where it stands. Used
        /// by the applying client and by ApplyRemote on every other peer.
        /// </summary>
        private static void Relocate(Piece piece, Vector3 point)
        {
            var spawn = piece.GetComponentInChildren<Bed>();
            var profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
            // A bed counts as the player's spawn only if the saved spawn point is within 0.2 units
            // of it before the move; the saved point then follows the bed.
            var moveSpawn = spawn && profile != null && profile.HaveCustomSpawnPoint() && Vector3.Distance(profile.GetCustomSpawnPoint(), spawn.GetSpawnPoint()) < 0.2f;
            piece.transform.position = point;
            var body = piece.GetComponent<Rigidbody>();
            if (body) body.position = point;
            // Syncing transforms makes later physics queries see the new position at once.
            Physics.SyncTransforms();
            if (moveSpawn) profile.SetCustomSpawnPoint(spawn.GetSpawnPoint());

            foreach (var wear in piece.GetComponentsInChildren<WearNTear>())
            {
                SetupColliders(wear);
                ClearSupport(wear);
                // The wear component's cache-clearing handler is unhooked from its previous
                // heightmap and hooked to the one under its new spot. A delegate made for the same
                // instance and method compares equal, so -= matches a handler bound the same way.
                var heightmap = AccessTools.FieldRefAccess<WearNTear, Heightmap>("m_connectedHeightMap");
                var clear = (Action)Delegate.CreateDelegate(typeof(Action), wear, AccessTools.Method(typeof(WearNTear), "ClearCachedSupport"));
                if (heightmap(wear)) heightmap(wear).m_clearConnectedWearNTearCache -= clear;
                heightmap(wear) = Heightmap.FindHeightmap(wear.transform.position);
                if (heightmap(wear)) heightmap(wear).m_clearConnectedWearNTearCache += clear;
                // Cached heightmap and biome are cleared so values from the old location aren't
                // kept.
                AccessTools.FieldRefAccess<WearNTear, Heightmap>("m_heightmap")(wear) = null;
                AccessTools.FieldRefAccess<WearNTear, Heightmap.Biome>("m_biome")(wear) = Heightmap.Biome.None;
            }
        }

        /// <summary>
        /// Applies the server's broadcast of moved positions; pieces not loaded on this peer are
        /// skipped.
        /// </summary>
        private static void ApplyRemote(long sender, ZPackage packet)
        {
            if (!FromServer(sender)) return;
            for (int count = packet.ReadInt(), i = 0; i < count; ++i)
            {
                var piece = ZNetScene.instance.FindInstance(packet.ReadZDOID())?.GetComponent<Piece>();
                var point = packet.ReadVector3();
                if (piece) Relocate(piece, point);
            }
        }
    }
}
