/*
 * Blends a player's right shoulder, arm, hand and finger bones toward a fixed reaching pose while
 * the player's AxeKeeper reports the axe returning, then eases them back. LateUpdate calls Pose
 * after animation has run. Pose first undoes its own previous write, then steps a weight toward 1
 * or 0 and slerps each bone from the animator's rotation toward its target by a smoothed blend.
 * FindBones resolves the bones through the humanoid animator and rebuilds the list whenever one is
 * destroyed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanAxe.Throwing;

// Reaches the recipient's right arm to the axe as it comes back, and leaves it when the catch is over.
internal sealed class CatchReach : MonoBehaviour
{
    // The local rotations of the right arm and hand reaching for the axe.
    private static readonly BonePose[] ReachPose =
    {
        new(HumanBodyBones.RightShoulder, -0.56429f, -0.418865f, 0.586007f, -0.403391f),
        new(HumanBodyBones.RightUpperArm, 0.119511f, 0.043487f, -0.172257f, 0.976808f),
        new(HumanBodyBones.RightLowerArm, -0.389437f, 0.002039f, 0.212383f, 0.89623f),
        new(HumanBodyBones.RightHand, 0.014693f, -0.813961f, 0.007572f, 0.580684f),
        new(HumanBodyBones.RightThumbProximal, 0.104108f, 0.028459f, 0.355634f, 0.928373f),
        new(HumanBodyBones.RightThumbIntermediate, 0.0618108f, -0.189057f, -0.0538971f, 0.978536f),
        new(HumanBodyBones.RightThumbDistal, 0.104301f, 0.245711f, -0.0510849f, 0.962361f),
        new(HumanBodyBones.RightIndexProximal, 0.11008f, 0.0001577f, 0.132882f, 0.985f),
        new(HumanBodyBones.RightIndexIntermediate, 0.128358f, -0.076142f, -0.0155153f, 0.988679f),
        new(HumanBodyBones.RightIndexDistal, 0.0662037f, 0.0464499f, -0.0102167f, 0.996672f),
        new(HumanBodyBones.RightMiddleProximal, 0.0522846f, 0.00322995f, 0.0680106f, 0.996308f),
        new(HumanBodyBones.RightMiddleIntermediate, 0.127568f, -0.00678308f, -0.00277479f, 0.991803f),
        new(HumanBodyBones.RightMiddleDistal, 0.0731124f, -0.00894667f, -0.00738166f, 0.997256f),
        new(HumanBodyBones.RightRingProximal, 0.0560839f, 0.00638556f, 0.0054825f, 0.998391f),
        new(HumanBodyBones.RightRingIntermediate, 0.127668f, 0.013804f, -0.00469023f, 0.99171f),
        new(HumanBodyBones.RightRingDistal, 0.101929f, 0.00151875f, 0.00189575f, 0.994789f),
        new(HumanBodyBones.RightLittleProximal, 0.0968815f, 0.00265961f, -0.0503106f, 0.99402f),
        new(HumanBodyBones.RightLittleIntermediate, 0.120801f, 0.0064633f, 0.0178016f, 0.992496f),
        new(HumanBodyBones.RightLittleDistal, 0.0721605f, 0.00951358f, -0.0440398f, 0.996375f),
    };

    /// <summary>
    /// ReachPose entries whose bone the rig lacks are dropped in FindBones, which keeps _bones and
    /// _targets aligned by index.
    /// </summary>
    private readonly struct BonePose
    {
        internal readonly HumanBodyBones Bone;
        internal readonly Quaternion Local;

        internal BonePose(HumanBodyBones bone, float x, float y, float z, float w)
        {
            Bone = bone;
            Local = new Quaternion(x, y, z, w);
        }
    }

    /// <summary>
    /// The weight rises from 0 to 1 in RaiseTime seconds and falls back in LowerTime seconds, so
    /// the reach comes up faster than it drops.
    /// </summary>
    private const float RaiseTime = 0.15f;
    private const float LowerTime = 0.35f;

    private int _posedFrame = -1;
    private Player _player;
    private AxeKeeper _keeper;
    private float _weight;
    private Transform[] _bones;
    private Quaternion[] _targets;
    private bool _written;
    /// <summary>
    /// _animated holds the animator's rotations captured this frame, and _posed holds the rotations
    /// this component wrote; Pose compares them next frame to undo its write.
    /// </summary>
    private Quaternion[] _animated;
    private Quaternion[] _posed;

    private void Awake()
    {
        _player = GetComponent<Player>();
        _keeper = GetComponent<AxeKeeper>();
    }

    // The reach runs after the animator has written the arm's pose.
    private void LateUpdate()
    {
        try
        {
            Pose();
        }
        catch (Exception error)
        {
            Log.ErrorOnce("CatchReach.LateUpdate", error);
            // Disabling keeps the failing pose from being retried every frame.
            enabled = false;
        }
    }

    // May be called from elsewhere as well; the frame guard keeps the arm from being posed twice in one frame.
    internal void Pose()
    {
        if (!enabled || _posedFrame == Time.frameCount || !FindBones())
        {
            return;
        }
        _posedFrame = Time.frameCount;
        if (_written)
        {
            _written = false;
            for (var i = 0; i < _bones.Length; i++)
            {
                // A bone that still holds last frame's posed rotation was not rewritten by the
                // animator, so it is restored before blending; otherwise the blend would start
                // from the already posed rotation and compound. A bone that something else changed
                // keeps that change.
                if (_bones[i].localRotation == _posed[i])
                {
                    _bones[i].localRotation = _animated[i];
                }
            }
        }
        var target = ShouldReach() ? 1f : 0f;
        // With deltaTime 0.05, the weight rises by 0.05 / 0.15 ≈ 0.33 per frame and reaches 1 in
        // three frames, but it falls by only about 0.14 per frame.
        _weight = Mathf.MoveTowards(_weight, target, Time.deltaTime / (target > _weight ? RaiseTime : LowerTime));
        if (_weight <= 0f)
        {
            return;
        }
        // SmoothStep eases both ends: a weight of 0.25 blends 0.15625 of the way to the target,
        // and a weight of 0.5 blends half.
        var blend = Mathf.SmoothStep(0f, 1f, _weight);
        for (var i = 0; i < _bones.Length; i++)
        {
            _animated[i] = _bones[i].localRotation;
            _bones[i].localRotation = Quaternion.Slerp(_animated[i], _targets[i], blend);
            _posed[i] = _bones[i].localRotation;
        }
        _written = true;
    }

    // The arm reaches only while the axe returns to a free player whose right hand shows no item.
    private bool ShouldReach()
    {
        if (_keeper == null || !_keeper.AxeReturning)
        {
            return false;
        }
        if (_player.IsDead() || _player.InAttack() || _player.InDodge() || _player.IsAttached() || _player.IsSwimming())
        {
            return false;
        }
        var equipment = _player.GetVisEquipment();
        return equipment != null && GameAccess.VisibleRightItem(equipment) == 0;
    }

    private bool FindBones()
    {
        if (_bones != null)
        {
            // Destroyed bones compare equal to null under Unity's rules, so a replaced rig forces
            // a fresh lookup.
            var complete = true;
            foreach (var bone in _bones)
            {
                complete &= bone != null;
            }
            if (complete)
            {
                return true;
            }
            _bones = null;
        }
        // The restore in Pose relies on _animated and _posed matching the current bones, so it is
        // cancelled whenever the list is rebuilt.
        _written = false;
        var animator = _player != null ? GameAccess.CharacterAnimator(_player) : null;
        // A missing or non-humanoid animator returns false without disabling the component, so the
        // lookup is tried again on later frames.
        if (animator == null || !animator.isHuman)
        {
            return false;
        }
        var bones = new List<Transform>();
        var targets = new List<Quaternion>();
        foreach (var pose in ReachPose)
        {
            var bone = animator.GetBoneTransform(pose.Bone);
            if (bone != null)
            {
                bones.Add(bone);
                targets.Add(pose.Local);
            }
        }
        // Only a humanoid rig with none of these bones disables the component for good.
        if (bones.Count == 0)
        {
            Log.Warning("Right arm of the player not found: the arm does not reach for the returning axe.");
            enabled = false;
            return false;
        }
        _bones = bones.ToArray();
        _targets = targets.ToArray();
        _animated = new Quaternion[_bones.Length];
        _posed = new Quaternion[_bones.Length];
        return true;
    }
}
