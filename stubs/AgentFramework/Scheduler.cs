// Stand-in for the agent framework's scheduler. A schedule is the XML of a Schedule element in
// the namespace http://www.novell.com/TalsaRio/v1.0, e.g.
//   <Schedule xmlns="http://www.novell.com/TalsaRio/v1.0"><UniqueID>ACTIVATE</UniqueID>
//   <StartTime>2030-01-01T02:00:00</StartTime></Schedule>
// It runs its event once, at StartTime (an xs:dateTime), or at once when it has none. The agent
// takes the schedules in the order they fall due and fires their events with the data they were
// added with.
using System;
using System.Collections.Generic;
using System.Xml;
using Novell.Talsario.Zmd;

namespace Novell.Talsario.Tess.Scheduler
{
    public class ScheduleEntry
    {
        public long Id;
        public string EventID;
        public object Session;
        public DateTime Due;
        public Dictionary<object, object> Data;
    }

    public class Scheduler
    {
        private static readonly Scheduler instance = new Scheduler();
        private readonly List<ScheduleEntry> schedules = new List<ScheduleEntry>();
        private long lastId;

        public static Scheduler Instance
        {
            get { return instance; }
        }

        public long addSchedule(string eventID, object session, string schedule, Dictionary<object, object> data)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(schedule);
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("ns", "http://www.novell.com/TalsaRio/v1.0");
            if (doc.SelectSingleNode("/ns:Schedule", nsmgr) == null)
            {
                throw new ArgumentException("Not a schedule: " + schedule);
            }
            XmlNode start = doc.SelectSingleNode("/ns:Schedule/ns:StartTime", nsmgr);
            ScheduleEntry entry = new ScheduleEntry { Id = ++lastId, EventID = eventID, Session = session, Data = data,
                Due = start == null ? DateTime.Now : XmlConvert.ToDateTime(start.InnerText, XmlDateTimeSerializationMode.Local) };
            schedules.Add(entry);
            List<string> values = new List<string>();
            foreach (KeyValuePair<object, object> pair in data)
            {
                values.Add(pair.Key + "=" + pair.Value);
            }
            ZenLogger.DebugAlways(null, "Scheduler", "Scheduled " + eventID + " #" + entry.Id + " at " + entry.Due.ToString("s") + " with " + String.Join(", ", values.ToArray()));
            return entry.Id;
        }

        public void removeSchedules(string eventID)
        {
            if (schedules.RemoveAll(s => s.EventID == eventID) > 0)
            {
                ZenLogger.DebugAlways(null, "Scheduler", "Removed the schedules of " + eventID);
            }
        }

        /// <summary>
        /// Takes the schedule that falls due first, or null when none is left.
        /// </summary>
        public ScheduleEntry TakeNext()
        {
            ScheduleEntry next = null;
            foreach (ScheduleEntry s in schedules)
            {
                if (next == null || s.Due < next.Due)
                {
                    next = s;
                }
            }
            schedules.Remove(next);
            return next;
        }
    }
}
