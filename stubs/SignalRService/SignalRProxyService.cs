// Stand-in for the outside SignalR push service (SignalRService, which no registry serves): tells the devices'
// clients of a warehouse to fetch their tasks again. Each request is kept, in order, in SCM.StandIns.SuiteStore
// as SuiteSentData (the warehouse as its address), where the host or a test can read it.
using System;
using SCM.StandIns;

namespace SignalRService
{
    public static class SignalRProxyService
    {
        public static void TriggerTasksGetRequest(object requestModel, string warehouseId)
        {
            SuiteStore.Put(new SuiteSentData
            {
                System = "SignalR",
                Action = nameof(TriggerTasksGetRequest),
                Address = warehouseId,
                Data = requestModel,
                Time = DateTime.Now
            });
        }
    }
}
