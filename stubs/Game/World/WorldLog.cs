// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Globalization;
using UnityEngine;

// Not the game's: where the game stand-in tells what happens in its world, one "[game] text" line each.
public static partial class WorldLog
{
    public static void Report(string text)
    {
        System.Console.Out.WriteLine("[game] " + text);
    }

    internal static string Place(Vector3 point) =>
        string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", point.x, point.y, point.z);

    internal static string Number(float value) => value.ToString("0.0", CultureInfo.InvariantCulture);
}

public static partial class StringExtensionMethods
{
    // A hash that is the same on every run and every machine (FNV-1a over the characters), so
    // every peer derives the same key from a name.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text)
            {
                hash = (hash ^ c) * 16777619;
            }
            return (int)hash;
        }
    }
}
