namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Status codes of a wave pick task (wave_pick_task.TASK_STATUS), stored and compared as text. A task is
    /// created with its rule's TASK_STATUS ("10", New), distributed to Provide ("20", the status that
    /// GarbetroService.2.cs assigns tasks in), then assigned, picked in part and picked; the cancel code is the
    /// common one (160). ProvideOnly is a query choice (Provide alone) that no task stores; it takes a code of its own.
    /// </summary>
    public static class WaveTaskStatus
    {
        public const string New = "10";
        public const string Provide = "20";
        public const string Assigned = "30";
        public const string Picking = "40";
        public const string Picked = "50";
        public const string ProvideOnly = "90";
        public const string Cancelled = "160";
    }
}
