/*
 * Processing is 0, Waiting 1, Exception 2 and CompleteWorkbench 3; Processing is the default.
 */
namespace SCM.WMS7.DTO.Enum
{
    public enum PutawayWorkbenchStatus
    {
        Processing,
        Waiting,
        Exception,
        CompleteWorkbench,
    }
}
