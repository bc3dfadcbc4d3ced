namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    public interface IReceiptProcessService
    {
    }
}
