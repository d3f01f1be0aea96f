// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// A set of effect prefabs (particles, sounds) made together at a place.
[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        // Made under the given parent, following it.
        public bool m_attach;
        // Scaled by the scale Create is given.
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null
                || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant))
            {
                continue;
            }
            GameObject made = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (effect.m_scale)
            {
                made.transform.localScale = effect.m_prefab.transform.localScale * scale;
            }
            if (effect.m_attach && baseParent != null)
            {
                made.transform.SetParent(baseParent, true);
            }
            created.Add(made);
        }
        if (created.Count > 0)
        {
            WorldLog.Report($"effect {string.Join(", ", created.ConvertAll(made => made.name.Replace("(Clone)", "")))} at {WorldLog.Place(basePos)}");
        }
        return created.ToArray();
    }
}

// A sound effect; there is no audio here, so it keeps its settings.
public partial class ZSFX : MonoBehaviour
{
    private float m_pitchModifier = 1f;

    public void SetPitchModifier(float pitch)
    {
        m_pitchModifier = pitch;
    }
}

// Removes its object after a time: an effect that has played out.
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;

    private float m_age;

    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age < m_timeout)
        {
            return;
        }
        enabled = false;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            // A networked one goes through its owner; a peer's copy goes with the record.
            if (view.IsOwner())
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }
        Destroy(gameObject);
    }
}

// Per-object material values: kept for each object and written to the property blocks of its
// renderers.
public partial class MaterialMan : MonoBehaviour
{
    public static MaterialMan instance;

    private readonly Dictionary<GameObject, Dictionary<int, float>> m_values = new Dictionary<GameObject, Dictionary<int, float>>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void SetValue(GameObject go, int nameId, float value)
    {
        if (go == null)
        {
            return;
        }
        foreach (GameObject gone in new List<GameObject>(m_values.Keys))
        {
            if (gone == null)
            {
                m_values.Remove(gone);
            }
        }
        if (!m_values.TryGetValue(go, out Dictionary<int, float> values))
        {
            values = new Dictionary<int, float>();
            m_values[go] = values;
        }
        values[nameId] = value;
        Apply(go, values);
    }

    public void ResetValue(GameObject go, int nameId)
    {
        if (go == null || !m_values.TryGetValue(go, out Dictionary<int, float> values) || !values.Remove(nameId))
        {
            return;
        }
        if (values.Count == 0)
        {
            m_values.Remove(go);
        }
        Apply(go, values);
    }

    private static void Apply(GameObject go, Dictionary<int, float> values)
    {
        var block = new MaterialPropertyBlock();
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            block.Clear();
            foreach (KeyValuePair<int, float> pair in values)
            {
                block.SetFloat(pair.Key, pair.Value);
            }
            renderer.SetPropertyBlock(block);
        }
    }
}

// The view: here only its shake, felt in proportion to how near the local player it starts.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    // Shake strength lost per second.
    public float m_shakeFade = 2f;

    private float m_shake;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        m_shake = Mathf.MoveTowards(m_shake, 0f, m_shakeFade * Time.deltaTime);
    }

    public void AddShake(Vector3 point, float range, float strength, bool continous)
    {
        Vector3 view = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : transform.position;
        float distance = Vector3.Distance(point, view);
        if (range <= 0f || distance > range)
        {
            return;
        }
        float felt = strength * (1f - distance / range);
        m_shake = Mathf.Max(m_shake, felt);
        WorldLog.Report($"camera shake {felt.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)} at {WorldLog.Place(point)}");
    }
}

// A weapon's swing trail, drawn while it emits.
public partial class MeleeWeaponTrail : MonoBehaviour
{
    [SerializeField]
    private bool m_emit;

    public bool Emit
    {
        get => m_emit;
        set => m_emit = value;
    }
}

// Makes its light flicker around the intensity it is given; an intensity set by someone else
// becomes the new one to flicker around.
public partial class LightFlicker : MonoBehaviour
{
    public float m_flickerIntensity = 0.1f;
    public float m_flickerSpeed = 10f;

    private Light m_light;
    private float m_baseIntensity;
    private float m_written = -1f;

    private void Awake()
    {
        m_light = GetComponent<Light>();
        m_baseIntensity = m_light != null ? m_light.intensity : 0f;
        m_written = -1f;
    }

    private void Update()
    {
        if (m_light == null)
        {
            return;
        }
        if (m_written >= 0f && m_light.intensity != m_written)
        {
            m_baseIntensity = m_light.intensity;
        }
        float wave = Mathf.Sin(Time.time * m_flickerSpeed) * Mathf.Sin(Time.time * m_flickerSpeed * 0.37f + 1f);
        m_written = m_baseIntensity * (1f + m_flickerIntensity * wave);
        m_light.intensity = m_written;
    }
}

// Scales the particle effects under it to an item's quality: more particles per level.
public partial class ParticleIntensityScaler : MonoBehaviour
{
    public float m_extraPerLevel = 0.5f;

    private ParticleSystem[] m_systems;
    private float[] m_baseRates;

    public void SetQuality(int quality)
    {
        if (m_systems == null)
        {
            m_systems = GetComponentsInChildren<ParticleSystem>(true);
            m_baseRates = new float[m_systems.Length];
            for (int i = 0; i < m_systems.Length; i++)
            {
                m_baseRates[i] = m_systems[i].emission.rateOverTimeMultiplier;
            }
        }
        for (int i = 0; i < m_systems.Length; i++)
        {
            if (m_systems[i] == null)
            {
                continue;
            }
            ParticleSystem.EmissionModule emission = m_systems[i].emission;
            emission.rateOverTimeMultiplier = m_baseRates[i] * (1f + m_extraPerLevel * Mathf.Max(0, quality - 1));
        }
    }
}
