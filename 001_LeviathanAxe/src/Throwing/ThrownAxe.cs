/*
 * Simulates one thrown axe through four phases: flying, stuck, loose (physics tumble) and
 * returning to the thrower's hand. The peer that threw it is the authority. It computes each
 * phase, deals damage, and rebuilds the shared AxeNetState at every transition (BeginFlight,
 * Stick, Park, Settle, BeginLoose, BeginReturn, Depart) before publishing it through the keeper.
 * Other peers receive that state in ApplyNetState and replay it with the same closed-form motion,
 * stopping only at walls. LateUpdate dispatches on the current phase each frame. Attach or Spawn
 * must run before Launch (authority) or InitMirror (mirror).
 */
using System;
using System.Collections.Generic;
using LeviathanAxe.Content;
using LeviathanAxe.Freeze;
using LeviathanAxe.Look;
using UnityEngine;
using Random = UnityEngine.Random;

namespace LeviathanAxe.Throwing
{
    /// <summary>
    /// The thrown Leviathan as one synced entity. The thrower's peer is the authority: it
    /// simulates the flight, deals the damage and publishes each phase (flying, stuck, loose,
    /// returning) as one state that every other peer replays with this same behaviour.
    /// </summary>
    internal sealed class ThrownAxe : MonoBehaviour
    {
        /// <summary>
        /// Zero gravity makes a launched flight fly straight. Flights whose gravity reaches
        /// FallGravity count as drops: they skip the distance limit and end any pending aim turn.
        /// </summary>
        const float FlightGravity = 0f;
        const float FallGravity = 20f;
        /// <summary>
        /// A flight starts at this share of ThrowSpeed and ramps to full speed over RampTime
        /// seconds. With a speed of 40 it starts at 25 and accelerates at (40 - 25) / 0.25 = 60
        /// m/s².
        /// </summary>
        const float LaunchSpeedRatio = 0.625f;
        const float RampTime = 0.25f;

        // A throw always travels a real distance, even with a target right beside the thrower.
        const float MinAimDistance = 2f;
        /// <summary>
        /// Metres of flight over which the axe's rotation blends from the release pose into the
        /// spinning flight pose.
        /// </summary>
        const float ReleaseBlendDistance = 1.5f;
        /// <summary>
        /// Seconds a horizontal release waits for the skeleton to be posed before leaving anyway.
        /// </summary>
        const float MaxReleaseWait = 0.1f;
        const float HandTargetBlendTime = 0.15f;
        /// <summary>
        /// Degrees of spin per metre travelled, so one full turn takes 16 m.
        /// </summary>
        const float SpinPerMeter = 22.5f;
        /// <summary>
        /// Sphere-cast radius for the aim and the flight sweep. ReturnHitRadius is the wider radius
        /// used by the return's character sweep.
        /// </summary>
        const float HitRadius = 0.15f;
        const float ReturnHitRadius = 0.4f;
        /// <summary>
        /// Depth range in metres by which the edge sinks into a surface. Bounce also compares the
        /// squared horizontal part of a surface normal against MinPenetration.
        /// </summary>
        const float MinPenetration = 0.04f;
        const float MaxPenetration = 0.06f;
        /// <summary>
        /// A stuck handle is lifted off the surface by 25° plus or minus a random 8°.
        /// </summary>
        const float HandleLift = 25f;
        const float LiftSpread = 8f;
        /// <summary>
        /// A stuck blade is never closer than 45° to the surface normal.
        /// </summary>
        const float MinBladeTilt = 45f;
        /// <summary>
        /// A side-lead reading smaller than this in absolute value counts as undecided in HeadLead.
        /// </summary>
        const float HeadOnLead = 0.3f;
        /// <summary>
        /// Seconds after which a flight that has not ended is recalled.
        /// </summary>
        const float MaxFlightTime = 8f;
        /// <summary>
        /// Hits within 8° of the surface plane glance off instead of sticking, at half speed, at
        /// most twice per fresh flight.
        /// </summary>
        const float GlanceAngle = 8f;
        const float GlanceSpeedRatio = 0.5f;
        const int MaxGlances = 2;
        const float RicochetGravity = 10f;
        const float GlanceClearance = 0.05f;
        /// <summary>
        /// A return from farther than this many metres starts this far from the catch point.
        /// </summary>
        const float MaxReturnStart = 60f;
        /// <summary>
        /// Return duration is (ReturnLead + distance) / ReturnSpeed, capped at MaxReturnTime. For
        /// 20 m at a return speed of 30 that is 22.5 / 30 = 0.75 s.
        /// </summary>
        const float ReturnLead = 2.5f;
        const float MaxReturnTime = 1.5f;
        /// <summary>
        /// The wiggle before a rip-out lasts 0.3 s for returns up to WiggleNear metres, shrinking
        /// to 0.1 s at WiggleFar metres and beyond.
        /// </summary>
        const float WiggleTime = 0.3f;
        const float FarWiggleTime = 0.1f;
        const float WiggleNear = 15f;
        const float WiggleFar = 40f;
        /// <summary>
        /// The wiggle swings up to 10° at 10 swings per second, starting at half that amplitude.
        /// </summary>
        const float WiggleAngle = 10f;
        const float WiggleFrequency = 10f;
        const float WiggleStartShare = 0.5f;
        /// <summary>
        /// The rip-out itself lasts 0.12 s and backs the axe out 0.3 m plus any depth it sank.
        /// </summary>
        const float RipOutTime = 0.12f;
        const float RipOutDistance = 0.3f;
        /// <summary>
        /// The minimum cosine between the handle and the surface normal for the axe to back
        /// straight out along its handle.
        /// </summary>
        const float MinRipExit = 0.7f;
        /// <summary>
        /// A lying axe is lifted at most 6 cm during its wiggle.
        /// </summary>
        const float LyingRaise = 0.06f;
        const float ClampedStartClearance = 1f;
        /// <summary>
        /// Return spin in turns per metre of span. A 20 m return turns 0.06 × 360 × 20 = 432°.
        /// </summary>
        const float ReturnTurnsPerMeter = 0.06f;
        /// <summary>
        /// The share of the eased return path (and, separately, the seconds) over which the axe
        /// turns from its rest pose into its flight frame.
        /// </summary>
        const float DepartureBlend = 0.1f;
        const float DepartureTurnTime = 0.1f;
        /// <summary>
        /// The final share of the eased return path over which the axe blends into the hand's pose;
        /// the tumble stops where this blend begins.
        /// </summary>
        const float CatchBlend = 0.2f;
        /// <summary>
        /// Whoosh pitch is the spin rate divided by 900°/s, clamped to 0.75–1.25, with at least
        /// 0.15 s between whooshes.
        /// </summary>
        const float WhooshSpin = 900f;
        const float MinWhooshPitch = 0.75f;
        const float MaxWhooshPitch = 1.25f;
        const float WhooshSpacing = 0.15f;
        /// <summary>
        /// Height in metres a weak-spot ricochet rises before hovering for PrecisionWindow seconds,
        /// tumbling at a quarter of the normal rate.
        /// </summary>
        const float PrecisionRise = 2.5f;
        const float PrecisionWindow = 0.8f;
        const float HoverSpinRatio = 0.25f;
        /// <summary>
        /// A flash multiplies the light by up to 1 + 6 = 7 and fades linearly back over 0.35 s.
        /// </summary>
        const float FlashTime = 0.35f;
        const float FlashBoost = 6f;
        /// <summary>
        /// A charged throw's nova reaches 4 m and deals frost equal to half the hit's total damage.
        /// </summary>
        const float NovaRadius = 4f;
        const float NovaFrostRatio = 0.5f;
        /// <summary>
        /// A horizontal throw landing in the lower 30% of a character's height forces a stagger
        /// with this multiplier.
        /// </summary>
        const float LegShare = 0.3f;
        const float ForcedStagger = 100f;
        /// <summary>
        /// Seconds between checks that a world-stuck axe still has its support.
        /// </summary>
        const float SupportCheckInterval = 0.25f;
        const float Adrenaline = 2f;
        /// <summary>
        /// Metres within which a weak-spot collider counts as struck by a hit near it.
        /// </summary>
        const float WeakSpotReach = 0.3f;
        /// <summary>
        /// Without a skin surface, the axe sinks 35% of the way toward the body's centre, at most
        /// 0.6 m. A hit 1 m from centre sinks 0.35 m.
        /// </summary>
        const float SinkRatio = 0.35f;
        const float MaxSink = 0.6f;
        /// <summary>
        /// Light intensity and range share while the axe is not moving.
        /// </summary>
        const float StuckLightRatio = 0.35f;
        /// <summary>
        /// Speed share kept when a flight passes its maximum distance and drops.
        /// </summary>
        const float DropSpeedRatio = 0.35f;
        /// <summary>
        /// A bounce kicks sideways at 1.5–3 m/s and up at 9 m/s under gravity 14, peaking about 9²
        /// / 28 ≈ 2.9 m higher.
        /// </summary>
        const float MinBounceSpeed = 1.5f;
        const float MaxBounceSpeed = 3f;
        const float BounceLift = 9f;
        const float BounceGravity = 14f;
        /// <summary>
        /// A bounce off a hard surface heads within ±70° of the surface normal's horizontal part.
        /// </summary>
        const float SurfaceSpread = 70f;
        /// <summary>
        /// Tumble rate in degrees per second for bouncing axes, about 18.85 rad/s as an angular
        /// velocity. The tumble axis tilts up to 15°.
        /// </summary>
        const float TumbleSpeed = 1080f;
        const float MaxTumbleTilt = 15f;
        /// <summary>
        /// Radius of the contact test for a bouncing axe reaching solid ground.
        /// </summary>
        const float LooseRadius = 0.5f;
        const float MaxAngularSpeed = 30f;
        /// <summary>
        /// A loose axe settles once it has stayed within 3 cm and 5° for 0.3 s, or after 5 s in any
        /// case.
        /// </summary>
        const float RestDrift = 0.03f;
        const float RestTurn = 5f;
        const float RestDelay = 0.3f;
        const float MaxLooseTime = 5f;
        /// <summary>
        /// Trail hysteresis for a loose axe: on above 3 m/s, off below 1.5 m/s.
        /// </summary>
        const float TrailStopSpeed = 1.5f;
        const float TrailStartSpeed = 3f;
        const float RestBlendTime = 0.25f;
        /// <summary>
        /// Seconds after a hit during which a victim's death or a struck piece's removal lets the
        /// axe fly on.
        /// </summary>
        const float KillWindow = 1f;
        /// <summary>
        /// Logs within 15 m of a felled root count as its debris. Stubs and spawned pieces count
        /// within 1 m.
        /// </summary>
        const float DebrisReach = 15f;
        const float RootReach = 1f;

        /// <summary>
        /// The spin base for vertical throws: forward along world up and up along world right.
        /// </summary>
        static readonly Quaternion BaseRotation = Quaternion.LookRotation(Vector3.up, Vector3.right);
        /// <summary>
        /// Buffers shared by every axe. Each cast fills them and reads them within the same call.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[32];
        static readonly Collider[] Overlaps = new Collider[64];
        /// <summary>
        /// The loose colliders alive now, so that each new one ignores collisions with the others.
        /// </summary>
        static readonly List<Collider> LooseColliders = new List<Collider>();

        /// <summary>
        /// The rotated child. The root only moves, except during physics, when the root rotates and
        /// the pivot is reset.
        /// </summary>
        Transform _pivot;
        Vector3 _center;
        SkinnedMeshRenderer[] _throwerRenderers;
        /// <summary>
        /// The visibility cache. _visibleSet is false until the first SetVisible, so the first call
        /// always applies.
        /// </summary>
        bool _visibleSet;
        bool _visible;
        Vector3 _edge;
        Transform _model;
        MeleeWeaponTrail _trail;
        ParticleSystem _sparks;
        Light _light;

        AxeKeeper _keeper;
        /// <summary>
        /// True on the thrower's peer. Only the authority decides hits, transitions and publishing.
        /// </summary>
        bool _authority;
        Player _thrower;
        HitData _hitData;
        /// <summary>
        /// The current phase and its parameters. Flights are recomputed each frame from this state
        /// and the network clock.
        /// </summary>
        AxeNetState _state;
        /// <summary>
        /// The pose from the previous frame, used as the start of the next sweep.
        /// </summary>
        Vector3 _lastPosition;
        float _spin;
        /// <summary>
        /// Flight start time and origin, used for MaxFlightTime and MaxFlightDistance. Only fresh
        /// flights reset them.
        /// </summary>
        double _flightStart;
        Vector3 _flightOrigin;
        /// <summary>
        /// Whether hits deal damage. Bounces, ricochets and falls clear it, so they only land.
        /// </summary>
        bool _striking;
        bool _horizontal;
        /// <summary>
        /// When set, the next contact with solid ground starts a physics tumble instead of
        /// sticking.
        /// </summary>
        bool _looseLanding;
        /// <summary>
        /// Set when the axe settled on the ground. It makes the next rip-out lift straight up.
        /// </summary>
        bool _lying;
        Rigidbody _body;
        MeshCollider _looseCollider;
        float _looseStart;
        Vector3 _restPosition;
        Quaternion _restRotation;
        float _restSince;
        bool _blending;
        float _blendStart;
        Vector3 _blendFrom;
        Quaternion _blendFromRotation;
        /// <summary>
        /// A snapshot of the flight at a stick into a character or remotely owned piece, used to
        /// resume it within KillWindow.
        /// </summary>
        Character _victim;
        double _victimHitTime;
        Vector3 _victimFrom;
        Vector3 _victimVelocity;
        float _victimGravity;
        float _victimAcceleration;
        float _victimMaxSpeed;
        float _victimSpin;
        GameObject _struck;
        Felling _struckFelling;
        /// <summary>
        /// The transform, skin vertex or tree sway a stuck axe follows, with its pose local to that
        /// anchor.
        /// </summary>
        Transform _anchor;
        SkinAnchor _skin;
        TreeSway _sway;
        Vector3 _anchorPosition;
        Quaternion _anchorRotation = Quaternion.identity;
        /// <summary>
        /// What a world-stuck axe rests on. When it is gone the axe falls, unless _parked is set.
        /// </summary>
        Collider _support;
        bool _parked;
        float _supportCheck;
        Character _stuckIn;
        Vector3 _stuckNormal;
        float _stuckDepth;
        bool _mirrorStopped;
        bool _trailEmitting;
        /// <summary>
        /// Baseline light values, captured on the first SetMoving. -1 means not yet captured.
        /// </summary>
        float _lightIntensity = -1f;
        float _lightRange;
        int _glances;
        bool _charged;
        /// <summary>
        /// A horizontal throw waits in a pending release, holding the aim chosen at launch.
        /// </summary>
        bool _releasePending;
        Vector3 _gameOrigin;
        Vector3 _aimPoint;
        Vector3 _aimDirection;
        Vector3 _launchDirection;
        bool _aimTurnPending;
        /// <summary>
        /// The up of the last flight frame, kept so near-vertical flight does not flip. It is reset
        /// to zero at each new flight.
        /// </summary>
        Vector3 _frameUp;
        /// <summary>
        /// The whoosh counter's segment key for the current return.
        /// </summary>
        long _returnKey;
        /// <summary>
        /// The hand pose relative to the body, kept for frames when the skeleton is not posed.
        /// </summary>
        Vector3 _heldLocal;
        Quaternion _heldLocalRotation;
        bool _hasHeld;
        float _releaseRequested;
        int _struckPrefab;
        Predicate<GameObject> _passThrough;
        /// <summary>
        /// Set during a weak-spot ricochet's rise, so the flight turns into a hover at its apex.
        /// </summary>
        bool _rising;
        bool _ripping;
        bool _ripCreature;
        bool _departed;
        bool _baseKnown;
        Vector3 _basePosition;
        Quaternion _baseRotation;
        Vector3 _departPosition;
        Quaternion _departRotation;
        Quaternion _lastFlight;
        bool _hasLastFlight;
        Quaternion _lastHand;
        bool _hasLastHand;
        /// <summary>
        /// The quaternion sign chosen for the catch blend, latched once per departure. 0 means not
        /// chosen yet.
        /// </summary>
        int _catchSign;
        long _soundSegment;
        int _whooshTurn;
        float _lastWhoosh;
        float _flashUntil;
        bool _moving;
        float _hitNoise = 30f;
        Vector3 _direction = Vector3.forward;
        /// <summary>
        /// The latest network time seen during the return, so the return clock never goes
        /// backwards.
        /// </summary>
        double _returnNow = double.MinValue;
        /// <summary>
        /// The blend weight from body centre to hand. -1 makes the first use snap instead of blend.
        /// </summary>
        float _handWeight = -1f;
        /// <summary>
        /// The network time at which the current hover ends.
        /// </summary>
        double _hoverEnd = -1d;

        /// <summary>
        /// Per-flight records, kept across continued flights so the same character, debris or tree
        /// is not hit twice.
        /// </summary>
        readonly HashSet<Character> _killed = new HashSet<Character>();
        readonly List<Felling> _fellings = new List<Felling>();
        readonly HashSet<Character> _returnHits = new HashSet<Character>();
        readonly HashSet<GameObject> _cutTrees = new HashSet<GameObject>();
        readonly HashSet<Character> _novaHits = new HashSet<Character>();

        /// <summary>
        /// The phase currently being simulated or replayed.
        /// </summary>
        internal AxePhase Phase => _state.Phase;

        // The precision fling holding still in the air.
        internal bool Hovering => _state.Phase == AxePhase.Flying && _state.Precision;

        /// <summary>
        /// Binds a new component to the prefab's relay references. The model's parent also gets a
        /// RuneBreath.
        /// </summary>
        internal static ThrownAxe Attach(ThrownAxeRelay relay)
        {
            var axe = relay.gameObject.AddComponent<ThrownAxe>();
            axe._pivot = relay.m_pivot;
            axe._center = relay.m_center;
            axe._edge = relay.m_edge;
            axe._model = relay.m_model;
            axe._trail = relay.m_trail;
            axe._sparks = relay.m_sparks;
            axe._light = relay.m_light;

            // A thrown axe carries its own rune breath.
            var modelRoot = relay.m_model != null ? relay.m_model.parent : null;
            if (modelRoot != null) modelRoot.gameObject.AddComponent<RuneBreath>();
            return axe;
        }

        /// <summary>
        /// Instantiates the thrown-axe prefab at a position and attaches the behaviour. Returns
        /// null when no prefab or relay is found.
        /// </summary>
        internal static ThrownAxe Spawn(Vector3 position)
        {
            var prefab = ThrownAxePrefab.Prefab;
            var relay = prefab != null ? Instantiate(prefab, position, Quaternion.identity)
                .GetComponent<ThrownAxeRelay>() : null;
            return relay != null ? Attach(relay) : null;
        }

        /// <summary>
        /// Starts a flight on the thrower's own peer, which becomes the authority for it.
        /// </summary>
        internal void Launch(Character owner, Vector3 velocity, float hitNoise,
            HitData hitData, ItemDrop.ItemData item)
        {
            // Only the local player's own Leviathan throw, with a keeper and hit data, is
            // simulated. Anything else destroys the spawned object.
            var player = owner as Player;
            var keeper = player != null ? player.GetComponent<AxeKeeper>() : null;

            if (keeper == null || player != Player.m_localPlayer || hitData == null
                || !LeviathanItem.Is(item))
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }

            _authority = true;
            _keeper = keeper;
            _thrower = player;
            _hitData = hitData;
            // The launch kind and the charge are taken from the keeper, so each is used by one
            // throw only.
            _horizontal = keeper.TakeLaunchKind() == ThrowKind.Horizontal;
            // Damage is scaled by the throw multiplier, and vertical throws also by the charged
            // multiplier. For example, 1.5 and 2 give 3× on a vertical throw.
            _hitData.m_damage.Modify(Settings.ThrowDamageMultiplier.Value
                * (_horizontal ? 1f : Settings.ChargedThrowDamageMultiplier.Value));
            // A negative hit noise keeps the default of 30.
            if (hitNoise >= 0f) _hitNoise = hitNoise;
            SetQuality(item.m_quality);
            // A near-zero velocity falls back to the thrower's facing.
            var direction = velocity.sqrMagnitude > 1E-4f
                ? velocity.normalized : player.transform.forward;

            _charged = keeper.TakeCharge();
            keeper.OnThrown(this, item);
            _striking = true;
            _looseLanding = false;
            _lying = false;

            if (_horizontal) {
                // The forward fling aims now and leaves the hand on a later frame, once the
                // skeleton has posed the release; until then the axe stays hidden.
                _gameOrigin = transform.position;
                _aimDirection = direction;
                // The aim point is fixed now from the game's origin, and the later release from
                // the hand flies toward it.
                _aimPoint = AimPoint(_gameOrigin, direction);
                _releasePending = true;
                _releaseRequested = Time.time;
                SetVisible(false);
                return;
            }

            // The vertical throw leaves at once from where the axe stands, ramping up from a
            // share of the throw speed.
            float speed = Settings.ThrowSpeed.Value;
            // The vertical throw starts its flight at once: fresh, straight, ramping from 62.5% to
            // full speed.
            float floor = speed * LaunchSpeedRatio;
            var origin = transform.position;
            var launchVelocity = direction * floor;
            BeginFlight(origin, launchVelocity, FlightGravity, 0f, true, default(Vector3),
                (speed - floor) / RampTime, speed, false, null, ReleaseBlendDistance);
        }

        /// <summary>
        /// The horizontal fling leaves the hand: it waits for the skeleton to be posed (or for
        /// the wait to run out) and starts from the hand when that pose is clear of walls.
        /// </summary>
        void Release(bool force = false)
        {
            // Unless forced, the release waits while the thrower is shown and its bones are not
            // yet posed, but never longer than MaxReleaseWait.
            if (!force && _thrower != null && GameAccess.CharacterShown(_thrower)
                && !BonesPosed() && Time.time - _releaseRequested < MaxReleaseWait) return;

            _releasePending = false;
            SetVisible(true);

            // Posing the swing now makes the hand bone hold this frame's release pose.
            var pose = _thrower != null ? _thrower.GetComponent<ThrowSwing>() : null;
            if (pose != null) pose.PoseNow();

            // The hand's pose is used only when nothing solid stands between the body and it.
            var handPosed = HeldPivot(out var releasePoint, out var releaseOrientation)
                && !Physics.Linecast(_thrower.GetCenterPoint(), releasePoint, AxeHits.StaticMask,
                    QueryTriggerInteraction.Ignore)
                && !Physics.CheckSphere(releasePoint, HitRadius, AxeHits.StaticMask,
                    QueryTriggerInteraction.Ignore);
            // When the hand is blocked or unknown, the flight starts from the launch-time origin
            // with a computed frame instead.
            if (!handPosed) releasePoint = _gameOrigin;
            var gameDirection = _aimPoint - releasePoint;
            // The direction is recomputed from the actual start toward the aim point, falling back
            // to the thrower's facing when the two are within 10 cm.
            var direction = gameDirection.sqrMagnitude > 0.01f
                ? gameDirection.normalized : _thrower.transform.forward;
            var speed = Settings.ThrowSpeed.Value;
            var floor = speed * LaunchSpeedRatio;

            BeginFlight(releasePoint, direction * floor, FlightGravity, 0f,
                true, default(Vector3), (speed - floor) / RampTime, speed, false,
                handPosed ? releaseOrientation : (Quaternion?)null, ReleaseBlendDistance);

            _launchDirection = direction;

            // A flight that starts from the hand turns onto the aim line once it reaches it.
            _aimTurnPending = handPosed;

            // The axe is placed at once so the first visible frame sits at the release point.
            Place(releasePoint, handPosed ? releaseOrientation : FlightFrame(direction));
        }

        // What the aim reaches: the first valid thing along it, or the full flight distance.
        Vector3 AimPoint(Vector3 origin, Vector3 direction)
        {
            // The ray searches the whole flight distance and takes the nearest hit that is not the
            // thrower and not an invalid character.
            var range = Settings.MaxFlightDistance.Value;
            var count = Physics.SphereCastNonAlloc(origin, HitRadius, direction, Hits, range,
                AxeHits.SolidMask, QueryTriggerInteraction.Ignore);

            AxeHits.SortByDistance(Hits, count);
            for (var i = 0; i < count; i++) {
                var collider = Hits[i].collider;
                if (collider == null) continue;
                var target = Projectile.FindHitObject(collider);
                if (target == null || target == _thrower.gameObject) continue;
                var character = target.GetComponent<Character>();
                if (character != null && !AxeHits.IsValidTarget(_thrower, character, null)) continue;
                // A nearer hit is pushed out to MinAimDistance: a hit at 0.5 m aims at 2 m.
                return origin + direction * Mathf.Max(Hits[i].distance, MinAimDistance);
            }

            // With nothing in range, the aim is the full flight distance along the direction.
            return origin + direction * range;
        }

        // ---- mirror ----

        internal void InitMirror(AxeKeeper keeper, Player thrower, int quality)
        {
            // A mirror only replays. It never sweeps for damage or publishes.
            _authority = false;
            _keeper = keeper;
            _thrower = thrower;
            SetQuality(quality);
        }

        internal void ApplyNetState(AxeNetState state)
        {
            // Whether a physics body existed is read before StopPhysics removes it. It decides
            // whether a stuck state blends in.
            var wasSimulating = _body != null;
            StopPhysics();

            // The previous state is kept to tell a resend of the same return from a new one.
            var previous = _state;
            _state = state;
            _horizontal = state.Horizontal;
            // Every state change clears the wall stop, blend and anchor. The phase branches below
            // rebuild what they need.
            _mirrorStopped = false;
            _blending = false;
            _anchor = null;
            _skin = null;
            _sway = null;
            SetVisible(true);

            switch (state.Phase) {
                case AxePhase.Flying:
                    _lastPosition = state.Position;

                    // A new flight starts from a fresh frame.
                    _frameUp = Vector3.zero;

                    // The piece the authority felled, so this peer lets its debris pass too.
                    if (state.FelledPrefab != 0 && ZNetScene.instance != null) {
                        var prefab = ZNetScene.instance.GetPrefab(state.FelledPrefab);
                        if (prefab != null) _fellings.Add(FellingOf(prefab, state.FelledRoot, state.FelledId));
                    }
                    // A precision state is a hover, so it is dim and flashes instead of trailing.
                    SetMoving(!state.Precision);
                    if (state.Precision) Flash();
                    return;

                case AxePhase.Returning: {
                    // A second send of the same return keeps its clock.
                    var continued = previous.Phase == AxePhase.Returning
                        && (state.StartTicks == previous.StartTicks
                            || state.StartTicks == previous.StartTicks + (long) (previous.Delay * TimeSpan.TicksPerSecond));
                    if (!continued) ResetReturn();

                    _departed = false;
                    _baseKnown = false;
                    _hasLastFlight = false;
                    // A detached return starts from the published position. An attached one
                    // follows its resolved anchor and stays hidden until it resolves.
                    if (state.Target.IsNone()) {
                        _lastPosition = state.Position;
                    } else {
                        ResolveAnchor();
                        SetVisible(_anchor != null);
                    }
                    // A return with a delay is still wiggling in place, so it is not yet moving.
                    SetMoving(state.Delay <= 0f);
                    return;
                }

                case AxePhase.Loose:
                    StartPhysics(state.Position, state.Rotation, state.Velocity,
                        state.AngularVelocity);
                    return;

                case AxePhase.Stuck:
                    SetMoving(false);
                    // A mirror whose tumble just ended eases over RestBlendTime into the
                    // authority's rest pose instead of jumping.
                    if (state.Target.IsNone() && wasSimulating) {
                        // A tumbling axe that came to rest blends into the published pose.
                        _blending = true;
                        _blendStart = Time.time;
                        _blendFrom = transform.position;
                        _blendFromRotation = _pivot.rotation;
                    } else if (state.Target.IsNone()) {
                        Place(state.Position, state.Rotation);
                    } else {
                        ResolveAnchor();
                        SetVisible(_anchor != null);
                    }
                    return;
            }
        }

        // ---- authority only below this line ----

        internal void BeginReturn()
        {
            // A recall during the hold releases the axe first.
            if (_releasePending) Release(true);

            if (!_authority) return;
            if (_state.Phase == AxePhase.Returning) return;

            // Recalling during a hover charges the keeper.
            if (Hovering) _keeper.Charge();

            // Stuck in something, the axe is ripped out before it flies.
            bool ripOut = _state.Phase == AxePhase.Stuck && !_parked;
            // These are read before the state below clears them.
            bool fromGround = _lying;
            bool fromCreature = _stuckIn != null;

            StopPhysics();

            // The catch point is needed now for the distance, lifts and far-start check. Its
            // rotation is not used here.
            var catchPoint = CatchPoint(out _);
            var origin = transform.position;
            var restRotation = _pivot.rotation;
            var span = origin - catchPoint;

            // A return from too far away starts closer, above the terrain, without a rip-out.
            if (span.magnitude > MaxReturnStart) {
                origin = ReturnCurve.AboveTerrain(catchPoint + span.normalized
                    * MaxReturnStart, 1f);
                ripOut = false;
            }

            // A rip-out from a live anchor keeps the target fields, so every peer wiggles the axe
            // on the moving anchor until it departs.
            bool snap = ripOut && !_state.Target.IsNone() && _anchor != null;

            var ripOutOffset = Vector3.zero;
            var wiggleAxis = Vector3.zero;
            if (ripOut) RipOutOf(restRotation, fromGround, out ripOutOffset, out wiggleAxis);

            var distance = Vector3.Distance(origin, catchPoint);
            _ripping = ripOut && !fromGround;
            _ripCreature = fromCreature;
            _rising = false;
            _returnHits.Clear();
            // The creature the axe was stuck in is excluded from return hits.
            if (_stuckIn != null) _returnHits.Add(_stuckIn);
            if (!snap) { _anchor = null; _skin = null; _sway = null; }
            _support = null;
            _parked = false;
            _stuckIn = null;
            _victim = null;
            _struck = null;
            _looseLanding = false;
            _lying = false;

            var previous = _state;
            // Duration, Delay and Span come from the distance, which is measured from the possibly
            // moved start. Heading is the leveled look yaw, or the leveled facing when the look is
            // vertical.
            _state = new AxeNetState {
                Phase = AxePhase.Returning,
                StartTicks = AxeNet.NowTicks(),
                Position = snap ? previous.Position : origin,
                Rotation = snap ? previous.Rotation : restRotation,
                Target = snap ? previous.Target : ZDOID.None,
                Bone = snap ? previous.Bone : "",
                Skin = snap ? previous.Skin : "",
                Vertex = snap ? previous.Vertex : -1,
                Duration = Mathf.Min((ReturnLead + distance) / Settings.ReturnSpeed.Value, MaxReturnTime),
                Delay = ripOut ? WiggleDelay(distance) : 0f,
                Span = distance,
                RipOut = ripOutOffset,
                WiggleAxis = wiggleAxis,
                Heading = Level(_thrower.GetLookYaw() * Vector3.forward,
                    Level(_thrower.transform.forward, Vector3.forward)),
                Horizontal = _horizontal,
            };
            // The lifts are computed from the point where the rip-out ends, not from the rest
            // point.
            SetLifts(origin + restRotation * ripOutOffset, catchPoint);

            // ResetReturn reads the new StartTicks, so it must run after _state is assigned.
            ResetReturn();
            _basePosition = origin;
            _baseRotation = restRotation;
            _baseKnown = true;
            _departed = false;
            _lastPosition = origin;
            // A rip-out starts still. Depart turns the trail on when the axe leaves.
            SetMoving(!ripOut);
            Publish();
        }

        /// <summary>
        /// The wait before the axe leaves what it is stuck in: shorter the longer the return.
        /// </summary>
        static float WiggleDelay(float span)
        {
            // For example, a 27.5 m return waits Lerp(0.3, 0.1, 0.5) + 0.12 = 0.32 s; 15 m or less
            // waits 0.42 s.
            return Mathf.Lerp(WiggleTime, FarWiggleTime,
                    Mathf.InverseLerp(WiggleNear, WiggleFar, span)) + RipOutTime;
        }

        /// <summary>
        /// The line the axe leaves along, and the axis the wiggle turns round.
        /// </summary>
        void RipOutOf(Quaternion rotation, bool lying, out Vector3 ripOut, out Vector3 wiggleAxis)
        {
            // Both outputs are in the axe's local frame. UpdateRipOut rotates them by the base
            // rotation.
            if (lying) {
                // Lying on the ground, the axe lifts straight up and wiggles about that line.
                var exit = Quaternion.Inverse(rotation) * Vector3.up;
                ripOut = exit * RipOutDistance;
                wiggleAxis = exit;
                return;
            }

            // The handle runs along local -x. With no stored normal, the exit falls back to
            // straight along the handle.
            var normal = _stuckNormal.sqrMagnitude > 0.5f ? _stuckNormal.normalized : Vector3.left;

            // Back out along the handle unless the entry is too glancing for it.
            var handle = Vector3.left;
            // A normal within about 45° of the handle (dot ≥ 0.7) backs straight out. Otherwise
            // the exit is halfway between handle and normal, e.g. (-1, 0, 1)/√2 for a normal along
            // local z.
            var exitDirection = Vector3.Dot(handle, normal) >= MinRipExit
                ? handle : (handle + normal).normalized;
            // The exit also covers the sunk depth: 0.3 + 0.35 = 0.65 m for a body hit that sank
            // 0.35 m.
            ripOut = exitDirection * (RipOutDistance + _stuckDepth);

            // The wiggle turns about the axis across the blade and the normal, or about local up
            // when the two are parallel.
            var axis = Vector3.Cross(Vector3.forward, normal);
            wiggleAxis = axis.sqrMagnitude > 1E-4f ? axis.normalized : Vector3.up;
        }

        /// <summary>
        /// Writes terrain-aware lifts into the state before it is published. UpdateReturn falls
        /// back to base lifts when they are zero.
        /// </summary>
        void SetLifts(Vector3 from, Vector3 target)
        {
            var heading = _state.Heading.sqrMagnitude > 0.5f ? _state.Heading : Vector3.forward;
            ReturnCurve.TerrainLift(from, target, Vector3.Cross(Vector3.up, heading), heading,
                _state.Span, Settings.CurveAmount.Value, out _state.LiftStart, out _state.LiftEnd);
        }

        void LateUpdate()
        {
            // A pending release runs first, so a flight it starts is updated on the same frame.
            try {
                if (_releasePending) Release();

                switch (_state.Phase) {
                    case AxePhase.Flying: UpdateFlight(); break;
                    case AxePhase.Stuck: UpdateStuck(); break;
                    case AxePhase.Returning: UpdateReturn(); break;
                    case AxePhase.Loose: UpdateLoose(); break;
                }

                UpdateFlash();
            } catch (Exception e) {
                // Any exception is logged once. The authority then catches the axe through the
                // keeper; a mirror destroys its copy.
                Log.ErrorOnce("ThrownAxe.LateUpdate", e);

                // A broken axe is caught at once rather than left dangling.
                if (_authority && _keeper != null) _keeper.OnCaught();
                else Destroy(gameObject);
            }
        }

        void UpdateFlight()
        {
            // The position comes from the shared network clock and the state, so every peer
            // computes the same point. The time is clamped at zero for states stamped slightly
            // ahead.
            var elapsed = Mathf.Max(0f, (float) (AxeNet.NowSeconds() - _state.StartSeconds));
            Travel(elapsed, out var position, out var velocity, out var travelled);

            if (velocity.sqrMagnitude > 1E-4f) _direction = velocity.normalized;

            var rotation = FlightRotation(elapsed, travelled, velocity.magnitude);

            // The authority checks in a fixed order: hover end, apex of a rise, loose contact, aim
            // turn, sweep hit, unloaded zone, then distance and time limits. Each transition
            // returns before the placement below.
            if (_authority) {
                if (_state.Precision) {
                    if (AxeNet.NowSeconds() >= _hoverEnd) {
                        EndHover();
                        return;
                    }
                } else if (_rising && velocity.y <= 0f) {
                    BeginHover(position);
                    return;
                }

                // A bouncing or falling axe with loose landing tumbles from the contact point,
                // keeping its velocity and tumble.
                if (_looseLanding && LooseContact(_lastPosition, position, out var lowerContact))
                {
                    BeginLoose(lowerContact, velocity, rotation, TumbleVelocity());
                    return;
                }

                if (_aimTurnPending && TurnOntoAimLine(position, velocity)) return;

                // The impact point lies along the straight step at the sphere-cast distance, not
                // at the surface hit point.
                if (Sweep(_lastPosition, position, out var hit, out var destructible, out var character, out var struck)) {
                    var travel = position - _lastPosition;
                    var impact = travel.sqrMagnitude > 0f
                        ? _lastPosition + travel.normalized * hit.distance : _lastPosition;
                    Impact(hit, impact, velocity, destructible, character, struck, rotation);
                    return;
                }

                if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(position)) {
                    // The flight waits at the edge of the loaded zones.
                    Park(position);
                    return;
                }

                // The gravity check keeps an already dropping flight from restarting its drop each
                // frame. For example, at 40 m/s a drop continues at 14 m/s under gravity 20.
                if (_striking && _state.Gravity < FallGravity
                    && Vector3.Distance(position, _flightOrigin) > Settings.MaxFlightDistance.Value) {
                    // Past the maximum distance the axe drops.
                    BeginFlight(position, velocity * DropSpeedRatio, FallGravity, _spin, false);
                } else if (AxeNet.NowSeconds() - _flightStart > MaxFlightTime) {
                    // Past MaxFlightTime the keeper recalls the axe, which ends this update.
                    _keeper.Recall(false);
                    return;
                }
            } else {
                if (_mirrorStopped) return;

                // The authority decides the hit; this peer only stops at the first wall.
                if (AxeHits.FirstWall(_lastPosition, position, out var wall,
                    _passThrough ?? (_passThrough = IsDebris))) {
                    position = wall;
                    _mirrorStopped = true;
                }
            }
            // Only a frame without a transition stores its pose for the next sweep and places the
            // axe.
            _lastPosition = position;
            Place(position, rotation);
        }

        /// <summary>
        /// Turns the flight onto the aim line once the axe has reached it, unless something
        /// stands between. Returns false while the axe is still short of the line.
        /// </summary>
        bool TurnOntoAimLine(Vector3 position, Vector3 velocity)
        {
            // Anything that changed the launch flight ends the pending turn.
            if (!(_striking && _state.Gravity < FallGravity && _state.SpinAxis.sqrMagnitude < 0.5f
                && Vector3.Angle(_state.Velocity, _launchDirection) < 1E-1f)) {
                _aimTurnPending = false;
                return false;
            }

            // The axe has not yet crossed the plane through the aim point perpendicular to the
            // launch direction.
            if (Vector3.Dot(position - _aimPoint, _launchDirection) < 0f) return false;

            // The new flight starts at the aim point, or at the last position if that is already
            // past it. The step up to it must be clear.
            var from = Vector3.Dot(_lastPosition - _aimPoint, _launchDirection) >= 0f
                ? _lastPosition : _aimPoint;
            if (Sweep(_lastPosition, from, out _, out _, out _, out _)) return false;

            _aimTurnPending = false;
            // The new flight keeps whatever release blend is left, starting from the current pose.
            var headOn = BlendLeft(from);
            // The turned flight keeps speed, gravity, spin, ramp and felled record, but swaps the
            // direction for the true aim direction. It is not fresh, so the flight's records and
            // clock are kept.
            BeginFlight(from, _aimDirection * velocity.magnitude, _state.Gravity, _spin, false, default(Vector3),
                _state.Acceleration, _state.MaxSpeed, false, headOn > 0f ? _pivot.rotation : (Quaternion?)null, headOn,
                _state.FelledPrefab, _state.FelledRoot, _state.FelledId);
            return true;
        }

        /// <summary>
        /// How much of the release blend is still to run at a point of the flight.
        /// </summary>
        float BlendLeft(Vector3 at)
        {
            // For example, with a 1.5 m blend and a point 0.6 m from the flight's start, 0.9 m
            // remains. A negative result counts as no blend at callers.
            return _state.ReleaseBlend > 0f
                ? _state.ReleaseBlend - Vector3.Distance(_state.Position, at) : 0f;
        }

        /// <summary>
        /// Where the flight is after a time and how fast: ramped up to its top speed, then
        /// dropping under its gravity.
        /// </summary>
        void Travel(float t, out Vector3 position, out Vector3 velocity, out float travelled)
        {
            // A near-zero start speed gives no direction, so the flight only drops under gravity,
            // as hovers and falls from rest do.
            var initial = _state.Velocity.magnitude;
            var direction = initial > 1E-4f ? _state.Velocity / initial : Vector3.zero;

            var acceleration = _state.Acceleration;
            float distance;
            float speed;
            // For example, starting at 25, top speed 40 and acceleration 60: top speed comes at
            // 0.25 s. At t = 0.5 the distance is 6.25 + 1.875 + 10 = 18.125 m and the speed is 40.
            if (acceleration > 0f && _state.MaxSpeed > initial) {
                var toTop = (_state.MaxSpeed - initial) / acceleration;
                var seconds = Mathf.Min(t, toTop);
                distance = initial * seconds + 0.5f * acceleration * seconds * seconds
                    + _state.MaxSpeed * Mathf.Max(0f, t - toTop);
                speed = initial + acceleration * seconds;
            } else {
                distance = initial * t;
                speed = initial;
            }

            // Gravity adds a separate downward droop. It also counts toward the distance that
            // drives the spin.
            var droop = 0.5f * _state.Gravity * t * t;
            position = _state.Position + direction * distance + Vector3.down * droop;
            velocity = direction * speed + Vector3.down * (_state.Gravity * t);
            travelled = distance + droop;
        }

        Quaternion FlightRotation(float t, float travelled, float speed)
        {
            // A non-zero spin axis means tumbling: a fixed rate about that axis applied to the
            // stored start rotation.
            if (_state.SpinAxis.sqrMagnitude > 0.5f) {
                // A bouncing axe tumbles about its own axis, slower while hovering.
                var rate = _state.Precision ? TumbleSpeed * HoverSpinRatio : TumbleSpeed;
                _spin = (_state.Spin + t * rate) % 360f;
                return Quaternion.AngleAxis(_spin, _state.SpinAxis) * _state.Rotation;
            }

            // Otherwise the spin follows distance, so at 22.5°/m a faster flight spins faster. The
            // heading frame follows the current direction.
            var turned = travelled * SpinPerMeter;
            _spin = (_state.Spin + turned) % 360f;

            // The whoosh plays only for flights launched above 1 m/s. The rate passed in is the
            // spin in degrees per second.
            if (_state.Velocity.sqrMagnitude > 1f) SpinSound(turned, speed * SpinPerMeter, _state.StartTicks);

            // A horizontal throw spins flat about the frame's up. A vertical throw spins end over
            // end about the right axis from the base rotation.
            var swing = _state.Horizontal
                ? Quaternion.AngleAxis(_spin, Vector3.up)
                : Quaternion.AngleAxis(_spin, Vector3.right) * BaseRotation;

            var framed = FlightFrame(_direction) * swing;

            // Blends out of the release pose over the first stretch of the flight.
            if (_state.ReleaseBlend > 0f) {
                // For example, 0.75 m into a 1.5 m blend the pose is halfway, at SmoothStep(0.5) =
                // 0.5.
                var blend = Mathf.SmoothStep(0f, 1f, travelled / _state.ReleaseBlend);
                return Quaternion.Slerp(_state.Rotation, framed, blend);
            }

            return framed;
        }

        /// <summary>
        /// The tumble of a bouncing axe as an angular velocity for its physics body.
        /// </summary>
        Vector3 TumbleVelocity()
        {
            return _state.SpinAxis.sqrMagnitude > 0.5f ? _state.SpinAxis * (TumbleSpeed * Mathf.Deg2Rad) : Vector3.zero;
        }

        void UpdateStuck()
        {
            // Within a short window after a hit, a victim that dies or a piece that goes away
            // lets the axe fly on as if it had passed through.
            if (_authority && (!ReferenceEquals(_victim, null) || !ReferenceEquals(_struck, null))) {
                if (AxeNet.NowSeconds() - _victimHitTime > KillWindow) {
                    _victim = null;
                    _struck = null;
                } else if (!ReferenceEquals(_victim, null)
                    ? _victim == null || _victim.GetHealth() <= 0f : Gone(_struck)) {
                    if (!ReferenceEquals(_victim, null)) _killed.Add(_victim);
                    else _fellings.Add(_struckFelling);

                    var felled = ReferenceEquals(_victim, null);
                    // The flight resumes from the snapshot taken at the hit, with a fresh release
                    // blend from the current pose. A felled piece also carries its prefab, root
                    // and id for the mirrors.
                    BeginFlight(_victimFrom, _victimVelocity, _victimGravity,
                        _victimSpin, false, default(Vector3), _victimAcceleration,
                        _victimMaxSpeed, false, null, ReleaseBlendDistance,
                        felled ? _struckPrefab : 0,
                        felled ? _struckFelling.Root : Vector3.zero,
                        felled ? _struckFelling.Id : ZDOID.None);
                    return;
                }
            }

            if (_state.Target.IsNone()) {
                if (_blending) {
                    var t = Mathf.Clamp01((Time.time - _blendStart) / RestBlendTime);
                    Place(Vector3.Lerp(_blendFrom, _state.Position, t),
                        Quaternion.Slerp(_blendFromRotation, _state.Rotation, t));
                    _blending = t < 1f;
                }

                // Mirrors and parked axes do nothing more. The authority checks its support at
                // most every SupportCheckInterval seconds.
                if (!_authority || _parked) return;

                // The axe falls once what it rests on is gone.
                _supportCheck -= Time.deltaTime;
                if (_supportCheck > 0f) return;
                _supportCheck = SupportCheckInterval;

                if (_support == null || !_support.enabled || !_support.gameObject.activeInHierarchy)
                    Fall();
                return;
            }

            // An anchored axe whose anchor is lost falls on the authority. A mirror keeps trying
            // to resolve the anchor and stays where it is until it does.
            if (_anchor == null) {
                if (_authority) {
                    Fall();
                    return;
                }

                ResolveAnchor();
                if (_anchor == null) return;
                SetVisible(true);
            }

            // A skin anchor that became invalid is dropped. The next frame then resolves it again
            // or falls.
            if (_skin != null && !_skin.Valid) {
                _anchor = null;
                _skin = null;
                _sway = null;
                return;
            }

            AnchoredPose(out var anchored, out var rotation);
            Place(anchored, rotation);
        }

        void UpdateReturn()
        {
            // With the thrower gone, the return ends at once: caught by the keeper on the
            // authority, destroyed on a mirror.
            if (_thrower == null) {
                 if (_authority && _keeper != null) _keeper.OnCaught();
                 else Destroy(gameObject);
                 return;
            }

            var elapsed = ReturnElapsed();

            var reach = _keeper != null ? _keeper.Reach : null;
            // Posing the reach each frame keeps the hand's pose current for CatchPoint.
            if (reach != null) reach.Pose();

            // During the delay the axe wiggles and rips out in place.
            if (!_departed && _state.Delay > 0f && elapsed < _state.Delay) {
                UpdateRipOut(Mathf.Max(0f, elapsed));
                return;
            }

            // Departure can wait while the base pose is still unknown. Until then the return does
            // not advance.
            if (!_departed && !Depart()) return;

            // The clock is read again, since Depart may have republished with a new StartTicks.
            elapsed = ReturnElapsed();
            var flown = Mathf.Max(0f, elapsed - _state.Delay);
            // For example, with a 0.42 s delay, a 0.75 s duration and 0.8 s elapsed, flown is 0.38
            // s and u ≈ 0.51. A zero duration finishes at once.
            var u = _state.Duration > 0f ? Mathf.Clamp01(flown / _state.Duration) : 1f;

            var path = ReturnCurve.Launch(u, _state.Duration, out var tumble);
            var eased = ReturnCurve.Ease(path);
            var position = CatchPoint(out var hand);

            var heading = _state.Heading.sqrMagnitude > 0.5f
                ? _state.Heading : Level(_thrower.transform.forward, Vector3.forward);

            var liftStart = _state.LiftStart > 0f ? _state.LiftStart : ReturnCurve.BaseLift(_state.Span);
            var liftEnd = _state.LiftEnd > 0f ? _state.LiftEnd : ReturnCurve.BaseArrivalLift(_state.Span);

            // The arc runs from the departure point to this frame's catch point, so the path
            // follows a moving hand.
            var arc = ReturnCurve.Evaluate(_departPosition, position,
                Vector3.Cross(Vector3.up, heading), heading, _state.Span, Settings.CurveAmount.Value,
                liftStart, liftEnd, eased, out var tangent);
            var floored = ReturnCurve.Floor(arc, eased);

            // Lifted off the ground, the axe faces the way it actually moves.
            var toward = floored - _lastPosition;
            if (floored.y - arc.y > 0.01f && toward.sqrMagnitude > 1E-6f) {
                _direction = toward.normalized;
            } else if (tangent.sqrMagnitude > 1E-4f) {
                _direction = tangent.normalized;
            }

            // The tumble runs until the catch blend begins.
            const float TumbleEnd = 1f - CatchBlend;
            // For example, a 20 m span gives 432°. The tumble is held at 80% of the eased path,
            // 345.6°, while the catch blend runs.
            var idealAngle = ReturnTurnsPerMeter * 360f * _state.Span;
            var angle = idealAngle * Mathf.Min(eased, TumbleEnd);
            var frame = FlightFrame(_direction) * Quaternion.AngleAxis(angle, Vector3.right)
                * BaseRotation;

            // Continuity with the last frame keeps the quaternion from flipping sign.
            if (Quaternion.Dot(_hasLastFlight ? _lastFlight : _departRotation, frame) < 0f)
                frame = Negate(frame);
            _lastFlight = frame;
            _hasLastFlight = true;

            // The turn into the flight frame finishes only after both 10% of the eased path and
            // 0.1 s of flight.
            var held = SlerpPath(_departRotation, frame,
                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(
                    eased / DepartureBlend, flown / DepartureTurnTime))));
            if (eased > TumbleEnd) {
                // Blends into the hand's pose over the last stretch.
                if (_hasLastHand && Quaternion.Dot(_lastHand, hand) < 0f) hand = Negate(hand);
                _lastHand = hand;
                _hasLastHand = true;

                // The sign is chosen once per departure, so the target does not flip halfway
                // through the blend.
                if (_catchSign == 0) _catchSign = Quaternion.Dot(held, hand) < 0f ? -1 : 1;
                var matched = _catchSign < 0 ? Negate(hand) : hand;
                held = SlerpPath(held, matched, (eased - TumbleEnd) / CatchBlend);
            }
            // While tumbling, the whoosh rate is the tumble's degrees per second along the path.
            // It is zero once the catch blend begins.
            if (_state.Duration > 0f)
                SpinSound(angle, eased < TumbleEnd
                    ? idealAngle * ReturnCurve.Pace(path) * tumble / _state.Duration : 0f,
                    _returnKey);
            // The return strikes characters along this frame's step only when return damage is
            // enabled.
            if (_authority && Settings.ReturnDamageMultiplier.Value > 0f) ReturnHits(_lastPosition, floored);

            _lastPosition = floored;
            Place(floored, held);

            // At the end of the path the axe is caught. Its light is handed to the thrower's right
            // hand to fade.
            if (u >= 1f) {
                // The light fades out on the hand that caught the axe.
                var visuals = _thrower.GetVisEquipment();
                LightFade.Release(_light,
                    visuals != null ? visuals.m_rightHand : null);
                _light = null;
                if (_authority) _keeper.OnCaught();
                else Destroy(gameObject);
            }
        }

        /// <summary>
        /// The return's clock, never running backwards.
        /// </summary>
        float ReturnElapsed()
        {
            // _returnNow starts at double.MinValue, so the first read takes the current time.
            _returnNow = Math.Max(_returnNow, AxeNet.NowSeconds());
            return (float) (_returnNow - _state.StartSeconds);
        }

        /// <summary>A fresh return clears every latch the last one held.</summary>
        void ResetReturn()
        {
            _returnNow = double.MinValue;
            // The whoosh segment key becomes the return's start, so its turn count restarts.
            _returnKey = _state.StartTicks;
            _hasHeld = false;
            _handWeight = -1f;
        }

        void UpdateRipOut(float elapsed)
        {
            // With no base pose known, nothing is placed this frame.
            if (!BasePose(out var basePosition, out var baseRotation)) return;

            // The wiggle takes the delay minus the rip-out time. For example, 0.42 - 0.12 = 0.3 s.
            var gate = Mathf.Max(0f, _state.Delay - RipOutTime);
            // The wiggle turns about the edge point, so the edge stays where it is while the
            // handle swings.
            var tip = basePosition + baseRotation * _edge;
            var ripDistance = _state.RipOut.magnitude;
            var ripAxis = ripDistance > 1E-4f ? _state.RipOut / ripDistance : Vector3.zero;

            // A wiggle along the exit line also lifts the axe a little.
            var raise = ripDistance > 1E-4f && _state.WiggleAxis.sqrMagnitude > 0.25f
                && Vector3.Dot(_state.WiggleAxis.normalized, ripAxis) > 0.99f
                ? Mathf.Min(LyingRaise, ripDistance) : 0f;

            if (gate > 0f && elapsed < gate) {
                // The wiggle: a whole number of swings, growing over the wait.
                var waited = Mathf.Clamp01(elapsed / gate);
                // A whole number of cycles makes the swing end at zero when the wiggle ends. A 0.3
                // s wiggle gives 3 swings growing from 5° to 10°.
                var cycles = Mathf.Max(1, Mathf.RoundToInt(gate * WiggleFrequency));
                var swing = WiggleAngle * Mathf.Lerp(WiggleStartShare, 1f, waited)
                    * Mathf.Sin(2 * Mathf.PI * cycles * waited);
                var axis = _state.WiggleAxis.sqrMagnitude > 0.25f ? _state.WiggleAxis.normalized : Vector3.up;
                var framed = baseRotation * Quaternion.AngleAxis(swing, axis);

                // The lift is reached a third of the way through the wiggle.
                var grown = raise * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(waited * 3f));
                Place(tip - framed * _edge + baseRotation * (ripAxis * grown), framed);
            } else {
                // The rip-out itself: the axe eases out along its exit line.
                RipBite(tip, baseRotation);

                // Ease-out: halfway through the time the axe has covered 75% of the exit.
                var walked = Mathf.Clamp01((elapsed - gate) / RipOutTime);
                walked = 1f - (1f - walked) * (1f - walked);
                // After a lifted wiggle the exit starts from the lift already reached. A 6 cm lift
                // on a 0.3 m exit starts at 0.2.
                var reach = raise > 0f ? Mathf.Lerp(raise / ripDistance, 1f, walked) : walked;
                Place(basePosition + baseRotation * (_state.RipOut * reach), baseRotation);
            }

            _lastPosition = transform.position;
        }

        /// <summary>
        /// The effect of the axe tearing free, played once by the authority.
        /// </summary>
        void RipBite(Vector3 edge, Quaternion rotation)
        {
            // The latch is set only by a rip-out not from the ground, and it plays once on the
            // authority.
            if (!_ripping || !_authority) return;
            _ripping = false;

            var along = rotation * _state.RipOut;
            if (along.sqrMagnitude <= 1E-4f) return;

            Effects.RipOut(edge, -along.normalized, _ripCreature);
        }

        /// <summary>
        /// Where the axe rests before it leaves: on its anchor while that is there, else the last
        /// known pose.
        /// </summary>
        bool BasePose(out Vector3 position, out Quaternion rotation)
        {
            // A world-stuck axe rests at its published pose.
            if (_state.Target.IsNone()) {
                position = _state.Position;
                rotation = _state.Rotation;
                return true;
            }

            // A live anchor gives the current pose, which is also cached as the last known pose.
            if (_anchor == null) ResolveAnchor();
            if (_anchor != null && (_skin == null || _skin.Valid)) {
                AnchoredPose(out position, out rotation);
                _basePosition = position;
                _baseRotation = rotation;
                _baseKnown = true;
                SetVisible(true);
                return true;
            }

            // Without an anchor, the last cached pose is used. It returns false only when no pose
            // was ever known.
            _anchor = null;
            _skin = null;
            _sway = null;
            position = _basePosition;
            rotation = _baseRotation;

            // With no pose known yet the axe stays hidden.
            if (!_baseKnown) SetVisible(false);
            return _baseKnown;
        }

        void AnchoredPose(out Vector3 position, out Quaternion rotation)
        {
            // A skin anchor follows its vertex frame. Otherwise the local pose is in the anchor
            // transform's space. The rotation always follows the anchor transform.
            position = _skin != null ? _skin.Position() + _skin.Rotation() * _anchorPosition
                : _anchor.TransformPoint(_anchorPosition);
            rotation = _anchor.rotation * _anchorRotation;

            if (_sway != null && _sway.Valid) _sway.Apply(ref position, ref rotation);
        }

        /// <summary>
        /// The axe leaves its rest and starts its flight home. The authority publishes the
        /// departure once, detached from the anchor.
        /// </summary>
        bool Depart()
        {
            // Departure waits for a base pose, and plays the rip effect if the wiggle phase was
            // skipped.
            if (!BasePose(out var basePosition, out var baseRotation)) return false;
            RipBite(basePosition + baseRotation * _edge, baseRotation);

            // The flight home starts where the rip-out ends, and every continuity latch starts
            // fresh.
            _departPosition = basePosition + baseRotation * _state.RipOut;
            _departRotation = baseRotation;
            _lastPosition = _departPosition;
            _hasLastFlight = false;
            _hasLastHand = false;
            _catchSign = 0;
            _frameUp = Vector3.zero;
            bool wasAttached = !_state.Target.IsNone();
            _anchor = null;
            _skin = null;
            _sway = null;
            SetVisible(true);
            SetMoving(true);
            _departed = true;

            // An attached departure is republished as detached, at the departure pose, with
            // StartTicks moved forward by the old delay. Elapsed time then stays consistent on
            // every peer, and ApplyNetState treats the new state as the same return.
            if (_authority && wasAttached) {
                var previous = _state;
                _state = new AxeNetState {
                    Phase = AxePhase.Returning,
                    StartTicks = previous.StartTicks + (long) (previous.Delay * TimeSpan.TicksPerSecond),
                    Position = _departPosition,
                    Rotation = _departRotation,
                    Target = ZDOID.None,
                    Bone = "",
                    Skin = "",
                    Vertex = -1,
                    Duration = previous.Duration,
                    Span = previous.Span,
                    Heading = previous.Heading,
                    LiftStart = previous.LiftStart,
                    LiftEnd = previous.LiftEnd,
                    Horizontal = previous.Horizontal,
                };
                Publish();
            }
            return true;
        }

        /// <summary>Slerps between two poses as given, without picking the shorter arc.</summary>
        static Quaternion SlerpPath(Quaternion from, Quaternion to, float t)
        {
            // The cosine comes from the raw dot product with no sign flip, so the caller's choice
            // of sign decides which way the rotation goes.
            var angle = Mathf.Acos(Mathf.Clamp(from.x * to.x + from.y * to.y + from.z * to.z + from.w * to.w, -1f, 1f));
            var sin = Mathf.Sin(angle);
            // Nearly identical or opposite poses cannot be interpolated, so the nearer end is
            // taken.
            if (sin < 1E-3f) return t < 0.5f ? from : to;

            var a = Mathf.Sin((1f - t) * angle) / sin;
            var b = Mathf.Sin(t * angle) / sin;
            return Quaternion.Normalize(new Quaternion(
                a * from.x + b * to.x, a * from.y + b * to.y,
                a * from.z + b * to.z, a * from.w + b * to.w));
        }

        static Quaternion Negate(Quaternion q)
        {
            return new Quaternion(-q.x, -q.y, -q.z, -q.w);
        }

        /// <summary>
        /// Flattens a direction onto the horizontal, falling back when it has none.
        /// </summary>
        static Vector3 Level(Vector3 axis, Vector3 fallback)
        {
            // For example, (0, 1, 0) with fallback forward gives forward; (3, 2, 4) gives (0.6, 0,
            // 0.8).
            axis.y = 0f;
            return axis.sqrMagnitude > 1E-4f ? axis.normalized : fallback;
        }

        /// <summary>
        /// The whoosh, tied to the spin: one sound per turn, at a pitch that reads its rate.
        /// </summary>
        void SpinSound(float turned, float rate, long segment)
        {
            // A new segment, that is a new flight or return, restarts the turn count.
            if (segment != _soundSegment) { _soundSegment = segment; _whooshTurn = 0; }

            // The first whoosh comes at 180° of spin, then one each 360°.
            var turn = Mathf.FloorToInt((turned + 180f) / 360f);
            if (turn <= _whooshTurn) return;
            _whooshTurn = turn;

            // Turns closer than WhooshSpacing are counted but stay silent.
            if (Time.time - _lastWhoosh < WhooshSpacing) return;
            _lastWhoosh = Time.time;
            Effects.Whoosh(transform, Mathf.Clamp(rate / WhooshSpin, MinWhooshPitch, MaxWhooshPitch));
        }

        /// <summary>
        /// A weak-spot rebound: the axe pops straight up, tumbling, to hover at its apex.
        /// </summary>
        void PrecisionRicochet(Vector3 at)
        {
            // A random horizontal kick, with a tumble axis near world up tilted toward it by up to
            // 15°.
            var kick = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward;
            var direction = Quaternion.AngleAxis(Random.Range(-MaxTumbleTilt, MaxTumbleTilt), kick) * Vector3.up;
            _striking = false;
            _looseLanding = true;
            // The vertical speed √(2 × 14 × 2.5) ≈ 8.37 m/s peaks 2.5 m up after about 0.6 s.
            // _rising then triggers the hover.
            var lob = kick * MinBounceSpeed + Vector3.up * Mathf.Sqrt(2f * BounceGravity * PrecisionRise);
            BeginFlight(at, lob, BounceGravity, 0f, false, direction);
            _rising = true;
        }

        void BeginHover(Vector3 position)
        {
            _looseLanding = false;
            // The hover is a precision flight with no speed or gravity, tumbling on the ricochet's
            // axis.
            BeginFlight(position, Vector3.zero, 0f, 0f, false, _state.SpinAxis, 0f, 0f,
                true, null);
            _hoverEnd = AxeNet.NowSeconds() + PrecisionWindow;
            Flash();
            Effects.Shards(position);
        }

        void EndHover()
        {
            _looseLanding = true;
            // After the hover the axe falls from where it is, under bounce gravity, and tumbles on
            // landing.
            BeginFlight(transform.position, Vector3.zero, BounceGravity, 0f, false,
                _state.SpinAxis, 0f, 0f, false, default(Quaternion?), ReleaseBlendDistance);
        }

        /// <summary>
        /// A short burst of the axe's light.
        /// </summary>
        void Flash()
        {
            _flashUntil = Time.time + FlashTime;
        }

        void UpdateFlash()
        {
            // Nothing is flashed until the light's baseline has been captured.
            if (_flashUntil <= 0f || _light == null || _lightIntensity < 0f) return;

            var dim = _moving ? _lightIntensity : _lightIntensity * StuckLightRatio;
            var left = (_flashUntil - Time.time) / FlashTime;

            // At the start of the flash the light is at 7× its dim level and halfway at 4×,
            // settling back to the moving or stuck level.
            if (left <= 0f) { _flashUntil = 0; _light.intensity = dim; return; }

            _light.intensity = dim * (1 + FlashBoost * left);
        }

        /// <summary>
        /// Whether the flight meets a surface at a shallow angle.
        /// </summary>
        static bool Grazing(Vector3 direction, Vector3 normal)
        {
            if (normal.sqrMagnitude < 0.01f) return false;
            // This is the sine of the angle between the flight and the surface plane. It must be
            // positive (approaching) and below sin 8° ≈ 0.139. A 5° hit gives about 0.087 and
            // glances.
            var sine = Vector3.Dot(-direction, normal.normalized);
            return sine > 0f && sine < Mathf.Sin(GlanceAngle * Mathf.Deg2Rad);
        }

        void Glance(Vector3 at, Vector3 velocity, Vector3 normal, float blendLeft)
        {
            _glances++;
            normal.Normalize();

            // The glance starts 5 cm off the surface, so the next sweep does not hit the same face
            // again.
            var origin = at + normal * GlanceClearance;
            var deflected = Vector3.Reflect(velocity, normal) * GlanceSpeedRatio;
            // Continues in the flight's own spin.
            BeginFlight(origin, deflected, RicochetGravity, _spin, false, default(Vector3), 0f, 0f,
                false, blendLeft > 0f ? _pivot.rotation : (Quaternion?)null, blendLeft);
        }

        /// <summary>
        /// The weak spot a hit struck: the hit collider itself, or the nearest convex weak-spot
        /// collider within reach of the point.
        /// </summary>
        static Collider WeakSpotAt(Character character, Collider collider, Vector3 point)
        {
            // A direct hit on a weak-spot collider wins. Otherwise the nearest enabled one within
            // 0.3 m wins.
            if (character.m_weakSpots == null) return null;

            Collider best = null;
            var bestSqrDistance = WeakSpotReach * WeakSpotReach;
            foreach (var spot in character.m_weakSpots) {
                var other = spot != null ? spot.m_collider : null;
                if (other == null || !other.enabled) continue;
                if (other == collider) return other;

                var mesh = other as MeshCollider;
                // Non-convex mesh colliders are skipped, since Unity's ClosestPoint needs convex
                // mesh colliders.
                if (mesh != null && !mesh.convex) continue;

                var sqrDistance = (other.ClosestPoint(point) - point).sqrMagnitude;
                if (sqrDistance <= bestSqrDistance) { bestSqrDistance = sqrDistance; best = other; }
            }
            return best;
        }

        /// <summary>
        /// A body hit in the lower share of the character's height.
        /// </summary>
        static bool InLegs(Character character, Vector3 point)
        {
            var feet = character.transform.position.y;
            // The height is taken as twice the centre's height above the feet. Feet at 0 and a
            // centre at 0.9 give 1.8 m, with legs below 0.54 m.
            var height = 2f * (character.GetCenterPoint().y - feet);
            return height > 0.1f && (point.y - feet) < height * LegShare;
        }

        /// <summary>
        /// A charged throw bursts at the struck point: frost damage and freezing to every valid
        /// character around it.
        /// </summary>
        void Explode(Vector3 point)
        {
            Effects.Nova(point);

            // Every character in the sphere takes frost equal to half the hit's total damage, one
            // hit each.
            var total = _hitData.m_damage.GetTotalDamage();
            var frost = total * NovaFrostRatio;

            var count = Physics.OverlapSphereNonAlloc(point, NovaRadius, Overlaps,
                AxeHits.CharacterMask, QueryTriggerInteraction.Ignore);

            _novaHits.Clear();
            for (var i = 0; i < count; i++) {
                if (Overlaps[i] == null) continue;
                var target = Projectile.FindHitObject(Overlaps[i]).GetComponent<Character>();
                if (target == null || !_novaHits.Add(target)) continue;
                if (!AxeHits.IsValidTarget(_thrower, target, _hitData)) continue;

                var blast = _hitData.Clone();
                blast.m_damage = new HitData.DamageTypes { m_frost = frost };
                blast.m_point = target.GetCenterPoint();

                var away = blast.m_point - point;
                blast.m_dir = away.sqrMagnitude > 1E-4f ? away.normalized : Vector3.up;
                blast.m_hitCollider = null;
                blast.m_ranged = true;

                // Freezing applies only when the frost gauge fills (here by 1). Then the hit
                // carries the frozen status effect.
                var frozen = Frozen.CanFreeze(target) && _keeper.Frost.Add(target, 1f);
                blast.m_statusEffectHash = frozen ? FrozenEffect.Hash : 0;

                target.Damage(blast);
            }
        }

        void BeginFlight(Vector3 from, Vector3 velocity, float gravity, float spin, bool fresh,
            Vector3 spinAxis = default, float acceleration = 0f, float maxSpeed = 0f,
            bool precision = false, Quaternion? release = null,
            float releaseBlend = ReleaseBlendDistance, int felledPrefab = 0, Vector3 felledRoot = default,
            ZDOID felledId = default)
        {
            // Any physics body is removed first, so the flight drives the transform alone.
            StopPhysics();

            // Each flight starts from a fresh frame.
            _frameUp = Vector3.zero;

            // A fresh flight restarts the time and distance limits and forgets hit characters, cut
            // trees, felled debris and glances. A continued flight keeps them.
            if (fresh) {
                _aimTurnPending = false;
                _flightStart = AxeNet.NowSeconds();
                _flightOrigin = from;
                _cutTrees.Clear();
                _killed.Clear();
                _fellings.Clear();
                _glances = 0;
            }
            _rising = false;
            _anchor = null;
            _skin = null;
            _sway = null;
            _support = null;
            _parked = false;
            _stuckIn = null;
            _victim = null;
            _struck = null;
            _lastPosition = from;
            if (velocity.sqrMagnitude > 1E-4f) _direction = velocity.normalized;

            // The rotation is the release pose when given, the current pose for a tumble, and
            // identity otherwise. A release blend is stored only with a release pose.
            _state = new AxeNetState {
                Phase = AxePhase.Flying,
                StartTicks = AxeNet.NowTicks(),
                Position = from,
                Velocity = velocity,
                Gravity = gravity,
                Acceleration = acceleration,
                MaxSpeed = maxSpeed,
                Rotation = release ?? (spinAxis == Vector3.zero
                    ? Quaternion.identity : _pivot.rotation),
                ReleaseBlend = release != null ? releaseBlend : 0f,
                FelledPrefab = felledPrefab,
                FelledRoot = felledRoot,
                FelledId = felledId,
                Target = ZDOID.None,
                Bone = "",
                Spin = spin,
                SpinAxis = spinAxis,
                Precision = precision,
                Horizontal = _horizontal,
            };
            _spin = spin;
            // Flights slower than 1 m/s (hovers, drops from rest) show as not moving.
            SetMoving(velocity.sqrMagnitude > 1f);
            Publish();
        }

        void Fall()
        {
            // Outside the loaded zones the axe waits instead of falling.
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(transform.position)) {
                Park(transform.position);
                return;
            }

            _striking = false;
            // A lying axe falls with loose landing, so it tumbles again when it lands. Every fall
            // is a fresh, non-striking flight.
            _looseLanding = _lying;
            _lying = false;
            BeginFlight(transform.position, Vector3.zero, FallGravity, 0f, true);
        }

        /// <summary>
        /// Holds the axe where it is, resting on nothing.
        /// </summary>
        void Park(Vector3 position)
        {
            StopPhysics();
            var rotation = _pivot.rotation;
            _anchor = null;
            _skin = null;
            _sway = null;
            _support = null;
            // Parked means stuck in the world with no support, so support checks skip it until a
            // recall or new flight.
            _parked = true;
            _stuckIn = null;
            _victim = null;
            _struck = null;
            _state = new AxeNetState {
                Phase = AxePhase.Stuck,
                StartTicks = AxeNet.NowTicks(),
                Position = position,
                Rotation = rotation,
                Target = ZDOID.None,
                Bone = "",
                Vertex = -1,
                Horizontal = _horizontal,
            };
            Place(position, rotation);
            SetMoving(false);
            Publish();
        }

        /// <summary>
        /// The swept cast of one flight step. Young trees are cut and flown through, falling
        /// debris and invalid targets are passed; everything else stops the flight.
        /// </summary>
        bool Sweep(Vector3 from, Vector3 to, out RaycastHit hit, out IDestructible destructible,
            out Character character, out GameObject struck)
        {
            hit = default(RaycastHit);
            destructible = null;
            character = null;
            struck = null;

            var travel = to - from;
            var distance = travel.magnitude;
            // A step under 0.1 mm sweeps nothing.
            if (distance < 1E-4f) return false;

            var direction = travel / distance;
            var count = Physics.SphereCastNonAlloc(from, HitRadius, direction, Hits, distance,
                AxeHits.SolidMask, QueryTriggerInteraction.Ignore);

            AxeHits.SortByDistance(Hits, count);
            for (var i = 0; i < count; i++) {
                var candidate = Hits[i];
                if (candidate.collider == null) continue;
                var target = Projectile.FindHitObject(candidate.collider);
                // The thrower is always skipped, striking or not.
                if (target == _thrower.gameObject) continue;

                var candidateDestructible = target.GetComponent<IDestructible>();
                var candidateCharacter = candidateDestructible as Character;

                // A character is struck once per flight, and only when it is a valid target.
                if (candidateCharacter != null && (!_striking || _killed.Contains(candidateCharacter)
                    || !AxeHits.IsValidTarget(_thrower, candidateCharacter, _hitData))) continue;

                // An overlap at the start carries no point of its own.
                if (candidate.distance <= 0) {
                    // A start overlap has no usable contact, so the point becomes the step's start
                    // and the normal faces back along the step.
                    candidate.point = from;
                    candidate.normal = -travel / distance;
                }

                // Debris and young trees are passed only while striking. A falling or bouncing axe
                // lands on them.
                if (_striking && candidateCharacter == null && IsDebris(target)) continue;

                if (_striking && candidateDestructible != null && candidateCharacter == null
                    && AxeHits.IsYoungTree(target)) {
                    CutThrough(candidateDestructible, target, candidate.point, travel / distance);
                    continue;
                }

                // The first hit left in distance order ends the step.
                hit = candidate;
                destructible = candidateDestructible;
                character = candidateCharacter;
                struck = target;
                return true;
            }

            return false;
        }

        /// <summary>
        /// What a felled object leaves behind, recorded so the flight passes through it.
        /// </summary>
        static Felling FellingOf(GameObject felled, Vector3 root, ZDOID id)
        {
            // The stable hashes of the log, stub and spawned prefabs are stored as 0 when missing.
            // IsDebris never matches a zero prefab.
            var record = new Felling { Root = root, Id = id };

            var tree = felled.GetComponent<TreeBase>();
            if (tree != null) { record.Log = PrefabHash(tree.m_logPrefab); record.Stub = PrefabHash(tree.m_stubPrefab); }

            var log = felled.GetComponent<TreeLog>();
            if (log != null)
                record.Log = PrefabHash(log.m_subLogPrefab);

            var destructible = felled.GetComponent<Destructible>();
            if (destructible != null) record.Spawn = PrefabHash(destructible.m_spawnWhenDestroyed);
            return record;
        }

        static int PrefabHash(GameObject prefab)
        {
            return prefab != null ? prefab.name.GetStableHashCode() : 0;
        }

        /// <summary>
        /// Whether an object is one of the pieces a felled object released.
        /// </summary>
        bool IsDebris(GameObject hitObject)
        {
            // Only networked objects with a known prefab can match.
            if (_fellings.Count == 0 || hitObject == null) return false;
            var view = hitObject.GetComponent<ZNetView>();
            var zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null) return false;

            var prefab = zdo.GetPrefab();
            if (prefab == 0) return false;

            var position = hitObject.transform.position;
            foreach (var felling in _fellings) {
                var distance = (position - felling.Root).sqrMagnitude;

                // The exact object that was felled always passes.
                if (!felling.Id.IsNone() && zdo.m_uid == felling.Id) return true;

                // Stubs and spawned remains pass only within 1 m of the felled root.
                if (prefab == felling.Stub || prefab == felling.Spawn) {
                    if (distance < RootReach * RootReach) return true;
                }

                // Logs pass within 15 m, and only while their body is awake.
                if (prefab != felling.Log || distance >= DebrisReach * DebrisReach) continue;

                // A log counts while it is still moving.
                var body = hitObject.GetComponent<Rigidbody>();
                if (body != null && !body.IsSleeping()) return true;
            }
            return false;
        }

        static bool Gone(GameObject target)
        {
            // Inactive objects, and objects with no valid network view, count as gone.
            if (target == null || !target.activeInHierarchy) return true;
            var view = target.GetComponent<ZNetView>();
            return view == null || !view.IsValid();
        }

        void Impact(RaycastHit hit, Vector3 at, Vector3 velocity, IDestructible destructible,
            Character character, GameObject struck, Quaternion flight)
        {
            var direction = _direction;

            // A non-striking axe never damages: with loose landing it tumbles, otherwise it sticks
            // without a character.
            if (!_striking) {
                if (_looseLanding) {
                    BeginLoose(at, velocity, _pivot.rotation, TumbleVelocity());
                    return;
                }
                Stick(hit.collider, hit.point, hit.normal, direction, null, flight);
                return;
            }

            // The struck piece's view, prefab and id are read before the damage, which can destroy
            // it.
            var victimView = character == null && struck != null
                ? struck.GetComponent<ZNetView>() : null;
            var victimValid = victimView != null && victimView.IsValid();
            var victimPrefab = victimValid ? victimView.GetZDO().GetPrefab() : 0;
            var victimId = victimValid ? victimView.GetZDO().m_uid : ZDOID.None;
            var victimCenter = struck != null ? struck.transform.position : at;

            var blendLeft = BlendLeft(at);

            var pierce = false;
            var remoteOwned = false;

            var weakSpot = character != null
                ? WeakSpotAt(character, hit.collider, hit.point) : null;

            // Each destructible gets its own copy of the hit. The collider is the weak spot when
            // one is found, so the game can apply it.
            if (destructible != null) {
                var hitData = _hitData.Clone();
                hitData.m_hitCollider = weakSpot != null ? weakSpot : hit.collider;
                hitData.m_point = hit.point;
                hitData.m_dir = direction;
                hitData.m_ranged = true;

                // The frost gauge fills by the throw kind's amount. Freezing applies only to
                // characters that can freeze.
                var frozen = character != null && Frozen.CanFreeze(character)
                    && _keeper.Frost.Add(character, _horizontal ? FrostGauge.HorizontalFrost : FrostGauge.VerticalFrost);
                hitData.m_statusEffectHash = frozen ? FrozenEffect.Hash : 0;

                // A horizontal throw to the legs staggers.
                if (character != null && _horizontal && !frozen && !Frozen.HasMarker(character)
                    && InLegs(character, hit.point))
                    hitData.m_staggerMultiplier = ForcedStagger;

                destructible.Damage(hitData);

                if (character != null) {
                    _thrower.RaiseSkill(hitData.m_skill, hitData.m_skillRaiseAmount);
                    _thrower.AddAdrenaline(Adrenaline);
                }

                // A piece this peer owns is destroyed at once; one owned elsewhere later.
                pierce = victimValid && !victimView.IsValid();
                remoteOwned = victimValid && !pierce && !victimView.IsOwner();
            }

            // Killed needs the character at zero health now. Blunt means a hard non-character
            // target that was not destroyed.
            var killed = character != null && character.GetHealth() <= 0f;
            var blunt = character == null && !pierce && AxeHits.IsHard(destructible);

            // A glance needs a surviving, non-blunt, non-character hit at a grazing angle with
            // glances left.
            var glanced = !killed && !pierce && !blunt && character == null && _glances < MaxGlances
                && Grazing(direction, hit.normal);

            // Blunt targets and horizontal hits on surviving characters rebound. A rebound that
            // struck a weak spot becomes the precision ricochet instead.
            var rebound = !killed && !pierce && (blunt || (character != null && _horizontal));
            var precisionBounce = rebound && weakSpot != null;
            if (blunt) Effects.Bounce(hit.point, direction);
            else Effects.Impact(hit.point, direction, character != null);
            BaseAI.DoProjectileHitNoise(hit.point, _hitNoise, _thrower);

            // A charge bursts at the first impact of any outcome, then is spent.
            if (_charged) {
                _charged = false;
                Explode(hit.point);
            }

            // Through a kill or a destroyed piece the flight continues unchanged. The piece is
            // recorded so its debris passes, on this peer and on mirrors.
            if (killed || pierce) {
                if (pierce) _fellings.Add(FellingOf(struck, victimCenter, victimId));
                else _killed.Add(character);

                // Through what it destroyed, the axe flies on.
                BeginFlight(at, velocity, _state.Gravity, _spin, false,
                    default(Vector3), _state.Acceleration, _state.MaxSpeed, false,
                    blendLeft > 0f ? _pivot.rotation : (Quaternion?) null,
                    blendLeft, pierce ? victimPrefab : 0,
                    pierce ? victimCenter : Vector3.zero,
                    pierce ? victimId : ZDOID.None);
            } else if (glanced) {
                Glance(at, velocity, hit.normal, blendLeft);
            } else if (precisionBounce) {
                PrecisionRicochet(at);
            } else if (rebound) {
                Bounce(at, blunt ? hit.normal : Vector3.zero);
            } else {
                // The flight state is copied before Stick overwrites it, for the snapshot below.
                var state = _state;
                Stick(hit.collider, hit.point, hit.normal, direction,
                    character, flight);

                // Should the victim die or the piece go away shortly after, the axe flies on
                // from here.
                if (character != null || remoteOwned) {
                    _victim = character;
                    _struck = remoteOwned ? struck : null;
                    _struckFelling = remoteOwned ? FellingOf(struck, victimCenter, victimId) : default(Felling);
                    _struckPrefab = remoteOwned ? victimPrefab : 0;

                    _victimHitTime = AxeNet.NowSeconds();
                    _victimFrom = at;
                    _victimVelocity = velocity;
                    _victimGravity = state.Gravity;
                    _victimAcceleration = state.Acceleration;
                    _victimMaxSpeed = state.MaxSpeed;
                    _victimSpin = _spin;
                }
            }
        }

        void Bounce(Vector3 at, Vector3 surface)
        {
            // Away from a hard surface within a spread, or any way when there is none.
            var planar = Vector3.ProjectOnPlane(surface, Vector3.up);
            // The kick heads away from the surface's horizontal normal within ±70°. When the
            // normal is nearly vertical or absent, the kick goes any horizontal way.
            var kick = planar.sqrMagnitude > MinPenetration
                ? Quaternion.AngleAxis(Random.Range(-SurfaceSpread, SurfaceSpread), Vector3.up) * planar.normalized
                : Quaternion.AngleAxis(
                    Random.Range(0f, 360f), Vector3.up) * Vector3.forward;

            // The tumble axis follows the blade's plane, tilted a little.
            var blade = _horizontal ? Vector3.up : Vector3.Cross(Vector3.up, _direction);
            if (blade.sqrMagnitude < 0.01f) blade = Vector3.Cross(Vector3.up, kick);
            var tumbleAxis = Quaternion.AngleAxis(
                Random.Range(-MaxTumbleTilt, MaxTumbleTilt), kick) * blade.normalized;
            _striking = false;
            _looseLanding = true;

            // The lob is not striking and lands loose, so the next solid contact starts physics.
            var lob = kick * Random.Range(MinBounceSpeed, MaxBounceSpeed) + Vector3.up * BounceLift;
            BeginFlight(at, lob, BounceGravity, 0f, false, tumbleAxis);
        }

        /// <summary>
        /// Whether a bouncing axe has reached something solid on this step.
        /// </summary>
        static bool LooseContact(Vector3 from, Vector3 to, out Vector3 at)
        {
            at = from;
            // Already touching at the start counts as contact at the start.
            if (Physics.CheckSphere(from, LooseRadius, AxeHits.StaticMask, QueryTriggerInteraction.Ignore)) return true;

            var travel = to - from;
            var distance = travel.magnitude;
            RaycastHit hit;
            if (distance < 1E-4f || !Physics.SphereCast(from, LooseRadius, travel / distance, out hit, distance,
                AxeHits.StaticMask, QueryTriggerInteraction.Ignore)) return false;

            // The contact is the sphere's centre at the hit distance, where the physics body will
            // start.
            at = from + travel / distance * hit.distance;
            return true;
        }

        void BeginLoose(Vector3 position, Vector3 velocity, Quaternion rotation,
            Vector3 angularVelocity)
        {
            // Outside the loaded zones the axe waits instead of tumbling.
            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(position)) {
                Park(position);
                return;
            }

            _looseLanding = false;
            _state = new AxeNetState {
                Phase = AxePhase.Loose,
                StartTicks = AxeNet.NowTicks(),
                Position = position,
                Rotation = rotation,
                Velocity = velocity,
                AngularVelocity = angularVelocity,
                Target = ZDOID.None,
                Bone = "",
                Vertex = -1,
                Horizontal = _horizontal,
            };
            // The authority publishes the same start values it simulates from. Mirrors run their
            // own physics from them, and the published rest pose later corrects them.
            StartPhysics(position, rotation, velocity, angularVelocity);
            Publish();
        }

        /// <summary>
        /// Gives the axe a physics body with the item's own collider and body settings.
        /// </summary>
        void StartPhysics(Vector3 position, Quaternion rotation, Vector3 velocity, Vector3 angularVelocity)
        {
            StopPhysics();
            var prefab = LeviathanItem.Prefab;
            // The collider and body settings are copied from the item prefab.
            var sourceCollider = prefab != null ? prefab.GetComponentInChildren<MeshCollider>(true) : null;
            var sourceBody = prefab != null ? prefab.GetComponent<Rigidbody>() : null;
            // During physics the root carries the rotation and the pivot is reset, so the body
            // rotates the model.
            transform.SetPositionAndRotation(position, rotation);
            _pivot.localRotation = Quaternion.identity;
            _looseStart = Time.time;
            _restPosition = position;
            _restRotation = rotation;
            _restSince = Time.time;
            SetMoving(true);

            // Without the source collider or body, no physics is added. UpdateLoose then settles
            // the axe at once.
            if (_model == null || sourceCollider == null || sourceBody == null) {
                Log.WarnOnce("ThrownAxe.StartPhysics",
                    "The Leviathan's collider or body not found: a bouncing axe lies where it lands.");
                return;
            }

            _looseCollider = _model.gameObject.AddComponent<MeshCollider>();
            _looseCollider.convex = true;
            _looseCollider.sharedMesh = sourceCollider.sharedMesh;
            _looseCollider.sharedMaterial = sourceCollider.sharedMaterial;
            _model.gameObject.layer = sourceCollider.gameObject.layer;

            // Loose axes do not collide with each other.
            LooseColliders.RemoveAll(other => other == null);
            foreach (var other in LooseColliders) Physics.IgnoreCollision(_looseCollider, other);
            LooseColliders.Add(_looseCollider);

            _body = gameObject.AddComponent<Rigidbody>();
            _body.mass = sourceBody.mass;
            _body.linearDamping = sourceBody.linearDamping;
            _body.angularDamping = sourceBody.angularDamping;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _body.maxAngularVelocity = MaxAngularSpeed;
            _body.linearVelocity = velocity;
            _body.angularVelocity = angularVelocity;
        }

        void StopPhysics()
        {
            if (_body == null && _looseCollider == null) return;

            var rotation = _pivot.rotation;
            if (_body != null) {
                // Unity destroys objects at the end of the frame, so the body is made kinematic
                // first to stop it moving in the meantime.
                _body.isKinematic = true;
                Destroy(_body);
                _body = null;
            }

            if (_looseCollider != null) {
                LooseColliders.Remove(_looseCollider);
                Destroy(_looseCollider);
                _looseCollider = null;
            }

            // The root goes back to identity and the pivot keeps the pose.
            transform.rotation = Quaternion.identity;
            _pivot.rotation = rotation;
        }

        void UpdateLoose()
        {
            if (_body != null) {
                var bodySpeed = _body.linearVelocity.sqrMagnitude;
                // Hysteresis keeps the trail from flickering around a single speed.
                SetTrail(_trailEmitting ? bodySpeed > TrailStopSpeed * TrailStopSpeed
                    : bodySpeed > TrailStartSpeed * TrailStartSpeed);
            }

            // Only the authority decides when a tumble ends. Mirrors keep their physics until a
            // stuck state arrives.
            if (!_authority) return;

            if (ZoneSystem.instance != null && !ZoneSystem.instance.IsZoneLoaded(transform.position)) {
                Park(transform.position);
                return;
            }

            // No body: the axe simply rests where it is.
            if (_body == null) {
                Settle();
                return;
            }

            var position = transform.position;
            // An axe more than 1 m below the ground is put 10 cm above it and settled there.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(position, out var ground)
                && position.y < ground - 1f) {
                // Fallen through the terrain: put back on top of it.
                StopPhysics();
                transform.position = new Vector3(position.x, ground + 0.1f, position.z);
                Settle();
                return;
            }

            var rotation = transform.rotation;

            // The axe settles once it has held still for a moment, is asleep, or has tumbled too long.
            if (Vector3.Distance(position, _restPosition) > RestDrift
                || Quaternion.Angle(rotation, _restRotation) > RestTurn) {
                _restPosition = position;
                _restRotation = rotation;
                _restSince = Time.time;
            }

            // Settling happens when the body sleeps, after 0.3 s still, or after 5 s loose.
            if (_body.IsSleeping() || Time.time - _restSince >= RestDelay
                || Time.time - _looseStart > MaxLooseTime) Settle();
        }

        /// <summary>
        /// Lays the axe down where it came to rest, on whatever lies under it.
        /// </summary>
        void Settle()
        {
            StopPhysics();
            var position = transform.position;
            var rotation = _pivot.rotation;

            _anchor = null;
            _skin = null;
            _sway = null;
            _stuckIn = null;
            _victim = null;
            _struck = null;
            _lying = true;
            // The support is whatever static collider lies within about 1 m below a point 0.2 m
            // up. With none found, the axe parks.
            _support = Physics.Raycast(position + Vector3.up * 0.2f, Vector3.down, out var ground, 1f,
                AxeHits.StaticMask, QueryTriggerInteraction.Ignore) ? ground.collider : null;
            _parked = _support == null;
            _supportCheck = SupportCheckInterval;
            _state = new AxeNetState {
                Phase = AxePhase.Stuck,
                StartTicks = AxeNet.NowTicks(),
                Position = position,
                Rotation = rotation,
                Target = ZDOID.None,
                Bone = "",
                Vertex = -1,
                Horizontal = _horizontal,
            };
            Place(position, rotation);
            SetMoving(false);
            Publish();
        }

        /// <summary>
        /// Sticks the axe into what it hit: a character's skin or bone, a swaying tree, a
        /// networked body, or the world as a plain support.
        /// </summary>
        void Stick(Collider collider, Vector3 point, Vector3 normal, Vector3 direction, Character character,
            Quaternion flight)
        {
            // A missing normal is taken as facing back along the flight.
            if (normal.sqrMagnitude < 0.01f) normal = -direction;
            normal.Normalize();

            Transform anchor = null;
            ZNetView view = null;
            SkinAnchor skin = null;
            _stuckDepth = 0f;
            if (character != null) {
                view = GameAccess.CharacterView(character);
                // A found skin surface replaces the point and normal and anchors to its dominant
                // bone. Otherwise the axe sinks toward the centre and anchors to the collider's
                // part.
                if (BodySurface.Find(character, point, direction, out var surface, out var outward,
                    out skin)) {
                    point = surface;
                    normal = outward;
                    anchor = skin.Dominant;
                } else {
                    // Without a skin surface the axe sinks toward the body's center.
                    var center = character.GetCenterPoint();
                    _stuckDepth = Mathf.Min(MaxSink, Vector3.Distance(point, center) * SinkRatio);
                    point = Vector3.MoveTowards(point, center, _stuckDepth);
                    anchor = HitPart(character, collider);
                }
            } else if (collider != null && collider.attachedRigidbody != null) {
                view = collider.attachedRigidbody.GetComponentInParent<ZNetView>();
                anchor = view != null ? view.transform : null;
            }

            var rotation = StuckRotation(flight, direction, normal, point);

            // The surface normal in the axe's own frame, for the rip-out later.
            _stuckNormal = Quaternion.Inverse(rotation) * normal;

            // The edge goes a few centimetres into the surface.
            var placed = point - normal * Random.Range(MinPenetration, MaxPenetration)
                - rotation * _edge;

            // A tree carries its own sway.
            TreeSway sway = null;
            // A hit on a networked object with a tree sway anchors to that object and follows its
            // sway.
            if (character == null && anchor == null && collider != null) {
                var tree = collider.GetComponentInParent<ZNetView>();
                sway = tree != null ? TreeSway.Find(tree.gameObject, placed + rotation * _edge) : null;
                if (sway != null) { view = tree; anchor = tree.transform; }
            }

            _parked = false;
            _lying = false;
            _looseLanding = false;
            _supportCheck = SupportCheckInterval;
            _stuckIn = character;
            // An anchored stick publishes the pose local to the anchor, with the target id, the
            // bone name (empty for the root) and the skin vertex. A stick without a valid anchor
            // publishes a world pose and rests on the collider.
            if (anchor != null && view != null && view.IsValid()) {
                _anchor = anchor;
                _skin = skin;
                _sway = sway;
                _anchorPosition = _skin != null
                    ? Quaternion.Inverse(_skin.Rotation()) * (placed - _skin.Position())
                    : anchor.InverseTransformPoint(placed);
                _anchorRotation = Quaternion.Inverse(anchor.rotation) * rotation;
                _support = null;
                _state = new AxeNetState {
                    Phase = AxePhase.Stuck,
                    StartTicks = AxeNet.NowTicks(),
                    Position = _anchorPosition,
                    Rotation = _anchorRotation,
                    Target = view.GetZDO().m_uid,
                    Bone = anchor == view.transform ? "" : anchor.name,
                    Skin = _skin != null ? _skin.Renderer.name : "",
                    Vertex = _skin != null ? _skin.Index : -1,
                    Horizontal = _horizontal,
                };
            } else {
                _anchor = null;
                _skin = null;
                _sway = null;
                _support = collider;
                _state = new AxeNetState {
                    Phase = AxePhase.Stuck,
                    StartTicks = AxeNet.NowTicks(),
                    Position = placed,
                    Rotation = rotation,
                    Target = ZDOID.None,
                    Bone = "",
                    Vertex = -1,
                    Horizontal = _horizontal,
                };
            }

            // The sway moves only the shown pose. The stored local pose stays unswayed.
            if (_sway != null) _sway.Apply(ref placed, ref rotation);
            Place(placed, rotation);
            SetMoving(false);
            Publish();
        }

        /// <summary>
        /// Cuts a young tree the flight passes through, once per tree per flight.
        /// </summary>
        void CutThrough(IDestructible tree, GameObject treeObject, Vector3 point, Vector3 direction)
        {
            // Each tree is cut once per fresh flight, with no status effect, and the flight
            // carries on.
            if (!_cutTrees.Add(treeObject)) return;

            var cut = _hitData.Clone();
            cut.m_point = point;
            cut.m_dir = direction;
            cut.m_ranged = true;
            cut.m_statusEffectHash = 0;
            tree.Damage(cut);
            BaseAI.DoProjectileHitNoise(point, _hitNoise, _thrower);
        }

        /// <summary>
        /// The return strikes each valid character on its way once.
        /// </summary>
        void ReturnHits(Vector3 from, Vector3 to)
        {
            var travel = to - from;
            var distance = travel.magnitude;
            // A step under 0.1 mm strikes nothing.
            if (distance < 1E-4f) return;

            var direction = travel / distance;
            var count = Physics.SphereCastNonAlloc(from, ReturnHitRadius, direction, Hits,
                distance,
                AxeHits.CharacterMask, QueryTriggerInteraction.Ignore);

            for (var i = 0; i < count; i++) {
                var collider = Hits[i].collider;
                if (collider == null) continue;
                var character = Projectile.FindHitObject(collider).GetComponent<Character>();
                // Each character is struck once per return. The creature the axe came out of is
                // already in the set.
                if (character == null || _returnHits.Contains(character)) continue;
                if (!AxeHits.IsValidTarget(_thrower, character, _hitData)) continue;
                _returnHits.Add(character);

                // A start overlap has no contact point, so the collider's closest point to the
                // step's start is used.
                var point = Hits[i].distance > 0f ? Hits[i].point : collider.ClosestPoint(from);
                var hitData = _hitData.Clone();
                hitData.m_damage.Modify(Settings.ReturnDamageMultiplier.Value);
                // Chop and pickaxe damage are removed, and no status effect is applied.
                hitData.m_damage.m_chop = 0f;
                hitData.m_damage.m_pickaxe = 0f;
                hitData.m_statusEffectHash = 0;
                hitData.m_hitCollider = collider;
                hitData.m_point = point;
                hitData.m_dir = direction;
                hitData.m_ranged = true;

                character.Damage(hitData);
                _thrower.RaiseSkill(hitData.m_skill, hitData.m_skillRaiseAmount);
                Effects.Impact(point, direction, true);
            }
        }

        /// <summary>
        /// Binds to the target by ZDOID once the scene has it: a skin vertex, a bone, or the
        /// object itself with its sway.
        /// </summary>
        void ResolveAnchor()
        {
            if (ZNetScene.instance == null) return;

            // The anchor stays unresolved until the target object is instanced on this peer.
            var go = ZNetScene.instance.FindInstance(_state.Target);
            if (go == null) return;

            _anchorPosition = _state.Position;
            _anchorRotation = _state.Rotation;
            _skin = null;
            _sway = null;
            // A skin vertex anchor is found by renderer name. Its dominant bone carries the
            // rotation.
            if (_state.Vertex >= 0) {
                foreach (var renderer in go.GetComponentsInChildren<SkinnedMeshRenderer>()) {
                    if (renderer.name != _state.Skin) continue;
                    _skin = SkinAnchor.Create(renderer, _state.Vertex);
                    break;
                }
                _anchor = _skin != null ? _skin.Dominant : null;
            } else {
                // A named bone is searched depth-first. An empty or missing bone anchors to the
                // object's root.
                var bone = string.IsNullOrEmpty(_state.Bone)
                    ? null : Utils.FindChild(go.transform, _state.Bone, Utils.IterativeSearchType.DepthFirst);
                _anchor = bone != null ? bone : go.transform;
                // A root anchor on a non-character looks for a tree sway at the edge's point.
                if (bone == null && go.GetComponent<Character>() == null) {
                    var point = _anchor.TransformPoint(_anchorPosition);
                    var edge = _anchor.rotation * _anchorRotation * _edge;
                    _sway = TreeSway.Find(go, point + edge);
                }
            }
        }

        /// <summary>
        /// The pose of a stuck axe: the handle tilted off the surface, lifted by a slightly
        /// random angle, the head on the side the throw came from.
        /// </summary>
        Quaternion StuckRotation(Quaternion flight, Vector3 direction, Vector3 normal, Vector3 point)
        {
            var up = flight * Vector3.up;
            var along = Vector3.Dot(up, normal);

            // An up within 45° of the normal (|dot| > 0.707) is tilted to exactly 45° toward its
            // projection on the surface, or toward a side axis when it has none.
            if (Mathf.Abs(along) > Mathf.Cos(MinBladeTilt * Mathf.Deg2Rad)) {
                var seed = Vector3.ProjectOnPlane(up, normal);
                if (seed.sqrMagnitude < 1E-4f) {
                    seed = Vector3.Cross(normal, direction);
                    if (seed.sqrMagnitude < 1E-4f)
                        seed = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.forward);
                }
                along = Mathf.Sign(along) * Mathf.Cos(MinBladeTilt * Mathf.Deg2Rad);
                up = along * normal + Mathf.Sin(MinBladeTilt * Mathf.Deg2Rad) * seed.normalized;
            }

            // Inward points into the surface across the up. Side completes the frame.
            var inward = Vector3.ProjectOnPlane(-normal, up).normalized;
            var side = Vector3.Cross(inward, up);

            // The head is flipped to the side the throw came from.
            if (HeadLead(side, direction, point) < 0) { up = -up; side = -side; }

            // normalSine is the sine of the up's angle to the normal. Dividing the desired lift by it
            // gives the handle lift measured against the surface rather than against the up;
            // Min(1) keeps Asin defined. For example at the 45° clamp a 25° lift needs
            // asin(0.4226/0.7071) ≈ 36.7°.
            var normalSine = Mathf.Sqrt(Mathf.Max(1E-4f, 1 - along * along));
            var lift = Mathf.Asin(Mathf.Min(1f, Mathf.Sin((HandleLift + Random.Range(-LiftSpread, LiftSpread)) * Mathf.Deg2Rad) / normalSine));
            return Quaternion.LookRotation(side * Mathf.Cos(lift) + inward * Mathf.Sin(lift), up);
        }

        /// <summary>
        /// Which side the head leads on: read off the flight direction, then off the height,
        /// then off the line from the thrower to the point.
        /// </summary>
        float HeadLead(Vector3 side, Vector3 direction, Vector3 point)
        {
            float lead = Vector3.Dot(side, direction);
            // The flight direction decides first, then the side axis's height, then the line from
            // the thrower. A reading below 0.3 each time gives 0.
            if (Mathf.Abs(lead) >= HeadOnLead) return lead;

            lead = side.y;
            if (Mathf.Abs(lead) >= HeadOnLead) return lead;

            if (_thrower == null) return 0f;
            var toward = point - _thrower.transform.position;
            lead = toward.sqrMagnitude > 1E-4f ? Vector3.Dot(side, toward.normalized) : 0f;

            return Mathf.Abs(lead) >= HeadOnLead ? lead : 0f;
        }

        /// <summary>
        /// The part of a character a collider belongs to, or the character itself.
        /// </summary>
        static Transform HitPart(Character character, Collider collider)
        {
            // A child collider under the character anchors to that part. Anything else anchors to
            // the character.
            var transform = collider != null ? collider.transform : null;
            if (transform != null && transform != character.transform
                && transform.IsChildOf(character.transform)) return transform;

            return character.transform;
        }

        /// <summary>
        /// Where the return ends and the hand's pose there: the right hand while the skeleton
        /// is posed, its last known place on the body otherwise, blended from the body's
        /// center as the hand becomes known.
        /// </summary>
        Vector3 CatchPoint(out Quaternion handRotation)
        {
            // Without a thrower the axe catches itself where it is.
            if (_thrower == null) {
                handRotation = _pivot.rotation;
                return transform.position;
            }

            var body = _thrower.transform;
            // A posed hand is stored relative to the body. While unposed, that stored pose follows
            // the body.
            if (HeldPivot(out var position, out var rotation)) {
                _heldLocal = body.InverseTransformPoint(position);
                _heldLocalRotation = Quaternion.Inverse(body.rotation) * rotation;
                _hasHeld = true;
            } else if (_hasHeld) {
                position = body.TransformPoint(_heldLocal);
                rotation = body.rotation * _heldLocalRotation;
            }

            var weight = _hasHeld ? 1f : 0f;
            // The weight moves at 1 / 0.15 per second, a 0.15 s blend, except on the first call,
            // which snaps to the target.
            _handWeight = _handWeight < 0f
                ? weight : Mathf.MoveTowards(_handWeight, weight, Time.deltaTime / HandTargetBlendTime);
            if (_handWeight <= 0f) {
                handRotation = _pivot.rotation;
                return _thrower.GetCenterPoint();
            }

            if (_handWeight >= 1f) {
                handRotation = rotation;
                return position;
            }

            handRotation = Quaternion.Slerp(_pivot.rotation, rotation, _handWeight);
            return Vector3.Lerp(_thrower.GetCenterPoint(), position, _handWeight);
        }

        /// <summary>The pivot's place in the right hand, when the skeleton is posed.</summary>
        bool HeldPivot(out Vector3 position, out Quaternion rotation)
        {
            var rightHand = _thrower != null && _thrower.GetVisEquipment() != null
                ? _thrower.GetVisEquipment().m_rightHand : null;
            if (rightHand == null || !BonesPosed()) {
                position = Vector3.zero;
                rotation = Quaternion.identity;
                return false;
            }

            rotation = rightHand.rotation;
            // _center is the pivot's offset in the hand's frame.
            position = rightHand.position + rightHand.rotation * _center;
            return true;
        }

        /// <summary>
        /// Whether the thrower's skeleton is posed this frame: always when the animator always
        /// animates, else only while one of its renderers is visible.
        /// </summary>
        bool BonesPosed()
        {
            var animator = GameAccess.CharacterAnimator(_thrower);
            // With no animator the bones count as not posed. Always-animate counts as posed.
            if (animator == null || animator.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                return animator != null;

            // The renderers are cached and fetched again when the cache is empty or its first
            // entry is destroyed.
            if (_throwerRenderers == null || _throwerRenderers.Length == 0
                || _throwerRenderers[0] == null)
                _throwerRenderers = animator.GetComponentsInChildren<SkinnedMeshRenderer>();
            foreach (var renderer in _throwerRenderers) {
                if (renderer != null && renderer.isVisible) return true;
            }

            return false;
        }

        /// <summary>
        /// The flight's frame along a direction. Near vertical it keeps the previous frame's up,
        /// or takes one from the horizontal part, the heading or the thrower's facing, blending
        /// back toward world up as the direction levels out.
        /// </summary>
        Quaternion FlightFrame(Vector3 direction)
        {
            var up = Vector3.up;
            var vertical = Mathf.Abs(direction.y);
            // Only a direction within about 18° of vertical (|y| > 0.95) needs special handling
            // for its up.
            if (vertical > 0.95f) {
                bool swung = Vector3.Cross(direction, _frameUp).sqrMagnitude >= 0.01f;
                // A kept up still usable across the direction is reused. Otherwise it comes from
                // the horizontal part, the heading or the thrower's facing, pointing against the
                // vertical direction.
                if (vertical > 0.99f || swung) {
                    if (swung) {
                        up = _frameUp;
                    } else {
                        var horizontal = new Vector3(direction.x, 0, direction.z);
                        var toward = _state.Phase == AxePhase.Returning
                            && _state.Heading.sqrMagnitude > 0.5f
                            ? _state.Heading
                            : _thrower != null ? _thrower.transform.forward : Vector3.forward;
                        up = -Mathf.Sign(direction.y) * (horizontal.sqrMagnitude > 1E-6f
                            ? horizontal.normalized : toward);
                    }

                    // Between 0.99 and 0.95 the up turns back toward the standard world-up frame.
                    // At 0.97 it is halfway.
                    if (vertical <= 0.99f) {
                        var standardUp = Quaternion.LookRotation(direction, Vector3.up) * Vector3.up;
                        var projected = Vector3.ProjectOnPlane(up, direction);
                        up = Quaternion.AngleAxis(
                            Vector3.SignedAngle(projected, standardUp, direction)
                            * Mathf.InverseLerp(0.99f, 0.95f, vertical), direction) * projected;
                    }
                }
            }

            var frame = Quaternion.LookRotation(direction, up);
            // The chosen up is stored for the next frame's frame.
            _frameUp = frame * Vector3.up;
            return frame;
        }

        void Place(Vector3 position, Quaternion rotation)
        {
            // The root carries the position and the pivot carries the rotation.
            transform.position = position;
            _pivot.rotation = rotation;
        }

        /// <summary>
        /// Shows or hides the axe's children, only when the state changes.
        /// </summary>
        void SetVisible(bool visible)
        {
            if (_visibleSet && _visible == visible) return;
            _visibleSet = true;
            _visible = visible;

            for (var i = 0; i < transform.childCount; i++) {
                var child = transform.GetChild(i).gameObject;
                // Only the children are toggled, so the root and this behaviour keep running while
                // hidden.
                if (child.activeSelf != visible) child.SetActive(visible);
            }
        }

        void SetMoving(bool moving)
        {
            _moving = moving;

            SetTrail(moving);
            if (_sparks != null) {
                var emission = _sparks.emission;
                emission.enabled = moving;
            }

            if (_light != null) {
                // The light's baseline is captured once, the first time the moving state is set.
                if (_lightIntensity < 0f) {
                    _lightIntensity = _light.intensity;
                    _lightRange = _light.range;
                }
                _light.intensity = moving ? _lightIntensity : _lightIntensity * StuckLightRatio;
                _light.range = moving ? _lightRange : _lightRange * StuckLightRatio;
            }
        }

        /// <summary>
        /// Turns the trail on or off, touching it only when the state changes.
        /// </summary>
        void SetTrail(bool emit)
        {
            // The flag is kept even with no trail, so UpdateLoose's hysteresis still works.
            if (_trail != null && emit != _trailEmitting) _trail.Emit = emit;
            _trailEmitting = emit;
        }

        /// <summary>
        /// Scales every particle effect on the axe to the item's quality.
        /// </summary>
        void SetQuality(int quality)
        {
            foreach (var scaler in GetComponentsInChildren<ParticleIntensityScaler>(true))
                scaler.SetQuality(quality);
        }

        void Publish()
        {
            // Mirrors never publish.
            if (_authority && _keeper != null) _keeper.Publish(_state);
        }

        /// <summary>
        /// What a felled object leaves behind: its root, its network id and the prefab hashes of
        /// its log, stub and spawned remains.
        /// </summary>
        struct Felling
        {
            internal Vector3 Root;
            internal ZDOID Id;
            internal int Log;
            internal int Stub;
            internal int Spawn;
        }
    }
}
