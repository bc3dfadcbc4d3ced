namespace SCM.WMS7.Service.WebUI
{
    /// <summary>
    /// The resource texts that the services read as WebUI.C.R(key): the framework's resources.
    /// </summary>
    public static class C
    {
        public static string R(string key)
        {
            return Quantum.FrameWorkCore.WebUI.C.R(key);
        }

        public static string R(string key, params object[] args)
        {
            return Quantum.FrameWorkCore.WebUI.C.R(key, args);
        }
    }
}
