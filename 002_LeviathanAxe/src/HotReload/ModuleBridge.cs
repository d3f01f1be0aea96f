using System;

namespace HotReload
{
    // What a module calls to be connected to the base plugin and started,
    // for instance once its content is ready.
    public static class ModuleBridge
    {
        public static void Attach(IModule module)
        {
            // Current is the most recently created host; without one there is nothing to attach
            // to.
            if (ModuleHost.Current == null)
                throw new InvalidOperationException("the base plugin of this module is not loaded");

            // The result and message are dropped: a failed start is logged by the host.
            ModuleHost.Current.Attach(module, out _);
        }
    }
}
