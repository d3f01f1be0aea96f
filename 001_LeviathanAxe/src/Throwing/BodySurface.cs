/*
 * Finds where a hit meets a character's deformed body by skinning the vertices of its readable,
 * enabled and active skinned meshes on the CPU and testing each one against the hit's line. While
 * it scans, Find keeps two candidates: the facing vertex lying first along the direction, and the
 * vertex nearest the hit point, which is used only when no vertex faces. SkinPoint and SkinNormal
 * blend a vertex and its normal through four bone matrices by their weights. The chosen renderer
 * and vertex index go to SkinAnchor.Create, and Find returns false when that yields no anchor.
 */
using UnityEngine;

namespace LeviathanAxe.Throwing;

// Locates the point a hit touched on a character's own skinned mesh, and the anchor that holds the axe to it.
internal static class BodySurface
{
    // How far from the hit's line a skin point may lie, scaled by the character's radius.
    private const float ReachRatio = 0.35f;
    /// <summary>
    /// Reach example: a radius of 0.5 gives 0.175; a radius of 2 would give 0.7 and is clamped to
    /// 0.4; a radius of 0.1 gives 0.035 and is raised to 0.08.
    /// </summary>
    private const float MinReach = 0.08f;
    private const float MaxReach = 0.4f;

    // The first skin point along the direction within reach of its line, or failing that the skin point
    // nearest the hit.
    internal static bool Find(Character character, Vector3 point, Vector3 direction,
        out Vector3 surface, out Vector3 normal, out SkinAnchor anchor)
    {
        // The outputs start as the raw hit and a normal facing back along the direction, and they
        // keep these values only when the call returns false with a null anchor.
        surface = point;
        normal = -direction;
        anchor = null;
        var reach = Mathf.Clamp(character.GetRadius() * ReachRatio, MinReach, MaxReach);
        var firstAlong = float.MaxValue;
        var nearestSqrDistance = float.MaxValue;
        var nearestSurface = point;
        var nearestNormal = -direction;
        SkinnedMeshRenderer hit = null, fallback = null;
        int hitVertex = -1, fallbackVertex = -1;
        foreach (var renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>())
        {
            var mesh = renderer.sharedMesh;
            if (mesh == null || !mesh.isReadable || !renderer.enabled || !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }
            var bones = renderer.bones;
            var binds = mesh.bindposes;
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var weights = mesh.boneWeights;
            // Renderers whose bone, bind-pose and weight arrays don't line up are skipped, because
            // the skinning below indexes them against each other by position.
            if (bones == null || bones.Length == 0 || binds.Length != bones.Length || weights.Length != vertices.Length)
            {
                continue;
            }
            var hasNormals = normals != null && normals.Length == vertices.Length;
            var skinning = new Matrix4x4[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                // A destroyed or missing bone gets a zero matrix, so whatever weight a vertex
                // places on it adds nothing to the skinned point.
                skinning[i] = bones[i] != null ? bones[i].localToWorldMatrix * binds[i] : Matrix4x4.zero;
            }
            for (var i = 0; i < vertices.Length; i++)
            {
                var weight = weights[i];
                var world = SkinPoint(skinning, weight, vertices[i]);
                var offset = world - point;
                var sqrDistance = offset.sqrMagnitude;
                var along = Vector3.Dot(offset, direction);
                var across = (offset - direction * along).magnitude;
                // A vertex faces the hit when it lies within reach of the line and no more than
                // reach behind the hit point. Vertices that neither face nor beat the nearest
                // distance are skipped before their normal is skinned.
                var facing = along > -reach && across < reach;
                if (!facing && sqrDistance >= nearestSqrDistance)
                {
                    continue;
                }
                var vertexNormal = hasNormals ? SkinNormal(skinning, weight, normals[i]) : -direction;
                if (facing && along < firstAlong)
                {
                    firstAlong = along;
                    surface = world;
                    normal = vertexNormal;
                    hit = renderer;
                    hitVertex = i;
                }
                if (sqrDistance < nearestSqrDistance)
                {
                    nearestSqrDistance = sqrDistance;
                    nearestSurface = world;
                    nearestNormal = vertexNormal;
                    fallback = renderer;
                    fallbackVertex = i;
                }
            }
        }
        if (hit == null && fallback != null)
        {
            surface = nearestSurface;
            normal = nearestNormal;
            hit = fallback;
            hitVertex = fallbackVertex;
        }
        anchor = hit != null ? SkinAnchor.Create(hit, hitVertex) : null;
        if (anchor == null)
        {
            return false;
        }
        // A normal shorter than 0.1 or pointing along the direction is replaced, so a returned
        // normal never has a positive component along the incoming direction.
        if (normal.sqrMagnitude < 0.01f || Vector3.Dot(normal, direction) > 0f)
        {
            normal = -direction;
        }
        normal.Normalize();
        return true;
    }

    private static Vector3 SkinPoint(Matrix4x4[] skinning, BoneWeight weight, Vector3 vertex) =>
        skinning[weight.boneIndex0].MultiplyPoint3x4(vertex) * weight.weight0
        + skinning[weight.boneIndex1].MultiplyPoint3x4(vertex) * weight.weight1
        + skinning[weight.boneIndex2].MultiplyPoint3x4(vertex) * weight.weight2
        + skinning[weight.boneIndex3].MultiplyPoint3x4(vertex) * weight.weight3;

    private static Vector3 SkinNormal(Matrix4x4[] skinning, BoneWeight weight, Vector3 normal) =>
        (skinning[weight.boneIndex0].MultiplyVector(normal) * weight.weight0
        + skinning[weight.boneIndex1].MultiplyVector(normal) * weight.weight1
        + skinning[weight.boneIndex2].MultiplyVector(normal) * weight.weight2
        + skinning[weight.boneIndex3].MultiplyVector(normal) * weight.weight3).normalized;
}
