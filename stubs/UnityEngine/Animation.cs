// Stand-in for the Unity engine (UnityEngine): Animator with a humanoid bone map and a rest pose it writes each frame; a plain stand-in so the mod's code runs; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        LastBone,
    }

    // No clips are played: each frame, before LateUpdate, an enabled animator puts its bones back in
    // their rest rotations, as an animation would write them.
    public partial class Animator : Behaviour
    {
        private static readonly List<Animator> All = new List<Animator>();

        private float m_Speed = 1f;
        private AnimatorCullingMode m_CullingMode;
        private Transform[] m_Bones = new Transform[(int)HumanBodyBones.LastBone];
        private Quaternion[] m_Rest = new Quaternion[(int)HumanBodyBones.LastBone];

        static Animator()
        {
            PlayerLoop.BeforeLateUpdate += PoseAll;
        }

        public float speed { get => m_Speed; set => m_Speed = value; }

        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }

        public bool isHuman
        {
            get
            {
                foreach (Transform bone in m_Bones)
                {
                    if (bone != null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            int index = (int)humanBoneId;
            return index >= 0 && index < m_Bones.Length ? m_Bones[index] : null;
        }

        // Not Unity's: the game names a bone of its model; its local rotation now is its rest rotation.
        public void SetBone(HumanBodyBones bone, Transform transform)
        {
            m_Bones[(int)bone] = transform;
            m_Rest[(int)bone] = transform != null ? transform.localRotation : Quaternion.identity;
        }

        // Writes the rest pose onto the bones, as the animation step of a frame does.
        internal void WritePose()
        {
            for (int i = 0; i < m_Bones.Length; i++)
            {
                if (m_Bones[i] != null)
                {
                    m_Bones[i].localRotation = m_Rest[i];
                }
            }
        }

        private static void PoseAll()
        {
            All.RemoveAll(a => a == null);
            foreach (Animator animator in All.ToArray())
            {
                if (animator.isActiveAndEnabled && animator.m_Speed > 0f)
                {
                    animator.WritePose();
                }
            }
        }

        internal override void OnEngineAwake()
        {
            All.Add(this);
        }

        internal override void OnEngineDestroy()
        {
            All.Remove(this);
        }
    }
}
