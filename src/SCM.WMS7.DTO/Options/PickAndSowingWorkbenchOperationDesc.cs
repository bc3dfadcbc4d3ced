namespace SCM.WMS7.DTO.Options
{
    public static class PickAndSowingWorkbenchOperationDesc
    {
        public const string PickAndSowingWorkbenchProcessing = "PickAndSowingWorkbenchProcessing";
    }
}
