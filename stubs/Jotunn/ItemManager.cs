// Stand-in for the Jotunn modding library (not served here): a small working replacement, written from the mod's calls.
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    // Keeps the mod's items, recipes and status effects and puts them into the game's ObjectDB and
    // ZNetScene: at once when those exist, else when the host raises OnVanillaPrefabsAvailable.
    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        // The scene's private table of prefabs by name hash.
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<int, GameObject>> NamedPrefabs =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");

        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();
        private readonly List<CustomStatusEffect> _statusEffects = new List<CustomStatusEffect>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("Item refused: it has no prefab with an ItemDrop.");
                return false;
            }
            _items.RemoveAll(i => i.ItemPrefab == null);
            if (_items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning($"Item {customItem.ItemPrefab.name} refused: an item of that name was added already.");
                return false;
            }
            _items.Add(customItem);
            Register(customItem);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe?.Recipe == null)
            {
                Main.Log.LogWarning("Recipe refused: it is null.");
                return false;
            }
            _recipes.RemoveAll(r => r.Recipe == null);
            if (_recipes.Exists(r => r.Recipe.name == customRecipe.Recipe.name))
            {
                Main.Log.LogWarning($"Recipe {customRecipe.Recipe.name} refused: a recipe of that name was added already.");
                return false;
            }
            _recipes.Add(customRecipe);
            Register(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect?.StatusEffect == null)
            {
                Main.Log.LogWarning("Status effect refused: it is null.");
                return false;
            }
            _statusEffects.RemoveAll(s => s.StatusEffect == null);
            if (_statusEffects.Exists(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Main.Log.LogWarning($"Status effect {customStatusEffect.StatusEffect.name} refused: one of that name was added already.");
                return false;
            }
            _statusEffects.Add(customStatusEffect);
            Register(customStatusEffect);
            return true;
        }

        internal void RegisterAll()
        {
            foreach (var item in _items)
                Register(item);
            foreach (var recipe in _recipes)
                Register(recipe);
            foreach (var effect in _statusEffects)
                Register(effect);
        }

        private static void Register(CustomItem item)
        {
            if (item.ItemPrefab == null || ObjectDB.instance == null || ZNetScene.instance == null)
                return;
            if (!ObjectDB.instance.m_items.Contains(item.ItemPrefab))
                ObjectDB.instance.m_items.Add(item.ItemPrefab);
            if (!ZNetScene.instance.m_prefabs.Contains(item.ItemPrefab))
                ZNetScene.instance.m_prefabs.Add(item.ItemPrefab);
            NamedPrefabs(ZNetScene.instance)[item.ItemPrefab.name.GetStableHashCode()] = item.ItemPrefab;
        }

        private static void Register(CustomRecipe recipe)
        {
            if (recipe.Recipe != null && ObjectDB.instance != null && !ObjectDB.instance.m_recipes.Contains(recipe.Recipe))
                ObjectDB.instance.m_recipes.Add(recipe.Recipe);
        }

        private static void Register(CustomStatusEffect effect)
        {
            if (effect.StatusEffect != null && ObjectDB.instance != null && !ObjectDB.instance.m_StatusEffects.Contains(effect.StatusEffect))
                ObjectDB.instance.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
