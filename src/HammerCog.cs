/*
 * Draws a gear-shaped ring as a UI graphic: thirty-two spokes alternate between tooth and valley
 * radii and are joined into a closed strip of quads.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Ellavex.Worldcraft;

internal sealed class HammerCog : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        Rect rect = GetPixelAdjustedRect();
        // The outer radius fits the smaller side of the rect. For a 100 by 60 rect it is 30, so
        // the inner ring is 10.5, valleys reach 23.1 and teeth reach 30.
        float outer = Mathf.Min(rect.width, rect.height) * .5f;
        const int points = 32;
        for (int i = 0; i < points; i++)
        {
            float angle = 2 * Mathf.PI * i / points;
            Vector2 direction = new(Mathf.Cos(angle), Mathf.Sin(angle));
            // Points with i % 4 equal to 1 or 2 reach full radius, so the 32 points form eight
            // teeth, each two points wide.
            float radius = i % 4 is 1 or 2 ? outer : outer * .77f;
            mesh.AddVert(rect.center + direction * outer * .35f, color, Vector2.zero);
            mesh.AddVert(rect.center + direction * radius, color, Vector2.zero);
        }
        for (int i = 0; i < points; i++)
        {
            // Vertex 2i is the inner vertex of point i and 2i+1 its outer vertex. The modulo joins
            // the last point back to the first so the ring closes.
            int low = 2 * i, high = 2 * ((i + 1) % points);
            mesh.AddTriangle(low, high, low + 1);
            mesh.AddTriangle(low + 1, high, high + 1);
        }
    }
}
