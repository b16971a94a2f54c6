/*
 * Builds a placeable piece template from a source model and runs a door on it at play time. Build
 * first collects the renderers that appear only in lower LOD levels. It then copies the visible
 * meshes, colliders, snap points and one point light into a new object under
 * WorldcraftPlugin.Templates. CopyNode fills the shared copies, bounds and sourceSnaps state, so
 * it must run before the recentring, fallback collider, hammer target, snap and workstation steps
 * that read it. ReplicaDoor groups door leaves under hinges when the template is built. At run
 * time it swings them toward a bool kept in the ZDO, which only the owner writes after an RPC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft;

internal sealed class Replica
{
    private readonly int layer = LayerMask.NameToLayer("piece");
    private readonly GameObject root;
    private readonly Design design;
    /// <summary>
    /// Renderers listed in LOD levels 1 and above but not in LOD 0. CopyNode skips them, so only
    /// the most detailed meshes are copied.
    /// </summary>
    private readonly HashSet<Renderer> lowerLods = [];
    /// <summary>
    /// Snap point positions copied from the source, in root-local space. They get the same
    /// recentring shift as the model and are then merged into AddSnaps.
    /// </summary>
    private readonly List<Vector3> sourceSnaps = [];
    /// <summary>
    /// Maps each copied source transform to its duplicate. Each transform is visited once in the
    /// tree walk, so the keys stay unique; FixtureBuilder.Install receives the map.
    /// </summary>
    private readonly Dictionary<Transform, Transform> copies = [];
    /// <summary>
    /// Axis-aligned box in root space around every copied mesh corner; it only holds real data once
    /// hasMesh is true.
    /// </summary>
    private Bounds bounds;
    /// <summary>
    /// The first copied mesh seeds bounds. solid turns true once any collider is copied. hasLight
    /// limits the piece to one point light.
    /// </summary>
    private bool hasMesh, solid, hasLight;
    private readonly bool lit;
    private readonly Transform visual;
    /// <summary>
    /// root.layer is set before Visual is made because Child copies the parent's layer, so Visual
    /// also ends up on the "piece" layer.
    /// </summary>
    private Replica(Design design)
    {
        this.design = design;
        root = new(design.PrefabName);
        root.transform.SetParent(WorldcraftPlugin.Templates, false);
        root.layer = layer;
        visual = Child(root.transform, "Visual");
        lit = Has(Piece.UsageTagFlags.Light) && !design.Id.Contains("unlit");
    }

    /// <summary>
    /// Any failure destroys the partly built root and rethrows, so a caller never receives a
    /// half-built template.
    /// </summary>
    internal static GameObject Create(Design d, GameObject source, Piece.Requirement[] requirements, CraftingStation station)
    {
        Replica replica = new(d);
        try { replica.Build(source, requirements, station); return replica.root; }
        catch { UnityEngine.Object.Destroy(replica.root); throw; }
    }

    /// <summary>
    /// The steps depend on shared state in this order: LOD scan, copy, recentre, colliders, lights,
    /// components, snaps and functions.
    /// </summary>
    private void Build(GameObject source, Piece.Requirement[] requirements, CraftingStation station)
    {
        foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = group.GetLODs();
            // A group with a single level has no lower levels to filter out.
            if (levels.Length < 2)
            {
                continue;
            }

            // A renderer used by both LOD 0 and a lower level stays in top and is still copied.
            HashSet<Renderer> top = [.. levels[0].renderers];
            foreach (LOD level in levels.Skip(1))
            {
                foreach (Renderer renderer in level.renderers)
                {
                    if (renderer && !top.Contains(renderer))
                    {
                        lowerLods.Add(renderer);
                    }
                }
            }
        }

        // top is true, so Visual keeps an identity local position and rotation and takes only the
        // source root's scale.
        CopyNode(source.transform, visual, true);
        if (!hasMesh)
        {
            throw new InvalidDataException("No visible mesh in the source model");
        }

        // Pieces tagged Structure count as centred. Other pieces count as centred if the bounds
        // come within 2 units of the origin horizontally; the two excluded ids are never centred.
        // For example, bounds spanning x 3..5 and z 0..1 have their closest point at (3, 0), which
        // is 3 units away, so an untagged piece is shifted.
        bool centred = !design.Id.StartsWith("hildir_camp_chest", StringComparison.Ordinal) && !design.Id.Contains("brazier")
                            && (Has(Piece.UsageTagFlags.Structure)
                                || new Vector2(bounds.ClosestPoint(Vector3.zero).x, bounds.ClosestPoint(Vector3.zero).z).magnitude <= 2f);
        if (!centred)
        {
            // Source pieces get different local origins. Move all placement data by the same model shift.
            Vector3 shift = new(bounds.center.x, bounds.min.y, bounds.center.z);
            visual.localPosition -= shift;
            // bounds and the snaps are stored in root space, so they are moved by hand; the copied
            // meshes follow Visual on their own.
            bounds.center -= shift;
            for (int i = 0; i < sourceSnaps.Count; i++)
            {
                sourceSnaps[i] -= shift;
            }
        }

        // Source models keep their exact collision. Only models without copied colliders get mesh colliders as a fallback.
        if (!solid)
        {
            // A mesh with fewer than three vertices cannot form a triangle, so it gets no
            // collider.
            foreach (MeshFilter filter in visual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh && filter.sharedMesh.vertexCount >= 3)
                {
                    filter.gameObject.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
                }
            }
        }
        // True when every collider under Visual is a non-convex MeshCollider, and also when there
        // are no colliders. It is computed before the hammer target exists, so the target never
        // affects it.
        bool clips = !visual.GetComponentsInChildren<Collider>(true).Any(c => c is not MeshCollider { convex: false });
        // Small pieces get a pick box. That means under 2 high with a footprint under 0.42, or a
        // diagonal under 1.15, or no enabled non-trigger collider at all. A 0.3 × 0.5 × 0.3 cup
        // matches the first test.
        if ((bounds.size.y < 2f && Mathf.Max(bounds.size.x, bounds.size.z) < 0.42f)
            || (bounds.size.magnitude < 1.15f || !visual.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger)))
        {
            BoxCollider collider = Child(root.transform, "Hammer target").gameObject.AddComponent<BoxCollider>();
            collider.center = bounds.center;
            // The box is never smaller than 0.32 × 0.2 × 0.32, so thin or flat models can still be
            // hit.
            collider.size = Vector3.Max(bounds.size, new Vector3(.32f, .2f, .32f));
            collider.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
            collider.gameObject.AddComponent<HammerPick>();
            // Reparenting keeps its world placement, and later collider searches under Visual,
            // such as roof tagging, now include it.
            collider.transform.SetParent(visual, true);
        }
        AddHammerSurfaces();

        if (lit && !hasLight)
        {
            // Some native models already have a child light; the others get a point light.
            Light light = Child(visual, "Light").gameObject.AddComponent<Light>();
            // The light sits a fifth of the height below the top. With bounds y from 0 to 2, it
            // lands at y 1.6.
            light.transform.position = root.transform.TransformPoint(new Vector3(bounds.center.x, bounds.max.y - bounds.size.y * .2f, bounds.center.z));
            light.type = LightType.Point;
            // The id is tested for "blue" before "green"; any other id gets a warm orange.
            light.color = design.Id.Contains("blue") ? new Color(.42f, .68f, 1f) : design.Id.Contains("green") ? new Color(.48f, 1f, .48f) : new Color(1f, .65f, .32f);
            light.range = 9f;
            light.intensity = 1.6f;
        }

        root.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "$" + design.Token;
        piece.m_description = "$wc_family_" + design.Family;
        piece.m_resources = requirements;
        piece.m_craftingStation = station;
        piece.m_usage = design.Tags;
        // Plan takes priority over Structure, which takes priority over Workstation; everything
        // else is Furniture. Structures are split by station: the stonecutter station gets its own
        // category.
        piece.m_category = Has(Piece.UsageTagFlags.Plan) ? Piece.PieceCategory.Misc
                            : Has(Piece.UsageTagFlags.Structure) ? design.Station == "piece_stonecutter" ? Piece.PieceCategory.BuildingStonecutter : Piece.PieceCategory.BuildingWorkbench
                            : Has(Piece.UsageTagFlags.Workstation) ? Piece.PieceCategory.Crafting : Piece.PieceCategory.Furniture;
        piece.m_clipGround = true;
        piece.m_canBeRemoved = true;
        piece.m_clipEverything = clips;
        piece.m_allowedInDungeons = true;
        piece.m_allowedInDeepSnow = true;
        // Ceiling of the half-diagonal, clamped to 0..32. Extents of (1, 1.5, 1) have a magnitude
        // of about 2.06, which gives 3.
        piece.m_extraPlacementDistance = Mathf.Clamp(Mathf.CeilToInt(bounds.extents.magnitude), 0, 32);
        Piece sourcePiece = source.GetComponent<Piece>();
        // The fallback reads requirements[0], so it needs at least one requirement with a resource
        // item.
        piece.m_icon = sourcePiece && sourcePiece.m_icon ? sourcePiece.m_icon : requirements[0].m_resItem.m_itemData.GetIcon();

        WearNTear.MaterialType material = Material();
        // The template piece supplies the place, hit and destroy effects that match the material
        // family.
        string template = material is WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood ? "wood_wall" : "stone_wall_2x1";
        Piece templatePiece = Catalogue.Named(template)?.GetComponent<Piece>();
        if (templatePiece)
        {
            piece.m_placeEffect = templatePiece.m_placeEffect;
        }
        // Only plain Wood gets 400; HardWood and every other material get 900.
        int health = material == WearNTear.MaterialType.Wood ? 400 : 900;
        WearNTear wear = root.AddComponent<WearNTear>();
        wear.m_materialType = material;
        wear.m_health = health;
        wear.m_noSupportWear = false;
        // Roof wear applies only to wood structures that are not roofs.
        wear.m_noRoofWear = !Has(Piece.UsageTagFlags.Structure) || Has(Piece.UsageTagFlags.Roof)
            || material != WearNTear.MaterialType.Wood;
        wear.m_burnable = material is WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood;
        if (templatePiece && templatePiece.TryGetComponent(out WearNTear templateWear))
        {
            wear.m_hitEffect = templateWear.m_hitEffect;
            wear.m_destroyedEffect = templateWear.m_destroyedEffect;
        }

        if (Has(Piece.UsageTagFlags.Roof))
        {
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                collider.gameObject.tag = "roof";
            }
        }

        // Snaps are added after recentring so they use the shifted bounds.
        AddSnaps();
        AddFunction(piece);
        FixtureBuilder.Install(root, source, visual, copies, design, piece);
    }

    private bool Has(Piece.UsageTagFlags tag) => (design.Tags & tag) != 0;

    /// <summary>
    /// Adds thin pick boxes on named copied meshes for two specific ids. Pad quietly does nothing
    /// when the named child is missing; the names survive because CopyNode keeps source names.
    /// </summary>
    private void AddHammerSurfaces()
    {
        void Pad(string mesh, Vector3 point, Vector3 size)
        {
            Transform target = visual.Find(mesh);
            if (!target)
            {
                return;
            }

            GameObject pad = Child(target, "Hammer surface").gameObject;
            pad.layer = LayerMask.NameToLayer("piece_nonsolid");
            BoxCollider collider = pad.AddComponent<BoxCollider>();
            collider.center = point; collider.size = size;
            pad.AddComponent<HammerPick>();
        }

        if (design.Id == "morkhalla_rug_stair")
        {
            // One flat pad for each of the three stair treads.
            foreach (Vector3 point in new Vector3[] { new(0, -.35f, -1.18f), new(0, .27f, -.18f), new(0, .89f, .82f) })
            {
                Pad("high", point, new(2.7f, .12f, .49f));
            }
            return;
        }

        if (design.Id == "caverock_curvedwallbig_extra")
        {
            foreach (Vector3 point in new Vector3[] { new(-2.47f, 8.63f, .02f), new(1.35f, 11.09f, .02f), new(-5.43f, 5.15f, .02f) })
            {
                Pad("default", point, new(.68f, .68f, .26f));
            }
        }
    }

    /// <summary>
    /// Chooses the material from the first cost entry, so Cost must not be empty. Keys that are not
    /// listed fall back to Wood.
    /// </summary>
    private WearNTear.MaterialType Material()
    {
        return design.Cost[0].Key switch
        {
            "Grausten" => WearNTear.MaterialType.Ashstone,
            "BlackMarble" => WearNTear.MaterialType.Marble,
            "Stone" or "Flint" => WearNTear.MaterialType.Stone,
            "Iron" or "Copper" => WearNTear.MaterialType.Iron,
            "Frostwood" => WearNTear.MaterialType.ClothHard,
            "Blackwood" or "YggdrasilWood" => WearNTear.MaterialType.HardWood,
            _ => WearNTear.MaterialType.Wood,
        };
    }

    /// <summary>
    /// The new child takes its parent's layer and an identity local transform.
    /// </summary>
    private static Transform Child(Transform parent, string name)
    {
        GameObject child = new(name) { layer = parent.gameObject.layer };
        child.transform.SetParent(parent, false);
        return child.transform;
    }

    /// <summary>
    /// Copies one source node into dst, then recurses into the children it keeps. Meshes,
    /// colliders, snaps and the light are collected along the way.
    /// </summary>
    private void CopyNode(Transform src, Transform dst, bool top)
    {
        copies.Add(src, dst);
        if (!top)
        {
            dst.localPosition = src.localPosition;
            dst.localRotation = src.localRotation;
        }
        dst.localScale = src.localScale;
        if (src.CompareTag("snappoint"))
        {
            // The parent's transform is already set before its children are visited, so
            // dst.position reflects the whole chain. The later recentring shift is applied to this
            // list separately.
            sourceSnaps.Add(root.transform.InverseTransformPoint(dst.position));
        }

        Renderer renderer = src.GetComponent<Renderer>();
        if (renderer && renderer.enabled && !lowerLods.Contains(renderer))
        {
            // Uses the MeshFilter mesh, or else the skinned renderer's shared mesh, which is then
            // drawn by a plain MeshRenderer.
            Mesh mesh = src.GetComponent<MeshFilter>() ? src.GetComponent<MeshFilter>().sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
            if (mesh)
            {
                dst.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer copy = dst.gameObject.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
                copy.receiveShadows = renderer.receiveShadows;
                Bounds b = mesh.bounds;
                // All eight corners of the mesh bounds are moved into root space, so rotated
                // children still give a correct axis-aligned box. The first corner starts a
                // zero-size box.
                for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2)
                {
                    Vector3 point = root.transform.InverseTransformPoint(dst.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3(x, y, z))));
                    if (hasMesh) { bounds.Encapsulate(point); } else { bounds = new Bounds(point, Vector3.zero); hasMesh = true; }
                }
            }
        }

        // Only enabled, non-trigger box, mesh, sphere and capsule colliders are copied. Other
        // types hit continue and do not set solid.
        foreach (Collider collider in src.GetComponents<Collider>())
        {
            if (!collider.enabled || collider.isTrigger)
            {
                continue;
            }
            switch (collider)
            {
                case BoxCollider box: { var c = dst.gameObject.AddComponent<BoxCollider>(); c.center = box.center; c.size = box.size; break; }
                case MeshCollider mesh when mesh.sharedMesh:
                    { var c = dst.gameObject.AddComponent<MeshCollider>(); c.convex = mesh.convex && design.Id != "bogwitch_hut"; c.sharedMesh = mesh.sharedMesh; break; }
                case SphereCollider sphere: { var c = dst.gameObject.AddComponent<SphereCollider>(); c.center = sphere.center; c.radius = sphere.radius; break; }
                case CapsuleCollider capsule:
                    { var c = dst.gameObject.AddComponent<CapsuleCollider>(); c.center = capsule.center; c.radius = capsule.radius; c.height = capsule.height; c.direction = capsule.direction; break; }
                default: continue;
            }
            solid = true;
        }

        // Copies only the first point light found, and only when the piece is lit. Intensity is
        // raised to at least 1 and range is clamped to 4..16, so a source range of 30 becomes 16.
        if (lit && src.TryGetComponent<Light>(out Light light) && light.type == LightType.Point && !hasLight)
        {
            Light copy = dst.gameObject.AddComponent<Light>();
            copy.type = LightType.Point;
            copy.color = light.color;
            copy.intensity = Mathf.Max(1, light.intensity);
            copy.range = Mathf.Clamp(light.range, 4, 16);
            hasLight = true;
        }

        foreach (Transform child in src)
        {
            // Skipping a child here also skips its whole subtree.
            if (!child.gameObject.activeSelf || child.GetComponent<Character>() || child.GetComponent<CreatureSpawner>() || child.GetComponent<Pickable>())
            {
                continue;
            }
            string name = child.name;
            if (name.StartsWith("Pathfinding_blocker", StringComparison.OrdinalIgnoreCase) || name.Equals("terrain", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("flatten", StringComparison.OrdinalIgnoreCase) || name.StartsWith("Spawner_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Music_", StringComparison.OrdinalIgnoreCase) || name == "ForceField" || name == "PlayerBase" || name == "loot")
            {
                continue;
            }
            // The copy keeps the source name, which the later Find calls by name depend on.
            CopyNode(child, Child(dst, name), false);
        }
    }

    /// <summary>
    /// Adds the source snaps, the eight bounds corners and the bottom and top centres. Distinct
    /// removes exactly equal points; a model with zero height collapses these 10 bounds points to
    /// 5.
    /// </summary>
    private void AddSnaps()
    {
        List<Vector3> points = [.. sourceSnaps];
        foreach (float x in new[] { bounds.min.x, bounds.max.x })
        {
            foreach (float z in new[] { bounds.min.z, bounds.max.z })
            {
                points.Add(new Vector3(x, bounds.min.y, z));
                points.Add(new Vector3(x, bounds.max.y, z));
            }
        }
        points.Add(new Vector3(bounds.center.x, bounds.min.y, bounds.center.z));
        points.Add(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));
        foreach (Vector3 point in points.Distinct())
        {
            Transform snap = Child(root.transform, "_snappoint");
            snap.localPosition = point;
            snap.gameObject.tag = "snappoint";
        }
    }

    private void AddFunction(Piece piece)
    {
        if (Has(Piece.UsageTagFlags.Storage))
        {
            // Barrel and keg ids get the barrel chest; all other ids get the wooden chest.
            string prefabName = design.Id.Contains("barrel") || design.Id.EndsWith("_keg", StringComparison.Ordinal) ? "piece_chest_barrel" : "piece_chest_wood";
            FixtureBuilder.Storage(root, prefabName, piece.m_name);
        }
        if (Has(Piece.UsageTagFlags.Door))
        {
            root.AddComponent<ReplicaDoor>().Configure(visual, design.Id);
        }
        // Forge-tagged pieces and the map table get no station behaviour.
        if (Has(Piece.UsageTagFlags.Workstation) && !Has(Piece.UsageTagFlags.Forge) && design.Id != "hildir_maptable")
        {
            AddWorkstation(piece);
        }
        if (design.Id == "piece_maypole")
        {
            piece.m_comfortGroup = Piece.ComfortGroup.Maypole;
            piece.m_comfort = 1;
        }
    }

    /// <summary>
    /// Copies station behaviour from a native prefab. "prop_preptable" becomes "preptable" and then
    /// "piece_preptable". A missing prefab throws, and Create then destroys the root.
    /// </summary>
    private void AddWorkstation(Piece piece)
    {
        string prefabName = design.Id == "gobvill_crafting" ? "piece_workbench"
            : design.Source.StartsWith("prop_", StringComparison.OrdinalIgnoreCase) ? design.Source[5..]
            : "piece_cauldron";
        if (prefabName == "preptable")
        {
            prefabName = "piece_preptable";
        }
        GameObject native = Catalogue.Named(prefabName);
        if (!native)
        {
            throw new InvalidDataException("Missing workstation " + prefabName);
        }
        // Extension prefabs only copy their extension fields and mark the piece as an upgrade. The
        // native piece name is also recorded on the design, and no CraftingStation is added.
        if (native.TryGetComponent(out StationExtension natualExtension))
        {
            design.NativeExtensionName = native.GetComponent<Piece>().m_name;
            StationExtension extension = root.AddComponent<StationExtension>();
            extension.m_craftingStation = natualExtension.m_craftingStation;
            extension.m_maxStationDistance = natualExtension.m_maxStationDistance;
            extension.m_connectionPrefab = natualExtension.m_connectionPrefab;
            extension.m_connectionOffset = natualExtension.m_connectionOffset;
            extension.m_stack = natualExtension.m_stack;
            piece.m_isUpgrade = true;
            return;
        }

        // A prefab with neither component adds nothing.
        if (!native.TryGetComponent(out CraftingStation sourceStation))
        {
            return;
        }

        CraftingStation station = root.AddComponent<CraftingStation>();
        station.m_name = sourceStation.m_name;
        station.m_icon = sourceStation.m_icon;
        station.m_roofCheckPoint = Child(root.transform, "Roof check");
        // The point sits at the model height, capped at 1: a height of 0.6 gives 0.6, and a height
        // of 2.5 gives 1.
        station.m_roofCheckPoint.localPosition = Vector3.up * Mathf.Min(bounds.size.y, 1f);
        station.m_connectionPoint = station.m_roofCheckPoint;
        station.m_craftRequireRoof = sourceStation.m_craftRequireRoof;
        station.m_craftRequireFire = sourceStation.m_craftRequireFire;
        station.m_useAnimation = sourceStation.m_useAnimation;
        station.m_canRepair = sourceStation.m_canRepair;
        station.m_craftingSkill = sourceStation.m_craftingSkill;
        station.m_showBasicRecipies = sourceStation.m_showBasicRecipies;
        station.m_rangeBuild = sourceStation.m_rangeBuild;
        station.m_extraRangePerLevel = sourceStation.m_extraRangePerLevel;
        station.m_hasCraftTab = sourceStation.m_hasCraftTab;
        station.m_upgrader = sourceStation.m_upgrader;
    }
}

public sealed class HammerPick : MonoBehaviour
{
    /// <summary>
    /// Both places that add HammerPick add a BoxCollider first, so GetComponent finds the pick
    /// collider to disable when m_forceDisableInit is set.
    /// </summary>
    private void Awake()
    {
        if (ZNetView.m_forceDisableInit)
        {
            GetComponent<Collider>().enabled = false;
        }
    }
}

public sealed class ReplicaDoor : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>
    /// Serialized, so the values Configure sets on the template carry over into instantiated
    /// copies.
    /// </summary>
    [SerializeField] internal Transform Panel, SecondPanel;
    /// <summary>
    /// Slot 0 uses the base key and RPC names and is not gated by FunctionalProps.
    /// </summary>
    [SerializeField] internal int Slot;
    private ZNetView view;
    private string key;
    private string rpc;
    private Quaternion closedRotation, secondClosed;

    /// <summary>
    /// Runs once on the template and picks one or two leaves to swing.
    /// </summary>
    internal void Configure(Transform visual, string id)
    {
        Transform[] Source(IEnumerable<Transform> parts)
            => [.. parts.Where(t => t && t != transform)];
        // Returns null when no parts exist; Awake then falls back to Visual. The hinge sits at the
        // left or right edge, at the bottom, at centre depth, so turning about its Y axis swings
        // the leaf around that edge.
        Transform Hinge(IEnumerable<Transform> parts, bool right)
        {
            Transform[] source = [.. Source(parts)];
            if (source.Length == 0)
            {
                return null;
            }
            Transform hinge = FixtureBuilder.Child(visual, right ? "Right hinge" : "Left hinge");
            foreach (Transform part in source)
            {
                part.SetParent(hinge, true);
            }

            // Measure the parts under the hinge, move the hinge to their edge, then rebind them.
            Bounds bound = FixtureBuilder.ModelBounds(hinge);
            foreach (Transform part in source)
            {
                // The parts are detached first so that moving the hinge does not drag them with
                // it; world positions are kept.
                part.SetParent(visual, true);
            }
            hinge.localPosition = new(right ? bound.max.x : bound.min.x, bound.min.y, bound.center.z);
            foreach (Transform part in source)
            {
                part.SetParent(hinge, true);
            }
            return hinge;
        }
        Transform target = visual.Find("door") ?? visual.Find("secretdoor");
        if (id == "ashlands_fortress_gate_door")
        {
            // Each plank moves together with its collider.
            Panel = Hinge([visual.Find("new/high"), visual.Find("collider")], false);
            SecondPanel = Hinge([visual.Find("new/high (1)"), visual.Find("collider (1)")], true);
        }
        else if (visual.Find("slidingdoor/left") || visual.Find("door_L"))
        {
            Panel = Hinge([visual.Find("slidingdoor/left") ?? visual.Find("door_L")], false);
            SecondPanel = Hinge([visual.Find("slidingdoor/right") ?? visual.Find("door_R")], true);
        }
        else if (target)
        {
            Panel = target;
        }
        else
        {
            // The fallback takes every direct child of Visual that is not tagged as a snap point.
            Transform[] leaves = [.. visual.Cast<Transform>().Where(t => !t.CompareTag("snappoint"))];
            Panel = Hinge(leaves, false);
        }
    }

    /// <summary>
    /// Saves the closed rotations as the baseline that Update turns away from, then registers the
    /// RPC.
    /// </summary>
    private void Awake()
    {
        if (!Panel)
        {
            Panel = transform.Find("Visual");
        }
        if (!Panel)
        {
            return;
        }
        closedRotation = Panel.localRotation;
        if (SecondPanel)
        {
            secondClosed = SecondPanel.localRotation;
        }
        view = GetComponentInParent<ZNetView>();
        // With Slot 2, the key is "zfwc_open_2" and the RPC is "WorldcraftDoor2".
        key = Slot == 0 ? "zfwc_open" : "zfwc_open_" + Slot;
        rpc = Slot == 0 ? "WorldcraftDoor" : "WorldcraftDoor" + Slot;
        if (view && view.IsValid())
        {
            view.Register<bool>(rpc, (_, open) =>
            {
                // Only the owner writes the state, and gated slots need FunctionalProps.
                if (view.IsOwner() && (Slot == 0 || WorldcraftPlugin.FunctionalProps.Value))
                {
                    view.GetZDO().Set(key, open);
                }
            });
        }
    }

    /// <summary>
    /// Reads as closed while the view is missing or invalid.
    /// </summary>
    private bool Open => view && view.IsValid() && view.GetZDO().GetBool(key);

    private void Update()
    {
        if (!view || !view.IsValid() || !Panel)
        {
            return;
        }
        // The target is 92 degrees at 220 degrees per second, so a full swing takes about 0.42 s;
        // the second leaf turns the opposite way.
        float angle = Open ? 92 : 0;
        Panel.localRotation = Quaternion.RotateTowards(Panel.localRotation, closedRotation * Quaternion.Euler(0, angle, 0), Time.deltaTime * 220);
        if (SecondPanel)
        {
            SecondPanel.localRotation = Quaternion.RotateTowards(SecondPanel.localRotation, secondClosed * Quaternion.Euler(0, -angle, 0), Time.deltaTime * 220);
        }
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Refuses holds, invalid views, gated slots and callers who fail the private area access
        // check. Otherwise it asks the owner to flip the state.
        if (hold || !view || !view.IsValid() || (Slot != 0 && !WorldcraftPlugin.FunctionalProps.Value) || !PrivateArea.CheckAccess(transform.position, 0, true, false))
        {
            return false;
        }
        view.InvokeRPC(rpc, !Open);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => Localization.instance.Localize(GetComponentInParent<Piece>().m_name);
    public float GetHoverOffset() => 0;
    /// <summary>
    /// The prompt offers close while the door is open, and open otherwise.
    /// </summary>
    public string GetHoverText() => GetHoverName() + "\n" + Localization.instance.Localize(Open ? "[$KEY_Use] $piece_door_close" : "[$KEY_Use] $piece_door_open");
}
