using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Message.IService.Proxy;
using SCM.Message.DTO.MsgDTO;
using SCM.RoleManage.DTO.IService;
using SCM.WMS7.DTO.Api.Message;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// The WMS's client of the suite's message centre (one shared instance, like the other
    /// ThirdParty clients): events, event processes and personal messages go through the message
    /// service's proxy.
    /// </summary>
    public class SCMMessageClinet
    {
        private static readonly SCMMessageClinet instance = new SCMMessageClinet();

        private SCMMessageClinet()
        {
        }

        public static SCMMessageClinet GetInstance()
        {
            return instance;
        }

        /// <summary>How long, in seconds, the caller waits for the message centre on the next begin-event call.</summary>
        public int TimeOutSecond { get; set; }

        /// <summary>Raises the event <paramref name="eventName"/> for tenant <paramref name="ttid"/> with its JSON arguments; the answer's Flag tells whether it was taken.</summary>
        public SimpleJsonData ExcuteEvent(string eventId, string eventName, string ttid, string args)
        {
            return MsgServiceProxy.GetInstance().ExcuteEvent(eventId, eventName, ttid, args);
        }

        /// <summary>Stores a personal message, to be pushed to its receiver when <paramref name="isPush"/>.</summary>
        public void InsertPersonMsg(global::SCM.Message.DTO.Model.person_msg message, bool isPush)
        {
            MsgServiceProxy.GetInstance().InsertPersonMsg(message, isPush);
        }

        /// <summary>Stores a personal message for the RF terminals.</summary>
        public void InsertPersonMsgRF(DTOInsertPersonMsg message)
        {
            MsgServiceProxy.GetInstance().InsertPersonMsgRF(message);
        }

        /// <summary>Hands the saved event messages to the message centre, which runs them later.</summary>
        public void AcceptAsynMsgs(List<DTOEventLog> eventLogs)
        {
            MsgServiceProxy.GetInstance().AcceptAsynMsgs(eventLogs);
        }

        /// <summary>Starts the given events at the message centre.</summary>
        public void BeginExcuteEvent(List<DTOEventLog> eventLogs)
        {
            MsgServiceProxy.GetInstance().BeginExcuteEvent(eventLogs);
        }

        /// <summary>Creates the after-event process (e.g. the e-mail an event sends).</summary>
        public void CreateEventExcuteProcess(EventExcuteProcessRequest request)
        {
            MsgServiceProxy.GetInstance().CreateEventExcuteProcess(request.EventExcute, request.ProcessType.ToString());
        }

        /// <summary>Deletes lines of an after-event process.</summary>
        public void DeleteEventExcuteProcess(DeleteEventExcuteProcessRequest request)
        {
            MsgServiceProxy.GetInstance().DeleteEventExcuteProcess(request.EsGUID, request.EventProcessType.ToString(), request.LineIDs);
        }
    }
}
