// Stand-in for the Unity engine (UnityEngine): Animator with a humanoid bone map and a rest pose it writes each frame; a plain stand-in so the mod's code runs; not Unity's code.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0,
        CullUpdateTransforms = 1,
        CullCompletely = 2,
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone,
    }

    // No clips are played: each frame, before LateUpdate, an enabled animator puts its bones back in
    // their rest rotations, as an animation would write them.
    public partial class Animator : Behaviour
    {
        private static readonly List<Animator> All = new List<Animator>();

        private float m_Speed = 1f;
        private AnimatorCullingMode m_CullingMode;
        private bool m_ApplyRootMotion;
        private Transform[] m_Bones = new Transform[(int)HumanBodyBones.LastBone];
        private Quaternion[] m_Rest = new Quaternion[(int)HumanBodyBones.LastBone];
        private int[] m_ParameterIds = new int[0];
        private float[] m_ParameterValues = new float[0];

        static Animator()
        {
            PlayerLoop.BeforeLateUpdate += PoseAll;
        }

        public float speed { get => m_Speed; set => m_Speed = value; }

        public AnimatorCullingMode cullingMode { get => m_CullingMode; set => m_CullingMode = value; }

        public bool applyRootMotion { get => m_ApplyRootMotion; set => m_ApplyRootMotion = value; }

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

        public static int StringToHash(string name)
        {
            // FNV-1a: the same number for the same name in every run.
            unchecked
            {
                int hash = (int)2166136261;
                foreach (char c in name)
                {
                    hash = (hash ^ c) * 16777619;
                }
                return hash;
            }
        }

        private int Slot(int id, bool create)
        {
            int index = System.Array.IndexOf(m_ParameterIds, id);
            if (index >= 0 || !create)
            {
                return index;
            }
            System.Array.Resize(ref m_ParameterIds, m_ParameterIds.Length + 1);
            System.Array.Resize(ref m_ParameterValues, m_ParameterValues.Length + 1);
            m_ParameterIds[m_ParameterIds.Length - 1] = id;
            return m_ParameterIds.Length - 1;
        }

        private float Get(int id)
        {
            int slot = Slot(id, false);
            return slot >= 0 ? m_ParameterValues[slot] : 0f;
        }

        private void Set(int id, float value)
        {
            m_ParameterValues[Slot(id, true)] = value;
        }

        public void SetFloat(string name, float value) => Set(StringToHash(name), value);
        public void SetFloat(int id, float value) => Set(id, value);
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);
        public void SetBool(string name, bool value) => Set(StringToHash(name), value ? 1f : 0f);
        public void SetBool(int id, bool value) => Set(id, value ? 1f : 0f);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;
        public void SetInteger(string name, int value) => Set(StringToHash(name), value);
        public void SetInteger(int id, int value) => Set(id, value);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);
        public void SetTrigger(string name) => Set(StringToHash(name), 1f);
        public void SetTrigger(int id) => Set(id, 1f);
        public void ResetTrigger(string name) => Set(StringToHash(name), 0f);
        public void ResetTrigger(int id) => Set(id, 0f);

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
