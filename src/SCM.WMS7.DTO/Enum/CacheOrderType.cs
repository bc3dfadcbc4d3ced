namespace SCM.WMS7.DTO.Enum
{
    public enum CacheOrderType
    {
        QC_WG,
    }
}
