using Quantum.Framework;
using SCM.WMS7.Service.Common.EventProcess;

namespace SCM.WMS7.Service.MessageService
{
    /// <summary>Display (screen) messages about the rows of type <typeparamref name="T"/>.</summary>
    public static class DisplayService<T>
    {
        /// <summary>
        /// Run on the background task after a commit (ReviewService.SendMessage): pushes the messages the
        /// task's warehouse has kept (event_log) to the message centre, as AppServiceCommon.SendMessage does.
        /// </summary>
        public static void SendDisplayMessageByTask(IWmsWorkContext unity)
        {
            new EventMessagePublisher(unity).SendMsg();
        }
    }
}
