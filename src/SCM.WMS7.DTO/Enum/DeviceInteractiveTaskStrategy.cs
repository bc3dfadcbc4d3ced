namespace SCM.WMS7.DTO.Enum
{
    public enum DeviceInteractiveTaskStrategy
    {
        Operation,
        PerRecord,
    }
}
