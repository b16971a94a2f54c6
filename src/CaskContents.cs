/*
 * Lets a fermenter give back items held in its saved item data, and makes sure its contents are
 * dropped when the piece is destroyed. FixturePort calls HasLegacyItems and Recover, and Recover
 * sends an RPC that reaches DropLegacy, which acts only on the owner and sets a flag so the items
 * come out once. Start must run first, since it fetches the view and registers that RPC.
 */
using System;
using UnityEngine;

namespace Ellavex.Worldcraft;

public sealed class CaskContents : MonoBehaviour {
    static readonly Action<Fermenter> Drop = HarmonyLib.AccessTools.MethodDelegate<Action<Fermenter>>(
        HarmonyLib.AccessTools.Method(typeof(Fermenter), "DropAllItems"), null, true);
    static readonly Action<Fermenter> Pour = HarmonyLib.AccessTools.MethodDelegate<Action<Fermenter>>(
        HarmonyLib.AccessTools.Method(typeof(Fermenter), "DelayedTap"), null, true);

    ZNetView view;
    const string Recovered = "zfwc_cask_recovered", RecoverRpc = "WorldcraftRecoverCask";
    internal bool HasLegacyItems {
        get {
            if (!view || !view.IsValid()) return false;
            var zdo = view.GetZDO();
            var bytes = zdo.GetByteArray(ZDOVars.s_items);
            // Needs the recovered flag unset, at least six bytes, and a nonzero unsigned 16-bit
            // value read at offset 4.
            return !zdo.GetBool(Recovered) && bytes is { Length: >= 6 } && BitConverter.ToUInt16(bytes, 4) > 0;
        }
    }
    internal bool Recover() {
        if (!HasLegacyItems || !PrivateArea.CheckAccess(transform.position, 0, true)) return false;
        if (!view.HasOwner()) view.ClaimOwnership();
        view.InvokeRPC(RecoverRpc);
        return true;
    }
    void DropLegacy() {
        if (!view.IsOwner() || !HasLegacyItems) return;
        var zdo = view.GetZDO();
        var inventory = new Inventory("", null, 3, 2);
        inventory.Load(new ZPackage(zdo.GetByteArray(ZDOVars.s_items)));
        foreach (var item in inventory.GetAllItems()) ItemDrop.DropItem(item, 0, transform.position + Vector3.up + transform.forward, Quaternion.identity);
        zdo.Set(Recovered, true);
    }
    void Start() {
        view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        view.Register(RecoverRpc, (long _) => DropLegacy());
        var fermenter = GetComponent<Fermenter>();
        GetComponent<WearNTear>().m_onDestroyed += () => {
            if (!view.IsOwner()) return;
            DropLegacy();
            // A pending tap is cancelled and run at once, so its output exists before the
            // fermenter's items are dropped.
            if (fermenter.IsInvoking("DelayedTap")) {
                fermenter.CancelInvoke("DelayedTap");
                Pour(fermenter);
            }
            Drop(fermenter);
        };
    }
}
