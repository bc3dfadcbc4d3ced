namespace SCM.WMS7.DTO.Enum
{
    public enum ReceiptFromType
    {
        FromManual,
        FromImport,
        BorrowTracking,
    }
}
