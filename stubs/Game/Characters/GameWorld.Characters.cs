// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// The characters the host places: the player (a humanoid skeleton with a right hand), a creature
// (a skinned body, a weak spot on its head, legs low on the body) and a boss. Each is built once
// per world as a prefab, registered with the scene, and instantiated from it.
public static partial class GameWorld
{
    private const string PlayerPrefabName = "Player";
    private const string CreaturePrefabName = "Creature";
    private const string BossPrefabName = "Boss";
    private const string ClawsPrefabName = "CreatureClaws";
    private const string BossClawsPrefabName = "BossClaws";

    private static GameObject s_characterPrefabs;

    // The player: the first one spawned in a world is the local player, later ones stand for
    // other players.
    public static Player SpawnPlayer(Vector3 position)
    {
        GameObject prefab = CharacterPrefab(PlayerPrefabName, BuildPlayer);
        Player player = Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<Player>();
        if (Player.m_localPlayer == null) player.SetLocalPlayer();
        return player;
    }

    public static GameObject SpawnCreature(Vector3 position) =>
        Object.Instantiate(CharacterPrefab(CreaturePrefabName, BuildCreature), position, Quaternion.identity);

    public static GameObject SpawnBoss(Vector3 position) =>
        Object.Instantiate(CharacterPrefab(BossPrefabName, BuildBoss), position, Quaternion.identity);

    // The prefab of that name, built and registered with the scene when this world lacks it.
    private static GameObject CharacterPrefab(string name, Func<GameObject> build)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab != null) return prefab;
        prefab = build();
        if (ZNetScene.instance != null) ZNetScene.instance.m_prefabs.Add(prefab);
        return prefab;
    }

    // A new object under the inactive holder, so it wakes only in its copies.
    private static GameObject NewTemplate(string name)
    {
        if (s_characterPrefabs == null)
        {
            s_characterPrefabs = new GameObject("CharacterPrefabs");
            s_characterPrefabs.SetActive(false);
            Object.DontDestroyOnLoad(s_characterPrefabs);
        }
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_characterPrefabs.transform, false);
        return go;
    }

    // ------------------------------------------------------------------- player

    // Bone name, parent name, position in the body's space (facing +z, right is +x).
    private static readonly (string Bone, string Parent, Vector3 Position)[] PlayerBones =
    {
        ("Hips", null, new Vector3(0f, 1f, 0f)),
        ("Spine", "Hips", new Vector3(0f, 1.15f, 0f)),
        ("Chest", "Spine", new Vector3(0f, 1.3f, 0f)),
        ("Neck", "Chest", new Vector3(0f, 1.5f, 0f)),
        ("Head", "Neck", new Vector3(0f, 1.6f, 0f)),
        ("LeftShoulder", "Chest", new Vector3(-0.1f, 1.45f, 0f)),
        ("LeftUpperArm", "LeftShoulder", new Vector3(-0.2f, 1.45f, 0f)),
        ("LeftLowerArm", "LeftUpperArm", new Vector3(-0.22f, 1.17f, 0f)),
        ("LeftHand", "LeftLowerArm", new Vector3(-0.22f, 0.92f, 0.05f)),
        ("RightShoulder", "Chest", new Vector3(0.1f, 1.45f, 0f)),
        ("RightUpperArm", "RightShoulder", new Vector3(0.2f, 1.45f, 0f)),
        ("RightLowerArm", "RightUpperArm", new Vector3(0.25f, 1.2f, 0.1f)),
        ("RightHand", "RightLowerArm", new Vector3(0.25f, 1.2f, 0.38f)),
        ("RightThumbProximal", "RightHand", new Vector3(0.21f, 1.19f, 0.42f)),
        ("RightThumbIntermediate", "RightThumbProximal", new Vector3(0.2f, 1.19f, 0.45f)),
        ("RightThumbDistal", "RightThumbIntermediate", new Vector3(0.19f, 1.19f, 0.48f)),
        ("RightIndexProximal", "RightHand", new Vector3(0.23f, 1.22f, 0.46f)),
        ("RightIndexIntermediate", "RightIndexProximal", new Vector3(0.23f, 1.22f, 0.49f)),
        ("RightIndexDistal", "RightIndexIntermediate", new Vector3(0.23f, 1.22f, 0.51f)),
        ("RightMiddleProximal", "RightHand", new Vector3(0.25f, 1.22f, 0.46f)),
        ("RightMiddleIntermediate", "RightMiddleProximal", new Vector3(0.25f, 1.22f, 0.49f)),
        ("RightMiddleDistal", "RightMiddleIntermediate", new Vector3(0.25f, 1.22f, 0.52f)),
        ("RightRingProximal", "RightHand", new Vector3(0.27f, 1.21f, 0.46f)),
        ("RightRingIntermediate", "RightRingProximal", new Vector3(0.27f, 1.21f, 0.49f)),
        ("RightRingDistal", "RightRingIntermediate", new Vector3(0.27f, 1.21f, 0.51f)),
        ("RightLittleProximal", "RightHand", new Vector3(0.29f, 1.2f, 0.45f)),
        ("RightLittleIntermediate", "RightLittleProximal", new Vector3(0.29f, 1.2f, 0.47f)),
        ("RightLittleDistal", "RightLittleIntermediate", new Vector3(0.29f, 1.2f, 0.49f)),
        ("LeftUpperLeg", "Hips", new Vector3(-0.1f, 0.95f, 0f)),
        ("LeftLowerLeg", "LeftUpperLeg", new Vector3(-0.1f, 0.5f, 0f)),
        ("LeftFoot", "LeftLowerLeg", new Vector3(-0.1f, 0.08f, 0f)),
        ("RightUpperLeg", "Hips", new Vector3(0.1f, 0.95f, 0f)),
        ("RightLowerLeg", "RightUpperLeg", new Vector3(0.1f, 0.5f, 0f)),
        ("RightFoot", "RightLowerLeg", new Vector3(0.1f, 0.08f, 0f)),
    };

    private static GameObject BuildPlayer()
    {
        GameObject root = NewTemplate(PlayerPrefabName);
        root.layer = LayerMask.NameToLayer("character");
        root.AddComponent<ZNetView>();
        root.AddComponent<Rigidbody>();
        CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.radius = 0.35f;
        capsule.height = 1.8f;
        root.AddComponent<Skills>();
        VisEquipment equipment = root.AddComponent<VisEquipment>();

        Transform visual = Child(root.transform, "Visual", Vector3.zero);
        Dictionary<string, Transform> bones = BuildSkeleton(visual, PlayerBones, 1f);
        equipment.m_rightHand = bones["RightHand"];
        equipment.m_leftHand = bones["LeftHand"];
        BuildBody(visual, 0.3f, 1.75f, new[] { bones["Hips"], bones["Chest"], bones["Head"], bones["LeftUpperLeg"], bones["RightUpperLeg"] }, 1f);
        AddAnimator(visual.gameObject, true, bones);

        Player player = root.AddComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Character.Faction.Players;
        player.m_health = 100f;
        player.m_head = bones["Head"];
        player.m_eye = Child(root.transform, "EyePos", new Vector3(0f, 1.65f, 0f));
        return root;
    }

    // ---------------------------------------------------------------- creatures

    private static GameObject BuildCreature() =>
        BuildMonster(CreaturePrefabName, "Creature", 1f, 600f, Character.Faction.ForestMonsters, false,
            Claws(ClawsPrefabName, 10f));

    private static GameObject BuildBoss() =>
        BuildMonster(BossPrefabName, "Boss", 2f, 3000f, Character.Faction.Boss, true,
            Claws(BossClawsPrefabName, 40f));

    // A creature of the given size: a capsule body on the character layer, a skinned body over
    // hips, spine, head and two legs, a weak spot on the front of the head, and its claws in hand.
    private static GameObject BuildMonster(string prefabName, string displayName, float size, float health,
        Character.Faction faction, bool boss, GameObject claws)
    {
        GameObject root = NewTemplate(prefabName);
        root.layer = LayerMask.NameToLayer("character");
        root.AddComponent<ZNetView>();
        root.AddComponent<Rigidbody>();
        CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.8f * size, 0f);
        capsule.radius = 0.45f * size;
        capsule.height = 1.6f * size;

        Transform visual = Child(root.transform, "Visual", Vector3.zero);
        Dictionary<string, Transform> bones = BuildSkeleton(visual, new (string, string, Vector3)[]
        {
            ("Hips", null, new Vector3(0f, 0.85f, 0f)),
            ("Spine", "Hips", new Vector3(0f, 1.1f, 0f)),
            ("Head", "Spine", new Vector3(0f, 1.4f, 0.1f)),
            ("LeftLeg", "Hips", new Vector3(-0.2f, 0.45f, 0f)),
            ("RightLeg", "Hips", new Vector3(0.2f, 0.45f, 0f)),
        }, size);
        BuildBody(visual, 0.45f, 1.6f, new[] { bones["Hips"], bones["Spine"], bones["Head"], bones["LeftLeg"], bones["RightLeg"] }, size);
        AddAnimator(visual.gameObject, false, bones);

        Transform spot = Child(bones["Head"], "WeakSpot", new Vector3(0f, 0.05f, 0.35f) * size);
        spot.gameObject.layer = LayerMask.NameToLayer("hitbox");
        SphereCollider spotCollider = spot.gameObject.AddComponent<SphereCollider>();
        spotCollider.radius = 0.15f * size;
        WeakSpot weakSpot = spot.gameObject.AddComponent<WeakSpot>();
        weakSpot.m_collider = spotCollider;
        weakSpot.m_damageModifiers = new HitData.DamageModifiers
        {
            m_blunt = HitData.DamageModifier.Weak,
            m_slash = HitData.DamageModifier.Weak,
            m_pierce = HitData.DamageModifier.Weak,
            m_chop = HitData.DamageModifier.Ignore,
            m_pickaxe = HitData.DamageModifier.Ignore,
            m_fire = HitData.DamageModifier.Weak,
            m_frost = HitData.DamageModifier.Weak,
            m_lightning = HitData.DamageModifier.Weak,
            m_poison = HitData.DamageModifier.Weak,
            m_spirit = HitData.DamageModifier.Weak,
        };

        root.AddComponent<BaseAI>();
        Humanoid humanoid = root.AddComponent<Humanoid>();
        humanoid.m_name = displayName;
        humanoid.m_faction = faction;
        humanoid.m_boss = boss;
        humanoid.m_health = health;
        humanoid.m_head = bones["Head"];
        humanoid.m_eye = bones["Head"];
        humanoid.m_defaultItems = new[] { claws };
        return root;
    }

    // A creature's natural weapon: a melee item it holds from the start.
    private static GameObject Claws(string name, float slash)
    {
        GameObject claws = NewTemplate(name);
        ItemDrop drop = claws.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData
        {
            m_name = "Claws",
            m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon,
            m_damages = new HitData.DamageTypes { m_slash = slash },
            m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackDuration = 0.8f },
            m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None },
        };
        drop.m_itemData.m_dropPrefab = claws;
        return claws;
    }

    // -------------------------------------------------------------------- parts

    private static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    // Bones placed by their positions in the body's space, each under its parent.
    private static Dictionary<string, Transform> BuildSkeleton(Transform visual,
        (string Bone, string Parent, Vector3 Position)[] layout, float size)
    {
        var bones = new Dictionary<string, Transform>();
        var positions = new Dictionary<string, Vector3>();
        foreach ((string bone, string parent, Vector3 position) in layout)
        {
            Transform parentBone = parent != null ? bones[parent] : visual;
            Vector3 parentPosition = parent != null ? positions[parent] : Vector3.zero;
            bones[bone] = Child(parentBone, bone, (position - parentPosition) * size);
            positions[bone] = position;
        }
        return bones;
    }

    // A closed cylinder of skin, skinned to the given bones: legs (the last two, left then right)
    // below 0.3 of the height, then hips, chest and head from the bottom up.
    private static void BuildBody(Transform visual, float radius, float height, Transform[] bones, float size)
    {
        const int Segments = 16;
        const int Rings = 12;
        radius *= size;
        height *= size;

        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var weights = new List<BoneWeight>();
        var triangles = new List<int>();

        for (int ring = 0; ring <= Rings; ring++)
        {
            float y = height * ring / Rings;
            for (int segment = 0; segment < Segments; segment++)
            {
                float angle = 2f * Mathf.PI * segment / Segments;
                Vector3 outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                vertices.Add(outward * radius + Vector3.up * y);
                normals.Add(outward);
                weights.Add(new BoneWeight { boneIndex0 = BoneOf(outward.x, y / height), weight0 = 1f });
            }
        }
        for (int ring = 0; ring < Rings; ring++)
        {
            for (int segment = 0; segment < Segments; segment++)
            {
                int a = ring * Segments + segment;
                int b = ring * Segments + (segment + 1) % Segments;
                int c = a + Segments;
                int d = b + Segments;
                triangles.AddRange(new[] { a, c, b, b, c, d });
            }
        }
        // The caps: a centre point each, joined to the bottom and top rings.
        int bottom = vertices.Count;
        vertices.Add(Vector3.zero);
        normals.Add(Vector3.down);
        weights.Add(new BoneWeight { boneIndex0 = bones.Length - 2, weight0 = 1f });
        int top = vertices.Count;
        vertices.Add(Vector3.up * height);
        normals.Add(Vector3.up);
        weights.Add(new BoneWeight { boneIndex0 = 2, weight0 = 1f });
        for (int segment = 0; segment < Segments; segment++)
        {
            int next = (segment + 1) % Segments;
            triangles.AddRange(new[] { bottom, segment, next });
            triangles.AddRange(new[] { top, Rings * Segments + next, Rings * Segments + segment });
        }

        Transform body = Child(visual, "body", Vector3.zero);
        var bindposes = new Matrix4x4[bones.Length];
        for (int i = 0; i < bones.Length; i++)
            bindposes[i] = bones[i].worldToLocalMatrix * body.localToWorldMatrix;

        var mesh = new Mesh { name = visual.parent.name + "_body" };
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.triangles = triangles.ToArray();
        mesh.boneWeights = weights.ToArray();
        mesh.bindposes = bindposes;
        mesh.RecalculateBounds();

        SkinnedMeshRenderer renderer = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.bones = bones;
        renderer.rootBone = bones[0];
        renderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = visual.parent.name + "_skin" };

        int BoneOf(float x, float share)
        {
            if (share < 0.3f) return x < 0f ? bones.Length - 2 : bones.Length - 1;
            if (share < 0.6f) return 0;
            return share < 0.85f ? 1 : 2;
        }
    }

    // The animator, told the humanoid bones by name for a humanoid model.
    private static void AddAnimator(GameObject visual, bool human, Dictionary<string, Transform> bones)
    {
        Animator animator = visual.AddComponent<Animator>();
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        if (human)
        {
            foreach (KeyValuePair<string, Transform> bone in bones)
                if (Enum.TryParse(bone.Key, out HumanBodyBones id)) animator.SetBone(id, bone.Value);
        }
        visual.AddComponent<CharacterAnimEvent>();
    }
}
