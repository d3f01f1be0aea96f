/*
 * Builds the template for the flying axe from the finished item prefab. The item's attach child is
 * copied under a pivot, its colliders are stripped, and it is shifted so the pivot sits at the
 * model's centre. Frost sparks and a light copied from a vanilla arrow are added, and a
 * ThrownAxeRelay is wired to the pivot, model, trail, effects and blade point. The template lives
 * inside an inactive container that persists across scene loads. It needs LeviathanItem.Create to
 * have run first, because it reads the attach child and the edge marker that Create adds.
 */
using BepInEx;
using Jotunn.Managers;
using LeviathanAxe.Throwing;
using UnityEngine;

namespace LeviathanAxe.Content;

public static class ThrownAxePrefab
{
    internal const string PrefabName = "LeviathanAxe_thrown";

    private const string SparksChild = "sparcs_world";

    private const string LightChild = "Point light";

    /// <summary>
    /// Created lazily by Container, kept inactive and never destroyed on scene load, so templates
    /// parented under it stay dormant.
    /// </summary>
    private static GameObject? _container;

    /// <summary>Prefab root in the container, or <c>null</c> if the item has no model.</summary>
    public static GameObject? Prefab { get; private set; }

    internal static GameObject? Create(GameObject itemPrefab)
    {
        Transform? attach = itemPrefab.transform.Find(LeviathanItem.AttachChild);
        if (attach == null)
        {
            Log.Error($"\"{LeviathanItem.PrefabName}\" has no \"{LeviathanItem.AttachChild}\" model: the axe cannot be thrown.");
            return null;
        }

        var root = new GameObject(PrefabName);
        // The root is parented into the inactive container before any component is added, so the
        // relay added below doesn't wake up on the template itself.
        root.transform.SetParent(Container(), false);
        var pivot = new GameObject("pivot");
        pivot.transform.SetParent(root.transform, false);

        // The copy's own active flag is set so that instances taken from this template show the
        // model.
        var model = Object.Instantiate(attach.gameObject, pivot.transform, worldPositionStays: false);
        model.name = "model";
        model.SetActive(true);
        // Colliders are removed immediately rather than at the end of the frame, so they are
        // already gone when the centre is measured and when the template is copied.
        foreach (Collider collider in model.GetComponentsInChildren<Collider>(includeInactive: true))
        {
            Object.DestroyImmediate(collider);
        }

        // The "equiped" child holds the trail and is switched on so the trail shows in flight.
        Transform? trail = model.transform.Find("equiped");
        if (trail != null)
        {
            trail.gameObject.SetActive(true);
        }

        // Both points are measured in the copied model's local space before it is moved. Shifting
        // the model by -center puts the visual centre on the pivot. For example, center (0, 0.3,
        // 0.5) and edge (0, 0.1, 0.9) give m_edge (0, -0.2, 0.4).
        Vector3 center = ModelCenter(model.transform);
        Vector3 edge = BladeEdge(model.transform, center);
        model.transform.localPosition = -center;
        model.transform.localRotation = Quaternion.identity;

        BorrowFrostSparks(root.transform);

        var relay = root.AddComponent<ThrownAxeRelay>();
        relay.m_pivot = pivot.transform;
        relay.m_center = center;
        relay.m_edge = edge - center;
        relay.m_model = model.transform.Find(LeviathanItem.ModelChild);
        // Any of these lookups can come back null, and the relay then receives a null reference
        // for that part.
        relay.m_trail = model.transform.Find(LeviathanItem.TrailPath)?.GetComponent<MeleeWeaponTrail>();
        relay.m_sparks = root.transform.Find(SparksChild)?.GetComponent<ParticleSystem>();
        relay.m_light = root.transform.Find(LightChild)?.GetComponent<Light>();

        Prefab = root;
        return root;
    }

    private static Transform Container()
    {
        if (_container == null)
        {
            _container = new GameObject($"{LeviathanItem.PrefabName}_Prefabs");
            _container.SetActive(false);
            Object.DontDestroyOnLoad(_container);
        }

        return _container.transform;
    }

    /// <summary>
    /// Combines the eight corners of each mesh's bounds, mapped into the model's space. Bits 0, 1
    /// and 2 of i pick max or min for x, y and z, so i = 5 is (max x, min y, max z). With no mesh
    /// at all, the result is zero.
    /// </summary>
    private static Vector3 ModelCenter(Transform model)
    {
        bool any = false;
        var bounds = default(Bounds);
        foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(includeInactive: true))
        {
            if (filter.sharedMesh == null)
            {
                continue;
            }

            Bounds local = filter.sharedMesh.bounds;
            Matrix4x4 map = model.worldToLocalMatrix * filter.transform.localToWorldMatrix;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
                Vector3 point = map.MultiplyPoint3x4(corner);
                if (!any)
                {
                    bounds = new Bounds(point, Vector3.zero);
                    any = true;
                }
                else
                {
                    bounds.Encapsulate(point);
                }
            }
        }

        return any ? bounds.center : Vector3.zero;
    }

    /// <summary>
    /// Returns a point in the model's space. The edge marker is tried first, then the midpoint of
    /// the trail's base and tip. If neither is found, the centre is returned, which makes the
    /// offset stored in the relay zero.
    /// </summary>
    private static Vector3 BladeEdge(Transform model, Vector3 center)
    {
        Transform? edge = model.Find(LeviathanItem.EdgeChild);
        if (edge != null)
        {
            return model.InverseTransformPoint(edge.position);
        }

        Transform? trail = model.Find(LeviathanItem.TrailPath);
        Transform? trailBase = trail?.Find("base");
        Transform? trailTip = trail?.Find("tip");
        if (trailBase != null && trailTip != null)
        {
            return model.InverseTransformPoint((trailBase.position + trailTip.position) * .5f);
        }

        Log.Warning("Blade of the Leviathan not found: the axe will stick by its center.");
        return center;
    }

    /// <summary>
    /// Copies the named children of the vanilla frost arrow to the root's origin. Each missing
    /// child is skipped on its own, and the copies keep their names so Create can find them again.
    /// </summary>
    private static void BorrowFrostSparks(Transform root)
    {
        GameObject? donor = PrefabManager.Instance.GetPrefab(VanillaPrefabs.FrostProjectile);
        if (donor == null)
        {
            Log.Warning($"\"{VanillaPrefabs.FrostProjectile}\" not found: the thrown axe has no frost sparks.");
            return;
        }

        foreach (string name in new[] { SparksChild, LightChild })
        {
            Transform? effect = donor.transform.Find(name);
            if (effect == null)
            {
                Log.Warning($"\"{name}\" not found in \"{VanillaPrefabs.FrostProjectile}\".");
                continue;
            }

            var copy = Object.Instantiate(effect.gameObject, root, worldPositionStays: false);
            copy.name = name;
            copy.transform.localPosition = Vector3.zero;
        }
    }
}
