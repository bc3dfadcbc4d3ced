namespace SCM.WMS7.DTO.Enum
{
    /// <summary>Wave types (wave.WAVE_TYPE, e.g. "LargeSales").</summary>
    public static class WaveType
    {
        public const string LargeSales = "LargeSales";
        public const string Single = "Single";
    }
}
