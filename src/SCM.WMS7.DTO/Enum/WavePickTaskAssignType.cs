namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Declares a wave pick task assignment type with the single member MANUAL_DISTRIBUTION.
    /// </summary>
    public enum WavePickTaskAssignType
    {
        MANUAL_DISTRIBUTION,
    }
}
