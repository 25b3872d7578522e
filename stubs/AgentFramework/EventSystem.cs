// Stand-in for the agent framework's event system: modules register callbacks for event ids; an
// event fired for an id goes to each callback registered for it (for its session, or for any
// session when registered with none); a callback that throws is logged.
using System.Collections.Generic;

namespace Novell.Talsario.Tess.EventSystem
{
    public interface IEventCallBack
    {
        void EventCallBack(string eventID, object session, object eventData, object consumerData, bool isBlackOut);
    }

    public static class EventManager
    {
        private class Registration
        {
            public string EventID;
            public object Session;
            public IEventCallBack CallBack;
            public object ConsumerData;
        }

        private static readonly List<Registration> registrations = new List<Registration>();

        public static void Register(string eventID, object session, IEventCallBack callBack, object consumerData)
        {
            registrations.Add(new Registration { EventID = eventID, Session = session, CallBack = callBack, ConsumerData = consumerData });
            Novell.Talsario.Zmd.ZenLogger.DebugAlways(null, "EventManager", "Registered callback for " + eventID);
        }

        public static void Unregister(string eventID, IEventCallBack callBack)
        {
            if (registrations.RemoveAll(r => r.EventID == eventID && r.CallBack == callBack) > 0)
            {
                Novell.Talsario.Zmd.ZenLogger.DebugAlways(null, "EventManager", "Unregistered callback for " + eventID);
            }
        }

        /// <summary>
        /// Calls the callbacks registered for the event; the agent keeps no blackout times, so
        /// none is in a blackout. Returns how many were called.
        /// </summary>
        public static int Fire(string eventID, object session, object eventData)
        {
            List<Registration> called = registrations.FindAll(r => r.EventID == eventID && (r.Session == null || r.Session == session));
            Novell.Talsario.Zmd.ZenLogger.DebugAlways(null, "EventManager", "Firing " + eventID + " to " + called.Count + " callback(s)");
            foreach (Registration r in called)
            {
                try
                {
                    r.CallBack.EventCallBack(eventID, session, eventData, r.ConsumerData, false);
                }
                catch (System.Exception e)
                {
                    Novell.Talsario.Zmd.ZenLogger.DebugAlways(null, "EventManager", "Callback for " + eventID + " failed: " + e);
                }
            }
            return called.Count;
        }
    }
}
