// Part of the stand-ins for the other systems of the suite: one event raised through the message service
// (MsgServiceProxy.ExcuteEvent), as it was raised.
using System;

namespace SCM.StandIns
{
    public class SuiteEvent
    {
        public string EventId { get; set; }
        public string EventName { get; set; }
        public string TTID { get; set; }
        public string Args { get; set; }
        public DateTime Time { get; set; }
    }
}
