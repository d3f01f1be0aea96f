/*
 * Builds the custom axe by cloning a vanilla axe prefab and overwriting its stats and look, then
 * registers it with a throw attack, an icon and a forge recipe. Create has to run first: it clones
 * the template, applies the stats, swaps in the mesh and textures from LeviathanModel, and stores
 * the prefab in Prefab only on success. Register and CreateRecipe then take that prefab. ApplyLook
 * also adds the "edge" and "head" marker children, which ThrownAxePrefab later looks up by name.
 * When a vanilla prefab is missing, the step logs the problem and stops instead of throwing.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace LeviathanAxe.Content;

public static class LeviathanItem
{
    internal const string PrefabName = "LeviathanAxe";

    /// <summary>
    /// The child that holds the model, trail and upgrade glow. ThrownAxePrefab copies this whole
    /// child as the flying model.
    /// </summary>
    internal const string AttachChild = "attach";

    /// <summary>The effect's path under <see cref="AttachChild"/>.</summary>
    internal const string TrailPath = "equiped/trail";

    /// <summary>
    /// Empty marker that ApplyLook creates at the blade's front. ThrownAxePrefab.BladeEdge looks
    /// for it before falling back to the trail.
    /// </summary>
    internal const string EdgeChild = "edge";

    /// <summary>The mesh node.</summary>
    public const string ModelChild = "Model";

    private const string UpgradeGlowChild = "UpgraderGlow";

    /// <summary>
    /// Empty marker that ApplyLook places at the centre of the head's bounds.
    /// </summary>
    public const string HeadChild = "head";

    private const string EmissionKeyword = "_EMISSION";

    /// <summary>
    /// Starting emission colour written into the material. Black leaves the emission map dark in
    /// shaders that multiply the map by this colour.
    /// </summary>
    private static readonly Color RuneEmission = Color.black;

    /// <summary>
    /// Property IDs are resolved once here, so the material setters below don't look up the names
    /// on every call.
    /// </summary>
    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
    private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
    private static readonly int MetallicGlossMap = Shader.PropertyToID("_MetallicGlossMap");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");

    /// <summary>Registered prefab, or <c>null</c> if it could not be created.</summary>
    public static GameObject? Prefab { get; private set; }

    /// <summary>
    /// Matches on the shared name token rather than the prefab, so any item data carrying that
    /// token counts. A null item or null shared data gives false.
    /// </summary>
    public static bool Is(ItemDrop.ItemData? item) =>
        item?.m_shared != null && item.m_shared.m_name == Translations.Name;

    internal static GameObject? Create()
    {
        // A null clone is treated as a missing template, and nothing else gets built.
        GameObject? prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, VanillaPrefabs.ModelTemplate);
        if (prefab == null)
        {
            Log.Error($"Vanilla prefab \"{VanillaPrefabs.ModelTemplate}\" not found: the Leviathan was not created.");
            return null;
        }

        // The stats are applied before the look. If ApplyLook bails out, the item still has its
        // stats but keeps the gold axe's model.
        ApplyStats(prefab.GetComponent<ItemDrop>().m_itemData);
        ApplyLook(prefab);

        Prefab = prefab;
        return prefab;
    }

    /// <summary>
    /// Expects the prefab returned by Create. thrownPrefab may be null, and then the template's own
    /// secondary attack is left in place.
    /// </summary>
    internal static void Register(GameObject prefab, GameObject? thrownPrefab)
    {
        ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

        Attack? attack = ThrowAttack(thrownPrefab);
        if (attack != null)
        {
            shared.m_secondaryAttack = attack;
        }

        // The icon is rendered only when there is a graphics device, that is, not on a headless
        // server. Otherwise the cloned template's icons stay.
        if (!GUIManager.IsHeadless())
        {
            Sprite? icon = IconRenderer.Render(prefab);
            if (icon != null)
            {
                shared.m_icons = new[] { icon };
            }
            else
            {
                Log.Warning($"Icon of \"{PrefabName}\" not rendered: it keeps the one of \"{VanillaPrefabs.ModelTemplate}\".");
            }
        }

        ItemManager.Instance.AddItem(new CustomItem(prefab, false));
    }

    /// <summary>
    /// Writes directly into the clone's shared data, so every instance of the item sees these
    /// values.
    /// </summary>
    private static void ApplyStats(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item.m_shared;

        shared.m_name = Translations.Name;
        shared.m_description = Translations.Description;

        // These are the base damages at quality 1. The per-level values are listed separately, and
        // the game scales them by quality up to m_maxQuality.
        shared.m_damages = new HitData.DamageTypes { m_slash = 70f, m_chop = 55f, m_frost = 35f };
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 6f, m_chop = 3f, m_frost = 4f };

        shared.m_toolTier = 3;

        shared.m_maxQuality = 4;

        shared.m_maxDurability = 200f;
        shared.m_durabilityPerLevel = 50f;
        // The fresh instance starts at the base maximum of 200. The per-level bonus of 50 is not
        // included here.
        item.m_durability = shared.m_maxDurability;

        shared.m_blockPower = 30f;
        shared.m_attackForce = 50f;

        shared.m_value = 0;

        // This changes only the primary attack inherited from the template. The secondary attack
        // is replaced in Register.
        shared.m_attack.m_attackStamina = 12f;
    }

    /// <summary>
    /// Needs the clone's attach/Model (mesh filter and renderer) and the frost variant's renderer
    /// as a material donor. If any of them is missing, or LeviathanModel.Load fails, the method
    /// returns early and the gold axe's look stays.
    /// </summary>
    private static void ApplyLook(GameObject prefab)
    {
        Transform? attach = prefab.transform.Find(AttachChild);
        Transform? model = attach?.Find(ModelChild);
        MeshFilter? filter = model?.GetComponent<MeshFilter>();
        Renderer? renderer = model?.GetComponent<Renderer>();

        GameObject? frost = PrefabManager.Instance.GetPrefab(VanillaPrefabs.FrostTemplate);
        Transform? donorModel = frost?.transform.Find("attach/Model");
        Renderer? donor = donorModel?.GetComponent<Renderer>();

        if (filter == null || renderer == null || donor == null || donor.sharedMaterial == null)
        {
            Log.Warning($"Model of \"{VanillaPrefabs.ModelTemplate}\" or \"{VanillaPrefabs.FrostTemplate}\" not found: the Leviathan keeps the gold axe's look.");
            return;
        }

        var look = LeviathanModel.Load();
        if (look == null)
        {
            // LeviathanModel.Load already said so.
            return;
        }

        // The model transform is reset so the mesh's vertex coordinates, and the edge and head
        // points taken from the same data, land at the same places under attach. Keeping the
        // template's offset would shift the mesh away from them.
        model!.localPosition = Vector3.zero;
        model.localRotation = Quaternion.identity;
        model.localScale = Vector3.one;
        filter.sharedMesh = look.Mesh;

        // A mesh collider, if there is one, is switched to the new mesh as well and marked convex.
        MeshCollider? collider = model.GetComponent<MeshCollider>();
        if (collider != null)
        {
            collider.convex = true;
            collider.sharedMesh = look.Mesh;
        }

        // The donor material is copied so its shader and settings carry over without the shared
        // donor asset being modified.
        var material = new Material(donor.sharedMaterial) { name = "leviathanaxe_mat" };
        material.SetTexture(MainTex, look.Albedo);
        material.SetTexture(EmissionMap, look.Emission);
        material.SetColor(EmissionColor, RuneEmission);
        material.EnableKeyword(EmissionKeyword);

        material.SetTexture(MetallicGlossMap, look.MetalGloss);
        // A flat normal map replaces the donor's bump map, so the donor's surface detail isn't
        // sampled through the new UV layout.
        material.SetTexture(BumpMap, look.FlatNormal);

        renderer.sharedMaterial = material;

        // The trail's base and tip are moved to the blade points from the mesh data, so the swing
        // trail follows the new blade. Without both points, the method warns and leaves the trail
        // as it is.
        Transform? trail = attach!.Find(TrailPath);
        Transform? trailBase = trail?.Find("base");
        Transform? trailTip = trail?.Find("tip");
        if (trailBase != null && trailTip != null)
        {
            trailBase.localPosition = look.EdgeBase;
            trailTip.localPosition = look.EdgeTip;
        }
        else
        {
            Log.Warning($"Trail of \"{VanillaPrefabs.ModelTemplate}\" not found: the Leviathan swings without one.");
        }

        FitUpgradeGlow(attach, look);

        // The markers are created with worldPositionStays false, so their positions are given in
        // attach space, the same space the mesh data uses.
        Transform edge = new GameObject(EdgeChild).transform;
        edge.SetParent(attach, false);
        edge.localPosition = look.EdgeFront;

        Transform head = new GameObject(HeadChild).transform;
        head.SetParent(attach, false);
        head.localPosition = look.HeadCenter;
    }

    /// <summary>
    /// Does nothing if the template has no glow child. Particle systems with a mesh shape are
    /// pointed at the new mesh, and their transforms are reset so the particles cover the model
    /// exactly.
    /// </summary>
    private static void FitUpgradeGlow(Transform attach, LeviathanModel look)
    {
        Transform? glow = attach.Find(UpgradeGlowChild);
        if (glow == null)
        {
            return;
        }

        foreach (ParticleSystem system in glow.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.ShapeModule shape = system.shape;
            if (shape.shapeType == ParticleSystemShapeType.Mesh)
            {
                shape.mesh = look.Mesh;
                system.transform.localPosition = Vector3.zero;
                system.transform.localRotation = Quaternion.identity;
                system.transform.localScale = Vector3.one;
            }
        }

        foreach (Light light in glow.GetComponentsInChildren<Light>(true))
        {
            // Each light is placed halfway along x towards the blade front, at the front's z, with
            // y set to 0. For example, EdgeFront (0.4, 0.1, 0.9) puts the light at (0.2, 0, 0.9).
            light.transform.localPosition = new(look.EdgeFront.x * .5f, 0f, look.EdgeFront.z);
        }
    }

    /// <summary>
    /// Clones the spear's secondary attack and requires it to be a projectile attack, and also
    /// requires a thrown prefab. Otherwise it returns null after logging, and Register keeps the
    /// template's secondary attack.
    /// </summary>
    private static Attack? ThrowAttack(GameObject? thrownPrefab)
    {
        GameObject? spear = PrefabManager.Instance.GetPrefab(VanillaPrefabs.ThrowTemplate);
        Attack? secondary = spear?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_secondaryAttack;
        if (secondary == null || secondary.m_attackType != Attack.AttackType.Projectile || thrownPrefab == null)
        {
            Log.Error($"Throw of \"{VanillaPrefabs.ThrowTemplate}\" not found: the Leviathan cannot be thrown.");
            return null;
        }

        // Clone gives a separate Attack, so the settings below leave the spear's own throw
        // untouched.
        Attack attack = secondary.Clone();
        attack.m_attackProjectile = thrownPrefab;
        attack.m_consumeItem = false;
        attack.m_attackStamina = 14f;

        attack.m_damageMultiplier = 1f;
        // Minimum and maximum speed are pinned to the same value, random velocity is off and both
        // accuracies are 0, so every throw leaves at 40 along the aim.
        attack.m_projectileVel = 40f;
        attack.m_projectileVelMin = 40f;
        attack.m_randomVelocity = false;
        attack.m_projectileAccuracy = 0f;
        attack.m_projectileAccuracyMin = 0f;
        attack.m_skillAccuracy = false;
        attack.m_requiresReload = false;
        attack.m_bowDraw = false;
        attack.m_destroyPreviousProjectile = false;

        attack.m_projectiles = 1;
        attack.m_projectileBursts = 1;

        return attack;
    }

    /// <summary>
    /// Sets up a recipe at the forge that needs station level 3. If the forge is missing, or any of
    /// the four base ingredients is missing, no recipe is added.
    /// </summary>
    internal static void CreateRecipe(GameObject prefab)
    {
        CraftingStation? forge = PrefabManager.Instance.GetPrefab(VanillaPrefabs.Forge)?.GetComponent<CraftingStation>();
        if (forge == null)
        {
            Log.Error($"Crafting station \"{VanillaPrefabs.Forge}\" not found: the Leviathan cannot be crafted.");
            return;
        }

        var requirements = new List<Piece.Requirement>();

        // The non-short-circuit & runs all four AddRequirement calls, so every missing ingredient
        // gets its own warning before the single error.
        if (!(
            AddRequirement(requirements, VanillaPrefabs.Silver, 20, 10, recover: true, upgrader: false)
            & AddRequirement(requirements, VanillaPrefabs.Iron, 10, 5, recover: true, upgrader: false)
            & AddRequirement(requirements, VanillaPrefabs.FreezeGland, 8, 2, recover: true, upgrader: false)
            & AddRequirement(requirements, VanillaPrefabs.ElderBark, 5, 0, recover: true, upgrader: false)))
        {
            Log.Error("An ingredient of the Leviathan was not found: it cannot be crafted.");
            return;
        }

        // The upgrade item is optional. If it is missing, the recipe is still added, just without
        // the upgrade-station requirement.
        if (!AddRequirement(requirements, VanillaPrefabs.Upgrader, 1, 0, recover: false, upgrader: true))
        {
            Log.Warning($"\"{VanillaPrefabs.Upgrader}\" not found: the Leviathan cannot be upgraded at an upgrade station.");
        }

        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_LeviathanAxe";
        recipe.m_item = prefab.GetComponent<ItemDrop>();
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_qualityResultAmountMultiplier = 1f;
        recipe.m_listSortWeight = 100;
        recipe.m_noCraftOnlyUpgrade = false;
        recipe.m_craftingStation = forge;
        recipe.m_repairStation = null;
        recipe.m_minStationLevel = 3;
        recipe.m_requireOnlyOneIngredient = false;
        recipe.m_resources = requirements.ToArray();

        // AddRecipe returns false when Jotunn rejects the recipe. That case is only logged.
        if (!ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false)))
        {
            Log.Error("Recipe of the Leviathan refused by Jotunn: it cannot be crafted.");
        }
    }

    /// <summary>
    /// Returns false and adds nothing when the named prefab has no ItemDrop. Requirements end up in
    /// the list in the order they are called.
    /// </summary>
    private static bool AddRequirement(List<Piece.Requirement> requirements, string itemName, int amount, int perLevel, bool recover, bool upgrader)
    {
        var item = PrefabManager.Instance.GetPrefab(itemName)?.GetComponent<ItemDrop>();
        if (item == null)
        {
            Log.Warning($"Ingredient \"{itemName}\" not found.");
            return false;
        }

        requirements.Add(new Piece.Requirement
        {
            m_resItem = item,
            m_amount = amount,
            m_extraAmountOnlyOneIngredient = 0,
            m_amountPerLevel = perLevel,
            m_upgraderResource = upgrader,
            m_recover = recover,
        });
        return true;
    }
}
