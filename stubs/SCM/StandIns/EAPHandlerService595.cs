// Stand-in for another system of the suite: the equipment automation system's handler
// (SCM.EAP.ServiceContract.Service.Interface.IEAPHandlerService595), which can't be had. What it is sent is kept,
// in order, in SCM.StandIns.SuiteStore; the host registers this class for the interface.
using System;
using SCM.EAP.ServiceContract.Service.Interface;

namespace SCM.StandIns
{
    public class EAPHandlerService595 : IEAPHandlerService595
    {
        public SuiteSentData SendDataToEap(string url, object data)
        {
            var sent = new SuiteSentData { System = "EAP", Action = nameof(SendDataToEap), Address = url, Data = data, Time = DateTime.Now };
            SuiteStore.Put(sent);
            return sent;
        }
    }
}
