// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

// A text console: the commands, known by their lower-cased names.
public partial class Terminal : MonoBehaviour
{
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        private readonly ConsoleEvent m_action;

        // A new command registers itself, replacing one of the same name.
        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
    }

    // Runs a typed line: the command its first word names. False when there is none.
    public bool TryRunCommand(string line)
    {
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || !commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            return false;
        }
        command.RunAction(new ConsoleEventArgs { Args = words, FullLine = line, Context = this });
        return true;
    }

    internal static void ClearCommands() => commands.Clear();
}

public partial class Console : Terminal
{
    public static Console instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused && isActiveAndEnabled;
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;

    // A pin's name being typed on the map.
    public bool m_nameInput;

    private void Awake() => instance = this;

    public static bool InTextInput() => instance != null && instance.m_nameInput;
}
