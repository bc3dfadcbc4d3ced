// Stand-in for another system of the suite: the message service's proxy (SCM.Contract.Message.IService.Proxy),
// which can't be had. It keeps the personal messages, events, event logs and event processes it is given
// (SCM.StandIns.SuiteStore), where they can be read back.
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Message.DTO.EventExcuteProcess;
using SCM.Message.DTO.MsgDTO;
using SCM.RoleManage.DTO.IService;
using SCM.StandIns;

namespace SCM.Contract.Message.IService.Proxy
{
    public class MsgServiceProxy
    {
        private static readonly MsgServiceProxy Instance = new MsgServiceProxy();

        public static MsgServiceProxy GetInstance()
        {
            return Instance;
        }

        /// <summary>Keeps the message; a missing GUID or date is filled in, as the service does.</summary>
        public void InsertPersonMsg(global::SCM.Message.DTO.Model.person_msg message, bool isPush)
        {
            if (message == null)
                return;
            if (string.IsNullOrEmpty(message.GUID))
                message.GUID = Guid.NewGuid().ToString("N");
            if (!message.CREATED_DATE.HasValue)
                message.CREATED_DATE = DateTime.Now;
            if (isPush && string.IsNullOrEmpty(message.IS_PUSHED))
                message.IS_PUSHED = "N";
            SuiteStore.Put(message);
        }

        /// <summary>Keeps the event and answers that it was taken (Flag true).</summary>
        public SimpleJsonData ExcuteEvent(string eventId, string eventName, string ttid, string args)
        {
            SuiteStore.Put(new SuiteEvent { EventId = eventId, EventName = eventName, TTID = ttid, Args = args, Time = DateTime.Now });
            var result = new SimpleJsonData();
            ObjectCopy.Into(new { Flag = true }, result);
            return result;
        }

        /// <summary>Keeps a personal message for an RF terminal; a missing GUID or date is filled in, as the service does.</summary>
        public void InsertPersonMsgRF(DTOInsertPersonMsg message)
        {
            if (message == null)
                return;
            if (string.IsNullOrEmpty(message.GUID))
                message.GUID = Guid.NewGuid().ToString("N");
            if (!message.CREATED_DATE.HasValue)
                message.CREATED_DATE = DateTime.Now;
            SuiteStore.Put(message);
        }

        /// <summary>Keeps the event logs, queued for the message centre to run later.</summary>
        public void AcceptAsynMsgs(List<DTOEventLog> eventLogs)
        {
            KeepEventLogs(nameof(AcceptAsynMsgs), eventLogs);
        }

        /// <summary>Keeps the event logs, to be run by the message centre at once.</summary>
        public void BeginExcuteEvent(List<DTOEventLog> eventLogs)
        {
            KeepEventLogs(nameof(BeginExcuteEvent), eventLogs);
        }

        /// <summary>Keeps a process of the event setting process.ES_GUID and type, as its next line (the first is line 1).</summary>
        public void CreateEventExcuteProcess(DTOEditEventAfterExcuteProcess process, string processType)
        {
            if (process == null)
                return;
            var lines = SuiteStore.All<SuiteEventProcess>().Where(p => p.EsGuid == process.ES_GUID && p.ProcessType == processType).Select(p => p.LineId);
            SuiteStore.Put(new SuiteEventProcess
            {
                EsGuid = process.ES_GUID,
                ProcessType = processType,
                LineId = lines.DefaultIfEmpty(0).Max() + 1,
                Process = process
            });
        }

        /// <summary>Drops the kept processes of the event setting and type on the given lines (all its lines when none are given).</summary>
        public void DeleteEventExcuteProcess(string esGuid, string processType, List<decimal> lineIds)
        {
            SuiteStore.Remove<SuiteEventProcess>(p => p.EsGuid == esGuid && p.ProcessType == processType
                                                      && (lineIds == null || lineIds.Count == 0 || lineIds.Contains(p.LineId)));
        }

        private static void KeepEventLogs(string mode, List<DTOEventLog> eventLogs)
        {
            foreach (var eventLog in eventLogs ?? new List<DTOEventLog>())
                if (eventLog != null)
                    SuiteStore.Put(new SuiteEventLog { Mode = mode, Log = eventLog, Time = DateTime.Now });
        }
    }
}
