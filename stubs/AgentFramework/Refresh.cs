// Stand-in for the agent framework's refresh: modules register handlers for a refresh type; a
// refresh runs each handler registered for its type after the registered handlers it depends on,
// and keeps each handler's result.
using System;
using System.Collections.Generic;

namespace Novell.Talsario.Zmd.Refresh
{
    public enum RefreshCode { Success, Failure }

    public class RefreshResult
    {
        public RefreshCode Code;
        public string Message;

        public static RefreshResult Success
        {
            get { return new RefreshResult(); }
        }
    }

    public class RefreshResults : Dictionary<string, RefreshResult>
    {
    }

    public class RefreshContext
    {
        public RefreshContext(string refreshType)
        {
            RefreshType = refreshType;
        }

        public string RefreshType { get; private set; }
    }

    public interface IRefreshHandler
    {
        string[] GetRefreshDependencies(string refreshType);
        RefreshResult Refresh(Session session, RefreshContext context, RefreshResults results);
        string RefreshHandlerName { get; }
    }

    public static class RefreshManager
    {
        private static readonly Dictionary<IRefreshHandler, string[]> handlers = new Dictionary<IRefreshHandler, string[]>();

        public static void RegisterRefreshHandler(IRefreshHandler handler, string[] refreshTypes)
        {
            handlers.Add(handler, refreshTypes);
            ZenLogger.DebugAlways(null, "RefreshManager", "Registered refresh handler " + handler.RefreshHandlerName + " for " + String.Join(",", refreshTypes));
        }

        public static void UnregisterRefreshHandler(IRefreshHandler handler)
        {
            if (handlers.Remove(handler))
            {
                ZenLogger.DebugAlways(null, "RefreshManager", "Unregistered refresh handler " + handler.RefreshHandlerName);
            }
        }

        /// <summary>
        /// Runs the handlers of the refresh type; a dependency on a handler that is not registered
        /// for it does not hold a handler back.
        /// </summary>
        public static RefreshResults Refresh(string refreshType, Session session)
        {
            RefreshContext context = new RefreshContext(refreshType);
            RefreshResults results = new RefreshResults();
            List<IRefreshHandler> pending = new List<IRefreshHandler>();
            foreach (KeyValuePair<IRefreshHandler, string[]> pair in handlers)
            {
                if (Array.IndexOf(pair.Value, refreshType) >= 0)
                {
                    pending.Add(pair.Key);
                }
            }
            while (pending.Count > 0)
            {
                IRefreshHandler next = pending.Find(h => Array.TrueForAll(h.GetRefreshDependencies(refreshType) ?? new string[0],
                    d => results.ContainsKey(d) || !pending.Exists(p => p.RefreshHandlerName == d)));
                if (next == null)
                {
                    throw new InvalidOperationException("Refresh handlers depend on each other: " + String.Join(",", pending.ConvertAll(h => h.RefreshHandlerName).ToArray()));
                }
                pending.Remove(next);
                ZenLogger.DebugAlways(null, "RefreshManager", "Refreshing " + next.RefreshHandlerName + ", dependencies: " + String.Join(",", next.GetRefreshDependencies(refreshType) ?? new string[0]));
                RefreshResult result = next.Refresh(session, context, results);
                results[next.RefreshHandlerName] = result;
                ZenLogger.DebugAlways(null, "RefreshManager", "Refresh " + next.RefreshHandlerName + ": " + result.Code + (result.Message == null ? "" : " " + result.Message));
            }
            return results;
        }
    }
}
