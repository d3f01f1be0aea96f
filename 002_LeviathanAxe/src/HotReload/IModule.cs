/*
 * Contract for a module that is started with a context, updated repeatedly, then stopped.
 */
namespace HotReload
{
    public interface IModule
    {
        void Start(ModuleContext context);

        void Update();

        void Stop();
    }
}
