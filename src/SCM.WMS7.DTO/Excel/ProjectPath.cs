namespace SCM.WMS7.DTO.Excel
{
    public static class ProjectPath
    {
        /// <summary>
        /// The base address of this WMS's web API, which outside systems call back (setting
        /// ApiUrls:WEBQMApiBaseUrl, else WEBQMApiBaseUrl); null when not set.
        /// </summary>
        public static string WEBQMApiBaseUrl =>
            global::Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.GetApiUrl("WEBQMApiBaseUrl")
            ?? global::Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.Configuration["WEBQMApiBaseUrl"];
    }
}
