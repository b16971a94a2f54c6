/*
 * Lets a player drink from a tankard prop: using it consumes the first drink found in the
 * inventory, or a drink item used on it directly, when functional props are on and the spot passes
 * the access check.
 */
using System;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft;

public sealed class WorldTankard : MonoBehaviour, Interactable, Hoverable {
    /// <summary>
    /// A drink is a consumable with a drop prefab whose name starts with Mead, ignoring case, or
    /// whose name matches an output of the fermenter prefab's conversions.
    /// </summary>
    static bool IsDrink(ItemDrop.ItemData item) =>
        item?.m_dropPrefab && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
        (item.m_dropPrefab.name.StartsWith("Mead", StringComparison.OrdinalIgnoreCase) ||
         Catalogue.Named("fermenter").GetComponent<Fermenter>().m_conversion.Any(c => c.m_to.m_itemData.m_shared.m_name == item.m_shared.m_name));

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || !WorldcraftPlugin.FunctionalProps.Value) return false;
        var item = user.GetInventory().GetAllItems().FirstOrDefault(IsDrink);
        if (item != null) return UseItem(user, item);
        user.Message(MessageHud.MessageType.Center, "$wc_need_drink");
        return false;
    }
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        WorldcraftPlugin.FunctionalProps.Value && IsDrink(item) && user.GetInventory().ContainsItem(item) &&
        PrivateArea.CheckAccess(transform.position, 0, true) && user.ConsumeItem(user.GetInventory(), item, true);
    public string GetHoverName() => Words.Local("$item_tankard");
    public string GetHoverText() => GetHoverName() + "\n" + Words.Local("[<color=yellow><b>$KEY_Use</b></color>] $wc_drink");
    public float GetHoverOffset() => 0;
}
