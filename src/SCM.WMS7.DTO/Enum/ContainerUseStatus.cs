namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Use status codes, stored as the member's number (OrdinalCode). Normal is "10": a container is
    /// normal at CONTAINER_USE_STATUS_SC "10" (ContainerService.CheckStatusOk) and a workbench equipment
    /// at EQUIPMENT_STATE "10" (the state the device tasks take).
    /// </summary>
    public enum ContainerUseStatus
    {
        InWarehouse,
        Normal = 10,
    }
}
