/*
 * Two operation names for the putaway workbench, enqueue and processing, each valued as its own
 * name.
 */
namespace SCM.WMS7.DTO.Models
{
    public static class PutawayWorkbenchOperationDesc
    {
        public const string PutawayWorkbenchEnqueue = "PutawayWorkbenchEnqueue";
        public const string PutawayWorkbenchProcessing = "PutawayWorkbenchProcessing";
    }
}
