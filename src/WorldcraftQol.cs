/*
 * Turns a copy of a boss stone into a memorial trophy stand. Build copies the stone's item stand,
 * glow effect and activation effects onto a new object, using a map from original transforms to
 * their copies. At runtime the display polls the stand and, when a trophy is attached or removed,
 * plays staged effects and fades the stone's emission. A transpiler stops these stands from adding
 * to the bosses-killed stat.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Ellavex.Worldcraft;

public sealed class MemorialDisplay : MonoBehaviour
{
    [SerializeField] internal ItemStand Stand;
    [SerializeField] internal Transform Hook;
    [SerializeField] internal MeshRenderer Stone;
    [SerializeField] internal GameObject Glow;
    [SerializeField] internal int MaterialIndex;
    [SerializeField] internal Color LitColor;
    [SerializeField] private EffectList first, second, last;
    private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
    private MaterialPropertyBlock properties;
    private bool occupied;
    private Coroutine transition;

    /// <summary>
    /// Copies must map every native transform used here, including the stand's attach and drop
    /// points, its own transform, the mesh transform and the effect's parent. Otherwise the
    /// dictionary lookups throw.
    /// </summary>
    internal static void Build(GameObject root, Transform visual, Dictionary<Transform, Transform> copies, BossStone source, Piece piece)
    {
        ItemStand native = source.m_itemStand;
        ItemStand stand = root.AddComponent<ItemStand>();
        stand.m_name = piece.m_name;
        stand.m_attachOther = copies[native.m_attachOther];
        stand.m_dropSpawnPoint = copies[native.m_dropSpawnPoint];
        // A new list, so later edits to the memorial's supported items leave the boss stone's list
        // untouched.
        stand.m_supportedItems = new List<ItemDrop>(native.m_supportedItems);
        stand.m_autoAttach = true;
        stand.m_canBeRemoved = true;
        stand.m_orientationType = native.m_orientationType;
        stand.m_hoverOffset = native.m_hoverOffset;
        stand.m_effects = native.m_effects;
        FixtureBuilder.Route(visual, stand, true);
        MemorialDisplay display = root.AddComponent<MemorialDisplay>();
        display.Stand = stand;
        display.Hook = copies[native.transform];
        display.Stone = copies[source.m_mesh.transform].GetComponent<MeshRenderer>();
        display.MaterialIndex = source.m_emissiveMaterialIndex;
        display.LitColor = source.m_activeEmissiveColor;
        display.Glow = UnityEngine.Object.Instantiate(source.m_activeEffect, copies[source.m_activeEffect.transform.parent], false);
        // The glow starts hidden; Start turns it on when a trophy is already attached.
        display.Glow.SetActive(false);
        display.first = source.m_activateStep1;
        display.second = source.m_activateStep2;
        display.last = source.m_activateStep3;
    }

    private void Start()
    {
        // With no graphics device, nothing is set up and no polling starts.
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        // The property block exists only when the stone's material has an emission color. Without
        // it, SetEmission does nothing.
        if (Stone.sharedMaterials[MaterialIndex].HasProperty(Emission)) properties = new MaterialPropertyBlock();
        ZNetView view = GetComponent<ZNetView>();
        occupied = view && view.IsValid() && Stand.HaveAttachment();
        Glow.SetActive(occupied);
        // The starting state is shown at once, with no staged effects.
        SetEmission(occupied ? LitColor : Color.black);
        // Polls four times a second, and only for networked instances.
        if (view && view.IsValid()) InvokeRepeating(nameof(CheckTrophy), .25f, .25f);
    }

    private void CheckTrophy()
    {
        bool attached = Stand.HaveAttachment();
        if (occupied == attached) return;
        occupied = attached;
        // A new change stops any running transition so two fades never overlap.
        if (transition is not null) StopCoroutine(transition);
        transition = StartCoroutine(ShowTrophy(attached));
    }

    private System.Collections.IEnumerator ShowTrophy(bool attached)
    {
        if (attached)
        {
            // When a trophy is attached, the three effects fire at 1, 5 and 11 seconds. Removal
            // skips them and goes straight to the fade.
            yield return new WaitForSeconds(1);
            first.Create(Hook.position, transform.rotation, null);
            yield return new WaitForSeconds(4);
            second.Create(transform.position, transform.rotation, null);
            yield return new WaitForSeconds(6);
            last.Create(transform.position, transform.rotation, null);
        }
        Glow.SetActive(attached);
        if (properties is not null)
        {
            // The fade starts from the current block color and lasts about one second, because t
            // grows by frame time. The final call sets the exact end color.
            Color start = properties.GetColor(Emission), end = attached ? LitColor : Color.black;
            for (float t = 0; t < 1; t += Time.deltaTime)
            {
                SetEmission(Color.Lerp(start, end, t));
                yield return null;
            }
            SetEmission(end);
        }
        transition = null;
    }
    private void SetEmission(Color color)
    {
        if (properties is null) return;
        // The renderer's existing block is read first so other properties on that material slot
        // are kept.
        Stone.GetPropertyBlock(properties, MaterialIndex);
        properties.SetColor(Emission, color);
        Stone.SetPropertyBlock(properties, MaterialIndex);
    }
}

[HarmonyPatch(typeof(ItemStand), nameof(ItemStand.UpdateAttach))]
internal static class MemorialStandProgress
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        System.Reflection.MethodInfo increment = AccessTools.Method(typeof(Game), nameof(Game.IncrementPlayerStat));
        System.Reflection.MethodInfo record = AccessTools.Method(typeof(MemorialStandProgress), nameof(Record));
        foreach (CodeInstruction instruction in instructions)
        {
            // Each call to IncrementPlayerStat is replaced. Its arguments stay on the stack, the
            // stand is pushed as a fifth argument, and Record is called instead.
            if (!instruction.Calls(increment)) { yield return instruction; continue; }
            instruction.opcode = OpCodes.Ldarg_0;
            instruction.operand = null;
            yield return instruction;
            yield return new CodeInstruction(OpCodes.Call, record);
        }
    }

    private static void Record(Game game, PlayerStatType stat, float amount, bool cheated, ItemStand stand)
    {
        // The bosses-killed stat is skipped only for memorial stands; every other stat and stand
        // is counted as usual.
        if (stat != PlayerStatType.BossesKilled || !stand.TryGetComponent(out MemorialDisplay _))
            game.IncrementPlayerStat(stat, amount, cheated);
    }
}
