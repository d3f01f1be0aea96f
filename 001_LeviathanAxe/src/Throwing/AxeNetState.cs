using UnityEngine;

namespace LeviathanAxe.Throwing
{
    /// <summary>
    /// The shared state of a thrown axe, pushed to every peer through the player's ZDO.
    /// </summary>
    internal struct AxeNetState
    {
        internal AxePhase Phase;
        internal long StartTicks;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal float Gravity;
        internal float Acceleration;
        internal float MaxSpeed;
        internal bool Horizontal;
        internal Vector3 AngularVelocity;
        internal Quaternion Rotation;
        internal float ReleaseBlend;
        internal ZDOID Target;
        internal string Bone;
        internal string Skin;
        internal int Vertex;
        internal float Duration;
        internal float Delay;
        internal Vector3 RipOut;
        internal Vector3 WiggleAxis;
        /// <summary>Local-space direction the stuck axe's blade faces.</summary>
        internal Vector3 Heading;
        internal float LiftStart;
        internal float LiftEnd;
        internal float Span;
        internal int FelledPrefab;
        internal Vector3 FelledRoot;
        internal ZDOID FelledId;
        internal bool Precision;
        /// <summary>Item quality of the thrown axe.</summary>
        internal int Quality;
        internal float Spin;
        internal Vector3 SpinAxis;

        /// <summary>
        /// Ticks are 100 ns units, so 25,000,000 ticks give 2.5 seconds.
        /// </summary>
        internal double StartSeconds { get { return StartTicks / (double)System.TimeSpan.TicksPerSecond; } }
    }
}
