/*
 * Draws a translucent grid mesh and a looping outline that together outline a rectangle lying on
 * the ground beneath a given centre, axis, length and width. The constructor builds all the
 * geometry once. If no candidate shader is supported it returns early, leaving IsValid false so
 * every Set returns at once. Each Set call re-raycasts vertex heights only when the rectangle has
 * moved or changed enough or the 0.1 s refresh is due; otherwise it moves the vertices
 * horizontally and keeps their last heights. Dispose destroys the root object, the mesh and both
 * materials.
 */
using System;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace HaldorExpansion.Features.Cestus
{
    /// <summary>
    /// Local surface-following preview for the exact Haldor square.
    /// It is visual-only and owns disposable mesh/material resources.
    /// </summary>
    internal sealed class CestusFacebreakerPreview
    {
        // 12 segments along the facing, 4 across.
        private const int SegmentsAlong = 12;
        /// <summary>
        /// Both segment counts are even, so FromCentre has an exact centre row and column for the
        /// centre-out sampling order.
        /// </summary>
        private const int SegmentsAcross = 4;
        /// <summary>
        /// Ground rays hit only these layers.
        /// </summary>
        private static readonly int SurfaceMask = LayerMask.GetMask("terrain", "static_solid", "piece");
        /// <summary>
        /// Vertices sit this far above the sampled surface, so neighbour heights used as fallbacks
        /// subtract it again before sampling.
        /// </summary>
        private const float GroundOffset = 0.10f;
        private const float SurfaceRefreshInterval = 0.10f;
        private const float SurfaceDepth = 12f;
        /// <summary>
        /// Rays start SurfaceRise above the fallback height and travel SurfaceDepth + SurfaceRise,
        /// which is 13.25 units in all.
        /// </summary>
        private const float SurfaceRise = 1.25f;
        private readonly GameObject root;
        private readonly Mesh mesh;
        private readonly Material material;
        private readonly MeshFilter filter;
        private readonly MeshRenderer renderer;
        private readonly Vector3[] vertices;
        private readonly LineRenderer outline;
        private readonly Material outlineMaterial;
        /// <summary>
        /// The sampled* fields record the inputs of the last height resample, while drawn* record
        /// the last centre and axis drawn at all.
        /// </summary>
        private bool sampled;
        private float nextSurfaceRefresh;
        private float sampledLength;
        private float sampledWidth;
        private Vector3 sampledCentre;
        private Vector3 sampledAxis;
        private Vector3 drawnCentre;
        private Vector3 drawnAxis;

        internal bool IsValid =>
            root != null && mesh != null && filter != null && renderer != null &&
            outline != null && material != null && outlineMaterial != null;

        internal CestusFacebreakerPreview()
        {
            // The first supported shader in this order is used for both the fill and the outline.
            Shader shader = SupportedShader("Sprites/Default") ??
                            SupportedShader("UI/Default") ??
                            SupportedShader("Unlit/Color");
            if (shader == null)
            {
                return;
            }
            root = new GameObject("HE_FacebreakerPreview_LocalOnly");
            filter = root.AddComponent<MeshFilter>();
            renderer = root.AddComponent<MeshRenderer>();
            mesh = new Mesh { name = "HE_FacebreakerArea" };
            mesh.MarkDynamic();
            filter.sharedMesh = mesh;
            material = new Material(shader);
            material.color = new Color(0.08f, 0.79f, 0.95f, 0.23f);
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // The grid has 13 × 5 = 65 vertices and 48 quads of two triangles each, giving 288
            // indices; the vertex in row z, column x is at z × 5 + x.
            int vertexCount = (SegmentsAlong + 1) * (SegmentsAcross + 1);
            vertices = new Vector3[vertexCount];
            int[] triangles = new int[SegmentsAlong * SegmentsAcross * 6];
            int triangleCursor = 0;
            for (int z = 0; z < SegmentsAlong; z++)
            {
                for (int x = 0; x < SegmentsAcross; x++)
                {
                    int index = z * (SegmentsAcross + 1) + x;
                    int forward = index + SegmentsAcross + 1;
                    // Each quad is split into (index, forward, index + 1) and (forward, forward +
                    // 1, index + 1), with the same winding for both triangles.
                    triangles[triangleCursor++] = index;
                    triangles[triangleCursor++] = forward;
                    triangles[triangleCursor++] = index + 1;
                    triangles[triangleCursor++] = forward;
                    triangles[triangleCursor++] = forward + 1;
                    triangles[triangleCursor++] = index + 1;
                }
            }
            // All vertices start at zero; Set fills in the real positions.
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();

            GameObject outlineObject = new GameObject("HE_FacebreakerOutline");
            outlineObject.transform.SetParent(root.transform, false);
            outline = outlineObject.AddComponent<LineRenderer>();
            outlineMaterial = new Material(shader);
            outlineMaterial.color = new Color(0.12f, 0.91f, 1f, 0.95f);
            outline.sharedMaterial = outlineMaterial;
            outline.shadowCastingMode = ShadowCastingMode.Off;
            outline.receiveShadows = false;
            outline.widthMultiplier = 0.065f;
            outline.useWorldSpace = true;
            outline.loop = true;
            // World-space loop of 2 × (12 + 4) = 32 points, one for each edge vertex of the grid's
            // perimeter.
            outline.positionCount = 2 * (SegmentsAlong + SegmentsAcross);
            outline.numCapVertices = 0;
            outline.numCornerVertices = 2;
        }

        internal void Set(Vector3 centre, Vector3 axis, float length, float width)
        {
            if (!IsValid)
            {
                return;
            }
            // A resample happens on the first call, when the refresh is due, when the centre moves
            // more than 0.5 units or more than 0.15 vertically, when the dot product with the last
            // sampled axis drops below 0.99, or on any length or width change.
            bool resample = !sampled ||
                            Time.time >= nextSurfaceRefresh ||
                            (centre - sampledCentre).sqrMagnitude > 0.25f ||
                            Mathf.Abs(centre.y - sampledCentre.y) > 0.15f ||
                            Vector3.Dot(axis, sampledAxis) < 0.99f ||
                            length != sampledLength ||
                            width != sampledWidth;
            // The call does nothing when no resample is due and the centre and axis match the last
            // drawn ones to within 0.001 units.
            if (!resample && (centre - drawnCentre).sqrMagnitude < 0.000001f &&
                (axis - drawnAxis).sqrMagnitude < 0.000001f)
            {
                return;
            }
            Vector3 across = Vector3.Cross(Vector3.up, axis).normalized;
            for (int z = 0; z <= SegmentsAlong; z++)
            {
                for (int x = 0; x <= SegmentsAcross; x++)
                {
                    // Vertices are visited from the centre outward (along centre 6: 6, 7, 5, 8,
                    // ... 12, 0; across centre 2: 2, 3, 1, 4, 0), so the neighbour nearer the
                    // centre is always resampled earlier in the same pass.
                    int alongStep = FromCentre(z, SegmentsAlong / 2);
                    int acrossStep = FromCentre(x, SegmentsAcross / 2);
                    // For example, alongStep 9 gives 9/12 - 0.5 = 0.25, a quarter of the length
                    // ahead of the centre.
                    float zNorm = alongStep / (float)SegmentsAlong - 0.5f;
                    float xNorm = acrossStep / (float)SegmentsAcross - 0.5f;
                    Vector3 point = centre + axis * (zNorm * length) + across * (xNorm * width);
                    int index = alongStep * (SegmentsAcross + 1) + acrossStep;
                    float fallback = centre.y;
                    // The ray's start height comes from the neighbour one column nearer the centre
                    // column, or one row nearer the centre row along the centre column; only the
                    // centre vertex falls back to centre.y.
                    if (resample && acrossStep != SegmentsAcross / 2)
                    {
                        int neighbour = index + (acrossStep > SegmentsAcross / 2 ? -1 : 1);
                        fallback = vertices[neighbour].y - GroundOffset;
                    }
                    else if (resample && alongStep != SegmentsAlong / 2)
                    {
                        int neighbour = index + (alongStep > SegmentsAlong / 2 ? -1 : 1) * (SegmentsAcross + 1);
                        fallback = vertices[neighbour].y - GroundOffset;
                    }
                    // Without a resample, each vertex keeps its previous height and only its
                    // horizontal position follows the new centre and axis.
                    point.y = resample ? SampleGround(point, fallback) + GroundOffset : vertices[index].y;
                    vertices[index] = point;
                }
            }
            drawnCentre = centre;
            drawnAxis = axis;
            if (resample)
            {
                sampled = true;
                sampledCentre = centre;
                sampledAxis = axis;
                sampledLength = length;
                sampledWidth = width;
                nextSurfaceRefresh = Time.time + SurfaceRefreshInterval;
            }
            mesh.vertices = vertices;
            mesh.RecalculateBounds();

            // The perimeter is walked up column 0, across the last row, down column 4, then back
            // along row 0, making 12 + 4 + 12 + 4 = 32 points; the outline's loop setting closes
            // it.
            int outlineIndex = 0;
            for (int z = 0; z < SegmentsAlong; z++)
            {
                outline.SetPosition(outlineIndex++,
                    vertices[z * (SegmentsAcross + 1)]);
            }
            int first = SegmentsAlong * (SegmentsAcross + 1);
            for (int x = 0; x < SegmentsAcross; x++)
            {
                outline.SetPosition(outlineIndex++, vertices[first + x]);
            }
            for (int z = SegmentsAlong; z > 0; z--)
            {
                outline.SetPosition(outlineIndex++, vertices[z * (SegmentsAcross + 1) + SegmentsAcross]);
            }
            for (int x = SegmentsAcross; x > 0; x--)
            {
                outline.SetPosition(outlineIndex++, vertices[x]);
            }
        }

        private static float SampleGround(Vector3 point, float fallback)
        {
            // The ray starts above the fallback height and ignores triggers. Hits on faces with
            // normal.y of 0.15 or less, which are near vertical, and non-finite heights fall
            // through to the terrain query.
            if (Physics.Raycast(new Vector3(point.x, fallback + SurfaceRise, point.z), Vector3.down,
                    out RaycastHit hit, SurfaceDepth + SurfaceRise, SurfaceMask,
                    QueryTriggerInteraction.Ignore) && hit.normal.y > 0.15f &&
                !float.IsNaN(hit.point.y) && !float.IsInfinity(hit.point.y))
            {
                return hit.point.y;
            }
            // Use Valheim's own terrain source when no collider is available. Reject
            // non-finite or implausible values rather than lifting the square through
            // a bad sample.
            if (ZoneSystem.instance != null &&
                ZoneSystem.instance.GetGroundHeight(point, out float terrain) &&
                !float.IsNaN(terrain) && !float.IsInfinity(terrain) &&
                Mathf.Abs(terrain - fallback) <= SurfaceDepth)
            {
                return terrain;
            }
            // Otherwise the given height is kept.
            return fallback;
        }

        /// <summary>0, +1, -1, +2, -2 ... around the centre.</summary>
        private static int FromCentre(int step, int centre)
        {
            // With centre 6, step 11 gives 6 + 6 = 12 and step 12 gives 6 - 6 = 0, so steps 0 to
            // 12 cover every index once.
            return (step & 1) != 0 ? centre + (step + 1) / 2 : centre - step / 2;
        }

        private static Shader SupportedShader(string name)
        {
            Shader shader = Shader.Find(name);
            // Null when the shader is not found or the current device cannot run it.
            return shader != null && shader.isSupported ? shader : null;
        }

        internal void Dispose()
        {
            if (root != null)
            {
                // Destroying the root also removes the outline child. The mesh and both materials
                // are separate objects, so they are destroyed on their own.
                UnityEngine.Object.Destroy(root);
            }
            if (mesh != null)
            {
                UnityEngine.Object.Destroy(mesh);
            }
            if (material != null)
            {
                UnityEngine.Object.Destroy(material);
            }
            if (outlineMaterial != null)
            {
                UnityEngine.Object.Destroy(outlineMaterial);
            }
        }
    }
}
