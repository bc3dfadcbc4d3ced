namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// Raises exception (abnormal) work orders for the quantities of a pick; the wave pick task
    /// processor of Outbound/ShippingContainer/AdditionalProcessor derives from it.
    /// </summary>
    public class AbnormalWorkOrderByPickAdditionalProcessor
    {
    }
}
