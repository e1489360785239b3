/*
 * Shared line effects: one cached unlit vertex-coloured material, and local-space line renderers
 * on their own child objects, so several lines can hang under one transform and take points from
 * InverseTransformPoint.
 */
using HaldorExpansion.Features.Berserker;
using UnityEngine;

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

        internal static LineRenderer Line(Transform parent, Material lineMaterial, float width, int points) =>
            BerserkerEffects.MakeLine(parent, lineMaterial, width, points, false);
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
