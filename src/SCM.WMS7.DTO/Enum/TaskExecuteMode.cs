namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names task execution modes; members count up from zero in declared order.
    /// </summary>
    public enum TaskExecuteMode
    {
        Plc,
        ONLY_UPDATE_STATUS,
        New_Dispatch,
        Merge,
        Standard,
        YLHK,
        Single,
    }
}
