// Part of the stand-ins for the other systems of the suite: one event log row handed to the message centre
// (MsgServiceProxy.AcceptAsynMsgs / BeginExcuteEvent), with how it came and when.
using System;
using SCM.RoleManage.DTO.IService;

namespace SCM.StandIns
{
    public class SuiteEventLog
    {
        /// <summary>AcceptAsynMsgs (queued) or BeginExcuteEvent (run at once).</summary>
        public string Mode { get; set; }
        public DTOEventLog Log { get; set; }
        public DateTime Time { get; set; }
    }
}
