// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using UnityEngine;

// What a hit can damage.
public partial interface IDestructible
{
    void Damage(HitData hit);
}

public enum DestructibleType
{
    Default,
    Tree,
}

// A plain breakable thing (a young tree, a stump): it takes each kind of damage as its modifiers
// say, the tool kinds only from a tool of its tier or better.
public partial class Destructible : MonoBehaviour, IDestructible
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_spawnWhenDestroyed;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!WorldDamage.ForOwner(m_nview, hit))
        {
            return;
        }
        HitData.DamageTypes damage = hit.m_damage;
        if (hit.m_toolTier < m_minToolTier)
        {
            damage.m_chop = 0f;
            damage.m_pickaxe = 0f;
        }
        m_damages.Apply(ref damage);
        float left = WorldDamage.Take(m_nview, m_health, damage.GetTotalDamage(), "damage");
        if (left > 0f)
        {
            return;
        }
        if (m_spawnWhenDestroyed != null)
        {
            Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        }
        WorldDamage.Remove(gameObject, "destroyed");
    }
}

// A grown tree: chopped by chop damage from an axe of its tier; felled, it leaves its stub and
// its log.
public partial class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 200f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!WorldDamage.ForOwner(m_nview, hit))
        {
            return;
        }
        if (WorldDamage.Take(m_nview, m_health, WorldDamage.Chop(hit, m_minToolTier, m_damages), "chop damage") > 0f)
        {
            return;
        }
        Vector3 root = transform.position;
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, root, transform.rotation);
        }
        if (m_logPrefab != null)
        {
            // The trunk topples to the side of the hit and lies on the ground beside its stub.
            Vector3 side = Vector3.Cross(Vector3.up, hit.m_dir);
            side = side.sqrMagnitude > 1E-4f ? side.normalized : transform.right;
            Instantiate(m_logPrefab, root + side * 4.5f + Vector3.up * 0.4f, Quaternion.LookRotation(side));
        }
        WorldDamage.Remove(gameObject, "felled");
    }
}

// A felled trunk: chopped up by chop damage; at zero it leaves its smaller logs, if any.
public partial class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public GameObject m_subLogPrefab;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!WorldDamage.ForOwner(m_nview, hit))
        {
            return;
        }
        if (WorldDamage.Take(m_nview, m_health, WorldDamage.Chop(hit, m_minToolTier, m_damages), "chop damage") > 0f)
        {
            return;
        }
        if (m_subLogPrefab != null)
        {
            Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        }
        WorldDamage.Remove(gameObject, "chopped up");
    }
}

// A rock to mine: only pickaxe damage from a pickaxe of its tier wears it down.
public partial class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 300f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier = 1;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!WorldDamage.ForOwner(m_nview, hit))
        {
            return;
        }
        if (WorldDamage.Take(m_nview, m_health, WorldDamage.Pickaxe(hit, m_minToolTier, m_damageModifiers), "pickaxe damage") <= 0f)
        {
            WorldDamage.Remove(gameObject, "mined out");
        }
    }
}

// A large rock mined in parts; here the parts wear down together.
public partial class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 500f;
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier = 1;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!WorldDamage.ForOwner(m_nview, hit))
        {
            return;
        }
        if (WorldDamage.Take(m_nview, m_health, WorldDamage.Pickaxe(hit, m_minToolTier, m_damageModifiers), "pickaxe damage") <= 0f)
        {
            WorldDamage.Remove(gameObject, "mined out");
        }
    }
}

// A built piece that wears and breaks: every kind of damage as its modifiers say.
public partial class WearNTear : MonoBehaviour, IDestructible
{
    public enum MaterialType
    {
        Wood,
        Stone,
        Iron,
        Marble,
        Ashstone,
        Grausten,
    }

    public MaterialType m_materialType = MaterialType.Wood;
    public float m_health = 400f;
    public HitData.DamageModifiers m_damages;

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!WorldDamage.ForOwner(m_nview, hit))
        {
            return;
        }
        HitData.DamageTypes damage = hit.m_damage;
        m_damages.Apply(ref damage);
        if (WorldDamage.Take(m_nview, m_health, damage.GetTotalDamage(), "damage") <= 0f)
        {
            WorldDamage.Remove(gameObject, "broke");
        }
    }
}

// What the breakable things share: health in their network record, the hit going to the
// owner's instance, the report lines and the removal.
internal static class WorldDamage
{
    private static readonly int HealthKey = "health".GetStableHashCode();

    // Whether this instance takes the hit. A peer's copy hands it to the owner's instance, as
    // the game sends a hit to the object's owner.
    internal static bool ForOwner(ZNetView view, HitData hit)
    {
        if (hit == null || view == null || !view.IsValid())
        {
            return false;
        }
        if (view.IsOwner())
        {
            return true;
        }
        ZNetView owner = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(view.GetZDO()) : null;
        if (owner != null && owner != view && owner.IsOwner())
        {
            owner.GetComponent<IDestructible>()?.Damage(hit);
        }
        return false;
    }

    internal static float Chop(HitData hit, int minToolTier, HitData.DamageModifiers modifiers) =>
        hit.m_toolTier >= minToolTier ? hit.m_damage.m_chop * HitData.DamageModifiers.Factor(modifiers.m_chop) : 0f;

    internal static float Pickaxe(HitData hit, int minToolTier, HitData.DamageModifiers modifiers) =>
        hit.m_toolTier >= minToolTier ? hit.m_damage.m_pickaxe * HitData.DamageModifiers.Factor(modifiers.m_pickaxe) : 0f;

    // Takes the damage off the health kept in the record and reports it; returns what is left.
    internal static float Take(ZNetView view, float maxHealth, float damage, string kind)
    {
        ZDO zdo = view.GetZDO();
        float left = Mathf.Max(0f, zdo.GetFloat(HealthKey, maxHealth) - Mathf.Max(0f, damage));
        zdo.Set(HealthKey, left);
        WorldLog.Report($"{Utils.GetPrefabName(view.gameObject)} took {WorldLog.Number(damage)} {kind} (health {WorldLog.Number(left)}/{WorldLog.Number(maxHealth)})");
        return left;
    }

    internal static void Remove(GameObject go, string how)
    {
        WorldLog.Report($"{Utils.GetPrefabName(go)} {how} at {WorldLog.Place(go.transform.position)}");
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Object.Destroy(go);
        }
    }
}
