// Stand-in for the suite's message service (SCM.WMS7.DTO.QueryForSplit.IMessageService), which the tree declares and no
// part of it implements: the messages the WMS sends after a move confirm (SendMessageToWms) or a QC confirm
// (SendWMSMessage) are kept, in order, in SCM.StandIns.SuiteStore as SentWmsMessage records; the host registers it.
using System;
using SCM.StandIns;
using SCM.WMS7.DTO.QueryForSplit;

namespace SCM.WMS7.Host
{
    public class WmsMessageService : IMessageService
    {
        public void SendMessageToWms(string option)
        {
            SuiteStore.Put(new SentWmsMessage { Type = nameof(SendMessageToWms), Body = option, Time = DateTime.Now });
        }

        public void SendWMSMessage(string messageType, (string WhId, string OrderId, string LineIds) message)
        {
            SuiteStore.Put(new SentWmsMessage { Type = messageType, WhId = message.WhId, OrderId = message.OrderId, Body = message.LineIds, Time = DateTime.Now });
        }
    }

    /// <summary>A message sent through <see cref="WmsMessageService"/>.</summary>
    public class SentWmsMessage
    {
        public string Type { get; set; }
        public string WhId { get; set; }
        public string OrderId { get; set; }
        public string Body { get; set; }
        public DateTime Time { get; set; }
    }
}
