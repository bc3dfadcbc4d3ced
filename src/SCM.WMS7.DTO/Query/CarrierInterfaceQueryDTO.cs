/*
 * Holds a carrier interface's id, a print report id, one user field, and the created and updated
 * audit columns.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CarrierInterfaceQueryDTO
    {
        public string CARRIER_INTERFACE_ID { get; set; }
        public string CIS_UDF1 { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string PRINT_REPORT_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
