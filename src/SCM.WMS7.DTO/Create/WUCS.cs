namespace SCM.WMS7.DTO.Create
{
    /// <summary>The resource texts the services read as WUCS.R(key): the framework's resources.</summary>
    public static class WUCS
    {
        public static string R(string key)
        {
            return Quantum.FrameWorkCore.WebUI.C.R(key);
        }
    }
}
