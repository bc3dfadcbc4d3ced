namespace SCM.WMS7.DTO.Share
{
    public static class EnumLog
    {
        /// <summary>The operations the event log records (OPERATION_TYPE holds the member as an int).</summary>
        public enum OperationCode
        {
            InvAdjInvCount,
        }
    }
}
