namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Holds two message key strings, each equal to its own member name.
    /// </summary>
    public static class WMSConst
    {
        public const string ExConstException = "ExConstException";
        public const string ExTallyWorkOrderErrorByExist = "ExTallyWorkOrderErrorByExist";
    }
}
