// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using UnityEngine;
using Object = UnityEngine.Object;

// Not the game's: the world the host builds. The managers, flat ground and the game's content
// (prefabs kept under an inactive holder, registered with ZNetScene and ObjectDB), and what the
// host places in it.
public static partial class GameWorld
{
    // Half the side of the square of ground, all of it loaded.
    public const float HalfSize = 500f;

    private static GameObject s_prefabs;

    // Destroys every object and starts the world's state afresh.
    public static void Reset()
    {
        PlayerLoop.Reset();
        ZNetView.m_forceDisableInit = false;
        ZNetView.s_initZDO = null;
        Terminal.ClearCommands();
        ZInput.Reset();
        s_prefabs = null;
    }

    public static void Build()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<ZNet>();
        main.AddComponent<ZNetScene>();
        main.AddComponent<ObjectDB>();
        main.AddComponent<ZoneSystem>().m_loadedHalfSize = HalfSize;
        main.AddComponent<MaterialMan>();
        main.AddComponent<GameCamera>();
        main.AddComponent<Console>();
        main.AddComponent<Chat>();
        main.AddComponent<Menu>();
        main.AddComponent<TextInput>();
        main.AddComponent<Minimap>();
        main.AddComponent<InventoryGui>();

        var ground = new GameObject("Terrain");
        ground.layer = LayerMask.NameToLayer("terrain");
        BoxCollider box = ground.AddComponent<BoxCollider>();
        box.size = new Vector3(2f * HalfSize, 10f, 2f * HalfSize);
        box.center = new Vector3(0f, -5f, 0f);

        BuildContent();
        WorldLog.Report($"world built: {ZNetScene.instance.m_prefabs.Count} prefabs, ground {2f * HalfSize} m square");
    }

    // Places a thing: tree, rock, wall or young (a young tree) here; creature, boss and player
    // by the characters' part.
    public static GameObject Spawn(string what, Vector3 pos)
    {
        switch (what.ToLowerInvariant())
        {
            case "creature": return SpawnCreature(pos);
            case "boss": return SpawnBoss(pos);
            case "player": return SpawnPlayer(pos).gameObject;
            case "tree": return Place(TreePrefab, pos);
            case "rock": return Place(RockPrefab, pos);
            case "wall": return Place(WallPrefab, pos);
            case "young": return Place(YoungTrees[0], pos);
            default: return null;
        }
    }

    private static GameObject Place(string prefabName, Vector3 pos)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
        return prefab != null ? Object.Instantiate(prefab, pos, Quaternion.identity) : null;
    }

    // --------------------------------------------------------------------- content

    private const string TreePrefab = "tree";
    private const string RockPrefab = "rock";
    private const string WallPrefab = "stone_wall";

    private static readonly string[] YoungTrees =
    {
        "Beech_small1", "Beech_small2", "FirTree_small", "FirTree_small_dead", "SnowFirTree_small", "YggaShoot_small1",
        "Beech_Sapling", "Birch_Sapling", "FirTree_Sapling", "FirTree_big_Sapling", "Oak_Sapling", "PineTree_Sapling",
    };

    private static void BuildContent()
    {
        // Effects.
        GameObject hit = Effect("vfx_hit", 1f, particles: true);
        GameObject hitSound = Effect("sfx_hit", 1f, sound: true);
        GameObject hitGround = Effect("vfx_hit_ground", 1f, particles: true);
        GameObject block = Effect("vfx_block", 1f, particles: true, sound: true);
        GameObject swing = Effect("sfx_swing", 1f, sound: true, networked: true);
        GameObject shards = Effect("fx_iceshard_hit", 2f, networked: true);
        Part(shards.transform, "shards").gameObject.AddComponent<ParticleSystem>();
        Part(shards.transform, "smoke").gameObject.AddComponent<ParticleSystem>();
        GameObject nova = Effect("fx_icenova", 2f, particles: true, sound: true, networked: true);
        GameObject frostAura = Effect("vfx_frost", 0f, particles: true);

        // Status effects.
        var frost = ScriptableObject.CreateInstance<StatusEffect>();
        frost.name = "Frost";
        frost.m_name = "$se_frost_name";
        frost.m_tooltip = "$se_frost_tooltip";
        frost.m_ttl = 5f;
        frost.m_icon = Icon("frost_icon");
        frost.m_startEffects = Effects((frostAura, true));
        ObjectDB.instance.m_StatusEffects.Add(frost);

        // Weapons.
        Material gold = ItemMaterial("axe_gold_mat");
        Material frostFire = ItemMaterial("axe_frostfire_mat");
        frostFire.SetColor("_EmissionColor", new Color(0.3f, 0.6f, 1f));
        frostFire.EnableKeyword("_EMISSION");
        var axeHits = new[] { Effects((hit, false), (hitSound, false)), Effects((hitGround, false), (hitSound, false)) };
        Axe("AxeGold", "$item_axe_gold", gold, new HitData.DamageTypes { m_slash = 40f, m_chop = 40f }, 2, axeHits, block, swing);
        Axe("AxeGold_FrostFire", "$item_axe_frostfire", frostFire, new HitData.DamageTypes { m_slash = 50f, m_chop = 45f, m_frost = 20f }, 3,
            axeHits, block, swing);

        GameObject spear = Item("SpearBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, "$item_spear_bronze");
        ItemDrop.ItemData.SharedData spearData = spear.GetComponent<ItemDrop>().m_itemData.m_shared;
        spearData.m_skillType = Skills.SkillType.Spears;
        spearData.m_damages = new HitData.DamageTypes { m_pierce = 35f };
        spearData.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "spear_poke" };
        // The throw: it lets go of the spear once the arm has drawn back.
        spearData.m_secondaryAttack = new Attack
        {
            m_attackType = Attack.AttackType.Projectile,
            m_attackAnimation = "spear_throw",
            m_attackDrawTime = 0.45f,
            m_attackDuration = 0.9f,
            m_projectileVel = 25f,
            m_projectileVelMin = 2f,
            m_consumeItem = true,
        };
        spearData.m_hitEffect = axeHits[0];

        // Projectiles.
        GameObject frostArrow = Networked("bow_projectile_frost");
        frostArrow.AddComponent<Projectile>().m_hitEffects = Effects((hit, false));
        Part(frostArrow.transform, "sparcs_world").gameObject.AddComponent<ParticleSystem>();
        Transform glow = Part(frostArrow.transform, "Point light");
        Light light = glow.gameObject.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(0.5f, 0.8f, 1f);
        light.intensity = 1.5f;
        light.range = 4f;
        glow.gameObject.AddComponent<LightFlicker>();

        GameObject iceShard = Networked("staff_iceshard_projectile");
        iceShard.AddComponent<Projectile>().m_hitEffects = Effects((shards, false));

        GameObject iceNova = Item("Fenring_attack_IceNova", ItemDrop.ItemData.ItemType.OneHandedWeapon, "Fenring_attack_IceNova");
        iceNova.GetComponent<ItemDrop>().m_itemData.m_shared.m_startEffect = Effects((nova, false));

        // Crafting.
        GameObject forge = Networked("forge");
        forge.layer = LayerMask.NameToLayer("piece");
        forge.AddComponent<Piece>().m_name = "$piece_forge";
        forge.AddComponent<CraftingStation>().m_name = "$piece_forge";
        Solid(forge, new Vector3(2f, 1.5f, 1.5f));
        foreach (string material in new[] { "Silver", "Iron", "FreezeGland", "ElderBark" })
            Item(material, ItemDrop.ItemData.ItemType.Material, "$item_" + material.ToLowerInvariant());
        Item("Upgrader3Weapon", ItemDrop.ItemData.ItemType.Material, "$item_upgrader3weapon");

        // What the host places, and what it leaves behind.
        GameObject stub = Networked("tree_stub");
        stub.layer = LayerMask.NameToLayer("static_solid");
        Destructible stubPart = stub.AddComponent<Destructible>();
        stubPart.m_destructibleType = DestructibleType.Tree;
        stubPart.m_health = 40f;
        Solid(stub, new Vector3(0.8f, 0.5f, 0.8f));

        GameObject log = Networked("tree_log");
        log.layer = LayerMask.NameToLayer("Default");
        log.AddComponent<Rigidbody>().mass = 200f;
        log.AddComponent<TreeLog>().m_health = 60f;
        BoxCollider logBox = log.AddComponent<BoxCollider>();
        logBox.size = new Vector3(0.6f, 0.6f, 8f);

        GameObject tree = Networked(TreePrefab);
        tree.layer = LayerMask.NameToLayer("static_solid");
        TreeBase grown = tree.AddComponent<TreeBase>();
        grown.m_health = 200f;
        grown.m_minToolTier = 0;
        grown.m_logPrefab = log;
        grown.m_stubPrefab = stub;
        CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
        trunk.radius = 0.4f;
        trunk.height = 9f;
        trunk.center = new Vector3(0f, 4.5f, 0f);
        // The trunk's look sways in the vegetation shader, with the global wind.
        var bark = new Material(Shader.Find("Custom/Vegetation")) { name = "tree_bark" };
        bark.SetFloat("_Height", 9f);
        bark.SetFloat("_SwayDistance", 0.1f);
        bark.SetFloat("_SwaySpeed", 1f);
        Look(Part(tree.transform, "trunk"), Box("tree_trunk", new Vector3(0.8f, 9f, 0.8f), new Vector3(0f, 4.5f, 0f)), bark);

        GameObject rock = Networked(RockPrefab);
        rock.layer = LayerMask.NameToLayer("static_solid");
        MineRock5 stone = rock.AddComponent<MineRock5>();
        stone.m_health = 500f;
        stone.m_minToolTier = 2;
        Solid(rock, new Vector3(3f, 2f, 3f));

        GameObject wall = Networked(WallPrefab);
        wall.layer = LayerMask.NameToLayer("piece");
        wall.AddComponent<Piece>().m_name = "$piece_stonewall";
        WearNTear wear = wall.AddComponent<WearNTear>();
        wear.m_materialType = WearNTear.MaterialType.Stone;
        wear.m_health = 1500f;
        wear.m_damages = new HitData.DamageModifiers
        {
            m_chop = HitData.DamageModifier.Immune,
            m_slash = HitData.DamageModifier.Resistant,
            m_pierce = HitData.DamageModifier.Resistant,
            m_pickaxe = HitData.DamageModifier.Weak,
        };
        Solid(wall, new Vector3(2f, 2f, 0.5f));

        foreach (string name in YoungTrees)
        {
            GameObject young = Networked(name);
            young.layer = LayerMask.NameToLayer("static_solid");
            Destructible sapling = young.AddComponent<Destructible>();
            sapling.m_destructibleType = DestructibleType.Tree;
            sapling.m_health = 20f;
            CapsuleCollider stem = young.AddComponent<CapsuleCollider>();
            stem.radius = 0.12f;
            stem.height = 2f;
            stem.center = new Vector3(0f, 1f, 0f);
        }
    }

    // An axe: the root with its view, body and item data; under "attach" the model with its
    // collider, the swing trail ("equiped/trail", between "base" and "tip") and the upgrade glow.
    private static void Axe(string name, string itemName, Material material, HitData.DamageTypes damages, int toolTier,
        EffectList[] hits, GameObject block, GameObject swing)
    {
        GameObject axe = Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon, itemName);
        ItemDrop.ItemData.SharedData shared = axe.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_skillType = Skills.SkillType.Axes;
        shared.m_damages = damages;
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_slash = 4f, m_chop = 2f };
        shared.m_toolTier = toolTier;
        shared.m_maxQuality = 4;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_axe" };
        shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.Vertical, m_attackAnimation = "axe_secondary" };
        shared.m_hitEffect = hits[0];
        shared.m_hitTerrainEffect = hits[1];
        shared.m_blockEffect = Effects((block, false));
        shared.m_trailStartEffect = Effects((swing, false));

        Transform attach = Part(axe.transform, "attach");
        Transform model = Part(attach, "Model");
        model.gameObject.layer = LayerMask.NameToLayer("item");
        Mesh mesh = Box(name + "_mesh", new Vector3(0.06f, 0.3f, 0.9f), new Vector3(0f, 0.1f, 0.35f));
        Look(model, mesh, material);
        MeshCollider collider = model.gameObject.AddComponent<MeshCollider>();
        collider.sharedMesh = mesh;
        collider.convex = true;

        Transform equipped = Part(attach, "equiped");
        equipped.gameObject.SetActive(false);
        Transform trail = Part(equipped, "trail");
        trail.gameObject.AddComponent<MeleeWeaponTrail>();
        Part(trail, "base").localPosition = new Vector3(0f, 0.1f, 0.55f);
        Part(trail, "tip").localPosition = new Vector3(0f, 0.25f, 0.8f);

        Transform upgrade = Part(attach, "UpgraderGlow");
        ParticleSystem.ShapeModule shape = upgrade.gameObject.AddComponent<ParticleSystem>().shape;
        shape.shapeType = ParticleSystemShapeType.Mesh;
        shape.mesh = mesh;
        upgrade.gameObject.AddComponent<ParticleIntensityScaler>();
        Light shine = Part(upgrade, "light").gameObject.AddComponent<Light>();
        shine.intensity = 0.5f;
        shine.range = 1f;
    }

    // An item: view, body and item data, registered as an item.
    private static GameObject Item(string name, ItemDrop.ItemData.ItemType type, string itemName)
    {
        GameObject item = Networked(name);
        item.layer = LayerMask.NameToLayer("item");
        item.AddComponent<Rigidbody>();
        ItemDrop drop = item.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = itemName,
            m_itemType = type,
            m_icons = new[] { Icon(name + "_icon") },
        };
        drop.m_itemData.m_dropPrefab = item;
        if (type == ItemDrop.ItemData.ItemType.Material)
        {
            Solid(item, new Vector3(0.3f, 0.3f, 0.3f));
        }
        ObjectDB.instance.m_items.Add(item);
        return item;
    }

    // A networked prefab: a view first, registered with the scene.
    private static GameObject Networked(string name)
    {
        GameObject prefab = Template(name);
        prefab.AddComponent<ZNetView>();
        ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    // An effect that plays out and goes: particles, a sound, or both.
    private static GameObject Effect(string name, float timeout, bool particles = false, bool sound = false, bool networked = false)
    {
        GameObject effect = networked ? Networked(name) : Template(name);
        if (particles) effect.AddComponent<ParticleSystem>();
        if (sound) effect.AddComponent<ZSFX>();
        if (timeout > 0f) effect.AddComponent<TimedDestruction>().m_timeout = timeout;
        return effect;
    }

    private static EffectList Effects(params (GameObject prefab, bool attach)[] prefabs)
    {
        var list = new EffectList { m_effectPrefabs = new EffectList.EffectData[prefabs.Length] };
        for (int i = 0; i < prefabs.Length; i++)
            list.m_effectPrefabs[i] = new EffectList.EffectData { m_prefab = prefabs[i].prefab, m_attach = prefabs[i].attach };
        return list;
    }

    // A new object under the inactive holder, so only its copies wake.
    private static GameObject Template(string name)
    {
        if (s_prefabs == null)
        {
            s_prefabs = new GameObject("GamePrefabs");
            s_prefabs.SetActive(false);
            Object.DontDestroyOnLoad(s_prefabs);
        }
        var prefab = new GameObject(name);
        prefab.transform.SetParent(s_prefabs.transform, false);
        return prefab;
    }

    private static Transform Part(Transform parent, string name)
    {
        Transform part = new GameObject(name).transform;
        part.SetParent(parent, false);
        return part;
    }

    // A box collider standing on the object's origin.
    private static void Solid(GameObject go, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
    }

    private static void Look(Transform part, Mesh mesh, Material material)
    {
        part.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        part.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static Material ItemMaterial(string name) => new Material(Shader.Find("Standard")) { name = name };

    private static Sprite Icon(string name)
    {
        Sprite icon = Sprite.Create(new Texture2D(64, 64) { name = name }, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
        icon.name = name;
        return icon;
    }

    // A closed box mesh of that size around that centre.
    private static Mesh Box(string name, Vector3 size, Vector3 center)
    {
        var vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            vertices[i] = center + Vector3.Scale(size * 0.5f,
                new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        }
        var mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5,
        };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
