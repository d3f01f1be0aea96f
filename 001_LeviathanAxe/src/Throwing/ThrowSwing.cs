using System;
using UnityEngine;
using LeviathanAxe.Look;

namespace LeviathanAxe.Throwing
{
    // A horizontal throw tilts the right upper arm on top of the game's
    // attack animation: in, hold, out. Runs after the Animator in LateUpdate
    // and reads the throw from the character's ZDO, so every peer sees it.
    internal sealed class ThrowSwing : MonoBehaviour
    {
        private const float Tilt = 65f;
        private const float InTime = 0.08f;
        private const float HoldTime = 0.45f;
        private const float OutTime = 0.3f;

        private Player _player;
        private ZNetView _nview;
        private Transform _upperArm;
        /// <summary>
        /// A negative value means no horizontal throw is being posed.
        /// </summary>
        private float _start = -1f;
        private bool _seen;
        /// <summary>
        /// The swing tick count last read from the ZDO. A change in it marks a new throw.
        /// </summary>
        private long _seenTicks;
        private int _posedFrame = -1;
        private bool _written;
        private Quaternion _animated;
        private Quaternion _posed;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        private void LateUpdate()
        {
            try { Pose(); }
            catch (Exception e)
            {
                Log.ErrorOnce("ThrowSwing.LateUpdate", e);
                enabled = false;
            }
        }

        // Applies the pose early for callers that read the arm before the
        // late update; it runs at most once per frame.
        internal void PoseNow()
        {
            // Goes through LateUpdate so an exception from an early call also disables the
            // component.
            if (isActiveAndEnabled) LateUpdate();
        }

        private void Pose()
        {
            // The per-frame guard lets PoseNow and LateUpdate both run in one frame without
            // applying the tilt twice.
            if (_posedFrame == Time.frameCount || !FindArm()) return;
            _posedFrame = Time.frameCount;

            // Undo last frame's pose if nothing has overwritten it since.
            if (_written)
            {
                _written = false;
                // When the animator has already written a new rotation this frame, it no longer
                // matches the stored pose and is left as it is.
                if (_upperArm.localRotation == _posed) _upperArm.localRotation = _animated;
            }

            Watch();

            float w = _start >= 0f ? Weight(Time.time - _start) : 0f;
            if (w <= 0f) return;

            // The arm turns by up to 65 degrees around the player's forward
            // axis, on top of the animated rotation.
            _animated = _upperArm.localRotation;
            _upperArm.rotation = Quaternion.AngleAxis(-Tilt * Mathf.SmoothStep(0f, 1f, w),
                _player.transform.forward) * _upperArm.rotation;
            // The result is stored so the next frame can tell whether anything overwrote it.
            _posed = _upperArm.localRotation;
            _written = true;
        }

        // A destroyed arm transform compares equal to null and is looked up
        // again from the animator.
        private bool FindArm()
        {
            if (_upperArm != null) return true;

            _written = false;
            Animator animator = _player != null ? GameAccess.CharacterAnimator(_player) : null;
            _upperArm = animator != null && animator.isHuman
                ? animator.GetBoneTransform(HumanBodyBones.RightUpperArm) : null;
            if (_upperArm == null && animator != null)
            {
                Log.Warning("Right arm of the player not found: a horizontal throw keeps the game's arm motion.");
                // A non-human rig, or one without this bone, will never have the arm, so the
                // component stops trying.
                enabled = false;
            }
            return _upperArm != null;
        }

        private void Watch()
        {
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return;

            ThrowKind kind;
            long ticks;
            AxeNet.ReadSwing(zdo, out kind, out ticks);
            if (_seen && ticks == _seenTicks) return;

            bool wasSeen = _seen;
            _seen = true;
            _seenTicks = ticks;
            // The first reading only records the current tick count, so a throw that was already
            // synced when the player appeared does not play again.
            _start = wasSeen && kind == ThrowKind.Horizontal ? Time.time : -1f;

            // Every new throw after the first reading also kindles the rune.
            AxeLook look = wasSeen ? GetComponent<AxeLook>() : null;
            if (look != null) look.Kindle();
        }

        /// <summary>
        /// From 0 to 0.08 s the weight rises linearly to 1, it stays at 1 until 0.45 s, then it
        /// falls to 0 by 0.75 s. For example, at 0.6 s it is 0.5.
        /// </summary>
        private static float Weight(float time)
        {
            if (time < InTime) return time / InTime;
            if (time < HoldTime) return 1f;
            return Mathf.Clamp01(1f - (time - HoldTime) / OutTime);
        }
    }
}
