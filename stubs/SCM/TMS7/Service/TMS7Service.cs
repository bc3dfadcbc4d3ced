// Stand-in for another system of the suite: the transport system's service (SCM.TMS7.Service.TMS7Service), which
// can't be had. What it is told is kept, in order, in SCM.StandIns.SuiteStore as SuiteSentData; the host
// registers this class so that the work context resolves it.
using System;
using SCM.StandIns;

namespace SCM.TMS7.Service
{
    public class TMS7Service
    {
        /// <summary>Tells the transport system that a load order has shipped (the load order as the WMS maps it).</summary>
        public void MessageLoadOrderShipped(object loadOrder)
        {
            SuiteStore.Put(new SuiteSentData { System = "TMS7", Action = nameof(MessageLoadOrderShipped), Data = loadOrder, Time = DateTime.Now });
        }
    }
}
