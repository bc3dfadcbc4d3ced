namespace SCM.WMS7.DTO.Customization.Solnoren
{
    /// <summary>
    /// The codes of a maintenance order and its lines (system code table MaintenanceOrderStatus), as the core's
    /// MaintenanceOrderService stores them: open 10, partly done 20, done 30.
    /// </summary>
    public enum MaintenanceOrderStatus
    {
        完成 = 30,
        开放 = 10,
        部分完工 = 20,
    }
}
