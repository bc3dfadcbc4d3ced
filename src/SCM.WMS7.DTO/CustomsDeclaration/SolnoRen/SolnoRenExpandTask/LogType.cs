namespace SCM.WMS7.DTO.CustomsDeclaration.SolnoRen.SolnoRenExpandTask
{
    /// <summary>The log levels handed to BaseService.Logger.LogMessage, by name.</summary>
    public static class LogType
    {
        public static string Debug() => "Debug";
    }
}
