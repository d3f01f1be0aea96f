// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using UnityEngine;

// The game's buttons by name, held or released by the host. A press or release shows in the
// first frame that runs after it.
public static partial class ZInput
{
    private struct ButtonState
    {
        internal bool Down;
        internal int Frame;
    }

    private static readonly Dictionary<string, ButtonState> s_buttons = new Dictionary<string, ButtonState>();

    // Not the game's: the host presses (true) or releases (false) a button.
    public static void SetButton(string name, bool down)
    {
        if (s_buttons.TryGetValue(name, out ButtonState state) && state.Down == down) return;
        s_buttons[name] = new ButtonState { Down = down, Frame = Time.frameCount };
    }

    // Not the game's: every button released, for a fresh world.
    public static void Reset()
    {
        s_buttons.Clear();
    }

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out ButtonState state) && state.Down;

    public static bool GetButtonDown(string name) =>
        s_buttons.TryGetValue(name, out ButtonState state) && state.Down && state.Frame == Time.frameCount;
}
