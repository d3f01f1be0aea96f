/*
 * Names of vanilla prefabs looked up by name: the axe templates cloned for the model and material,
 * the spear whose throw is copied, the frost arrow, a status effect, the forge and the recipe
 * ingredients.
 */
namespace LeviathanAxe.Content;

internal static class VanillaPrefabs
{
    internal const string ModelTemplate = "AxeGold";
    internal const string FrostTemplate = "AxeGold_FrostFire";
    internal const string ThrowTemplate = "SpearBronze";
    internal const string FrostProjectile = "bow_projectile_frost";
    internal const string FrostStatusEffect = "Frost";

    internal const string Forge = "forge";

    internal const string Silver = "Silver";
    internal const string Iron = "Iron";
    internal const string FreezeGland = "FreezeGland";
    internal const string ElderBark = "ElderBark";
    internal const string Upgrader = "Upgrader3Weapon";
}
