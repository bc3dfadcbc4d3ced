/*
 * Holds an optional execute date and an integer process status, which is 0 when unset.
 */
namespace SCM.WMS7.DTO.Api
{
    public class BillingReceivableStatusDTO
    {
        public DateTime? ExecuteDate { get; set; }
        public int ProcessStatus { get; set; }
    }
}
