namespace SCM.WMS7.DTO.AutoMapper
{
    public static class WMSConst
    {
        public const string ExConstException = "ExConstException";
        public const string ExTallyWorkOrderErrorByExist = "ExTallyWorkOrderErrorByExist";
    }
}
