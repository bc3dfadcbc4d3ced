/*
 * Declares ShippingOperationDesc, a public class with no members or behaviour.
 */
namespace SCM.WMS7.Service.Common.Processor.OutboundOptions
{
    public class ShippingOperationDesc
    {
    }
}
