/*
 * Pins a point to a skinned mesh so that it follows the animated skeleton. Create copies one
 * vertex's rest position and its four bone slots with their bind poses and weights. Position then
 * blends the bones' current transforms the way linear skinning does. Valid reports whether every
 * weighted bone still exists, and Position reads each weighted bone, so Valid should hold before
 * Position is called.
 */
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    /// <summary>
    /// A point skinned to bones: weighted sum of bone.localToWorldMatrix * bindpose * vertex
    /// </summary>
    internal sealed class SkinAnchor
    {
        private readonly Transform[] _bones = new Transform[4];
        private readonly Matrix4x4[] _bindposes = new Matrix4x4[4];
        private readonly float[] _weights = new float[4];
        private Vector3 _vertex;
        internal SkinnedMeshRenderer Renderer { get; private set; }
        internal int Index { get; private set; }
        internal Transform Dominant { get; private set; }
        /// <summary>
        /// Null when the renderer is null, sharedMesh is unreadable, the index is out of range or any BoneWeight0-3 names a bone the renderer doesn't have.
        /// </summary>
        internal static SkinAnchor Create(SkinnedMeshRenderer renderer, int index)
        {
            Mesh mesh = renderer != null ? renderer.sharedMesh : null;
            if (mesh == null || !mesh.isReadable || index < 0 || index >= mesh.vertexCount)
            {
                return null;
            }
            Transform[] bones = renderer.bones;
            Matrix4x4[] bindposes = mesh.bindposes;
            BoneWeight weight = mesh.boneWeights[index];
            SkinAnchor anchor = new SkinAnchor
            {
                Renderer = renderer,
                Index = index,
                _vertex = mesh.vertices[index]
            };
            int[] ids = { weight.boneIndex0, weight.boneIndex1, weight.boneIndex2, weight.boneIndex3 };
            float[] weights = { weight.weight0, weight.weight1, weight.weight2, weight.weight3 };
            float best = -1f;
            for (int slot = 0; slot < 4; slot++)
            {
                // Any slot whose bone index is out of range rejects the vertex, even if that
                // slot's weight is 0.
                if (ids[slot] < 0 || ids[slot] >= bones.Length || ids[slot] >= bindposes.Length)
                {
                    return null;
                }
                anchor._bones[slot] = bones[ids[slot]];
                anchor._bindposes[slot] = bindposes[ids[slot]];
                anchor._weights[slot] = weights[slot];
                // Dominant is the highest-weighted bone that exists. The strict comparison keeps
                // the earlier slot when weights are equal.
                if (weights[slot] > best && bones[ids[slot]] != null)
                {
                    best = weights[slot];
                    anchor.Dominant = bones[ids[slot]];
                }
            }
            // Null when all four slots reference missing bones.
            return anchor.Dominant != null ? anchor : null;
        }
        /// <summary>
        /// False when a weighted bone is missing.
        /// </summary>
        internal bool Valid
        {
            get
            {
                for (int slot = 0; slot < 4; slot++)
                {
                    if (_weights[slot] > 0f && _bones[slot] == null)
                    {
                        return false;
                    }
                }
                return Dominant != null;
            }
        }
        /// <summary>
        /// The point in world space.
        /// </summary>
        internal Vector3 Position()
        {
            Vector3 point = Vector3.zero;
            for (int slot = 0; slot < 4; slot++)
            {
                // Zero-weight slots are skipped, so a missing bone there does no harm. Weights are
                // used as stored and are not renormalized.
                if (_weights[slot] > 0f)
                {
                    point += (_bones[slot].localToWorldMatrix * _bindposes[slot]).MultiplyPoint3x4(_vertex) * _weights[slot];
                }
            }
            return point;
        }
        internal Quaternion Rotation()
        {
            // Follows only the dominant bone, not a blend of all four.
            return Dominant.rotation;
        }
    }
}
