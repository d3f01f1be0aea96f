/*
 * Drives the axe's lights. LightFade takes over a light that is let go, strips its flicker and
 * fades it to nothing over 0.6 seconds before destroying its object. RuneBreath pulses the rune
 * emission on a 6.5 second cycle (3.5 seconds of rise and fall, 3 seconds dark) and, when Shines
 * is set, a point light at the head. Kindle overrides the cycle for 1.5 seconds and then restarts
 * it at its peak. Each class has a ShutdownAll that removes every instance, including inactive
 * ones.
 */
using UnityEngine;
using LeviathanAxe.Content;

namespace LeviathanAxe.Look
{
    // A released light loses its flicker, moves to the given transform and
    // fades out over a short time before its object is destroyed.
    internal sealed class LightFade : MonoBehaviour
    {
        private const float FadeTime = 0.6f;

        private Light _light;
        private float _intensity;
        private float _start;

        internal static void Release(Light light, Transform hand)
        {
            if (light == null) return;

            foreach (LightFlicker flicker in light.GetComponents<LightFlicker>())
            {
                // Disabled first because Destroy only takes effect at the end of the frame.
                flicker.enabled = false;
                Destroy(flicker);
            }

            // Passing true keeps the light where it is in the world while it changes parent.
            light.transform.SetParent(hand, true);
            light.gameObject.AddComponent<LightFade>();
        }

        private void Awake()
        {
            _light = GetComponent<Light>();
            // AddComponent runs Awake at once, so the intensity and start time captured here are
            // those at the moment of release.
            _intensity = _light != null ? _light.intensity : 0f;
            _start = Time.time;
        }

        private void Update()
        {
            // Example: 0.3 seconds after release, left is 1 - 0.3/0.6 = 0.5, and SmoothStep gives
            // 0.5, so the light is at half its starting intensity.
            float left = 1f - (Time.time - _start) / FadeTime;
            if (left <= 0f || _light == null)
            {
                Destroy(gameObject);
                return;
            }

            _light.intensity = _intensity * Mathf.SmoothStep(0f, 1f, left);
        }

        internal static void ShutdownAll()
        {
            // DestroyImmediate removes the objects at once instead of at the end of the frame.
            foreach (LightFade fade in FindObjectsByType<LightFade>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                DestroyImmediate(fade.gameObject);
        }
    }

    // The rune glow breathes in a cycle of glow and pause, driving the
    // model's emission and, when it shines, a point light at the head.
    internal sealed class RuneBreath : MonoBehaviour
    {
        private const float Breath = 3.5f;
        private const float Pause = 3f;
        private const float Cycle = Breath + Pause;
        private const float KindleRise = 0.25f;
        private const float KindleHold = 1.5f;

        private static readonly Color RuneGlow = Color.white * 6f;
        private static readonly Color LightColor = new Color(0.48f, 0.8f, 1f);
        private const float LightPeak = 1.2f;
        private const float LightRange = 3f;
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        private static MaterialPropertyBlock _block;

        private Renderer _renderer;
        private Color _rest;
        private Light _light;
        private float _phase;
        private float _level;
        private bool _lit;
        /// <summary>
        /// A negative value means no kindle is running.
        /// </summary>
        private float _kindled = -1f;

        internal bool Shines { get; set; }

        // The cycle is set so that its peak falls on the current time.
        internal void Peak()
        {
            // Example: at any time t the phase becomes 1.75 - t, so the period is Repeat(1.75,
            // 6.5) = 1.75, and cos(2π × 1.75/3.5) = -1 gives a level of 1.
            _phase = Breath / 2f - Time.time;
        }

        // The glow rises to full and holds there for a moment, then the
        // cycle continues from its peak.
        internal void Kindle()
        {
            // A Kindle call while one is already running does not restart it.
            if (_kindled < 0f) _kindled = Time.time;
        }

        private void Awake()
        {
            Transform model = transform.Find(LeviathanItem.ModelChild);
            _renderer = model != null ? model.GetComponent<Renderer>() : null;
            if (_renderer != null && _renderer.sharedMaterial != null)
                _rest = _renderer.sharedMaterial.GetColor(EmissionColor);

            Peak();
        }

        private void Update()
        {
            if (!Settings.GlowPulse.Value)
            {
                Rest();
                return;
            }

            float period = Mathf.Repeat(Time.time + _phase, Cycle);
            // A raised cosine for the first 3.5 seconds of the cycle, going 0 to 1 and back to 0,
            // then 0 for the 3 second pause.
            float level = period < Breath ? 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * period / Breath) : 0f;

            if (_kindled >= 0f)
            {
                float held = Time.time - _kindled;
                if (held >= KindleHold)
                {
                    // Once the hold ends, the cycle restarts at its peak, so the level continues
                    // from 1 without a jump.
                    _kindled = -1f;
                    Peak();
                    level = 1f;
                }
                else
                {
                    // Over the first 0.25 seconds the kindle rises smoothly to 1. Max keeps the
                    // breathing level whenever it is already higher.
                    level = Mathf.Max(level, Mathf.SmoothStep(0f, 1f, held / KindleRise));
                }
            }

            // Unchanged levels are not written again. Rest clears _lit, so the first frame after a
            // rest always writes.
            if (_lit && level == _level) return;
            _level = level;

            if (_renderer != null) Write(RuneGlow * level);
            if (Shines)
            {
                Light head = HeadLight();
                head.intensity = LightPeak * level;
                // Below 0.01 the light is turned off instead of being left on at near-zero
                // intensity.
                head.enabled = level > 0.01f;
            }
            _lit = true;
        }

        private void OnDisable()
        {
            Rest();
        }

        private void OnDestroy()
        {
            // The light sits on its own child object, which stays behind when only this component
            // is destroyed, so it is removed here.
            if (_light != null) Destroy(_light.gameObject);
        }

        private Light HeadLight()
        {
            if (_light == null)
            {
                Transform head = transform.Find(LeviathanItem.HeadChild);
                var holder = new GameObject("rune_light");
                holder.transform.SetParent(head != null ? head : transform, false);
                _light = holder.AddComponent<Light>();
                _light.type = LightType.Point;
                _light.color = LightColor;
                _light.range = LightRange;
                _light.shadows = LightShadows.None;
            }
            return _light;
        }

        private void Rest()
        {
            // Nothing to undo if no glow has been written since the last rest.
            if (!_lit) return;
            _lit = false;
            if (_renderer != null) Write(_rest);
            if (_light != null) _light.enabled = false;
        }

        private void Write(Color emission)
        {
            // One shared property block, reused for every write.
            if (_block == null) _block = new MaterialPropertyBlock();
            // The renderer's current block is read first so other properties already in it are
            // kept and only the emission is replaced.
            _renderer.GetPropertyBlock(_block);
            _block.SetColor(EmissionColor, emission);
            _renderer.SetPropertyBlock(_block);
        }

        internal static void ShutdownAll()
        {
            // Destroying only the component still runs OnDisable and OnDestroy, which restore the
            // emission and remove the head light.
            foreach (RuneBreath breath in FindObjectsByType<RuneBreath>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                DestroyImmediate(breath);
        }
    }
}
