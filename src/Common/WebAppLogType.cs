/*
 * Lists two web app log types, PUTAWAY_CancelAllocation with ordinal 0 and
 * PUTAWAY_AllocationPutaway with ordinal 1.
 */
namespace SCM.WMS7.Service.Common
{
    public enum WebAppLogType
    {
        PUTAWAY_CancelAllocation,
        PUTAWAY_AllocationPutaway,
    }
}
