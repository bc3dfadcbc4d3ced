// Stand-in for another system of the suite: the WebWork message producer (SCM.Contract.WebWork.IService.
// IMQProducerService), which can't be had. Each request for a WebWork task is kept, in order, in
// SCM.StandIns.SuiteStore as a ProducedTask; the host registers this class for the interface.
using System;
using SCM.Contract.WebWork.IService;

namespace SCM.StandIns
{
    public class MQProducerService : IMQProducerService
    {
        public void CalcuateReceiptMES()
        {
            Produce(nameof(CalcuateReceiptMES));
        }

        public void UpdateReceiptMES()
        {
            Produce(nameof(UpdateReceiptMES));
        }

        public void ReceiptExportTask()
        {
            Produce(nameof(ReceiptExportTask));
        }

        private static void Produce(string task)
        {
            SuiteStore.Put(new ProducedTask { Task = task, Time = DateTime.Now });
        }
    }
}
