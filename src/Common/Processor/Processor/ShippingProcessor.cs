namespace SCM.WMS7.Service.Common.Processor.Processor
{
    public class ShippingProcessor
    {
    }
}
