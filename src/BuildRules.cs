/*
 * Holds the admin-controlled build switches and applies them. Set sends a rule and value to the
 * server over a routed RPC registered when ZNet wakes, or handles it directly on the server.
 * Receive accepts only the host's own player or an admin peer, writes the config entry and has
 * Jotunn push the change to clients. ApplyStations and Relax apply the current values to pieces
 * and placement checks.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using System;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class BuildRules
    {
        private const string Request = "ValhAllCraft_SetBuildRule";

        /// <summary>
        /// Sent as its int value and cast back by the receiver, so member order must match on both
        /// sides.
        /// </summary>
        internal enum Rule
        {
            Station,
            Placement,
            Physics,
            Furnishings,
            MassRepair,
            MovePieces,
            RemoveSelection,
        }

        internal static bool CanEdit => Player.m_localPlayer && ZNet.instance && (ZNet.instance.IsServer() || Jotunn.Managers.SynchronizationManager.Instance.PlayerIsAdmin);
        internal static ConfigEntry<bool> Entry(Rule rule) => rule switch
        {
            Rule.Station => WorldcraftPlugin.RequireStation,
            Rule.Placement => WorldcraftPlugin.RestrictPlacement,
            Rule.Physics => WorldcraftPlugin.StructuralPhysics,
            Rule.Furnishings => WorldcraftPlugin.FunctionalProps,
            Rule.MassRepair => WorldcraftPlugin.MassRepair,
            Rule.MovePieces => WorldcraftPlugin.MovePieces,
            Rule.RemoveSelection => WorldcraftPlugin.RemoveSelection,
            _ => null,
        };

        private static readonly Action<Jotunn.Managers.SynchronizationManager> Broadcast = AccessTools.MethodDelegate<Action<Jotunn.Managers.SynchronizationManager>>(AccessTools.Method(typeof(Jotunn.Managers.SynchronizationManager), "SynchronizeChangedConfig"));

        private static void Postfix() => ZRoutedRpc.instance.Register<int, bool>(Request, Receive);

        internal static void Set(Rule rule, bool value)
        {
            if (!CanEdit)
                return;
            ZNet network = ZNet.instance;
            if (network.IsServer())
            {
                // The server passes its own session id as sender, which Receive accepts as local
                // when a player exists.
                Receive(ZDOMan.GetSessionID(), (int) rule, value);
                return;
            }
            ZNetPeer server = network.GetServerPeer();
            if (server != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, Request, (int) rule, value);
        }

        private static void Receive(long sender, int key, bool value)
        {
            ZNet network = ZNet.instance;
            if (!network || !network.IsServer())
                return;
            bool local = sender == ZDOMan.GetSessionID() && Player.m_localPlayer;
            // Any sender other than the local session must be a connected peer on the admin list.
            if (!local && (network.GetPeer(sender) == null || !network.IsAdmin(sender)))
                return;
            ConfigEntry<bool> entry = Entry((Rule) key);
            // Unknown indices have no entry and are dropped; an unchanged value skips the
            // broadcast.
            if (entry == null || entry.Value == value)
                return;
            entry.Value = value;
            Broadcast(Jotunn.Managers.SynchronizationManager.Instance);
        }

        internal static void ApplyStations()
        {
            foreach (Piece piece in Catalogue.Entries)
                if (piece)
                    piece.m_craftingStation = WorldcraftPlugin.RequireStation.Value ? Catalogue.Pieces[piece].BuildStation : null;
            HammerMenu.StationRequirementsChanged();
        }

        internal static bool Relax(Player.PlacementStatus status, bool noCost)
        {
            // Missing-station extension errors are waived when building without cost or with
            // stations off, whatever the placement switch says.
            if (status == Player.PlacementStatus.ExtensionMissingStation)
                return noCost || !WorldcraftPlugin.RequireStation.Value;
            // Restricted placement waives nothing else; otherwise only the listed statuses are
            // waived.
            if (WorldcraftPlugin.RestrictPlacement.Value)
                return false;
            return status is Player.PlacementStatus.Invalid
                or Player.PlacementStatus.NoBuildZone
                or Player.PlacementStatus.MoreSpace
                or Player.PlacementStatus.NoTeleportArea
                or Player.PlacementStatus.WrongBiome
                or Player.PlacementStatus.NeedCultivated
                or Player.PlacementStatus.NeedDirt
                or Player.PlacementStatus.NotInDungeon
                or Player.PlacementStatus.NeedOtherPlayersAway
                or Player.PlacementStatus.ExtensionMaxLimit;
        }
    }
}
