/*
 * Attaches working fixtures to a copied model. It walks a source prefab's transforms and uses the
 * copies map to find each one's counterpart under the new object. From model names and existing
 * components it then adds beds, fires, a cooking station, a fermenter, drink and door controls,
 * chests and seats to those copies. Fixtures built here are reached through a FixturePort on a
 * copy, whose Choices list holds the behaviours to offer; Route creates or overwrites that list,
 * so callers wanting several choices reassign it right after. A fixture counter is passed by
 * reference so beds, fires, doors and wagon berths each get a distinct Slot within one build, and
 * seats are laid out only after the per-transform pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Ellavex.Worldcraft;

internal static class FixtureBuilder
{
    /// <summary>
    /// Creates an empty named child with an identity local pose and copies the parent's layer, so
    /// colliders added to it share that layer unless it is reset afterwards.
    /// </summary>
    internal static Transform Child(Transform parent, string name)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.gameObject.layer = parent.gameObject.layer;
        return child;
    }

    /// <summary>
    /// Returns the combined mesh bounds of everything under local, in local's own space. Each
    /// mesh's eight box corners are carried to world space and back, so rotated or scaled
    /// sub-meshes still fit. The first corner seeds the box, which keeps the origin from being
    /// pulled in; with no meshes the result is a zero-size box at the origin.
    /// </summary>
    internal static Bounds ModelBounds(Transform local)
    {
        var bounds = new Bounds();
        var seeded = false;
        foreach (var filter in local.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;
            var meshBounds = filter.sharedMesh.bounds;
            for (var i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the signs of x, y and z, so i = 5 gives (1, -1, 1) and
                // the eight values cover every corner.
                var sign = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                var point = local.InverseTransformPoint(filter.transform.TransformPoint(meshBounds.center + Vector3.Scale(meshBounds.extents, sign)));
                if (seeded) bounds.Encapsulate(point);
                else
                {
                    bounds = new Bounds(point, Vector3.zero);
                    seeded = true;
                }
            }
        }
        return bounds;
    }

    /// <summary>
    /// Drops everything from the first parenthesis on, trims and lowercases, so "Bed (1)" and
    /// "bed(Clone)" both become "bed".
    /// </summary>
    private static string ModelName(Transform t) => t.name.Split('(')[0].TrimEnd().ToLowerInvariant();
    /// <summary>
    /// The workbench test comes first because "workbench" also contains "bench".
    /// </summary>
    private static bool SeatName(string n) => !n.Contains("workbench") &&
                                              (n.Contains("bench") || n.Contains("divan") || n.Contains("chair") || n.Contains("stool"));
    private static bool FireName(string n) => n.Contains("brazier") || n.Contains("fire_pit") || n.Contains("firepit") ||
                                              n.Contains("groundtorch") || n.Contains("railing_torch") || n == "bonfire" ||
                                              n == "prop_bonfire" || n == "hearth" || n == "prop_hearth";
    private static bool IsBed(string n) => n is "bed" or "bed02" or "dvergrprops_bed" or "goblin_bed" or "prop_ashwood_bed" or "prop_bed02" or "morkhalla_bedroll1" or "morkhalla_bedroll2";

    /// <summary>
    /// Transforms absent from copies are skipped. For each copy, the if chain picks at most one of
    /// bed, fire, cooking station, tankard or door. The chest and fermenter checks run
    /// independently, so they can stack on a copy that already has a fixture.
    /// </summary>
    internal static void Install(GameObject root, GameObject source, Transform visual,
        Dictionary<Transform, Transform> copies, Design design, Piece piece)
    {
        var fixture = 0;
        foreach (var from in source.GetComponentsInChildren<Transform>(true))
        {
            if (!copies.TryGetValue(from, out var to)) continue;
            var n = ModelName(from);
            var isPiece = from == source.transform;
            // Beds are tested before fires. By name, a fire counts only when it is the piece
            // itself or networked. A Fireplace component counts on any child except torch and
            // candle models, which still qualify when they are the piece itself.
            if (IsBed(n) || from.GetComponent<Bed>()) Beds(from, to, n, piece, ref fixture);
            else if ((isPiece || from.GetComponent<ZNetView>()) && FireName(n) ||
                     (from.GetComponent<Fireplace>() && (isPiece ||
                      (!n.Contains("torch") && !n.Contains("candle")))))
            {
                // Wall torch designs pass the fire test but get no fire, and the slot counter
                // advances only when a fire is actually added.
                if (design.Id != "piece_walltorch") Fire(from, to, n, ++fixture, piece);
            }
            else if (n == "prop_piece_cookingstation" ||
                 (from.GetComponent<CookingStation>() && !root.GetComponent<CookingStation>()))
            {
                Grill(root, to, piece, visual);
            }
            else if (n == "prop_tankard" || n == "tankard")
                Route(to, Child(to, "Drink").gameObject.AddComponent<WorldTankard>());

            else if (!isPiece && from.GetComponent<Door>())
            {
                var door = Child(to, "Door control").gameObject.AddComponent<ReplicaDoor>();
                door.Configure(to, n);
                door.Slot = ++fixture;
                Route(to, door);
            }
            // Two cases get a wood chest inventory: a Fuling container child, or the one Hildir
            // chest model whose last character matches the design id ("hildir_camp_chest2" wants
            // "hildir_chest2").
            if (!isPiece && (design.Family == "fuling" && from.GetComponent<Container>() ||
                            design.Id.StartsWith("hildir_camp_chest", StringComparison.Ordinal) &&
                            n == $"hildir_chest{design.Id.Last()}"))
                EmbeddedChest(root, to, "piece_chest_wood");
            // The fermenter goes only on the piece's own root, and only for Dvergr barrel designs.
            if (isPiece && (design.Id == "dvergrprops_barrel" ||
                            design.Id.EndsWith("_dvergrprops_barrel", StringComparison.Ordinal)))
                Brewing(root, to, piece);
        }
        // Seats run after the loop, once every copy has been visited, and they may route onto
        // copies that already hold ports.
        Seats(source.transform, visual, copies, design, piece);
        if (design.Id == "hildir_wagon")
            Wagon(root, visual, ref fixture);
        if (design.Id == "hildir_maptable")
            WorldLandmarks.Cartography(root, visual, piece);
        if (design.Tags.HasFlag(Piece.UsageTagFlags.PortalBuilder))
            WorldLandmarks.Portal(root, visual, design.Id);
        if (design.Id.StartsWith("runestone_", StringComparison.Ordinal))
            WorldLandmarks.Runestone(source, visual, copies);
        if (source.TryGetComponent<BossStone>(out var memorial) &&
            design.Id.StartsWith("bossstone_", StringComparison.Ordinal))
            MemorialDisplay.Build(root, visual, copies, memorial, piece);
    }

    /// <summary>
    /// Reuses the target's port if present, but always replaces its Choices with this single action
    /// and resets Always. The port is returned so callers can install a longer list.
    /// </summary>
    internal static FixturePort Route(Transform target, MonoBehaviour action, bool always = false)
    {
        var port = target.GetComponent<FixturePort>() ?? target.gameObject.AddComponent<FixturePort>();
        port.Choices = new MonoBehaviour[] { action };
        port.Always = always;
        return port;
    }

    /// <summary>
    /// Adds a new Container to host. Grid size, background and destroyed-loot prefab are taken from
    /// the named catalogue prefab's container, while the label and the guard stone check are set
    /// here.
    /// </summary>
    internal static Container Storage(GameObject host, string native, string label)
    {
        var source = Catalogue.Named(native).GetComponent<Container>();
        var own = host.AddComponent<Container>();
        own.m_name = label;
        own.m_checkGuardStone = true;
        own.m_width = source.m_width;
        own.m_height = source.m_height;
        own.m_bkg = source.m_bkg;
        own.m_destroyedLootPrefab = source.m_destroyedLootPrefab;
        return own;
    }

    /// <summary>
    /// The storage lives on its own Inventory child but reports the root's ZNetView as its owner.
    /// The earlier list must be read before Route runs, because Route resets Choices to the chest
    /// alone.
    /// </summary>
    private static void EmbeddedChest(GameObject root, Transform target, string native)
    {
        var source = Catalogue.Named(native).GetComponent<Container>();
        var own = Storage(Child(target, "Inventory").gameObject, native, source.m_name);
        own.m_rootObjectOverride = root.GetComponent<ZNetView>();
        // Keeps a bed, fire or door routed to the same copy beside the chest.
        var earlier = target.GetComponent<FixturePort>()?.Choices ?? Array.Empty<MonoBehaviour>();
        Route(target, own).Choices = earlier.Append(own).ToArray();
    }

    /// <summary>
    /// Adds fixed wagon geometry in the visual's local space: a roof collider tagged "roof", a
    /// floor collider, two berths and a front wardrobe chest. Each berth gets the next slot, the
    /// roof collider and a side-step exit. Its Bed is reached through a separate trigger near the
    /// door, not through the berth itself.
    /// </summary>
    private static void Wagon(GameObject root, Transform visual, ref int fixture)
    {
        var roof = Child(visual, "Roof over the sleeping compartment");
        roof.localPosition = new Vector3(0f, 3.75f, 0.70f);
        var cover = roof.gameObject.AddComponent<BoxCollider>();
        cover.size = new Vector3(2.65f, 0.12f, 2.35f);
        roof.gameObject.tag = "roof";
        var floor = Child(visual, "Sleeping compartment floor");
        floor.localPosition = new Vector3(0f, 1.05f, 0.70f);
        floor.gameObject.AddComponent<BoxCollider>().size = new Vector3(2.65f, 0.15f, 2.35f);
        // x = -0.49 and 0.49 place the berths on either side; the sign also picks berth number 1
        // or 2 and the z of each exit and door seat.
        foreach (var side in new[] { -0.49f, 0.49f })
        {
            var berth = Child(visual, $"Wagon berth {(side < 0 ? 1 : 2)}");
            berth.localPosition = new Vector3(side, 1.42f, 0.72f);
            var claim = berth.gameObject.AddComponent<WorldBerth>();
            claim.Slot = ++fixture;
            claim.Roof = cover;
            claim.Exit = Child(visual, $"Side step {(side < 0 ? 1 : 2)}");
            claim.Exit.localPosition = new Vector3(-2.42f, 1.55f, side < 0 ? 0.54f : 1.31f);
            var bed = berth.gameObject.AddComponent<Bed>();
            bed.m_spawnPoint = berth;
            var seat = Child(visual, $"Bed at the door {(side < 0 ? 1 : 2)}");
            seat.localPosition = new Vector3(-1.70f, 2.15f, side < 0 ? 0.53f : 1.28f);
            // The layer is set after Child has copied the visual's layer, so these triggers end up
            // on the non-solid piece layer.
            seat.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
            var seatTouch = seat.gameObject.AddComponent<BoxCollider>();
            seatTouch.isTrigger = true;
            seatTouch.size = new Vector3(0.28f, 1.5f, 0.73f);
            Route(seat, bed);
        }
        var chamber = Child(visual, "Front wardrobe");
        chamber.localPosition = new Vector3(0f, 2.12f, -3.78f);
        chamber.localRotation = Quaternion.Euler(-17f, 0f, 0f);
        chamber.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
        var chamberTouch = chamber.gameObject.AddComponent<BoxCollider>();
        chamberTouch.isTrigger = true;
        chamberTouch.size = new Vector3(1.62f, 1.02f, 0.14f);
        EmbeddedChest(root, chamber, "piece_chest_warderobe");
    }

    /// <summary>
    /// Places one or two berths on the bed copy and routes the copy to all of them. A spawn point
    /// from the source Bed, or else from a catalogue bed template, supplies the rotation. Its
    /// position is used only for a source Bed or the two double-bed props; otherwise the berth sits
    /// at the bounds center, raised 60% of the height capped at 0.55 (height 1.2 gives 0.55, height
    /// 0.5 gives 0.3).
    /// </summary>
    private static void Beds(Transform src, Transform dst, string n, Piece piece, ref int fixture)
    {
        var b = ModelBounds(dst);
        var sourceBed = src.GetComponent<Bed>();
        var template = Catalogue.Named(n == "prop_bed02" ? "bed02" : n == "prop_ashwood_bed" ? "ashwood_bed" : "bed")?.GetComponent<Bed>();
        var point = sourceBed ? sourceBed.m_spawnPoint : template ? template.m_spawnPoint : null;
        var local = new Vector3(b.center.x, b.min.y + Mathf.Min(b.size.y * 0.6f, 0.55f), b.center.z);
        var rotation = Quaternion.identity;
        if (point)
        {
            var reference = sourceBed ? src : template.transform;
            if (sourceBed || n is "prop_bed02" or "prop_ashwood_bed") local = reference.InverseTransformPoint(point.position);
            rotation = Quaternion.Inverse(reference.rotation) * point.rotation;
        }
        var longWise = b.size.x > b.size.z;
        // Without a source Bed, the rotation is turned 90 degrees about y when the model is longer
        // along x than along z.
        if (!sourceBed && longWise) rotation = Quaternion.Euler(0f, 90f, 0f) * rotation;
        var count = n is "prop_bed02" or "prop_ashwood_bed" or "morkhalla_bedroll1" ? 2 : 1;
        var beds = new List<MonoBehaviour>();
        for (var i = 0; i < count; i++)
        {
            var berth = Child(dst, $"Berth {i + 1}");
            var axis = longWise ? Vector3.forward : Vector3.right;
            var width = longWise ? b.size.z : b.size.x;
            // Double beds are split across the shorter side: for a width of 2, the berths sit at
            // -0.5 and +0.5 along that axis.
            berth.localPosition = local + axis * (count == 1 ? 0f : (i == 0 ? -0.25f : 0.25f) * width);
            berth.localRotation = rotation;
            var claim = berth.gameObject.AddComponent<WorldBerth>();
            claim.Slot = ++fixture;
            var bed = berth.gameObject.AddComponent<Bed>();
            bed.m_spawnPoint = berth;
            beds.Add(bed);
        }
        Route(dst, beds[0]).Choices = beds.ToArray();
        // Comfort is set only when the bed copy is a direct child of the piece, giving one comfort
        // per berth.
        if (dst.parent == piece.transform)
        {
            piece.m_comfortGroup = Piece.ComfortGroup.Bed;
            piece.m_comfort = count;
        }
    }

    /// <summary>
    /// Carries the state shared across AddSeat calls: groups maps each hub copy to the chairs added
    /// on it, and topSeat marks designs whose own id reads as a seat.
    /// </summary>
    private struct SeatLayout
    {
        public Piece piece;
        public Design design;
        public bool topSeat;
        public Dictionary<Transform, List<MonoBehaviour>> groups;
    }

    /// <summary>
    /// Builds seats in two passes. First, every Chair in the source with an attach point is
    /// reproduced at its mapped pose. Then sampled seat-like copies that still have no chairs get
    /// seats computed from their bounds. Finally each hub is routed to all of its seats.
    /// </summary>
    private static void Seats(Transform source, Transform visual,
        Dictionary<Transform, Transform> copies, Design design, Piece piece)
    {
        var layout = new SeatLayout
        {
            piece = piece,
            design = design,
            groups = new Dictionary<Transform, List<MonoBehaviour>>()
        };
        var sampled = new Dictionary<Transform, Transform>();
        var attachments = source.GetComponentsInChildren<Chair>(true);
        layout.topSeat = SeatName(layout.design.Id);
        // A copy is sampled in three cases: it is the root of a seat-named design; it is a
        // networked or Chair-bearing child with a seat-like name; or it is a log wall in a Fuling
        // design.
        foreach (var origin in copies.Keys)
        {
            var sourceName = ModelName(origin);
            if (origin != source && !(origin.GetComponent<ZNetView>() || origin.GetComponent<Chair>())) continue;
            if (SeatName(sourceName) || (origin == source && layout.topSeat) ||
                (layout.design.Family == "fuling" && sourceName == "wood_wall_log"))
                sampled[origin] = copies[origin];
        }
        foreach (var chair in attachments)
        {
            if (!chair.m_attachPoint) continue;
            var original = chair.transform;
            var origin = original;
            while (!copies.ContainsKey(origin) && origin != source) origin = origin.parent;
            // A chair on an uncopied child is kept only when the chair's own name starts with
            // "sitpoint".
            if (origin != original && !ModelName(original).StartsWith("sitpoint", StringComparison.Ordinal)) continue;
            var acceptedOrigin = origin;
            while (acceptedOrigin != source && !sampled.ContainsKey(acceptedOrigin))
                acceptedOrigin = acceptedOrigin.parent;
            // legacyRoot means no sampled ancestor owns the chair and the design is not a seat
            // itself, so the chair is hung on its own origin's copy instead.
            var legacyRoot = acceptedOrigin == source && !layout.topSeat && !sampled.ContainsKey(source);
            var owner = legacyRoot ? copies[origin] : copies[acceptedOrigin];
            // The attach point is carried from the source origin's space into its copy's space,
            // and its rotation is mapped the same way.
            var position = copies[origin].TransformPoint(origin.InverseTransformPoint(chair.m_attachPoint.position));
            var rotation = copies[origin].rotation * Quaternion.Inverse(origin.rotation) * chair.m_attachPoint.rotation;
            // Under legacyRoot, a chair nested below its copy, or one owned by the whole visual,
            // gets its own "Built-in seat" hub with a 0.65 by 0.65 collider instead of sharing
            // that copy.
            if (legacyRoot && (origin != original || owner == visual))
            {
                owner = Child(owner, "Built-in seat");
                owner.position = position;
                var seatTouch = owner.gameObject.AddComponent<BoxCollider>();
                seatTouch.size = new Vector3(0.65f, 0.28f, 0.65f);
            }
            AddSeat(owner, position, rotation, chair, false, ref layout);
        }
        foreach (var group in sampled.Values)
        {
            var footprint = ModelBounds(group);
            // Divans get a sit seat from the divan template only if the chair pass added none, and
            // always get a recline seat 0.65 toward -z from the surface point.
            if (layout.design.Id.StartsWith("hildir_divan", StringComparison.Ordinal))
            {
                var surface = new Vector3(-0.36f, 0.52f, footprint.center.z);
                var rotation = group.rotation * Quaternion.Euler(0f, 270f, 0f);
                if (!layout.groups.ContainsKey(group))
                {
                    var divan = Catalogue.Named("hildir_divan1")?.GetComponent<Chair>();
                    if (!divan)
                        divan = Catalogue.Source(Design.Read().First(d => d.Id == "hildir_divan1")).GetComponent<Chair>();
                    AddSeat(group, group.TransformPoint(new Vector3(-0.36f, 0.50f, 0.16f)), rotation, divan, false, ref layout);
                }
                AddSeat(group, group.TransformPoint(surface - Vector3.forward * 0.65f), rotation, null, true, ref layout);
            }
            else if (layout.design.Id == "morkhalla_bench" && group == visual)
            {
                // Four fixed seat heights; x = (i - 1.5) * 0.83 places them at -1.245, -0.415,
                // 0.415 and 1.245.
                var rests = new[] { 0.98f, 0.97f, 0.98f, 0.99f };
                for (var i = 0; i < rests.Length; i++)
                    AddSeat(group, group.TransformPoint(new Vector3((i - 1.5f) * 0.83f, rests[i], 0.005f)), group.rotation, null, true, ref layout);
            }
            else if (!layout.groups.ContainsKey(group))
            {
                var logBench = ModelName(group) == "wood_wall_log";
                var bench = logBench || ModelName(group).Contains("bench") ||
                            (group == visual && layout.design.Id.Contains("bench"));
                var wide = footprint.size.x >= footprint.size.z;
                // The default seat height is 82% of the bounds height, capped at 0.62 above the
                // bottom. The chair, stool and log overrides replace the whole local point.
                var local = new Vector3(footprint.center.x,
                    footprint.min.y + Mathf.Min(footprint.size.y * 0.82f, 0.62f),
                    footprint.center.z);
                if (layout.design.Id.Contains("dvergrprops_chair"))
                    local = new Vector3(0f, 0.375f, 0.015f);
                if (layout.design.Id.Contains("dvergrprops_stool"))
                    local = new Vector3(0f, 0.42f, -0.05f);
                if (logBench)
                    local = new Vector3(0f, 0.25f, 0f);
                // Benches get one seat per 0.90 of their longest side, clamped to 1..4, spaced
                // 0.83 apart and centered: a 2.7-long bench gives 3 seats at -0.83, 0 and 0.83. A
                // bench deeper than it is wide is turned 270 degrees.
                var count = bench ? Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(footprint.size.x, footprint.size.z) / 0.90f), 1, 4) : 1;
                for (var i = 0; i < count; i++)
                    AddSeat(group, group.TransformPoint(local + (wide ? Vector3.right : Vector3.forward) * ((i - (count - 1) * 0.5f) * 0.83f)),
                        group.rotation * Quaternion.Euler(0f, bench && !wide ? 270 : 0, 0f),
                        null, true, ref layout);
            }
        }
        // topSeat becomes the hub port's Always flag here, matching what AddSeat set on each seat
        // target.
        foreach (var group in layout.groups)
            Route(group.Key, group.Value[0], layout.topSeat).Choices = group.Value.ToArray();
        if (layout.topSeat)
        {
            layout.piece.m_comfort = 1;
            layout.piece.m_comfortGroup = Piece.ComfortGroup.Chair;
        }
    }

    /// <summary>
    /// Creates a yaw-only chair at position plus a separately routed "Seat target" collider. For
    /// sitting surfaces, the attach point drops 0.5 below position while the target stays at
    /// position.
    /// </summary>
    private static void AddSeat(Transform hub, Vector3 position, Quaternion rotation, Chair template,
        bool sittingSurface, ref SeatLayout layout)
    {
        var point = Child(hub, "Sitting position");
        point.position = position - (sittingSurface ? Vector3.up * 0.5f : Vector3.zero);
        var flat = Vector3.ProjectOnPlane(rotation * Vector3.forward, Vector3.up);
        // If the rotation points straight up or down, flattening leaves no direction, so the
        // original rotation is kept.
        point.rotation = flat.sqrMagnitude > 0.001f ? Quaternion.LookRotation(flat) : rotation;
        var chair = point.gameObject.AddComponent<Chair>();
        chair.m_attachPoint = point;
        chair.m_name = layout.piece.m_name;
        if (template)
        {
            chair.m_attachAnimation = template.m_attachAnimation;
            chair.m_detachOffset = template.m_detachOffset;
        }
        if (layout.design.Id.StartsWith("hildir_divan", StringComparison.Ordinal))
            chair.m_name = layout.piece.m_name + " · " +
                           (chair.m_attachAnimation == "attach_chair" ? "$wc_sit" : "$wc_recline");
        // The inverted lossy scale cancels inherited scaling, so the 0.50 by 0.12 by 0.44 box is
        // about that size in world units; each axis is clamped to 0.001 to avoid dividing by zero.
        var target = Child(point, "Seat target");
        var scale = target.lossyScale;
        target.localScale = new Vector3(1f / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
            1f / Mathf.Max(0.001f, Mathf.Abs(scale.y)), 1f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
        var sittable = target.gameObject.AddComponent<BoxCollider>();
        target.position = position;
        // Template-backed chairs on a "sitpoint" hub that has a box collider put the target at
        // that collider's center instead.
        if (template && ModelName(hub).StartsWith("sitpoint", StringComparison.Ordinal) &&
            hub.TryGetComponent<BoxCollider>(out var offset))
            target.position = hub.TransformPoint(offset.center);
        sittable.center = new Vector3(0f, 0.035f, 0f);
        sittable.size = new Vector3(0.50f, 0.12f, 0.44f);
        Route(target, chair, layout.topSeat);
        // Records the chair under its hub, so Seats can route the hub to all its seats and tell
        // whether a hub already has one.
        if (!layout.groups.TryGetValue(hub, out var choices)) layout.groups[hub] = choices = new List<MonoBehaviour>();
        choices.Add(chair);
    }

    /// <summary>
    /// Builds a WorldFire under the copy whose burning part starts inactive and holds a flame
    /// particle copy, a point light and two trigger areas. Fuel item, burn time and capacity come
    /// from a brazier template for torches and braziers and from the fire pit otherwise, falling
    /// back to the fire pit if the first lookup yields nothing.
    /// </summary>
    private static void Fire(Transform src, Transform dst, string n, int slot, Piece piece)
    {
        var fire = Child(dst, "Fuel and fire").gameObject.AddComponent<WorldFire>();
        fire.Slot = slot;
        // Lights are gathered before Firelight is added beneath this copy, so the list holds only
        // the model's own lights.
        fire.LegacyLights = dst.GetComponentsInChildren<Light>(true);
        var b = ModelBounds(dst);
        var area = src.GetComponentsInChildren<EffectArea>(true)
            .FirstOrDefault(a => (a.m_type & EffectArea.Type.Heat) != 0);
        Transform Flame(Transform t) => t.GetComponentsInChildren<ParticleSystem>(true)
            .Where(p => p.name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(p => p.gameObject.activeSelf).Select(p => p.transform).FirstOrDefault();
        // A heat area on the source sets the fire point, expressed in the source's local space.
        // Without one, the point is the top center of the bounds, 0.04 lower for braziers.
        fire.transform.localPosition = area
            ? src.InverseTransformPoint(area.transform.position)
            : new Vector3(b.center.x, b.max.y - (n.Contains("brazier") ? 0.04f : 0f), b.center.z);
        var fuel = Catalogue.Named(n.Contains("torch") || n.Contains("brazier")
            ? "piece_brazierfloor01" : "fire_pit")?.GetComponent<Fireplace>();
        if (!fuel) fuel = Catalogue.Named("fire_pit").GetComponent<Fireplace>();
        fire.Fuel = fuel.m_fuelItem;
        fire.SecondsPerFuel = Mathf.Max(1f, fuel.m_secPerFuel);
        // Fuel values are floored at 1: a max fuel of 0.4 rounds to 0 and becomes 1.
        fire.MaxFuel = Mathf.Max(1, Mathf.RoundToInt(fuel.m_maxFuel));
        var burning = Child(fire.transform, "Burning");
        // Each area child cancels inherited scale, as seat targets do, so its radius is in world
        // units; it sits on the character trigger layer.
        void Area(string name, EffectArea.Type type, float radius)
        {
            var child = Child(burning, name);
            var scale = child.lossyScale;
            child.localScale = new Vector3(1f / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                1f / Mathf.Max(0.001f, Mathf.Abs(scale.y)), 1f / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
            child.gameObject.layer = LayerMask.NameToLayer("character_trigger");
            var sphere = child.gameObject.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = radius;
            child.gameObject.AddComponent<EffectArea>().m_type = type;
        }
        fire.Burning = burning.gameObject;
        burning.gameObject.SetActive(false);
        // The flame is looked up in order: a source particle system whose name contains "flame"
        // (active ones first), then one in the fuel template, then any particle system in the
        // template.
        var flame = Flame(src) ?? Flame(fuel.transform) ??
                    fuel.GetComponentInChildren<ParticleSystem>(true)?.transform;
        if (flame)
        {
            var copy = UnityEngine.Object.Instantiate(flame.gameObject, burning, false);
            copy.name = "Flame";
            copy.transform.localPosition = Vector3.zero;
            copy.SetActive(true);
        }
        var light = Child(burning, "Firelight").gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.range = 9f;
        light.intensity = 1.8f;
        light.transform.localPosition = Vector3.up * 0.35f;
        // Reuses the color of the first existing light when there is one.
        light.color = fire.LegacyLights.Length > 0 ? fire.LegacyLights[0].color : new Color(1f, 0.59f, 0.25f);
        Area("Warmth", EffectArea.Type.Heat, 4f);
        Area("Cooking fire", EffectArea.Type.Fire | EffectArea.Type.Burning, 0.68f);
        Route(dst, fire);
    }

    /// <summary>
    /// Gives the root a cooking station configured from the catalogue template. The template's
    /// slots, done and burnt particles, fire check points and spawn point are instantiated under
    /// dst, each keeping its pose relative to the template root.
    /// </summary>
    private static void Grill(GameObject root, Transform dst, Piece piece, Transform visual)
    {
        var template = Catalogue.Named("piece_cookingstation").GetComponent<CookingStation>();
        var own = root.AddComponent<CookingStation>();
        own.m_name = template.m_name;
        own.m_conversion = template.m_conversion;
        own.m_incompatibleItems = template.m_incompatibleItems;
        own.m_overCookedItem = template.m_overCookedItem;
        own.m_addEffect = template.m_addEffect;
        own.m_doneEffect = template.m_doneEffect;
        own.m_overcookedEffect = template.m_overcookedEffect;
        own.m_pickEffector = template.m_pickEffector;
        own.m_moveObjectParameters = template.m_moveObjectParameters;
        Transform CopyPart(Transform part) {
            var copy = UnityEngine.Object.Instantiate(part, dst, false);
            copy.localPosition = template.transform.InverseTransformPoint(part.position);
            copy.localRotation = Quaternion.Inverse(template.transform.rotation) * part.rotation;
            copy.gameObject.SetActive(true);
            return copy;
        }
        ParticleSystem CopyDone(ParticleSystem p) => CopyPart(p.transform).GetComponent<ParticleSystem>();
        ParticleSystem CopyBurnt(ParticleSystem p) => CopyPart(p.transform).GetComponent<ParticleSystem>();
        own.m_slots = template.m_slots.Select(CopyPart).ToArray();
        own.m_donePS = template.m_donePS.Select(CopyDone).ToArray();
        own.m_burntPS = template.m_burntPS.Select(CopyBurnt).ToArray();
        own.m_fireCheckPoints = template.m_fireCheckPoints.Select(CopyPart).ToArray();
        if (template.m_spawnPoint) own.m_spawnPoint = CopyPart(template.m_spawnPoint);
        own.m_requireFire = template.m_requireFire;
        own.m_fireCheckRadius = template.m_fireCheckRadius;
        if (dst != visual && !visual.GetComponent<FixturePort>()) visual.gameObject.AddComponent<FixturePort>();
        Route(dst, own);
    }

    /// <summary>
    /// Adds a fermenter to the root that uses the template's conversions and effects and ferments
    /// in the template duration divided by 1.2 (2400 seconds becomes 2000). Its state objects are
    /// empty children. The cover check sits 0.08 above the bounds' top center, and the tap sits
    /// 0.27 beyond the front face at mid height.
    /// </summary>
    private static void Brewing(GameObject root, Transform dst, Piece piece)
    {
        var template = Catalogue.Named("fermenter").GetComponent<Fermenter>();
        var own = root.AddComponent<Fermenter>();
        own.m_name = piece.m_name;
        own.m_conversion = template.m_conversion;
        own.m_fermentationDuration = template.m_fermentationDuration / 1.2f;
        own.m_addedEffects = template.m_addedEffects;
        own.m_tapEffects = template.m_tapEffects;
        own.m_spawnEffects = template.m_spawnEffects;
        own.m_fermentingObject = Child(dst, "Fermenting").gameObject;
        own.m_readyObject = Child(dst, "Ready").gameObject;
        own.m_topObject = Child(dst, "Lid state").gameObject;
        var b = ModelBounds(dst);
        own.m_roofCheckPoint = Child(dst, "Cover check");
        own.m_roofCheckPoint.localPosition = new Vector3(b.center.x, b.max.y + 0.08f, b.center.z);
        own.m_outputPoint = Child(dst, "Tap");
        own.m_outputPoint.localPosition = new Vector3(b.center.x, b.center.y, b.max.z + 0.27f);
        // The port returned by Route also gets a new CaskContents added to the root.
        Route(dst, own).LegacyCask = root.AddComponent<CaskContents>();
    }
}
