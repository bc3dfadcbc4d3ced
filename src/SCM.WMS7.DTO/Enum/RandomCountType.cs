namespace SCM.WMS7.DTO.Enum
{
    public enum RandomCountType
    {
        SYSTEM,
        SKUByDaysNoINDatesWithBinBalance,
        MANUAL,
    }
}
