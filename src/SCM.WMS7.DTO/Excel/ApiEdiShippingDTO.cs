/*
 * Carries only the callback URL for an EDI shipping request.
 */
namespace SCM.WMS7.DTO.Excel
{
    public class ApiEdiShippingDTO
    {
        public string CALL_BACK_URL { get; set; }
    }
}
