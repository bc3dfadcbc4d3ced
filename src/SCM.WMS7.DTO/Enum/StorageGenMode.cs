namespace SCM.WMS7.DTO.Enum
{
    public enum StorageGenMode
    {
        DailyInv,
        Outbound,
    }
}
