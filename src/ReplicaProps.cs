/*
 * HammerPick marks the hidden hammer colliders and turns them off when ZNetView.m_forceDisableInit
 * is set at Awake. ReplicaDoor is set up on the template by Configure, which picks the door panel
 * or builds hinge transforms. Awake records the closed rotations and registers the toggle RPC.
 * Interact sends that RPC, only the owner writes the open flag to the ZDO, and Update on each
 * client turns the panels toward the stored state.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft;

/// <summary>Marker added to ordinary hidden colliders that supply hammer parity.</summary>
public sealed class HammerPick : MonoBehaviour
{
    private void Awake()
    {
        if (ZNetView.m_forceDisableInit) GetComponent<Collider>().enabled = false;
    }
}

/// <summary>A small presentation adapter from ordinary source click doors to Piece RPCs.</summary>
public sealed class ReplicaDoor : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Serialized so the panels chosen by Configure on the template carry over to instances.
    /// </summary>
    [SerializeField] internal Transform Panel;
    [SerializeField] internal Transform SecondPanel;
    /// <summary>
    /// Slot 0 uses the base key and RPC name; other slots get suffixed names and work only while
    /// FunctionalProps is on.
    /// </summary>
    [SerializeField] internal int Slot;
    private ZNetView view;
    private string key;
    private string rpc;
    private Quaternion closedRotation, secondClosed;

    internal void Configure(Transform visual, string id)
    {
        Transform main = visual.Find("door") ?? visual.Find("secretdoor");
        if (id == "ashlands_fortress_gate_door")
        {
            // The gate has two leaves, each grouping a mesh and its collider; the second hinges on
            // the right.
            Panel = HingePanel(new[] { visual.Find("new/high"), visual.Find("collider") });
            SecondPanel = HingePanel(new[] { visual.Find("new/high (1)"), visual.Find("collider (1)") }, true);
        }
        else if (visual.Find("slidingdoor/left") || visual.Find("door_L"))
        {
            Panel = HingePanel(new[] { visual.Find("slidingdoor/left") ?? visual.Find("door_L") });
            SecondPanel = HingePanel(new[] { visual.Find("slidingdoor/right") ?? visual.Find("door_R") }, true);
        }
        else if (main) Panel = main;
        else Panel = HingePanel(from Transform child in visual where !child.CompareTag("snappoint") select child);

        // Parts are grouped only to measure their bounds, returned to Visual, and the hinge is
        // moved to the bottom outer edge (min x, or max x when right) at the centre z. They are
        // then reparented with their world pose kept, so nothing moves but they rotate about the
        // hinge. Null parts and the door's own transform are dropped; with none left it returns
        // null.
        Transform HingePanel(IEnumerable<Transform> parts, bool right = false)
        {
            Transform[] pieces = parts.Where(t => t && t != transform).ToArray();
            if (pieces.Length == 0) return null;
            Transform hinge = FixtureBuilder.Child(visual, right ? "Right hinge" : "Left hinge");
            foreach (Transform part in pieces) part.SetParent(hinge, true);
            Bounds bounds = FixtureBuilder.ModelBounds(hinge);
            foreach (Transform part in pieces) part.SetParent(visual, true);
            hinge.localPosition = new(right ? bounds.max.x : bounds.min.x, bounds.min.y, bounds.center.z);
            foreach (Transform part in pieces) part.SetParent(hinge, true);
            return hinge;
        }
    }

    private void Awake()
    {
        // Uses the whole Visual child when no panel was configured.
        if (!Panel) Panel = transform.Find("Visual");
        if (!Panel) return;
        closedRotation = Panel.localRotation;
        if (SecondPanel) secondClosed = SecondPanel.localRotation;
        view = GetComponentInParent<ZNetView>();
        key = Slot == 0 ? "zfwc_open" : "zfwc_open_" + Slot;
        rpc = Slot == 0 ? "WorldcraftDoor" : "WorldcraftDoor" + Slot;
        if (view && view.IsValid()) view.Register<bool>(rpc, (_, open) =>
        {
            // Only the owner writes the flag; non-zero slots are ignored while FunctionalProps is
            // off.
            if (view.IsOwner() && (Slot == 0 || WorldcraftPlugin.FunctionalProps.Value)) view.GetZDO().Set(key, open);
        });
    }

    private bool Open => view && view.IsValid() && view.GetZDO().GetBool(key);

    private void Update()
    {
        if (!view || !view.IsValid() || !Panel) return;
        float angle = Open ? 92f : 0f;
        // At 220° per second, a full 92° swing takes about 0.42 s; the second panel turns the
        // opposite way.
        Panel.localRotation = Quaternion.RotateTowards(Panel.localRotation, closedRotation * Quaternion.Euler(0, angle, 0), Time.deltaTime * 220f);
        if (SecondPanel) SecondPanel.localRotation = Quaternion.RotateTowards(SecondPanel.localRotation, secondClosed * Quaternion.Euler(0, -angle, 0), Time.deltaTime * 220f);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Hold presses, invalid views, disabled slots and private areas without access all refuse;
        // otherwise the current state is inverted and sent.
        if (hold || !view || !view.IsValid() || (Slot != 0 && !WorldcraftPlugin.FunctionalProps.Value) || !PrivateArea.CheckAccess(transform.position)) return false;
        view.InvokeRPC(rpc, !Open);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(GetComponentInParent<Piece>().m_name);
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => GetHoverName() + "\n" + Localization.instance.Localize(Open ? "[$KEY_Use] $piece_door_close" : "[$KEY_Use] $piece_door_open");
}
