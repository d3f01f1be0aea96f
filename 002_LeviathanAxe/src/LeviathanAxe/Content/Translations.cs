/*
 * Localization tokens for the axe's name, description and frozen text.
 */
namespace LeviathanAxe.Content;

public static class Translations
{
    public const string Name = "$leviathanaxe_name";
    public const string Description = "$leviathanaxe_desc";

    public const string Frozen = "$leviathanaxe_frozen";
}
