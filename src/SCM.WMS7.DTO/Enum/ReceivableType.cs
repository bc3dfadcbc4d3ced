namespace SCM.WMS7.DTO.Enum
{
    /// <summary>
    /// Receivable or payable (RECEIVABLE_TYPE_SC, a string code column; the codes are the names, as
    /// the other _SC codes of the project are).
    /// </summary>
    public static class ReceivableType
    {
        public const string Receivable = "Receivable";
        public const string Payable = "Payable";
    }
}
