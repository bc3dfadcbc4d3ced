// Stand-in for another system of the suite: the message service's proxy (SCM.Contract.Message.IService.Proxy),
// which can't be had. It keeps the personal messages and the events it is given (SCM.StandIns.SuiteStore),
// where they can be read back.
using System;
using Quantum.FrameWorkCore.CommonModels;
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
    }
}
