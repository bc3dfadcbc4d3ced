using Quantum.Framework;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service.Common.EventProcess
{
    /// <summary>Pushes the event messages the work context's warehouse has kept (event_log) to the message centre.</summary>
    public class EventMessagePublisher
    {
        private readonly IWmsWorkContext unity;

        public EventMessagePublisher(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public void SendMsg()
        {
            unity.Resolve<MessageTool>().SendEventLog(unity);
        }
    }
}
