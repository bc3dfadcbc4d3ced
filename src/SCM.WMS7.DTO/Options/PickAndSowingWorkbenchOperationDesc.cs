/*
 * Holds one workbench processing operation name, valued as its identifier.
 */
namespace SCM.WMS7.DTO.Options
{
    public class PickAndSowingWorkbenchOperationDesc
    {
        public const string PickAndSowingWorkbenchProcessing = "PickAndSowingWorkbenchProcessing";
    }
}
