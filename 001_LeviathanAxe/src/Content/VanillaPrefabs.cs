namespace LeviathanAxe.Content
{
    /// <summary>
    /// Names of the vanilla prefabs this mod borrows pieces from.
    /// </summary>
    internal static class VanillaPrefabs
    {
        // Sources of the ice shard hit effects and of the ice nova
        internal const string IceProjectile = "staff_iceshard_projectile";
        /// <summary>
        /// Only the nova's start effect is used, not the attack itself.
        /// </summary>
        internal const string IceNovaAttack = "Fenring_attack_IceNova";

        // Young trees and saplings
        internal static readonly string[] YoungTrees =
        {
            "Beech_small1", "Beech_small2", "FirTree_small", "FirTree_small_dead",
            "SnowFirTree_small", "YggaShoot_small1",
            "Beech_Sapling", "Birch_Sapling", "FirTree_Sapling", "FirTree_big_Sapling",
            "Oak_Sapling", "PineTree_Sapling"
        };
    }
}
