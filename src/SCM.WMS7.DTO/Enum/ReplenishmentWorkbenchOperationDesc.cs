namespace SCM.WMS7.DTO.Enum
{
    public static class ReplenishmentWorkbenchOperationDesc
    {
        public const string PutawayWorkbenchProcessing = "PutawayWorkbenchProcessing";
    }
}
