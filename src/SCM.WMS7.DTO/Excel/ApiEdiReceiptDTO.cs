namespace SCM.WMS7.DTO.Excel
{
    /// <summary>
    /// Carries only the callback URL for an EDI receipt request.
    /// </summary>
    public class ApiEdiReceiptDTO
    {
        public string CALL_BACK_URL { get; set; }
    }
}
