/*
 * Enum with one member, Outbound_000112, whose underlying value is 0.
 */
namespace SCM.WMS7.Contract.Enum
{
    public enum OutboundOperationType
    {
        Outbound_000112,
    }
}
