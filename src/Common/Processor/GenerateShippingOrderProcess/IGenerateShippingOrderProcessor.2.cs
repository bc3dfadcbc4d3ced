/*
 * Produces one shipping order edit DTO from a parameterless call.
 */
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingOrderProcess
{
    public interface IGenerateShippingOrderProcessor
    {
        ShippingOrderEditDTO GetProcessData();
    }
}
