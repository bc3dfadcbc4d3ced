namespace SCM.WMS7.ServiceContract
{
    /// <summary>
    /// The addresses of the equipment automation system (EAP) that this WMS sends data to, read
    /// from the settings (ApiUrls:{name}, else ApiUrl:{name}); null when not set.
    /// </summary>
    public static class EAP_DynamicURLService
    {
        /// <summary>Where released inventory holds are sent.</summary>
        public static string SendInvUnHoldInfoToEDI =>
            global::Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.GetApiUrl(nameof(SendInvUnHoldInfoToEDI));
    }
}
