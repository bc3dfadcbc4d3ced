namespace SCM.WMS7.DTO.Enum
{
    public enum OrderFromType
    {
        FromImport,
        FromManual,
        BorrowTracking,
    }
}
