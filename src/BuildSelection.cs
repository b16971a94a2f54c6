/*
 * Runs multi-piece selection for the hammer inside the local player's placement update. The select
 * key toggles the aimed build in Pieces, the remove key submits the whole selection for removal,
 * and holding the move key arms a move. After the hold time a tinted copy follows the aim until
 * the continuation keys are released, and the offset is then submitted. Each update checks moving,
 * arming, a swallowed key release and then fresh presses, in that order; Cancel resets the move
 * state and Clear also empties the selection.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Ellavex.Worldcraft
{
    [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
    internal static class BuildSelection
    {
        /// <summary>
        /// Pieces that stop counting as builds are pruned each update.
        /// </summary>
        internal static readonly List<Piece> Pieces = new List<Piece>();
        private static GameObject preview;
        /// <summary>
        /// pivot is the point aimed at when the move was armed; delta is the offset from it to the
        /// current target.
        /// </summary>
        private static Vector3 pivot;
        private static Vector3 delta;
        private static bool moving;
        private static bool arming;
        private static bool validTarget;
        private static float holdStarted;
        /// <summary>
        /// Keys that must stay held for a started move to continue.
        /// </summary>
        private static KeyCode[] continuationKeys;
        /// <summary>
        /// After an action key press, input stays withheld from the game until that key is
        /// released, so the press doesn't also act as normal hammer input.
        /// </summary>
        private static bool swallowingRelease;
        private static KeyCode swallowedKey;
        /// <summary>
        /// Frame of the last handled cancel, so every caller in that frame gets true, not just the
        /// first.
        /// </summary>
        private static int cancelledFrame = -1;
        internal static bool Moving => moving;
        private static readonly int Mask = LayerMask.GetMask("piece", "piece_nonsolid", "terrain", "Default", "static_solid");
        private static Material tint;

        internal static void Clear()
        {
            Pieces.Clear();
            Cancel();
        }

        private static void Cancel()
        {
            if (preview)
                Object.Destroy(preview);
            preview = null;
            moving = false;
            arming = false;
            validTarget = false;
            delta = Vector3.zero;
        }

        internal static bool ConsumeCancellation()
        {
            if (cancelledFrame == Time.frameCount)
                return true;
            // With no move, arming or selection active, the key isn't consumed and keeps its usual
            // effect.
            if (!HammerMenu.IsHammer || Player.m_localPlayer.IsDead() || !WorldcraftPlugin.CancelKey.Value.IsDown() || (!moving && !arming && Pieces.Count == 0))
                return false;
            cancelledFrame = Time.frameCount;
            Clear();
            return true;
        }

        internal static bool Select(Piece piece)
        {
            // A selected piece is deselected, any other appended; refused while a submitted action
            // is pending.
            if (!HammerMenu.IsHammer || (!WorldcraftPlugin.MovePieces.Value && !WorldcraftPlugin.RemoveSelection.Value) || !BuildAssembly.IsBuild(piece) || SelectionActions.Pending)
                return false;
            if (!Pieces.Remove(piece))
                Pieces.Add(piece);
            return true;
        }

        private static bool Aim(Player player, out RaycastHit hit, bool ignoreSelection = false)
        {
            hit = default;
            if (!GameCamera.instance)
                return false;
            // Takes the nearest hit within 50, optionally skipping selected pieces so a move can
            // aim past them; the hit is kept even beyond place distance plus 1, but then the
            // result is false.
            foreach (RaycastHit nearby in Physics.RaycastAll(GameCamera.instance.transform.position, GameCamera.instance.transform.forward, 50f, Mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (ignoreSelection && Pieces.Contains(nearby.collider.GetComponentInParent<Piece>()))
                    continue;
                hit = nearby;
                return Vector3.Distance(player.transform.position, hit.point) <= player.m_maxPlaceDistance + 1f;
            }
            return false;
        }

        private static void Prefix(Player __instance, ref bool takeInput)
        {
            if (__instance != Player.m_localPlayer)
                return;
            if (!HammerMenu.IsHammer || __instance.IsDead() || __instance.IsTeleporting() || (!WorldcraftPlugin.MovePieces.Value && !WorldcraftPlugin.RemoveSelection.Value))
            {
                Clear();
                return;
            }
            // Checked before the input gate so cancelling works even when the game isn't passing
            // input.
            if (ConsumeCancellation())
            {
                takeInput = false;
                return;
            }
            if (!takeInput || Hud.InBuildUi())
            {
                // Losing input or opening the build menu ends a move but keeps the selection.
                Cancel();
                return;
            }
            Pieces.RemoveAll(p => !BuildAssembly.IsBuild(p));
            foreach (Piece selected in Pieces)
                selected.GetComponent<WearNTear>()?.Highlight();
            bool selectPressed = WorldcraftPlugin.SelectKey.Value.IsDown();
            bool moveHeld = WorldcraftPlugin.MoveKey.Value.IsPressed();
            bool removePressed = WorldcraftPlugin.RemoveKey.Value.IsDown();
            if (moving)
            {
                takeInput = false;
                if (!WorldcraftPlugin.MovePieces.Value || Pieces.Count == 0)
                {
                    Cancel();
                    return;
                }
                validTarget = Aim(__instance, out RaycastHit target, true);
                if (validTarget)
                {
                    // Preview parts sit at the pieces' world positions under an origin-placed
                    // root, so setting the root to the adjusted offset shows the selection where
                    // it would land.
                    delta = SelectionSnap.Offset(Pieces, SelectionSnap.SurfaceOffset(Pieces, target.point - pivot, target.point, target.normal));
                    preview.transform.position = delta;
                }
                preview.SetActive(validTarget);
                // Releasing any continuation key ends the move; only a valid target submits the
                // offset.
                if (!continuationKeys.All(Input.GetKey))
                {
                    if (validTarget)
                        SelectionActions.Submit(Pieces, false, delta);
                    Cancel();
                }
                return;
            }
            if (arming)
            {
                takeInput = false;
                if (!moveHeld || !WorldcraftPlugin.MovePieces.Value || Pieces.Count == 0)
                {
                    Cancel();
                    return;
                }
                // With a hold time of 0.5, arming at 3.0 starts the preview on the first update at
                // or after 3.5.
                if (Time.unscaledTime - holdStarted >= WorldcraftPlugin.MoveHoldSeconds.Value)
                    BeginPreview(__instance);
                return;
            }
            if (swallowingRelease)
            {
                takeInput = false;
                if (!Input.GetKey(swallowedKey))
                    swallowingRelease = false;
                return;
            }
            if (selectPressed)
            {
                swallowingRelease = true;
                swallowedKey = WorldcraftPlugin.SelectKey.Value.MainKey;
                takeInput = false;
                if (Aim(__instance, out RaycastHit hit))
                    Select(hit.collider.GetComponentInParent<Piece>());
                // The count is reported even when nothing was hit or the hit piece was refused.
                __instance.Message(MessageHud.MessageType.Center, string.Format(Words.Local("$wc_selected"), Pieces.Count, WorldcraftPlugin.MoveKey.Value, WorldcraftPlugin.RemoveKey.Value, WorldcraftPlugin.CancelKey.Value));
                return;
            }
            if (removePressed && WorldcraftPlugin.RemoveSelection.Value)
            {
                swallowingRelease = true;
                swallowedKey = WorldcraftPlugin.RemoveKey.Value.MainKey;
                takeInput = false;
                SelectionActions.Submit(Pieces, true, Vector3.zero);
                return;
            }
            if (moveHeld && WorldcraftPlugin.MovePieces.Value)
            {
                swallowingRelease = true;
                swallowedKey = WorldcraftPlugin.MoveKey.Value.MainKey;
                takeInput = false;
                // The press is swallowed even when arming fails, so it doesn't fall through to
                // placement.
                if (Pieces.Count == 0 || SelectionActions.Pending || !Aim(__instance, out RaycastHit anchor))
                    return;
                pivot = anchor.point;
                delta = Vector3.zero;
                arming = true;
                holdStarted = Time.unscaledTime;
                __instance.Message(MessageHud.MessageType.Center, string.Format(Words.Local("$wc_move_hold"), WorldcraftPlugin.MoveKey.Value, WorldcraftPlugin.MoveHoldSeconds.Value));
            }
        }

        private static void BeginPreview(Player player)
        {
            arming = false;
            KeyboardShortcut shortcut = WorldcraftPlugin.MoveKey.Value;
            // With modifiers, only they need stay held once the preview starts, so the main key
            // can be let go.
            continuationKeys = shortcut.Modifiers.Any() ? shortcut.Modifiers.ToArray() : new[] { shortcut.MainKey };
            preview = new GameObject("ValhAllCraft move preview");
            // One tint material is made on first use and shared by every later preview.
            if (!tint)
            {
                tint = new Material(Shader.Find("Sprites/Default"));
                tint.color = new Color(0.2f, 1f, 0.45f, 0.45f);
            }
            foreach (Piece piece in Pieces)
            {
                foreach (MeshFilter source in piece.GetComponentsInChildren<MeshFilter>())
                {
                    MeshRenderer renderer = source.GetComponent<MeshRenderer>();
                    if (!renderer || !renderer.enabled || !source.sharedMesh)
                        continue;
                    GameObject part = new GameObject("Preview mesh") { layer = LayerMask.NameToLayer("ghost") };
                    part.transform.SetParent(preview.transform, false);
                    part.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                    // The root stays at the origin with unit scale, so world scale can be used as
                    // local scale.
                    part.transform.localScale = source.transform.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                    MeshRenderer glow = part.AddComponent<MeshRenderer>();
                    // Every submesh gets the tint so the whole mesh shows in one color.
                    Material[] materials = new Material[source.sharedMesh.subMeshCount];
                    for (int i = 0; i < materials.Length; ++i)
                        materials[i] = tint;
                    glow.sharedMaterials = materials;
                    glow.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }
            }
            moving = true;
            player.Message(MessageHud.MessageType.Center, string.Format(Words.Local("$wc_move_active"), string.Join(" + ", continuationKeys), WorldcraftPlugin.CancelKey.Value));
        }
    }
}
