/*
 * Turns beds inside wagons into berths that a player claims as a sheltered respawn point.
 * WorldBerth keeps each berth's owner id and name in the wagon's shared ZDO under keys derived
 * from its slot, so several berths share one network view. An interaction on an unclaimed berth
 * goes through BerthClaim, then Request, then the Claim RPC on the ZDO owner, then the Claimed
 * reply that sets the local spawn point. The Bed patches redirect setup, ownership, exposure,
 * spawn point and current-spawn checks to this berth data and leave ordinary beds to vanilla code.
 */
using static System.Reflection.BindingFlags;
using System;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;

// Covered wagons respawn on the same berth they occupied, provided their roof
// still shelters it. Ordinary beds retain vanilla rules and behavior.
public sealed class WorldBerth : MonoBehaviour
{
  /// <summary>
  /// Calls Bed's private CheckExposure, which CoveredWagon replaces for berths with a roof.
  /// </summary>
  static readonly Func<Bed, Player, bool> Sheltered =
    AccessTools.MethodDelegate<Func<Bed, Player, bool>>(AccessTools.Method(typeof(Bed), "CheckExposure"));

  [SerializeField] internal int Slot;
  [SerializeField] internal Collider Roof;
  [SerializeField] internal Transform Exit;
  ZNetView view;
  string request, reply;
  int ownerKey, nameKey;
  /// <summary>
  /// Zero means unclaimed or no valid network view.
  /// </summary>
  internal long Owner => view && view.IsValid() ? view.GetZDO().GetLong(ownerKey) : 0;
  internal string OwnerName
  {
    get
    {
      if (!view || !view.IsValid() || Owner == 0) return "";
      string name = view.GetZDO().GetString(nameKey);
      return Player.m_localPlayer && Owner != Player.m_localPlayer.GetPlayerID()
        ? CensorShittyWords.FilterUGC(name, UGCType.PlayerName, Owner)
        : name;
    }
  }
  void Start()
  {
    view = GetComponentInParent<ZNetView>();
    if (!view || !view.IsValid()) return;
    // Slot keeps apart the RPC names and ZDO keys of berths on the same view: slot 2 uses
    // WC_Berth2, WC_Berth2_claimed and hashes of WC_Berth2_owner and WC_Berth2_name.
    request = "WC_Berth" + Slot;
    reply = request + "_claimed";
    ownerKey = (request + "_owner").GetStableHashCode();
    nameKey = (request + "_name").GetStableHashCode();
    view.Register<long, string>(request, Claim);
    view.Register<long>(reply, Claimed);
  }
  internal void Request(Bed bed, Player p)
  {
    if (view && view.IsValid() && Sheltered(bed, p) && PrivateArea.CheckAccess(transform.position, 0))
      view.InvokeRPC(request, p.GetPlayerID(), Game.instance.GetPlayerProfile().GetName());
  }
  void Claim(long sender, long uid, string name)
  {
    // Only the ZDO owner writes. The first claimant keeps the berth, another player's claim is
    // dropped without reply, and the same player may claim again.
    if (!WorldcraftPlugin.FunctionalProps.Value || !view.IsOwner() || uid == 0 || (Owner != 0 && Owner != uid)) return;
    view.GetZDO().Set(ownerKey, uid);
    view.GetZDO().Set(nameKey, name);
    view.InvokeRPC(sender, reply, uid);
  }
  void Claimed(long sender, long uid)
  {
    Player player = Player.m_localPlayer;
    // The reply counts only when it comes from the current ZDO owner and names the local player.
    if (!view.IsValid() || sender != view.GetZDO().GetOwner() || !player || player.GetPlayerID() != uid) return;
    Game.instance.GetPlayerProfile().SetCustomSpawnPoint(GetComponent<Bed>().GetSpawnPoint());
    player.Message(MessageHud.MessageType.Center, "$msg_spawnpointset");
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.AttachStart))]
static class BedCollisions
{
  // Lying in a berth ignores the whole wagon and leaves through its exit.
  static void Prefix(bool isBed, Transform attachPoint, ref GameObject colliderRoot, ref Vector3 detachOffset)
  {
    if (isBed && colliderRoot && colliderRoot.TryGetComponent<WorldBerth>(out WorldBerth berth))
    {
      if (berth.Exit) detachOffset = attachPoint.InverseTransformPoint(berth.Exit.position);
      // Uses the berth's parent as the root whose colliders the player ignores, so the whole wagon
      // is skipped.
      colliderRoot = colliderRoot.transform.parent.gameObject;
    }
  }
}

// A berth counts as sheltered when the wagon roof is directly above it.
[HarmonyPatch(typeof(Bed), "CheckExposure")]
static class CoveredWagon
{
  static bool Prefix(Bed __instance, ref bool __result)
  {
    if (!__instance.TryGetComponent(out WorldBerth berth) || !berth.Roof) return true;
    // Collider.Raycast tests only the roof collider, along the berth's up axis, within 5 units.
    __result = berth.Roof.Raycast(new Ray(berth.transform.position, berth.transform.up), out _, 5f);
    return false;
  }
}

// Wagon berths respawn the player at their exit point.
[HarmonyPatch(typeof(Bed), nameof(Bed.GetSpawnPoint))]
static class WagonRespawn
{
  static void Postfix(Bed __instance, ref Vector3 __result)
  {
    if (__instance.TryGetComponent(out WorldBerth berth) && berth.Exit) __result = berth.Exit.position;
  }
}

// Berths use the wagon's network view and skip vanilla setup; ordinary beds
// are unchanged.
[HarmonyPatch(typeof(Bed), "Awake")]
static class BerthView
{
  static bool Prefix(Bed __instance, ref ZNetView ___m_nview)
  {
    if (!__instance.TryGetComponent(out WorldBerth _)) return true;
    // Berths carry no ZNetView of their own, so vanilla Awake is skipped and m_nview points at the
    // wagon's view.
    ___m_nview = __instance.GetComponentInParent<ZNetView>();
    return false;
  }
}

[HarmonyPatch(typeof(Bed), nameof(Bed.GetOwner))]
static class BerthOwner
{
  static bool Prefix(Bed __instance, ref long __result)
  {
    if (!__instance.TryGetComponent(out WorldBerth berth)) return true;
    __result = berth.Owner;
    return false;
  }
}

[HarmonyPatch(typeof(Bed), nameof(Bed.GetOwnerName))]
static class BerthOwnerName
{
  static bool Prefix(Bed __instance, ref string __result)
  {
    if (!__instance.TryGetComponent(out WorldBerth berth)) return true;
    __result = berth.OwnerName;
    return false;
  }
}

// An unclaimed berth requests a claim from the wagon's owner; a claimed berth
// continues with the normal bed interaction.
[HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
static class BerthClaim
{
  static bool Prefix(Bed __instance, Humanoid human, bool repeat, ref bool __result)
  {
    if (!__instance.TryGetComponent(out WorldBerth berth)) return true;
    __result = false;
    if (repeat || human is not Player player || !WorldcraftPlugin.FunctionalProps.Value) return false;
    // A claimed berth falls through to the vanilla Interact, which sees the owner through
    // BerthOwner.
    if (berth.Owner != 0) return true;
    berth.Request(__instance, player);
    return false;
  }
}

[HarmonyPatch(typeof(Bed), nameof(Bed.IsCurrent))]
static class BerthSpawn
{
  static bool Prefix(Bed __instance, ref bool __result)
  {
    if (!__instance.TryGetComponent(out WorldBerth berth)) return true;
    PlayerProfile profile = Game.instance?.GetPlayerProfile();
    // 0.04 is 0.2 squared, so the saved spawn must lie within 0.2 units of the berth's spawn
    // point.
    __result = profile != null && berth.Owner != 0 && berth.Owner == profile.GetPlayerID() &&
      (profile.GetCustomSpawnPoint() - __instance.GetSpawnPoint()).sqrMagnitude < .04f;
    return false;
  }
}
