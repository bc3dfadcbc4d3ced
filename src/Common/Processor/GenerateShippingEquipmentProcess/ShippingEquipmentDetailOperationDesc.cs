/*
 * Declares ShippingEquipmentDetailOperationDesc, a public class with no members or behaviour.
 */
namespace SCM.WMS7.Service.Common.Processor.GenerateShippingEquipmentProcess
{
    public class ShippingEquipmentDetailOperationDesc
    {
    }
}
