/*
 * A non-static class holding one const string equal to its name.
 */
namespace SCM.WMS7.DTO.Enum
{
    public class ReplenishmentWorkbenchOperationDesc
    {
        public const string PutawayWorkbenchProcessing = "PutawayWorkbenchProcessing";
    }
}
