/*
 * Gives landmark pieces the working part of the game's own map table, portal and runestone. Each copies
 * the settings of the native fixture onto the piece, the way FixtureBuilder does for its other fixtures,
 * and routes the piece's model to it.
 */
using UnityEngine;

namespace Ellavex.Worldcraft;

internal static class WorldLandmarks
{
    internal static void Cartography(GameObject root, Transform visual, Piece piece)
    {
        var template = Catalogue.Named("piece_cartographytable").GetComponent<MapTable>();
        var own = root.AddComponent<MapTable>();
        own.m_name = piece.m_name;
        own.m_writeEffects = template.m_writeEffects;
        // The table is used through its read and write switches, one at each end of the model.
        own.m_readSwitch = FixtureBuilder.Child(visual, "Read map").gameObject.AddComponent<Switch>();
        own.m_writeSwitch = FixtureBuilder.Child(visual, "Write map").gameObject.AddComponent<Switch>();
        own.m_readSwitch.transform.localPosition = Vector3.left * 0.5f;
        own.m_writeSwitch.transform.localPosition = Vector3.right * 0.5f;
        FixtureBuilder.Route(visual, own.m_readSwitch).Choices = new MonoBehaviour[] { own.m_readSwitch, own.m_writeSwitch };
    }

    /// <summary>
    /// A stone portal takes the stone portal's settings; any other takes the wooden portal's.
    /// </summary>
    internal static void Portal(GameObject root, Transform visual, string id)
    {
        var template = Catalogue.Named(id.Contains("stone") ? "portal_stone" : "portal_wood").GetComponent<TeleportWorld>();
        var own = root.AddComponent<TeleportWorld>();
        own.m_proximityRoot = visual;
        own.m_activationRange = template.m_activationRange;
        own.m_exitDistance = template.m_exitDistance;
        own.m_connected = template.m_connected;
        FixtureBuilder.Route(visual, own);
    }

    /// <summary>
    /// Every runestone of the source model gets its copy a runestone with the same texts.
    /// </summary>
    internal static void Runestone(GameObject source, Transform visual, System.Collections.Generic.Dictionary<Transform, Transform> copies)
    {
        foreach (var stone in source.GetComponentsInChildren<RuneStone>(true))
        {
            if (!copies.TryGetValue(stone.transform, out var copy)) continue;
            var own = copy.gameObject.AddComponent<RuneStone>();
            own.m_name = stone.m_name;
            own.m_topic = stone.m_topic;
            own.m_label = stone.m_label;
            own.m_text = stone.m_text;
            FixtureBuilder.Route(copy, own);
        }
    }
}
