namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Declares a task mode type enum with the single member Move.
    /// </summary>
    public enum TaskModeType
    {
        Move,
    }
}
