namespace SCM.WMS7.DTO.Share
{
    public static class EnumLog
    {
        public static class OperationCode
        {
            public const string InvAdjInvCount = "InvAdjInvCount";
        }
    }
}
