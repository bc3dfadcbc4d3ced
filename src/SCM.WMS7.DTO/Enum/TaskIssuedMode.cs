namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the ways tasks are issued, from flow board and host to batch and single.
    /// </summary>
    public enum TaskIssuedMode
    {
        FlowBoard,
        HostIssued,
        SchedulingIssued,
        Batch,
        WholeOrder,
        Single,
        Standard,
    }
}
