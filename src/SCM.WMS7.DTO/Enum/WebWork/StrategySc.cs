namespace SCM.WMS7.DTO.Enum.WebWork
{
    /// <summary>
    /// Holds the strategy code PICKED as a string constant.
    /// </summary>
    public static class StrategySc
    {
        public const string PICKED = "PICKED";
    }
}
