using System;
using System.Linq;
using UnityEngine;

namespace ShackleCannon;

/// <summary>
/// One mesh of vanilla Chain.001 sections laid end to end and bent along the chain's curve, in
/// place of the stretched vanilla mesh on chains longer than 40 units.
/// </summary>
internal sealed class SmoothChainVisual : MonoBehaviour
{
    private GameObject generated;
    private Material ownedMaterial;
    private Mesh ownedMesh;
    private Renderer original;
    private bool wasEnabled;

    /// <summary>
    /// Returns false, changing nothing, for a curve of 40 or less or when the vanilla mesh, shader or
    /// thickness is not found; a failure while building clears what was made and returns false.
    /// </summary>
    internal static bool TryBuild(Component chain, Vector3 from, Vector3 mid, Vector3 to)
    {
        var curve = new CurvePath(Point(from), Point(mid), Point(to));
        if (curve.Length <= 40f) return false;
        var originalMesh = chain.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.sharedMesh != null && f.sharedMesh.name == "Chain.001");
        var originalRenderer = originalMesh == null ? null : originalMesh.GetComponent<MeshRenderer>();
        if (originalRenderer == null || originalRenderer.sharedMaterial == null || originalRenderer.sharedMaterial.shader.name != "W/Vine") return false;
        float thickness = originalMesh.transform.localScale.x;
        if (!Mathf.Approximately(thickness, 0.1706f)) return false;
        SmoothChainVisual visual = chain.GetComponent<SmoothChainVisual>() ?? chain.gameObject.AddComponent<SmoothChainVisual>();
        visual.Clear();
        try
        {
            int count = ChainPolicy.SectionCount(curve.Length, 40f);
            Vector3[] source = originalMesh.sharedMesh.vertices;
            int[] triangles = originalMesh.sharedMesh.triangles;
            var vertices = new Vector3[source.Length * count];
            var indices = new int[triangles.Length * count];
            for (int section = 0; section < count; section++)
            {
                for (int v = 0; v < source.Length; v++)
                {
                    // At the vanilla thickness the mesh spans 40 units along z, so z gives the
                    // distance along the chain; x and y are laid across the tangent there. Past
                    // either end, At and Tangent follow that end's tangent.
                    float distance = (section + source[v].z * thickness / 40f) * curve.Length / count;
                    Vector3 along = Vector(curve.Tangent(distance)).normalized;
                    Vector3 side = Vector3.Cross(Mathf.Abs(Vector3.Dot(along, Vector3.up)) > 0.99f ? Vector3.right : Vector3.up, along).normalized;
                    Vector3 position = Vector(curve.At(distance)) + (side * source[v].x + Vector3.Cross(along, side) * source[v].y) * thickness;
                    if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)) throw new InvalidOperationException("Invalid smooth chain vertex.");
                    vertices[section * source.Length + v] = position;
                }
                for (int t = 0; t < triangles.Length; t++) indices[section * triangles.Length + t] = triangles[t] + section * source.Length;
            }
            visual.ownedMesh = new Mesh { name = "ShackleCannon_SmoothChain", vertices = vertices, triangles = indices };
            visual.ownedMaterial = new Material(originalRenderer.sharedMaterial);
            visual.ownedMaterial.SetFloat("_Hang", 0f);
            visual.ownedMaterial.SetFloat("_LengthScale", 1f);
            // Vertices are in world space, so the visual sits at the world origin, unrotated.
            visual.generated = new GameObject("ShackleCannon_SmoothVisual") { layer = originalMesh.gameObject.layer };
            visual.generated.transform.SetParent(chain.transform, false);
            visual.generated.transform.position = Vector3.zero;
            visual.generated.transform.rotation = Quaternion.identity;
            visual.generated.AddComponent<MeshFilter>().sharedMesh = visual.ownedMesh;
            MeshRenderer renderer = visual.generated.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = visual.ownedMaterial;
            renderer.shadowCastingMode = originalRenderer.shadowCastingMode;
            renderer.receiveShadows = originalRenderer.receiveShadows;
            // The vanilla renderer is hidden only once the visual exists.
            visual.original = originalRenderer;
            visual.wasEnabled = originalRenderer.enabled;
            originalRenderer.enabled = false;
            Plugin.ReportVisual($"Smooth chain visual built: {count} original mesh sections; curve={curve.Length:F1} units.", false);
            return true;
        }
        catch (Exception e)
        {
            visual.Clear();
            Plugin.ReportVisual("Smooth chain mesh failed; trying repeated sections: " + e, true);
            return false;
        }
    }

    private static PathPoint Point(Vector3 v) => new(v.x, v.y, v.z);
    private static Vector3 Vector(PathPoint p) => new(p.X, p.Y, p.Z);

    /// <summary>Gives the original renderer back its enabled state and destroys what was made here.</summary>
    private void Clear()
    {
        if (original != null) original.enabled = wasEnabled;
        original = null;
        if (generated != null)
        {
            generated.SetActive(false);
            Destroy(generated);
        }
        if (ownedMaterial != null) Destroy(ownedMaterial);
        if (ownedMesh != null) Destroy(ownedMesh);
        generated = null;
        ownedMaterial = null;
        ownedMesh = null;
    }

    private void OnDestroy() => Clear();
}
