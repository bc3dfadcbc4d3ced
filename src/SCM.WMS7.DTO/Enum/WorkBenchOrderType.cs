/*
 * Names workbench order types for putaway, inbound, outbound and stock work.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum WorkBenchOrderType
    {
        BillPutAway,
        PutAwayTask,
        outbound,
        NS_outbound,
        inbound,
        NS_inbound,
        stock,
    }
}
