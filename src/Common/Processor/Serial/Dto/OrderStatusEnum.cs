/*
 * Declares OrderStatusEnum, a public class with no members or behaviour.
 */
namespace SCM.WMS7.Service.Common.Processor.Serial.Dto
{
    public class OrderStatusEnum
    {
    }
}
