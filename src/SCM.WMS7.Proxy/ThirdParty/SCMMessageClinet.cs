using Quantum.FrameWorkCore.CommonModels;
using SCM.Contract.Message.IService.Proxy;

namespace SCM.WMS7.Proxy.ThirdParty
{
    /// <summary>
    /// The WMS's client of the suite's message centre (one shared instance, like the other
    /// ThirdParty clients): events and personal messages go through the message service's proxy.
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
    }
}
