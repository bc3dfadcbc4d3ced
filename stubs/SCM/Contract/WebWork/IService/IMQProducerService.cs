// Stand-in for another system of the suite (SCM.Contract.WebWork.IService, the WebWork message producer),
// which can't be had: declared from its uses in src/. SCM.StandIns.MQProducerService implements it.
namespace SCM.Contract.WebWork.IService
{
    public interface IMQProducerService
    {
        void CalcuateReceiptMES();
        void UpdateReceiptMES();
        void ReceiptExportTask();
    }
}
