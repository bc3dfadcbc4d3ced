namespace SCM.WMS7.DTO.Enum
{
    public enum OrderSignStatus
    {
        PartSigned,
        Signed,
        Open,
    }
}
