/*
 * Holds a single flag that marks a shipping order as serial.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public class ShippingOrderOptionsConfig
    {
       public bool IsSerialShippingOrder { get; set; }
    }
}
