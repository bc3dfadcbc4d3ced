namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Holds the task priority strings High and Middle as constants.
    /// </summary>
    public static class TaskPriority
    {
        public const string High = "High";
        public const string Middle = "Middle";
    }
}
