namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public interface IShippingOrderProcessService
    {
    }
}
