namespace SCM.WMS7.DTO.Customization.Solnoren
{
    public enum MaintenanceOrderStatus
    {
        完成,
        开放,
        部分完工,
    }
}
