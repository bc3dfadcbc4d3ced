namespace SCM.WMS7.DTO.Enum
{
    public enum ContainerUseStatus
    {
        InWarehouse,
        Normal,
    }
}
