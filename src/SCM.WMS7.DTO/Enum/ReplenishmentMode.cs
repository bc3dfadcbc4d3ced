namespace SCM.WMS7.DTO.Enum
{
    public enum ReplenishmentMode
    {
        Manual,
        STD,
        ORDER,
    }
}
