// Stand-in for the Unity engine (UnityEngine): the frame loop the host drives (not Unity's API), Time and Input; a plain stand-in so the mod's code runs; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static bool inFixedTimeStep { get; internal set; }
    }

    // The keys the host holds down; Down and Up are true in the frame after the change.
    public static partial class Input
    {
        private static readonly Dictionary<KeyCode, (bool down, int frame)> Keys = new Dictionary<KeyCode, (bool, int)>();

        // Not Unity's: the host presses or releases a key.
        public static void SetKey(KeyCode key, bool down)
        {
            if (Keys.TryGetValue(key, out var state) && state.down == down)
            {
                return;
            }
            Keys[key] = (down, Time.frameCount);
        }

        public static bool GetKey(KeyCode key) => Keys.TryGetValue(key, out var state) && state.down;

        public static bool GetKeyDown(KeyCode key) => Keys.TryGetValue(key, out var state) && state.down && state.frame == Time.frameCount;

        internal static void Reset()
        {
            Keys.Clear();
        }
    }

    // Not Unity's API: the host runs the engine one frame at a time.
    public static partial class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float due)> PendingDestroys = new List<(Object, float)>();

        // Raised before LateUpdate, after every Update: where animation writes its poses.
        internal static event Action BeforeLateUpdate;

        internal static void Register(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
        }

        internal static void Forget(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                Behaviours.Remove(behaviour);
            }
        }

        internal static void ScheduleDestroy(Object obj, float due)
        {
            for (int i = 0; i < PendingDestroys.Count; i++)
            {
                if (ReferenceEquals(PendingDestroys[i].obj, obj))
                {
                    if (due < PendingDestroys[i].due)
                    {
                        PendingDestroys[i] = (obj, due);
                    }
                    return;
                }
            }
            PendingDestroys.Add((obj, due));
        }

        // Runs one frame of dt seconds: fixed steps, Start, Update, animation, LateUpdate,
        // the destroys that are due, then time moves on.
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt;

            RunFixedSteps();

            MonoBehaviour[] snapshot = Behaviours.ToArray();
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.m_Started && b.isActiveAndEnabled)
                {
                    b.m_Started = true;
                    Messages.Send(b, "Start");
                }
            }
            foreach (MonoBehaviour b in snapshot)
            {
                if (b.m_Started && b.isActiveAndEnabled)
                {
                    Messages.Send(b, "Update");
                }
            }

            BeforeLateUpdate?.Invoke();

            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b.m_Started && b.isActiveAndEnabled)
                {
                    Messages.Send(b, "LateUpdate");
                }
            }

            RunDestroys();

            Time.time += dt;
            Time.timeSinceLevelLoad += dt;
            Time.frameCount++;
        }

        private static void RunFixedSteps()
        {
            float dt = Time.deltaTime;
            // Fixed steps here catch up with all the elapsed time, however large it is. Unity
            // clamps each frame's time with Time.maximumDeltaTime, so after a long frame it runs
            // fewer FixedUpdate steps.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + 1E-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                foreach (MonoBehaviour b in Behaviours.ToArray())
                {
                    if (b.m_Started && b.isActiveAndEnabled && Messages.Has(b, "FixedUpdate"))
                    {
                        Messages.Send(b, "FixedUpdate");
                    }
                }
                Physics.Simulate(Time.fixedDeltaTime);
                Time.inFixedTimeStep = false;
            }
            Time.deltaTime = dt;
        }

        private static void RunDestroys()
        {
            var due = new List<Object>();
            for (int i = PendingDestroys.Count - 1; i >= 0; i--)
            {
                if (PendingDestroys[i].due <= Time.time)
                {
                    due.Add(PendingDestroys[i].obj);
                    PendingDestroys.RemoveAt(i);
                }
            }
            for (int i = due.Count - 1; i >= 0; i--)
            {
                try
                {
                    due[i].DestroyNow();
                }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine($"[Unity] Destroy of {due[i]}: {e}");
                }
            }
        }

        // Not Unity's API: destroys every object at once and starts time, input and physics afresh.
        public static void Reset()
        {
            var roots = new List<GameObject>();
            foreach (Object obj in Object.Live)
            {
                if (obj is GameObject go && go.transform.parent == null)
                {
                    roots.Add(go);
                }
            }
            foreach (GameObject root in roots)
            {
                try
                {
                    root.DestroyNow();
                }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine($"[Unity] Reset of {root}: {e}");
                }
            }
            foreach (Object obj in new List<Object>(Object.Live))
            {
                try
                {
                    obj.DestroyNow();
                }
                catch (Exception e)
                {
                    System.Console.Error.WriteLine($"[Unity] Reset of {obj}: {e}");
                }
            }
            Object.Live.Clear();
            Behaviours.Clear();
            PendingDestroys.Clear();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.fixedTime = 0f;
            Time.fixedDeltaTime = 0.02f;
            Time.frameCount = 0;
            Time.timeSinceLevelLoad = 0f;
            Input.Reset();
            Physics.Reset();
            Shader.ResetGlobals();
            Random.InitState(0);
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand, LeftCommand, LeftWindows, RightWindows, AltGr,
    }
}
