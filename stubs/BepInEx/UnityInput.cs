// Stand-in for the BepInEx mod loader: a plain stand-in so the mod's code runs; not BepInEx's code.
using UnityEngine;

namespace BepInEx
{
    // The loader's input: answered from UnityEngine.Input, whose state the host sets.
    public static partial class UnityInput
    {
        public static IInputSystem Current { get; } = new EngineInput();

        private sealed partial class EngineInput : IInputSystem
        {
            public bool GetKey(KeyCode key) => Input.GetKey(key);
            public bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);
        }
    }

    public partial interface IInputSystem
    {
        bool GetKey(KeyCode key);
        bool GetKeyDown(KeyCode key);
    }
}
