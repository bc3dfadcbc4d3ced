namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Whether the warehouses share one platform database (setting "IsPlatformDB", true/false;
    /// false when not set). Work that must be locked across the platform then takes the platform's
    /// warehouse id (PlatformScope).
    /// </summary>
    public static class PlatformConfig
    {
        public static bool IsPlatformDB
        {
            get
            {
                bool.TryParse(global::Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.Configuration["IsPlatformDB"], out var value);
                return value;
            }
        }

        /// <summary>The platform's warehouse id (setting "PlatformWhGid").</summary>
        public static string PlatformWhGid => global::Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.Configuration["PlatformWhGid"];
    }
}
