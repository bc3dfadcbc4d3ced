namespace SCM.WMS7.DTO.Enum
{
    public enum LocationType
    {
        Double,
        Single,
    }
}
