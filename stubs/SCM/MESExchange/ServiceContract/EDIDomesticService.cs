// Stand-in for another system of the suite: the domestic EDI exchange (SCM.MESExchange.ServiceContract.EDIDomesticService),
// which can't be had. Each send request (the user whose pending inventory unhold lines are to go out) is kept,
// in order, in SCM.StandIns.SuiteStore.
using System;
using Quantum.Framework;
using SCM.StandIns;

namespace SCM.MESExchange.ServiceContract
{
    public static class EDIDomesticService
    {
        /// <summary>Sends the pending unhold data of the work context's warehouse to EDI.</summary>
        public static void SendData(IWmsWorkContext unity, string userId)
        {
            SuiteStore.Put(new SuiteSentData { System = "EDI", Action = nameof(SendData), Address = unity?.WHID, Data = userId, Time = DateTime.Now });
        }
    }
}
