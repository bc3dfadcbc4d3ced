// Stand-in for the maker's framework (Quantum.Framework), which can't be had: publishes a typed message for a
// warehouse on the suite's message channel. Each message is kept, in order, in SCM.StandIns.SuiteStore
// (System "MessageChannel") and raised on Published for whoever listens.
using System;
using SCM.StandIns;

namespace Quantum.Framework
{
    public class PubMessageProcess
    {
        private readonly IWmsWorkContext unity;

        public PubMessageProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>Raised with the work context and the message type after each publish.</summary>
        public static event Action<IWmsWorkContext, int> Published;

        /// <summary>Publishes a message of the given type for the context's warehouse (the given context, else the one this was made for).</summary>
        public void SendMessageProcess(int messageType, IWmsWorkContext context)
        {
            var ctx = context ?? unity;
            SuiteStore.Put(new SuiteSentData { System = "MessageChannel", Action = nameof(SendMessageProcess), Address = ctx?.WHID, Data = messageType, Time = DateTime.Now });
            Published?.Invoke(ctx, messageType);
        }
    }
}
