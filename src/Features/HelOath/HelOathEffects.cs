/*
 * Shared line effects: one cached unlit vertex-coloured material, and local-space line renderers
 * on their own child objects, so several lines can hang under one transform and take points from
 * InverseTransformPoint.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.HelOath
{
    internal static class HelOathEffects
    {
        private static Material material;

        internal static Material GetMaterial()
        {
            if (material == null) material = new Material(Shader.Find("Sprites/Default"));
            return material;
        }

        internal static LineRenderer Line(Transform parent, Material lineMaterial, float width, int points)
        {
            var go = new GameObject("HelOath_Line");
            go.transform.SetParent(parent, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = lineMaterial;
            line.positionCount = points;
            line.widthMultiplier = width;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
    }

    internal static class HelOathTouchEffects
    {
        internal static LineRenderer SmoothLine(Transform parent, float width, int points, bool loop)
        {
            LineRenderer line = HelOathEffects.Line(parent, HelOathEffects.GetMaterial(), width, points);
            line.loop = loop;
            line.numCornerVertices = 4;
            line.numCapVertices = 4;
            return line;
        }
    }
}
