/*
 * Builds a trophy stand that copies a boss stone's item stand and lights up while a trophy is
 * mounted, and keeps such stands out of the item stand use statistic. Build fills the fields from
 * the source BossStone, using a map from each source transform to its copy, so it must run before
 * Start reads them. Start sets the initial glow and emission from the current attachment, then
 * polls every quarter second. When the state changes, the ShowTrophy coroutine restarts: on
 * mounting it plays three effects, then fades the stone's emission. A transpiler sends
 * UpdateAttach's stat call through Record.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using SoftReferenceableAssets;
using UnityEngine;

namespace Ellavex.Worldcraft;

/// <summary>Trophy display copied from a boss stone that glows while a trophy is mounted.</summary>
public sealed class MemorialDisplay : MonoBehaviour
{
    /// <summary>
    /// Shader property id looked up once and shared by all instances.
    /// </summary>
    static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    [SerializeField] internal ItemStand Stand = null!;
    [SerializeField] internal Transform Hook = null!;
    [SerializeField] internal MeshRenderer Stone = null!;
    [SerializeField] internal GameObject Glow = null!;
    [SerializeField] internal int MaterialIndex;
    [SerializeField] internal Color LitColor;
    /// <summary>
    /// Played in order 1, 5 and 11 seconds after a trophy is mounted (waits of 1, 4 and 6 seconds).
    /// </summary>
    [SerializeField] EffectList first = null!, second = null!, last = null!;
    MaterialPropertyBlock? properties;
    /// <summary>
    /// Last attachment state seen by the poll, so only a change starts a transition.
    /// </summary>
    bool occupied;
    Coroutine? transition;
    internal static void Build(GameObject root, Transform visual, Dictionary<Transform, Transform> copies,
        BossStone source, Piece piece)
    {
        // Copy the source stand's settings and allow removal.
        ItemStand stand = source.m_itemStand, copy = root.AddComponent<ItemStand>();
        copy.m_name = piece.m_name;
        // The copies map must contain every source transform looked up here, or the indexer throws
        // KeyNotFoundException.
        copy.m_attachOther = copies[stand.m_attachOther];
        copy.m_dropSpawnPoint = copies[stand.m_dropSpawnPoint];
        copy.m_supportedItems = [..stand.m_supportedItems];
        copy.m_autoAttach = true;
        copy.m_canBeRemoved = true;
        copy.m_orientationType = stand.m_orientationType;
        copy.m_hoverOffset = stand.m_hoverOffset;
        copy.m_effects = stand.m_effects;
        FixtureBuilder.Route(visual, copy, true);
        MemorialDisplay display = root.AddComponent<MemorialDisplay>();
        display.Stand = copy;
        display.Hook = copies[stand.transform];
        display.Stone = copies[source.m_mesh.transform].GetComponent<MeshRenderer>();
        display.MaterialIndex = source.m_emissiveMaterialIndex;
        display.LitColor = source.m_activeEmissiveColor;
        // The glow is placed under the copy of the source effect's parent, keeping its local pose,
        // and stays hidden until a trophy is mounted.
        display.Glow = Instantiate(source.m_activeEffect, copies[source.m_activeEffect.transform.parent], false);
        display.Glow.SetActive(false);
        display.first = source.m_activateStep1;
        display.second = source.m_activateStep2;
        display.last = source.m_activateStep3;
    }
    /// <summary>Initializes glow and emission from the current attachment.</summary>
    void Start()
    {
        // With no graphics device, Start returns early, so no glow, emission or polling is set up.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            return;
        }
        // Use a per-instance block: copies share the source renderer material.
        if (Stone.sharedMaterials[MaterialIndex].HasProperty(Emission))
        {
            // If the material lacks the emission property, properties stays null and SetEmission
            // does nothing.
            properties = new MaterialPropertyBlock();
        }
        ZNetView? netView = GetComponent<ZNetView>();
        // Without a valid network view the stand counts as empty and polling is not started.
        occupied = netView && netView.IsValid() && Stand.HaveAttachment();
        Glow.SetActive(occupied);
        SetEmission(occupied ? LitColor : Color.black);
        if (netView && netView.IsValid())
        {
            InvokeRepeating(nameof(CheckTrophy), .25F, .25F);
        }
    }
    void CheckTrophy()
    {
        bool attached = Stand.HaveAttachment();
        if (occupied == attached)
        {
            return;
        }
        occupied = attached;
        // Stopping the running transition lets the newest state win; for example, removing a
        // trophy during the 11-second sequence cancels the remaining effects.
        if (transition is not null)
        {
            StopCoroutine(transition);
        }
        transition = StartCoroutine(ShowTrophy(attached));
    }
    System.Collections.IEnumerator ShowTrophy(bool attached)
    {
        if (attached)
        {
            yield return new WaitForSeconds(1F);
            first.Create(Hook.position, transform.rotation);
            yield return new WaitForSeconds(4F);
            second.Create(transform.position, transform.rotation);
            yield return new WaitForSeconds(6F);
            last.Create(transform.position, transform.rotation);
        }
        Glow.SetActive(attached);
        if (properties is not null)
        {
            Color start = properties.GetColor(Emission), end = attached ? LitColor : Color.black;
            // The fade lasts about one second as t grows by frame time, then the end color is set
            // exactly.
            for (float t = 0F; t < 1F; t += Time.deltaTime)
            {
                SetEmission(Color.Lerp(start, end, t));
                yield return null;
            }
            SetEmission(end);
        }
        transition = null;
    }
    void SetEmission(Color color)
    {
        if (properties is null)
        {
            return;
        }
        // Reading the block first keeps other values already set for this material slot.
        Stone.GetPropertyBlock(properties, MaterialIndex);
        properties.SetColor(Emission, color);
        Stone.SetPropertyBlock(properties, MaterialIndex);
    }
}

/// <summary>Skips the item stand use stat when a memorial display mounts an item.</summary>
[HarmonyPatch(typeof(ItemStand), "UpdateAttach")]
static class MemorialStandProgress
{
    static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
    {
        var increment = HarmonyLib.AccessTools.Method(typeof(Game), nameof(Game.IncrementPlayerStat));
        var record = HarmonyLib.AccessTools.Method(typeof(MemorialStandProgress), nameof(Record));
        foreach (var instruction in instructions)
        {
            if (!instruction.Calls(increment))
            {
                yield return instruction;
                continue;
            }
            // Stats, amount, and cheated are already on the stack; insert the stand.
            instruction.opcode = System.Reflection.Emit.OpCodes.Ldarg_0;
            instruction.operand = null;
            yield return instruction;
            yield return new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call, record);
        }
    }
    static void Record(Game game, PlayerStatType stat, float amount, bool cheated, ItemStand stand)
    {
        // Only ItemStandUses from a stand with a MemorialDisplay is dropped; every other call is
        // passed on unchanged.
        if (stat != PlayerStatType.ItemStandUses || !stand.TryGetComponent(out MemorialDisplay _))
        {
            game.IncrementPlayerStat(stat, amount, cheated);
        }
    }
}
