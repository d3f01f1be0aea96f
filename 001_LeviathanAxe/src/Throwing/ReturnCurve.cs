/*
 * Builds the return path of a thrown axe as a cubic Bezier from start to end, bent sideways and
 * raised by lift on its two middle control points. TerrainLift picks start and end lifts that keep
 * the arc above terrain. Evaluate takes lifts and an arc-length share and gives the point and
 * tangent there. Ease, Pace and Launch remap time toward that share, and Floor and AboveTerrain
 * clamp a point against terrain heights from a downward sphere cast. Evaluate and TerrainLift fill
 * shared static arrays, so each call overwrites the previous call's samples.
 */
using UnityEngine;

namespace LeviathanAxe.Throwing
{
    internal static class ReturnCurve
    {
        /// <summary>
        /// Sideways offset of both control points before scaling by amount. Controls lerps it by
        /// span, so a span of 27, halfway from 4 to 50, gives 5.3.
        /// </summary>
        private const float MinBend = 1.6f;
        private const float MaxBend = 9f;
        private const float MinBendDistance = 4f;
        /// <summary>
        /// ...past this, MaxBend.
        /// </summary>
        private const float MaxBendDistance = 50f;
        private const float Lead = 1f;
        private const float ArrivalAhead = 0.75f;
        private const float ArrivalSide = 1.5f;
        private const float LiftRatio = 0.08f;
        private const float MinLift = 0.2f;
        private const float MaxLift = 2.5f;
        private const float ArrivalLift = 0.5f;
        /// <summary>
        /// Radius of the terrain sphere cast. On flat ground the surface lies this far below the
        /// floor height that PivotFloor returns.
        /// </summary>
        private const float AxeReach = 0.55f;
        private const float TerrainMargin = 0.25f;
        /// <summary>
        /// Samples this close to the thrower or the catch point are not tested.
        /// </summary>
        private const float TerrainSkipStart = 1f;
        private const float TerrainSkipEnd = 1.5f;
        /// <summary>
        /// The clearance ramps in over this far of arc.
        /// </summary>
        private const float TerrainRamp = 2f;
        private const float MaxTerrainLiftRatio = 0.75f;
        private const float MinTerrainLiftCap = 3f;
        private const float MaxTerrainLift = 20f;
        private const float FloorFade = 0.1f;
        /// <summary>
        /// Fixed seconds of the arc that are the throw rather than the return.
        /// </summary>
        private const float LaunchTime = 0.06f;
        /// <summary>
        /// Never more than this fraction of the arc.
        /// </summary>
        private const float MaxLaunchShare = 0.4f;
        private static readonly float[] Lengths = new float[Samples + 1];
        /// <summary>
        /// Zero means not yet resolved. If no layer is named terrain, GetMask yields 0 and the
        /// lookup runs again on every read.
        /// </summary>
        private static int _terrainMask;
        private static readonly Vector3[] TerrainPoints = new Vector3[MaxSamples + 1];
        private static readonly float[] TerrainDistances = new float[MaxSamples + 1];
        private static readonly float[] TerrainRest = new float[MaxSamples + 1];
        private const int MinSamples = 64;
        private const int MaxSamples = 192;
        private const float SampleStep = 0.5f;
        private const int Samples = 32;
        private static int TerrainMask
        {
            get
            {
                if (_terrainMask == 0)
                {
                    _terrainMask = LayerMask.GetMask("terrain");
                }
                return _terrainMask;
            }
        }
        /// <summary>
        /// Decelerating ease from 0 to 1: time 0 gives 3-3=0 and time 1 gives 3-2=1, while the
        /// slope falls from 1.5 to about 0.67.
        /// </summary>
        internal static float Ease(float time) => 3f - 6f / (Mathf.Clamp01(time) + 2f);
        /// <summary>
        /// d(Ease)/dt, analytically
        /// </summary>
        internal static float Pace(float time)
        {
            float shifted = Mathf.Clamp01(time) + 2f;
            return 6f / (shifted * shifted);
        }
        /// <summary>
        /// Maps normalized time to progress with a quadratic speed-up over a short launch window,
        /// then constant speed, reaching 1 at time 1. Rate is the derivative of progress with
        /// respect to time. A duration of zero or less gives identity with rate 1.
        /// </summary>
        internal static float Launch(float time, float duration, out float rate)
        {
            // The window is a fixed time, so on a longer arc it is a smaller fraction of it.
            float window = duration > 0f ? Mathf.Min(MaxLaunchShare, LaunchTime / duration) : 0f;
            time = Mathf.Clamp01(time);
            if (window <= 0f)
            {
                rate = 1f;
                return time;
            }
            // mean is set so the ramp plus the linear piece end exactly at 1. For example,
            // duration 0.3 gives window 0.2, mean 0.9 and a cruising rate of about 1.11.
            float mean = 1f - window * 0.5f;
            if (time < window)
            {
                // Rate grows linearly from 0 to 1/mean at the window's end, where progress is
                // window/(2*mean), so both pieces join smoothly.
                rate = time / (window * mean);
                return time * time / (2f * window * mean);
            }
            rate = 1f / mean;
            return (time - window * 0.5f) / mean;
        }
        /// <summary>
        /// Span 10 gives 0.8. Span 2 is clamped up to 0.2, and span 50 is clamped down to 2.5.
        /// </summary>
        internal static float BaseLift(float span)
        {
            return Mathf.Clamp(span * LiftRatio, MinLift, MaxLift);
        }
        internal static float BaseArrivalLift(float span)
        {
            return BaseLift(span) * ArrivalLift;
        }
        /// <summary>
        /// Returns the point a given share of the way along the curve by arc length, not by Bezier
        /// parameter, so equal steps of share cover equal distance. The tangent is the unnormalized
        /// derivative at the matching parameter.
        /// </summary>
        internal static Vector3 Evaluate(Vector3 start, Vector3 end, Vector3 side, Vector3 forward, float span, float amount,
float liftStart, float liftEnd, float share, out Vector3 tangent)
        {
            Controls(start, end, side, forward, span, amount, liftStart, liftEnd, out Vector3 first, out Vector3 second);
            Lengths[0] = 0f;
            Vector3 previous = start;
            for (int index = 1; index <= Samples; index++)
            {
                Vector3 point = Point(start, first, second, end, index / (float)Samples);
                Lengths[index] = Lengths[index - 1] + (point - previous).magnitude;
                previous = point;
            }
            // Invert
            float wanted = Mathf.Clamp01(share) * Lengths[Samples];
            int lower = 1;
            while (lower < Samples && Lengths[lower] < wanted)
            {
                lower++;
            }
            // Interpolation
            float segment = Lengths[lower] - Lengths[lower - 1];
            // A zero-length segment, as when all four points coincide, maps to the segment's start
            // instead of dividing by zero. Example: wanted 10 between lengths 9.6 and 10.4 at
            // lower 16 gives within 0.5 and position 15.5/32.
            float within = segment > 0.00001f ? Mathf.Clamp01((wanted - Lengths[lower - 1]) / segment) : 0f;
            float position = (lower - 1 + within) / Samples;
            float rest = 1f - position;
            tangent = 3f * rest * rest * (first - start) + 6f * rest * position * (second - first)
                + 3f * position * position * (end - second);
            return Point(start, first, second, end, position);
        }
        /// <summary>
        /// Samples the unlifted curve and records, at each sample, how far the base-lifted point
        /// sits below the required clearance. It then searches splits of extra lift between the two
        /// ends. With no shortfall, the base lifts come back unchanged.
        /// </summary>
        internal static void TerrainLift(Vector3 start, Vector3 end, Vector3 side, Vector3 forward, float span, float amount,
out float liftStart, out float liftEnd)
        {
            // Tests whether terrain will hit the axe.
            float baseStart = BaseLift(span);
            float baseEnd = BaseArrivalLift(span);
            liftStart = baseStart;
            liftEnd = baseEnd;
            // Lift only moves control points up, so at parameter t it adds
            // StartWeight(t)*liftStart + EndWeight(t)*liftEnd to the height. The curve is measured
            // without lift, and that term is added back below.
            Controls(start, end, side, forward, span, amount, 0f, 0f, out Vector3 first, out Vector3 second);
            float trueLength = 0f;
            Vector3 previous = start;
            for (int index = 1; index <= MinSamples; index++)
            {
                Vector3 point = Point(start, first, second, end, index / (float)MinSamples);
                trueLength += (point - previous).magnitude;
                previous = point;
            }
            // About one sample per step of arc length.
            int samples = Mathf.Clamp(Mathf.CeilToInt(trueLength / SampleStep), MinSamples, MaxSamples);
            TerrainPoints[0] = start;
            TerrainDistances[0] = 0f;
            for (int index = 1; index <= samples; index++)
            {
                TerrainPoints[index] = Point(start, first, second, end, index / (float)samples);
                TerrainDistances[index] = TerrainDistances[index - 1] + (TerrainPoints[index] - TerrainPoints[index - 1]).magnitude;
            }
            float throughLength = TerrainDistances[samples];
            bool touched = false;
            for (int index = 1; index < samples; index++)
            {
                TerrainRest[index] = 0f;
                float fromThrower = TerrainDistances[index] - TerrainSkipStart;
                float fromCatch = throughLength - TerrainDistances[index] - TerrainSkipEnd;
                if (fromThrower <= 0f || fromCatch <= 0f || !PivotFloor(TerrainPoints[index], out float floor))
                {
                    continue;
                }
                float share = index / (float)samples;
                // The 0.8 clearance ramps in from the skip boundary; 1 unit past it gives 0.4.
                float faded = Mathf.Clamp01(Mathf.Min(fromThrower, fromCatch) / TerrainRamp);
                float gap = floor - AxeReach + 0.8f * faded - TerrainPoints[index].y - StartWeight(share) * baseStart - EndWeight(share) * baseEnd;
                if (gap > 0f)
                {
                    TerrainRest[index] = gap;
                    touched = true;
                }
            }
            if (!touched)
            {
                return;
            }
            // The ceiling is at least 3 while BaseLift is at most 2.5, so the caps below always
            // leave positive room above base.
            float ceiling = Mathf.Clamp(span * MaxTerrainLiftRatio, MinTerrainLiftCap, MaxTerrainLift);
            float best = float.MaxValue;
            float overshoot = float.MaxValue;
            // alpha is the share of extra lift given to the start control, tried from 1.0 down to
            // 0.0 in steps of 0.1.
            for (int alpha = 10; alpha >= 0; alpha--)
            {
                float alphaStart = alpha / 10f;
                float room = 0f;
                for (int index = 1; index < samples; index++)
                {
                    if (TerrainRest[index] <= 0f)
                    {
                        continue;
                    }
                    float share = index / (float)samples;
                    float reach = alphaStart * StartWeight(share) + (1f - alphaStart) * EndWeight(share);
                    // One unit of extra lift raises a sample by reach, so gap/reach is the extra
                    // needed there, and the maximum clears every sample.
                    room = Mathf.Max(room, reach > 0.0001f ? TerrainRest[index] / reach : float.MaxValue);
                }
                if (alphaStart > 0f)
                {
                    room = Mathf.Min(room, (ceiling - baseStart) / alphaStart);
                }
                if (alphaStart < 1f)
                {
                    room = Mathf.Min(room, (ceiling - baseEnd) / (1f - alphaStart));
                }
                room = Mathf.Max(0f, room);
                float leftover = 0f;
                for (int index = 1; index < samples; index++)
                {
                    if (TerrainRest[index] <= 0f)
                    {
                        continue;
                    }
                    float share = index / (float)samples;
                    float reach = alphaStart * StartWeight(share) + (1f - alphaStart) * EndWeight(share);
                    leftover = Mathf.Max(leftover, TerrainRest[index] - reach * room);
                }
                float heightStart = baseStart + alphaStart * room;
                float heightEnd = baseEnd + (1f - alphaStart) * room;
                // Everything else being equal prefer the range that peaks lowest
                float peak = 0f;
                // Peak is the highest lift contribution along the curve, checked at the 32 fixed
                // parameters.
                for (int index = 1; index < Samples; index++)
                {
                    float share = index / (float)Samples;
                    peak = Mathf.Max(peak, StartWeight(share) * heightStart + EndWeight(share) * heightEnd);
                }
                // A candidate wins if it leaves at least 0.01 less shortfall, or about the same
                // shortfall with a peak lower by more than 0.001. The first alpha always wins
                // because overshoot starts at float.MaxValue, and ties keep the earlier,
                // start-heavier split.
                bool improves = leftover < overshoot - 0.01f;
                bool keeps = !improves && leftover <= overshoot + 0.01f;
                if (improves || (keeps && peak < best - 0.001f))
                {
                    overshoot = improves ? leftover : Mathf.Min(overshoot, leftover);
                    best = peak;
                    liftStart = heightStart;
                    liftEnd = heightEnd;
                }
            }
        }
        /// <summary>
        /// Keeps mid-arc points at or above the floor while letting them dip near either end. For
        /// example, share 0.05 gives fade 0.5, so y may go down to floor - 0.275.
        /// </summary>
        internal static Vector3 Floor(Vector3 position, float share)
        {
            if (!PivotFloor(position, out float floor))
            {
                return position;
            }
            float fade = Mathf.Clamp01(Mathf.Min(share, 1f - share) / FloorFade);
            position.y = Mathf.Max(position.y, floor - AxeReach * (1f - fade));
            return position;
        }
        /// <summary>
        /// Raises a point to at least clearance above the ground estimate floor - AxeReach.
        /// </summary>
        internal static Vector3 AboveTerrain(Vector3 position, float clearance)
        {
            if (PivotFloor(position, out float floor))
            {
                position.y = Mathf.Max(position.y, floor - AxeReach + clearance);
            }
            return position;
        }
        /// <summary>
        /// Gives the height of a sphere of radius AxeReach, dropped from y 6000 above the point,
        /// where it first touches the terrain layer. It returns false inside an interior or when
        /// nothing is hit.
        /// </summary>
        private static bool PivotFloor(Vector3 point, out float floor)
        {
            floor = 0f;
            if (Character.InInterior(point))
            {
                return false;
            }
            if (!Physics.SphereCast(new Vector3(point.x, 6000f, point.z), AxeReach, Vector3.down,
                out RaycastHit hit, 10000f, TerrainMask, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            floor = 6000f - hit.distance;
            return true;
        }
        private static void Controls(Vector3 start, Vector3 end, Vector3 side, Vector3 forward,
float span, float amount, float liftStart, float liftEnd, out Vector3 first, out Vector3 second)
        {
            // amount scales and signs the bend, so a negative amount bends to the other side. A
            // span below 4 or above 50 uses MinBend or MaxBend.
            float offset = amount * Mathf.Lerp(MinBend, MaxBend, Mathf.InverseLerp(MinBendDistance, MaxBendDistance, span));
            Vector3 travel = end - start;
            // When start and end nearly coincide there is no direction to lead along, so the lead
            // is dropped.
            Vector3 lead = travel.sqrMagnitude > 0.0001f ? travel.normalized * Lead : Vector3.zero;
            first = start + lead + side * offset + Vector3.up * liftStart;
            second = end + forward * (ArrivalAhead * Mathf.Abs(offset)) + side * (ArrivalSide * offset) + Vector3.up * liftEnd;
        }
        /// <summary>
        /// Bernstein weights of the two middle control points. They peak at 4/9 at t=1/3 and t=2/3
        /// respectively and are 0 at both ends.
        /// </summary>
        private static float StartWeight(float t)
        {
            float rest = 1f - t;
            return 3f * rest * rest * t;
        }
        private static float EndWeight(float t)
        {
            return 3f * (1f - t) * t * t;
        }
        private static Vector3 Point(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float rest = 1f - t;
            return rest * rest * rest * p0
                + 3f * rest * rest * t * p1
                + 3f * rest * t * t * p2
                + t * t * t * p3;
        }
    }
}
