// Stand-in for the agent framework's module contract: what the agent calls on a module it loads,
// from Initialize and Start to Stop and Cleanup.
namespace Novell.Talsario.Zmd
{
    public enum ModuleStatus { Initialized, Running, Unloading, Stopped }

    public enum ModuleStopReason { Shutdown }

    public enum ModuleStopResponse { Stopped }

    public interface IModule
    {
        void Initialize();
        void Start();
        ModuleStopResponse Stop(ModuleStopReason reason);
        void Cleanup();
        string[] ModuleDependencies { get; }
        string ModuleDescription { get; }
        string ModuleId { get; }
        string ModuleName { get; }
        ModuleStatus ModuleStatus { get; }
    }
}
