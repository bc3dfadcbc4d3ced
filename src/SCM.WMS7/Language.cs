namespace SCM.WMS7
{
    /// <summary>Resource keys of the texts (translated with C.R where shown).</summary>
    public static class Language
    {
        /// <summary>【已计费】</summary>
        public const string InboundInfoService_000333 = "InboundInfoService_000333";
        public const string BaseInfoService_000066 = "BaseInfoService_000066";
    }
}
