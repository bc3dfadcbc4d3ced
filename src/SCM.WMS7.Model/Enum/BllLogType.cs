namespace SCM.WMS7.Model.Enum
{
    /// <summary>
    /// Business-log type codes, grouped the way the sync log is written
    /// (BllLogType.Enum.WmsInterface.ExternalSystem.Yes: a WMS interface call made by an external system).
    /// </summary>
    public static class BllLogType
    {
        public static class Enum
        {
            public static class WmsInterface
            {
                /// <summary>Whether the interface call came from an external system (Y/N).</summary>
                public static class ExternalSystem
                {
                    public const string Yes = "Y";
                    public const string No = "N";
                }
            }
        }
    }
}
