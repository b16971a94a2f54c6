/*
 * Builds a placeable template from a world object's hierarchy. Create makes an empty root under
 * WorldcraftPlugin.Templates, and Build recursively copies the source's visible meshes, colliders
 * and one point light into a "Visual" child. While copying it gathers root-space bounds and source
 * snap points, then may shift the model onto a ground anchor and adds fallback colliders and
 * hammer targets. Last it attaches networking, Piece, durability, snap points, storage, door,
 * workstation and fixtures. The flags and bounds set during the copy are read by every later step,
 * so the copy must run first; any failure destroys the root and rethrows.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft;

/// <summary>
/// Source model and generated node references now belong to the template and must not be shared
/// with instances. A replacement does not carry cross-prefab script references.
/// </summary>
internal sealed class Replica
{
    private readonly GameObject root;
    private readonly Design design;
    /// <summary>
    /// Resolved once per instance and given to the root; the Child helper then passes it on to
    /// every node created under the root.
    /// </summary>
    private readonly int layer = LayerMask.NameToLayer("piece");
    private readonly HashSet<Renderer> lowerLods = new();
    /// <summary>
    /// Source "snappoint" positions in root space; shifted together with the model when it is
    /// re-anchored and later merged into the generated snap points.
    /// </summary>
    private readonly List<Vector3> sourceSnaps = new();
    /// <summary>
    /// Maps each copied source transform to its duplicate; filled by CopyNode and passed to
    /// FixtureBuilder.Install.
    /// </summary>
    private readonly Dictionary<Transform, Transform> copies = new();
    /// <summary>
    /// Root-space box around every copied mesh corner; only valid once hasMesh is true, because the
    /// first corner seeds it.
    /// </summary>
    private Bounds bounds;
    /// <summary>
    /// solid and hasPlacementVolume are set by copied colliders, and hasLight by a copied point
    /// light; each is read later in Build.
    /// </summary>
    private bool hasMesh, solid, hasLight, hasPlacementVolume;
    private readonly bool lit;
    private readonly Transform visual;

    private Replica(Design design)
    {
        this.design = design;
        root = new(design.PrefabName);
        root.transform.SetParent(WorldcraftPlugin.Templates, false);
        root.layer = layer;
        visual = Child(root.transform, "Visual");
        // An id containing "unlit" opts out even when the Lit tag is present.
        lit = Has(Piece.UsageTagFlags.Lit) && !design.Id.Contains("unlit");
    }

    internal static GameObject Create(Design d, GameObject source, Piece.Requirement[] requirements, CraftingStation station)
    {
        Replica replica = new(d);
        // A failed build destroys the half-built root so no partial template stays under
        // Templates, then the exception is rethrown.
        try { replica.Build(source, requirements, station); return replica.root; }
        catch { Object.Destroy(replica.root); throw; }
    }

    private void Build(GameObject source, Piece.Requirement[] requirements, CraftingStation station)
    {
        // Collects renderers that appear only in LOD levels after the first, so CopyNode copies
        // just the highest-detail mesh. A renderer shared with LOD 0 is kept, and groups with a
        // single level are ignored.
        foreach (LODGroup group in source.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] lods = group.GetLODs();
            if (lods.Length < 2) continue;
            HashSet<Renderer> highest = new(lods[0].renderers);
            foreach (Renderer candidate in lods.Skip(1).SelectMany(l => l.renderers))
            {
                if (candidate && !highest.Contains(candidate)) lowerLods.Add(candidate);
            }
        }
        // top is true, so Visual keeps its own placement and takes only the source root's scale.
        CopyNode(source.transform, visual, true);
        // Raised after the copy; Create catches it and destroys the root.
        if (!hasMesh) throw new System.IO.InvalidDataException("No visible mesh in the source model");
        // Model pivots vary wildly. Ground-mounted meshes must rest on their snap plane rather
        // than float around a buried origin. Use the visible-XZ centroid as plan origin.
        if (design.Id.StartsWith("hildir_camp_chest", System.StringComparison.Ordinal) ||
            design.Id.Contains("brazier") ||
            (!Has(Piece.UsageTagFlags.Building) && new Vector2(bounds.ClosestPoint(Vector3.zero).x, bounds.ClosestPoint(Vector3.zero).z).magnitude > 2f))
        {
            // The anchor is the bounds' XZ centre at its lowest Y. Non-building pieces are moved
            // when their footprint is over 2 units from the origin; bounds spanning (4..6, 0..2,
            // -1..1) give a closest point of (4,0,0), magnitude 4. Visual, bounds and source snaps
            // move together so they stay consistent.
            Vector3 anchor = new(bounds.center.x, bounds.min.y, bounds.center.z);
            visual.localPosition -= anchor;
            bounds.center -= anchor;
            for (int i = 0; i < sourceSnaps.Count; i++) sourceSnaps[i] -= anchor;
        }
        // With no usable collider copied, every visible mesh of at least 3 vertices gets a
        // non-convex collider. hasPlacementVolume is left unset, so clipping stays on.
        if (!solid)
        {
            foreach (MeshFilter mf in visual.GetComponentsInChildren<MeshFilter>(true))
                if (mf.sharedMesh && mf.sharedMesh.vertexCount >= 3)
                    AddMeshCollision(mf.gameObject, mf.sharedMesh, false);
        }
            // A hammer target is added for small pieces (under 2 high and under 0.42 across),
            // pieces with a diagonal under 1.15, or pieces still lacking an enabled solid
            // collider.
            if ((bounds.size.y < 2f && Mathf.Max(bounds.size.x, bounds.size.z) < 0.42f) ||
                (bounds.size.magnitude < 1.15f || !visual.GetComponentsInChildren<Collider>(true).Any(c => c.enabled && !c.isTrigger)))
            {
                // It is created under the root so the root-space bounds apply directly; SetParent
                // with true then keeps that pose while moving it under Visual.
                BoxCollider pick = Child(root.transform, "Hammer target").gameObject.AddComponent<BoxCollider>();
                // Never smaller than 0.32 × 0.2 × 0.32, so flat or thin models stay hittable.
                pick.center = bounds.center; pick.size = Vector3.Max(bounds.size, new Vector3(.32f, .2f, .32f));
                pick.gameObject.layer = LayerMask.NameToLayer("piece_nonsolid");
                pick.gameObject.AddComponent<HammerPick>();
                pick.transform.SetParent(visual, true);
            }
        AddHammerSurfaces();
        if (lit && !hasLight)
        {
            // Only when no point light was copied; it sits at the root-space bounds centre, one
            // fifth of the height below the top.
            Light light = Child(visual, "Light").gameObject.AddComponent<Light>(); light.transform.position = root.transform.TransformPoint(new(bounds.center.x, bounds.max.y - bounds.size.y * .2f, bounds.center.z));
            // Colour comes from the id: blue, green, otherwise a warm orange.
            light.type = LightType.Point; light.color = design.Id.Contains("blue") ? new(.42f, .68f, 1f) : design.Id.Contains("green") ? new(.48f, 1f, .48f) : new(1f, .65f, .32f); light.range = 9; light.intensity = 1.6f;
        }
        root.AddComponent<ZNetView>().m_persistent = true;
        Piece piece = root.AddComponent<Piece>();
        piece.m_name = "$" + design.Token; piece.m_description = "$wc_family_" + design.Family;
        piece.m_resources = requirements;
        // The crafting station is required only when the RequireStation setting is on.
        piece.m_craftingStation = WorldcraftPlugin.RequireStation.Value ? station : null;
        piece.m_usage = design.Tags;
        // First match wins: Utility, then Building (stonecutter or workbench by the design's
        // station), then Crafting, else Furniture.
        piece.m_category = Has(Piece.UsageTagFlags.Utility) ? Piece.PieceCategory.Misc :
            Has(Piece.UsageTagFlags.Building) ? design.Station == "piece_stonecutter" ? Piece.PieceCategory.BuildingStonecutter : Piece.PieceCategory.BuildingWorkbench :
            Has(Piece.UsageTagFlags.Crafting) ? Piece.PieceCategory.Crafting : Piece.PieceCategory.Furniture;
        piece.m_clipGround = true; piece.m_canBeRemoved = true;
        // Clipping stays on unless a primitive or convex mesh collider was copied.
        piece.m_clipEverything = !hasPlacementVolume; piece.m_allowedInDungeons = true; piece.m_allowedInDeepSnow = true;
        // Ceiling of the half-diagonal, capped at 32; extents (1,1,1) have magnitude 1.73 and give
        // 2.
        piece.m_extraPlacementDistance = Mathf.Clamp(Mathf.CeilToInt(bounds.extents.magnitude), 0, 32);
        Piece sourcePiece = source.GetComponent<Piece>();
        // Without a source icon, the first requirement's item icon is used, so requirements then
        // needs a first entry with an item.
        piece.m_icon = sourcePiece && sourcePiece.m_icon ? sourcePiece.m_icon : requirements[0].m_resItem.m_itemData.GetIcon();
        WearNTear.MaterialType material = Material();
        // Effects are borrowed from the wood wall for Wood and HardWood and from the stone wall
        // otherwise. If the catalogue lacks the prefab, no effects are copied.
        Piece wall = Catalogue.Named(material is WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood ? "wood_wall" : "stone_wall_2x1")?.GetComponent<Piece>(); if (wall) piece.m_placeEffect = wall.m_placeEffect;
        WearNTear health = root.AddComponent<WearNTear>();
        health.m_materialType = material;
        // Only plain Wood gets 400; every other material, HardWood included, gets 900.
        health.m_health = material == WearNTear.MaterialType.Wood ? 400 : 900;
        health.m_noSupportWear = true;
        // Roof wear applies only to wood building pieces that are not roofs.
        health.m_noRoofWear = !Has(Piece.UsageTagFlags.Building) || Has(Piece.UsageTagFlags.Roof) || material != WearNTear.MaterialType.Wood;
        health.m_burnable = material is WearNTear.MaterialType.Wood or WearNTear.MaterialType.HardWood;
        if (wall && wall.TryGetComponent(out WearNTear wallHealth))
        {
            health.m_hitEffect = wallHealth.m_hitEffect;
            health.m_destroyedEffect = wallHealth.m_destroyedEffect;
        }
        if (Has(Piece.UsageTagFlags.Roof))
        {
            // Covers every collider under Visual, including any hammer target reparented there.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.gameObject.tag = "roof";
        }
        // Snap points are generated after re-anchoring so they use the final bounds;
        // FixtureBuilder.Install runs last with the source-to-copy map.
        AddSnaps(); AddFunction(piece);
            FixtureBuilder.Install(root, source, visual, copies, design, piece);
    }

    private bool Has(Piece.UsageTagFlags tag) => (design.Tags & tag) != 0;

    /// <summary>
    /// Some meshes have only tiny or visible-only collision receding below. A hidden child pad
    /// gives every exchange a useful always-active hand-hammer target without making the piece
    /// behave as a separate control or leave two interaction prompts.
    /// </summary>
    private void AddHammerSurfaces()
    {
        // Adds a hidden non-solid box on a named child of Visual; point and size are in that
        // child's local space. A missing child is skipped without error.
        void Pad(string mesh, Vector3 point, Vector3 size)
        {
            Transform t = visual.Find(mesh);
            if (!t) return;
            GameObject surface = Child(t, "Hammer surface").gameObject;
            surface.layer = LayerMask.NameToLayer("piece_nonsolid");
            BoxCollider col = surface.AddComponent<BoxCollider>();
            col.center = point; col.size = size;
            surface.AddComponent<HammerPick>();
        }
        // Fixed pads for two specific ids: three stair treads, and three spots on the high wall.
        if (design.Id == "morkhalla_rug_stair")
        {
            foreach (Vector3 step in new[] { new Vector3(0, -.35f, -1.18f), new Vector3(0, .27f, -.18f), new Vector3(0, .89f, .82f) })
                Pad("high", step, new Vector3(2.7f, .12f, .49f));
        }
        else if (design.Id == "caverock_curvedwallbig_extra")
        {
            foreach (Vector3 candidate in new[] { new Vector3(-2.47f, 8.63f, .02f), new Vector3(1.35f, 11.09f, .02f), new Vector3(-5.43f, 5.15f, .02f) })
                Pad("default", candidate, new Vector3(.68f, .68f, .26f));
        }
    }

    /// <summary>
    /// Chooses the material from the first cost entry, so design.Cost must not be empty; any other
    /// key falls back to Wood.
    /// </summary>
    private WearNTear.MaterialType Material() => design.Cost[0].Key switch
    {
        "Grausten" => WearNTear.MaterialType.Ashstone,
        "BlackMarble" => WearNTear.MaterialType.Marble,
        "Stone" or "Flint" => WearNTear.MaterialType.Stone,
        "Iron" or "Copper" => WearNTear.MaterialType.Iron,
        "Frostwood" => WearNTear.MaterialType.Frostwood,
        "Blackwood" or "YggdrasilWood" => WearNTear.MaterialType.HardWood,
        _ => WearNTear.MaterialType.Wood
    };
    /// <summary>
    /// A new empty child that takes the parent's layer and sits at the parent's origin.
    /// </summary>
    private static Transform Child(Transform parent, string name)
    {
        GameObject go = new(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    private void AddMeshCollision(GameObject node, Mesh mesh, bool convex)
    {
        // Only for these ids and only when the mesh data is unreadable, a box from the mesh bounds
        // is used instead, with each axis at least 0.001.
        if (!mesh.isReadable && design.Id is "chest_hildir1" or "bogwitch_camp_fragrantsbundle" or
            "bogwitch_camp_hut_bzerkermushroom" or "bogwitch_camp_hut_garlic" or "bogwitch_camp_hut_piripiri" or
            "bogwitch_camp_hut_hastymead")
        {
            BoxCollider box = node.AddComponent<BoxCollider>();
            box.center = mesh.bounds.center;
            box.size = Vector3.Max(mesh.bounds.size, Vector3.one * 0.001f);
            return;
        }
        MeshCollider col = node.AddComponent<MeshCollider>();
        col.convex = convex;
        col.sharedMesh = mesh;
    }
    /// <summary>
    /// Copies one node and then recurses through its children; parents are placed before children,
    /// so dst.position is already final when read.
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
        // Snap positions are taken in root space from the placed copy.
        if (src.CompareTag("snappoint")) sourceSnaps.Add(root.transform.InverseTransformPoint(dst.position));
        // Copied only if the renderer is enabled, not a lower-LOD renderer, and has a mesh from
        // either a MeshFilter or a SkinnedMeshRenderer; both are drawn by a plain MeshRenderer.
        if (src.GetComponent<Renderer>() is { } r && r.enabled && !lowerLods.Contains(r) &&
            ((src.GetComponent<MeshFilter>()?.sharedMesh) ?? (r as SkinnedMeshRenderer)?.sharedMesh) is { } mesh)
        {
            dst.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer copy = dst.gameObject.AddComponent<MeshRenderer>();
            copy.sharedMaterials = r.sharedMaterials; copy.shadowCastingMode = r.shadowCastingMode; copy.receiveShadows = r.receiveShadows;
            Bounds b = mesh.bounds;
            // All eight mesh-bounds corners go through the node's transform into root space. The
            // first corner seeds the bounds, so the default box at the origin is never included.
            for (int ix = -1; ix <= 1; ix += 2) for (int iy = -1; iy <= 1; iy += 2) for (int iz = -1; iz <= 1; iz += 2)
                    {
                        Vector3 p = root.transform.InverseTransformPoint(dst.TransformPoint(b.center + Vector3.Scale(b.extents, new(ix, iy, iz))));
                        if (hasMesh) bounds.Encapsulate(p); else { bounds = new(p, Vector3.zero); hasMesh = true; }
                    }
        }
        // Only enabled, non-trigger box, mesh, sphere and capsule colliders are copied; other
        // kinds don't mark the piece solid.
        foreach (Collider collider in src.GetComponents<Collider>())
        {
            if (!collider.enabled || collider.isTrigger) continue;
            switch (collider)
            {
                case BoxCollider box:
                    BoxCollider c = dst.gameObject.AddComponent<BoxCollider>(); c.center = box.center; c.size = box.size; break;
                // The "bogwitch_hut" mesh colliders are always non-convex.
                case MeshCollider meshCollider when meshCollider.sharedMesh: AddMeshCollision(dst.gameObject, meshCollider.sharedMesh, meshCollider.convex && design.Id != "bogwitch_hut"); break;
                case SphereCollider sphere: SphereCollider s = dst.gameObject.AddComponent<SphereCollider>(); s.center = sphere.center; s.radius = sphere.radius; break;
                case CapsuleCollider cap: CapsuleCollider cp = dst.gameObject.AddComponent<CapsuleCollider>(); cp.center = cap.center; cp.radius = cap.radius; cp.height = cap.height; cp.direction = cap.direction; break;
                default: continue;
            }
            solid = true;
            hasPlacementVolume |= collider is not MeshCollider separate || (separate.convex && design.Id != "bogwitch_hut");
        }
        // Copies only the first point light found, with intensity at least 1 and range clamped to
        // 4–16.
        if (lit && src.TryGetComponent(out Light light) && light.type == LightType.Point && !hasLight)
        {
            Light copy = dst.gameObject.AddComponent<Light>();
            copy.type = LightType.Point; copy.color = light.color; copy.intensity = Mathf.Max(1f, light.intensity); copy.range = Mathf.Clamp(light.range, 4f, 16f);
            hasLight = true;
        }
        foreach (Transform child in src)
        {
            // Inactive children, creatures, spawners, pickables and the named world helpers are
            // left out together with their subtrees.
            if (!child.gameObject.activeSelf || child.GetComponent<Character>() || child.GetComponent<CreatureSpawner>() || child.GetComponent<Pickable>()) continue;
            string name = child.name;
            if (name.StartsWith("Pathfinding_blocker", System.StringComparison.OrdinalIgnoreCase) ||
                name.Equals("terrain", System.StringComparison.OrdinalIgnoreCase) || name.StartsWith("flatten", System.StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Spawner_", System.StringComparison.OrdinalIgnoreCase) || name.StartsWith("Music_", System.StringComparison.OrdinalIgnoreCase) ||
                name == "ForceField" || name == "PlayerBase" || name == "loot") continue;
            CopyNode(child, Child(dst, name), false);
        }
    }

    /// <summary>
    /// Snap points are the source snaps plus the eight bounds corners and the bottom and top
    /// centres. Bounds from (-1,0,-1) to (1,2,1) give (±1,0,±1), (±1,2,±1), (0,0,0) and (0,2,0);
    /// Distinct drops exact duplicates, such as a source snap on a corner.
    /// </summary>
    private void AddSnaps()
    {
        List<Vector3> points = new(sourceSnaps);
        foreach (float x in new[] { bounds.min.x, bounds.max.x })
            foreach (float z in new[] { bounds.min.z, bounds.max.z })
            { points.Add(new(x, bounds.min.y, z)); points.Add(new(x, bounds.max.y, z)); }
        points.Add(new(bounds.center.x, bounds.min.y, bounds.center.z));
        points.Add(new(bounds.center.x, bounds.max.y, bounds.center.z));
        foreach (Vector3 p in points.Distinct())
        {
            Transform snap = Child(root.transform, "_snappoint"); snap.localPosition = p; snap.gameObject.tag = "snappoint";
        }
    }
    private void AddFunction(Piece piece)
    {
        if (Has(Piece.UsageTagFlags.Storage))
        {
                // Barrels and kegs take their storage settings from the barrel chest, other
                // storage from the wood chest.
                string storageSource = design.Id.Contains("barrel") || design.Id.EndsWith("_keg", System.StringComparison.Ordinal) ? "piece_chest_barrel" : "piece_chest_wood";
                if (design.Id == "prop_chest_warderobe") storageSource = "piece_chest_warderobe";
                FixtureBuilder.Storage(root, storageSource, piece.m_name);
        }
            if (Has(Piece.UsageTagFlags.Door)) root.AddComponent<ReplicaDoor>().Configure(visual, design.Id);
        // Decorative crafting props and the map table get no station behaviour.
        if (Has(Piece.UsageTagFlags.Crafting) && !Has(Piece.UsageTagFlags.Decorative) && design.Id != "hildir_maptable") AddWorkstation(piece);
        if (design.Id == "piece_maypole")
        {
            piece.m_comfortGroup = Piece.ComfortGroup.Tent; piece.m_comfort = 1;
        }
    }

    private void AddWorkstation(Piece piece)
    {
        // A "prop_" source is stripped to the station name, so "prop_preptable" becomes
        // "preptable" and is renamed below; everything else falls back to the cauldron.
        string source = design.Id == "gobvill_crafting" ? "piece_workbench" : design.Source.StartsWith("prop_", System.StringComparison.OrdinalIgnoreCase) ? design.Source.Substring(5) : "piece_cauldron";
        if (source == "preptable") source = "piece_preptable";
        // A missing station aborts the build, and Create then destroys the root.
        GameObject station = Catalogue.Named(source) ?? throw new System.IO.InvalidDataException("Missing workstation " + source);
        // Extension stations are copied as an extension and marked as an upgrade, and the method
        // returns without adding a CraftingStation.
        if (station.TryGetComponent(out StationExtension extension))
        {
            design.NativeExtensionName = station.GetComponent<Piece>().m_name;
            StationExtension copy = root.AddComponent<StationExtension>();
            copy.m_craftingStation = extension.m_craftingStation; copy.m_maxStationDistance = extension.m_maxStationDistance;
            copy.m_connectionPrefab = extension.m_connectionPrefab; copy.m_connectionOffset = extension.m_connectionOffset;
            copy.m_stack = extension.m_stack;
            piece.m_isUpgrade = true; piece.m_spaceRequirement = station.GetComponent<Piece>().m_spaceRequirement;
            return;
        }
        if (!station.TryGetComponent(out CraftingStation sourceStation)) return;
        CraftingStation c = root.AddComponent<CraftingStation>();
        c.m_name = sourceStation.m_name; c.m_icon = sourceStation.m_icon;
        // The roof check sits at most 1 unit above the root origin and also serves as the
        // connection point.
        c.m_roofCheckPoint = Child(root.transform, "Roof check"); c.m_roofCheckPoint.localPosition = Vector3.up * Mathf.Min(bounds.size.y, 1f); c.m_connectionPoint = c.m_roofCheckPoint;
        c.m_craftRequireRoof = sourceStation.m_craftRequireRoof; c.m_craftRequireFire = sourceStation.m_craftRequireFire; c.m_useAnimation = sourceStation.m_useAnimation; c.m_canRepair = sourceStation.m_canRepair; c.m_craftingSkill = sourceStation.m_craftingSkill; c.m_showBasicRecipies = sourceStation.m_showBasicRecipies;
        c.m_rangeBuild = sourceStation.m_rangeBuild; c.m_extraRangePerLevel = sourceStation.m_extraRangePerLevel; c.m_hasCraftTab = sourceStation.m_hasCraftTab; c.m_upgrader = sourceStation.m_upgrader;
    }
}
