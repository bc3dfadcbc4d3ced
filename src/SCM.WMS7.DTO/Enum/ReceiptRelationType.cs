/*
 * oms is 0 and the default; OmsInboundNoType is 1.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptRelationType
    {
        oms,
        OmsInboundNoType,
    }
}
