// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using UnityEngine;

public static partial class Utils
{
    public enum IterativeSearchType
    {
        DepthFirst,
        BreadthFirst,
    }

    // The first descendant of parent with that name.
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        if (parent == null)
        {
            return null;
        }
        if (searchType == IterativeSearchType.DepthFirst)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == name)
                {
                    return child;
                }
                Transform found = FindChild(child, name, searchType);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
        var queue = new Queue<Transform>();
        queue.Enqueue(parent);
        while (queue.Count > 0)
        {
            Transform current = queue.Dequeue();
            for (int i = 0; i < current.childCount; i++)
            {
                Transform child = current.GetChild(i);
                if (child.name == name)
                {
                    return child;
                }
                queue.Enqueue(child);
            }
        }
        return null;
    }

    // The name of the prefab an instance was made from: its own name without the copy marks.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        while (name.EndsWith("(Clone)"))
        {
            name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        }
        return name;
    }
}
