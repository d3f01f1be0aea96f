/*
 * Stores a thrown axe's flight and hit state in a ZDO's fields and reads it back, so every peer
 * holding that ZDO can rebuild the same throw. Write is the only method here that sets the throw
 * fields, and it also bumps a revision counter; Revision returns that counter, so it can be
 * checked cheaply before a full Read. The swing kind and its time live in separate fields with
 * their own write and read pair, which Write leaves untouched. NowSeconds and NowTicks give the
 * clock used for StartTicks and swing ticks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LeviathanAxe.Throwing;

internal static class AxeNet
{
    /// <summary>
    /// Each key is the hash of a fixed string, computed once when the class loads. Peers agree on
    /// fields only because they hash the same strings, so renaming a string, such as the one behind
    /// LiftEndKey, makes values written under the old key unreadable to the new code.
    /// </summary>
    private static readonly int RevisionKey = "LeviathanAxe_revision".GetStableHashCode();
    private static readonly int PhaseKey = "LeviathanAxe_phase".GetStableHashCode();
    private static readonly int TimeKey = "LeviathanAxe_time".GetStableHashCode();
    private static readonly int PositionKey = "LeviathanAxe_position".GetStableHashCode();
    private static readonly int VelocityKey = "LeviathanAxe_velocity".GetStableHashCode();
    private static readonly int GravityKey = "LeviathanAxe_gravity".GetStableHashCode();
    private static readonly int RotationKey = "LeviathanAxe_rotation".GetStableHashCode();
    /// <summary>
    /// Target and FelledId use GetHashZDOID, which yields a pair of ints rather than one, because
    /// each holds a ZDOID instead of a single value.
    /// </summary>
    private static readonly KeyValuePair<int, int> TargetKey = ZDO.GetHashZDOID("LeviathanAxe_target");
    private static readonly int BoneKey = "LeviathanAxe_bone".GetStableHashCode();
    private static readonly int DurationKey = "LeviathanAxe_duration".GetStableHashCode();
    private static readonly int AccelerationKey = "LeviathanAxe_acceleration".GetStableHashCode();
    private static readonly int MaxSpeedKey = "LeviathanAxe_maxSpeed".GetStableHashCode();
    private static readonly int DelayKey = "LeviathanAxe_delay".GetStableHashCode();
    private static readonly int SpanKey = "LeviathanAxe_span".GetStableHashCode();
    private static readonly int PrecisionKey = "LeviathanAxe_precision".GetStableHashCode();
    private static readonly int ReleaseBlendKey = "LeviathanAxe_releaseBlend".GetStableHashCode();
    private static readonly int RipOutKey = "LeviathanAxe_ripOut".GetStableHashCode();
    private static readonly int WiggleAxisKey = "LeviathanAxe_wiggleAxis".GetStableHashCode();
    private static readonly int HeadingKey = "LeviathanAxe_heading".GetStableHashCode();
    private static readonly int LiftStartKey = "LeviathanAxe_lift".GetStableHashCode();
    private static readonly int LiftEndKey = "LeviathanAxe_arrivalLift".GetStableHashCode();
    private static readonly int FelledPrefabKey = "LeviathanAxe_felledPrefab".GetStableHashCode();
    private static readonly int FelledRootKey = "LeviathanAxe_felledRoot".GetStableHashCode();
    private static readonly KeyValuePair<int, int> FelledIdKey = ZDO.GetHashZDOID("LeviathanAxe_felledId");
    private static readonly int QualityKey = "LeviathanAxe_quality".GetStableHashCode();
    private static readonly int SpinKey = "LeviathanAxe_spin".GetStableHashCode();
    private static readonly int SpinAxisKey = "LeviathanAxe_spinAxis".GetStableHashCode();
    private static readonly int HorizontalKey = "LeviathanAxe_horizontal".GetStableHashCode();
    private static readonly int AngularVelocityKey = "LeviathanAxe_angularVelocity".GetStableHashCode();
    private static readonly int SkinKey = "LeviathanAxe_skin".GetStableHashCode();
    private static readonly int VertexKey = "LeviathanAxe_vertex".GetStableHashCode();
    private static readonly int SwingKindKey = "LeviathanAxe_swingKind".GetStableHashCode();
    private static readonly int SwingTimeKey = "LeviathanAxe_swingTime".GetStableHashCode();

    /// <summary>
    /// A ZDO never passed to Write reads 0 here; the first Write makes it 1.
    /// </summary>
    internal static int Revision(ZDO zdo) => zdo.GetInt(RevisionKey, 0);

    internal static void Write(ZDO zdo, AxeNetState state)
    {
        zdo.Set(PhaseKey, (int)state.Phase);
        // With Phase None only the phase and the revision are written. The other fields keep
        // whatever the last throw left, so Read returns Phase None next to stale values.
        if (state.Phase != AxePhase.None)
        {
            zdo.Set(TimeKey, state.StartTicks);
            zdo.Set(PositionKey, state.Position);
            zdo.Set(VelocityKey, state.Velocity);
            zdo.Set(GravityKey, state.Gravity);
            zdo.Set(AccelerationKey, state.Acceleration);
            zdo.Set(MaxSpeedKey, state.MaxSpeed);
            zdo.Set(RotationKey, state.Rotation);
            zdo.Set(TargetKey, state.Target);
            // A null bone is stored as an empty string, so Read gives back "" rather than null;
            // Skin is handled the same way.
            zdo.Set(BoneKey, state.Bone ?? "");
            zdo.Set(DurationKey, state.Duration);
            zdo.Set(DelayKey, state.Delay);
            zdo.Set(SpanKey, state.Span);
            zdo.Set(PrecisionKey, state.Precision);
            zdo.Set(ReleaseBlendKey, state.ReleaseBlend);
            zdo.Set(RipOutKey, state.RipOut);
            zdo.Set(WiggleAxisKey, state.WiggleAxis);
            zdo.Set(HeadingKey, state.Heading);
            zdo.Set(LiftStartKey, state.LiftStart);
            zdo.Set(LiftEndKey, state.LiftEnd);
            zdo.Set(FelledPrefabKey, state.FelledPrefab);
            zdo.Set(FelledRootKey, state.FelledRoot);
            zdo.Set(FelledIdKey, state.FelledId);
            zdo.Set(QualityKey, state.Quality);
            zdo.Set(SpinKey, state.Spin);
            zdo.Set(SpinAxisKey, state.SpinAxis);
            zdo.Set(HorizontalKey, state.Horizontal);
            zdo.Set(AngularVelocityKey, state.AngularVelocity);
            zdo.Set(SkinKey, state.Skin ?? "");
            zdo.Set(VertexKey, state.Vertex);
        }
        // The revision changes on every write, so a client notices each new state even when no other value changed.
        zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
    }

    /// <summary>
    /// Swing fields are written on their own and do not bump the revision, so a change here does
    /// not show through Revision.
    /// </summary>
    internal static void WriteSwing(ZDO zdo, ThrowKind kind, long ticks)
    {
        zdo.Set(SwingKindKey, (int)kind);
        zdo.Set(SwingTimeKey, ticks);
    }

    internal static void ReadSwing(ZDO zdo, out ThrowKind kind, out long ticks)
    {
        kind = (ThrowKind)zdo.GetInt(SwingKindKey, 0);
        ticks = zdo.GetLong(SwingTimeKey, 0);
    }

    /// <summary>
    /// Missing fields fall back to defaults chosen per field: identity rotation, Quality 1 and
    /// Vertex -1 rather than zero. A ZDO with no throw data reads as the phase cast from 0.
    /// </summary>
    internal static AxeNetState Read(ZDO zdo) => new()
    {
        Phase = (AxePhase)zdo.GetInt(PhaseKey, 0),
        StartTicks = zdo.GetLong(TimeKey, 0),
        Position = zdo.GetVec3(PositionKey, Vector3.zero),
        Velocity = zdo.GetVec3(VelocityKey, Vector3.zero),
        Gravity = zdo.GetFloat(GravityKey, 0f),
        Acceleration = zdo.GetFloat(AccelerationKey, 0f),
        MaxSpeed = zdo.GetFloat(MaxSpeedKey, 0f),
        Rotation = zdo.GetQuaternion(RotationKey, Quaternion.identity),
        Target = zdo.GetZDOID(TargetKey),
        Bone = zdo.GetString(BoneKey, ""),
        Duration = zdo.GetFloat(DurationKey, 0f),
        Delay = zdo.GetFloat(DelayKey, 0f),
        Span = zdo.GetFloat(SpanKey, 0f),
        Precision = zdo.GetBool(PrecisionKey, false),
        ReleaseBlend = zdo.GetFloat(ReleaseBlendKey, 0f),
        RipOut = zdo.GetVec3(RipOutKey, Vector3.zero),
        WiggleAxis = zdo.GetVec3(WiggleAxisKey, Vector3.zero),
        Heading = zdo.GetVec3(HeadingKey, Vector3.zero),
        LiftStart = zdo.GetFloat(LiftStartKey, 0f),
        LiftEnd = zdo.GetFloat(LiftEndKey, 0f),
        FelledPrefab = zdo.GetInt(FelledPrefabKey, 0),
        FelledRoot = zdo.GetVec3(FelledRootKey, Vector3.zero),
        FelledId = zdo.GetZDOID(FelledIdKey),
        Quality = zdo.GetInt(QualityKey, 1),
        Spin = zdo.GetFloat(SpinKey, 0f),
        SpinAxis = zdo.GetVec3(SpinAxisKey, Vector3.zero),
        Horizontal = zdo.GetBool(HorizontalKey, false),
        AngularVelocity = zdo.GetVec3(AngularVelocityKey, Vector3.zero),
        Skin = zdo.GetString(SkinKey, ""),
        Vertex = zdo.GetInt(VertexKey, -1)
    };

    /// <summary>
    /// With a ZNet present, the network time is advanced by the time since the last fixed step,
    /// clamped to one fixed step. With fixedDeltaTime 0.02 and a frame 0.013 s after the fixed
    /// step, 0.013 is added; inside FixedUpdate, Time.time equals Time.fixedTime and nothing is
    /// added. Without a ZNet, the local Time.time is used alone.
    /// </summary>
    internal static double NowSeconds() => ZNet.instance == null ? Time.time
        : ZNet.instance.GetTimeSeconds() + Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime);

    /// <summary>
    /// Converts at TimeSpan's 10,000,000 ticks per second, so 1.5 s gives 15,000,000; the cast
    /// drops any fraction of a tick.
    /// </summary>
    internal static long NowTicks() => (long)(NowSeconds() * System.TimeSpan.TicksPerSecond);
}
