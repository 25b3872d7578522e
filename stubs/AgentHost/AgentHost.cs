// Stand-in for the agent that loads a module: AgentHost.exe <module.dll> [<seconds>] loads the
// module, initializes and starts it, runs a general refresh in the device session, fires each
// scheduled event when it falls due (for at most <seconds>, else until no schedule is left), then
// stops the module and cleans it up.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Novell.Talsario.Zmd;
using Novell.Talsario.Zmd.Refresh;
using Novell.Talsario.Tess.EventSystem;
using Novell.Talsario.Tess.Scheduler;

namespace AgentHost
{
    public static class AgentHost
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: AgentHost.exe <module.dll> [<seconds to run>]");
                return 2;
            }
            DateTime end = args.Length > 1 ? DateTime.Now.AddSeconds(Double.Parse(args[1])) : DateTime.MaxValue;
            IModule module = null;
            foreach (Type type in Assembly.LoadFrom(Path.GetFullPath(args[0])).GetTypes())
            {
                if (typeof(IModule).IsAssignableFrom(type))
                {
                    module = (IModule)type.GetProperty("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null, null);
                }
            }
            ZenLogger.DebugAlways(null, "AgentHost", "Loaded " + module.ModuleName + " (" + module.ModuleId + ")");
            module.Initialize();
            module.Start();
            ZenLogger.DebugAlways(null, "AgentHost", "Module " + module.ModuleStatus);

            RefreshManager.Refresh("GeneralRefresh", SessionManager.GetDeviceSession());

            ScheduleEntry entry;
            while ((entry = Scheduler.Instance.TakeNext()) != null && entry.Due <= end)
            {
                TimeSpan wait;
                while ((wait = entry.Due - DateTime.Now) > TimeSpan.Zero)
                {
                    Thread.Sleep(wait);
                }
                EventManager.Fire(entry.EventID, entry.Session, entry.Data);
            }

            ZenLogger.DebugAlways(null, "AgentHost", "Stop: " + module.Stop(ModuleStopReason.Shutdown));
            module.Cleanup();
            return 0;
        }
    }
}
