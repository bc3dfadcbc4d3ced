// Stand-in for another system of the suite: the message system's service (SCM.Message.Service.MessageService),
// which can't be had. What it is handed is kept, in order, in SCM.StandIns.SuiteStore (as SuiteSentData).
using System;
using System.Collections.Generic;
using SCM.StandIns;

namespace SCM.Message.Service
{
    public class MessageService
    {
        /// <summary>
        /// Hands an owner's message parameters (read by position by the receiver) to the message system,
        /// under the message group; gives back what was sent.
        /// </summary>
        public static SuiteSentData CallService(List<string> parameters, string ownerId, bool persist, string group)
        {
            var sent = new SuiteSentData
            {
                System = "Message",
                Action = nameof(CallService),
                Data = new { Parameters = parameters, OwnerId = ownerId, Persist = persist, Group = group },
                Time = DateTime.Now,
            };
            SuiteStore.Put(sent);
            return sent;
        }

        /// <summary>
        /// Sends a change message (the action, e.g. ShippingOrder_Change_Add, and its data) to the message
        /// system; gives back what was sent.
        /// </summary>
        public SuiteSentData Send<TAction>(TAction action, object data)
        {
            var sent = new SuiteSentData
            {
                System = "Message",
                Action = action?.ToString(),
                Data = data,
                Time = DateTime.Now,
            };
            SuiteStore.Put(sent);
            return sent;
        }
    }
}
