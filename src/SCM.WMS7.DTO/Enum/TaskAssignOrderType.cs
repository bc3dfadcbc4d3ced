namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Names the order kinds for task assignment, Picking and StockUp, as zero and one.
    /// </summary>
    public enum TaskAssignOrderType
    {
        Picking,
        StockUp,
    }
}
