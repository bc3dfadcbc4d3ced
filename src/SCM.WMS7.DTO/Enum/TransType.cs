namespace SCM.WMS7.DTO.Enum
{
    public enum TransType
    {
        AO,
        VAS,
        OT,
        MV,
        DA,
        IN,
        TR,
        AJ,
        TRMV,
        HD,
    }
}
