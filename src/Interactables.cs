/*
 * Routes use and hover on fixture props to real components, and runs fuel-burning fires whose
 * state lives in the networked ZDO. FixturePort forwards each call to the choice nearest the
 * camera's line of sight, and adds a recovery action for a linked cask. WorldFire keeps either a
 * burn end time or banked seconds per slot. Clients take the fuel, send a numbered payment RPC,
 * and the owner applies it and replies with a receipt that refunds rejected payments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft;
public sealed class FixturePort : MonoBehaviour, Interactable, Hoverable {
    [SerializeField] internal MonoBehaviour[] Choices = Array.Empty<MonoBehaviour>();
    [SerializeField] internal CaskContents LegacyCask;
    [SerializeField] internal bool Always;

    MonoBehaviour Target() {
        if (!Always && !WorldcraftPlugin.FunctionalProps.Value) return null;
        if (Choices.Length <= 1) return Choices.Length > 0 ? Choices[0] : null;
        var camera = GameCamera.instance;
        if (!camera) return Choices[0];
        var position = camera.transform.position;
        var view = camera.transform.forward;
        var best = Choices[0];
        var distance = float.PositiveInfinity;
        foreach (var choice in Choices) {
            var delta = choice.transform.position - position;
            // Squared distance from the choice to the view ray; a point behind the camera has its
            // projection clamped to zero and scores its full distance. Camera at the origin facing
            // +Z: a choice at (1,0,5) scores 1, one at (0,0,-2) scores 4.
            var candidate = (delta - view * Mathf.Max(0, Vector3.Dot(delta, view))).sqrMagnitude;
            if (candidate < distance) (distance, best) = (candidate, choice);
        }
        return best;
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        // A plain alt press on a cask with legacy items recovers them instead of reaching the
        // target.
        if (!hold && alt && LegacyCask && LegacyCask.HasLegacyItems) return LegacyCask.Recover();
        return Target() is Interactable interactable && interactable.Interact(user, hold, alt);
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => (Target() as Interactable)?.UseItem(user, item) == true;
    public string GetHoverName() => (Target() as Hoverable)?.GetHoverName() ?? "";
    public string GetHoverText() {
        var text = (Target() as Hoverable)?.GetHoverText() ?? "";
        return LegacyCask && LegacyCask.HasLegacyItems ? text + "\n" + Words.Local("[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $wc_cask_recover") : text;
    }
    public float GetHoverOffset() => (Target() as Hoverable)?.GetHoverOffset() ?? 0;
}

public sealed class WorldFire : MonoBehaviour, Interactable, Hoverable {
    [SerializeField] internal int Slot, MaxFuel;
    [SerializeField] internal float SecondsPerFuel;
    [SerializeField] internal Light[] LegacyLights;
    [SerializeField] internal GameObject Burning;
    [SerializeField] internal ItemDrop Fuel;
    ZNetView view;
    GameObject flames;
    string rpc, receipt;
    int nextPayment;
    /// <summary>
    /// Keys are hashed from the slot, so several fires under one ZNetView keep separate state.
    /// </summary>
    int untilKey, bankKey;
    readonly HashSet<int> payments = new();

    long Now => ZNet.instance.GetTime().Ticks;
    float Remaining {
        get {
            var zdo = view.GetZDO();
            var until = zdo.GetLong(untilKey);
            // A nonzero end time means burning and gives the seconds left, never below zero;
            // otherwise the banked seconds of an unlit fire.
            return until != 0 ? Mathf.Max(0, (float)TimeSpan.FromTicks(until - Now).TotalSeconds) : zdo.GetFloat(bankKey);
        }
    }
    internal bool Lit => WorldcraftPlugin.FunctionalProps.Value && view && view.IsValid() && view.GetZDO().GetLong(untilKey) > Now;

    void Start() {
        view = GetComponentInParent<ZNetView>();
        if (!view || !view.IsValid()) return;
        rpc = "WC_Fire" + Slot;
        receipt = rpc + "_paid";
        untilKey = (rpc + "_until").GetStableHashCode();
        bankKey = (rpc + "_fuel").GetStableHashCode();
        view.Register<int>(rpc, Change);
        view.Register<int, bool>(receipt, PaymentResult);
        RefreshLight();
        // Polled because the fire goes out when its end time passes and other peers change the
        // ZDO.
        InvokeRepeating(nameof(RefreshLight), 0.2f, 0.25f);
    }

    void RefreshLight() {
        if (!view || !view.IsValid()) return;
        var lit = Lit;
        if (lit && !flames) {
            flames = Instantiate(Burning, Burning.transform.parent, false);
            flames.SetActive(true);
        } else if (!lit && flames) {
            flames.SetActive(false);
            Destroy(flames);
            flames = null;
        }
        foreach (var light in LegacyLights)
            if (light) light.enabled = !WorldcraftPlugin.FunctionalProps.Value;
    }

    void Change(long sender, int payment) {
        if (!view.IsOwner()) return;
        var paid = payment != 0;
        var remaining = Remaining;
        // Rejects everything while props are off, and payments when the stored fuel, rounded up to
        // units, already reaches MaxFuel; a rejected payment gets a false receipt so the payer is
        // refunded.
        if (!WorldcraftPlugin.FunctionalProps.Value || paid && Mathf.CeilToInt(remaining / SecondsPerFuel) >= MaxFuel) { if (paid) view.InvokeRPC(sender, receipt, payment, false); return; }
        var zdo = view.GetZDO();
        // Paying always lights; a zero payment toggles. Lighting clears the bank and sets the end
        // time, putting out banks what is left. With SecondsPerFuel 60, MaxFuel 5 and 90 s left, a
        // payment burns min(300, 150) = 150 s.
        var light = paid || !Lit;
        if (paid) remaining = Mathf.Min(MaxFuel * SecondsPerFuel, remaining + SecondsPerFuel);
        zdo.Set(bankKey, light ? 0f : remaining);
        // With nothing left the end time stays 0, so lighting an empty fire leaves it out.
        zdo.Set(untilKey, light && remaining > 0 ? Now + TimeSpan.FromSeconds(remaining).Ticks : 0L);
        if (paid) view.InvokeRPC(sender, receipt, payment, true);
        RefreshLight();
    }

    void PaymentResult(long sender, int payment, bool accepted) {
        var player = Player.m_localPlayer;
        // Acts only on a receipt from the current owner for a payment this client still has
        // pending; an accepted one is just forgotten, a rejected one returns the fuel to the
        // inventory or drops it at the player.
        if (!player || !view.IsValid() || sender != view.GetZDO().GetOwner() || !payments.Remove(payment) || accepted) return;
        if (!player.GetInventory().AddItem(Fuel.gameObject, 1))
            ItemDrop.OnCreateNew(Instantiate(Fuel, player.transform.position + Vector3.up, Quaternion.identity), false);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || !WorldcraftPlugin.FunctionalProps.Value || !view || !view.IsValid() || !PrivateArea.CheckAccess(transform.position, 0, true)) return false;
        if (!view.HasOwner()) view.ClaimOwnership();
        // With fuel in store a plain use toggles the fire; alt, or an empty fire, goes on to add
        // fuel.
        if (Remaining > 0 && !alt) { view.InvokeRPC(rpc, 0); return true; }
        var item = user.GetInventory().GetItem(Fuel.m_itemData.m_shared.m_name);
        if (item != null) return UseItem(user, item);
        user.Message(MessageHud.MessageType.Center, "$msg_outof " + Fuel.m_itemData.m_shared.m_name);
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
        if (!WorldcraftPlugin.FunctionalProps.Value || !view || !view.IsValid() || !PrivateArea.CheckAccess(transform.position, 0, true) || item?.m_shared.m_name != Fuel.m_itemData.m_shared.m_name || !user.GetInventory().ContainsItem(item)) return false;
        if (Mathf.CeilToInt(Remaining / SecondsPerFuel) >= MaxFuel) { user.Message(MessageHud.MessageType.Center, "$msg_cantaddmore"); return false; }
        // The item is taken before the RPC; if the owner rejects it, PaymentResult gives it back.
        if (!user.GetInventory().RemoveOneItem(item)) return false;
        if (!view.HasOwner()) view.ClaimOwnership();
        var payment = ++nextPayment;
        payments.Add(payment);
        view.InvokeRPC(rpc, payment);
        return true;
    }
    public string GetHoverName() => Words.Local(GetComponentInParent<Piece>().m_name);
    public string GetHoverText() {
        if (!view || !view.IsValid()) return "";
        var action = Lit ? "$wc_extinguish" : "$wc_light_fire";
        // Fuel shows in units rounded up, so 61 s at 60 s per unit counts as 2.
        return Words.Local(GetComponentInParent<Piece>().m_name + "\n[$KEY_Use] " + action + "\n[$KEY_AltPlace + $KEY_Use] " + Fuel.m_itemData.m_shared.m_name) + " (" + Mathf.CeilToInt(Remaining / SecondsPerFuel) + "/" + MaxFuel + ")";
    }
    public float GetHoverOffset() => 0;
}
