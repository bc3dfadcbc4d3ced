namespace SCM.WMS7.DTO.Enum
{
    public enum WmsSerialStatus
    {
        Picked,
        Qualitychecked,
    }
}
