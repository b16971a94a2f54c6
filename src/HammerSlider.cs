using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Ellavex.Worldcraft;

/// <summary>
/// Moves the panel while its title bar is dragged.
/// </summary>
public sealed class HammerDrag : MonoBehaviour, IDragHandler
{
  internal HammerMenu Owner;

  public void OnDrag(PointerEventData eventData)
  {
    if (Owner) Owner.Drag(eventData.delta);
  }
}

/// <summary>
/// A slider that writes only on release, since every step would reflow the whole panel.
/// </summary>
public sealed class HammerScale : Slider
{
  internal HammerMenu Owner;
  internal bool Dragging { get; private set; }

  public override void OnPointerDown(PointerEventData data)
  {
    // Only the left button starts a deferred drag.
    if (data.button == PointerEventData.InputButton.Left) Dragging = true;
    base.OnPointerDown(data);
  }

  // Releasing the button or disabling the slider commits the scale.
  public override void OnPointerUp(PointerEventData data)
  {
    // Base runs first, so the final value is set before it is committed.
    base.OnPointerUp(data);
    if (data.button == PointerEventData.InputButton.Left) Finish();
  }

  protected override void OnDisable()
  {
    // Disabling mid-drag commits too, otherwise Dragging would stay true and block layout in Open
    // and LateUpdate.
    Finish();
    base.OnDisable();
  }

  void Finish()
  {
    // Guards against a second commit when release and disable both fire.
    if (!Dragging) return;
    Dragging = false;
    if (Owner) Owner.CommitScale();
  }
}
