/*
 * Holds one operation event log entry: facility, warehouse, owner, PDA_NO, operation code and
 * name, two detail strings, and int action and type codes that read 0 when unset.
 */
namespace SCM.WMS7.DTO.SearchEntity
{
    public class Cm_operationEventlog_org_viewModel
    {
        public string FACILITY_ID { get; set; }
        public int OPERATION_ACTION { get; set; }
        public string OPERATION_CODE { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_O_DETAIL { get; set; }
        public string OPERATION_S_DETAIL { get; set; }
        public int OPERATION_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string PDA_NO { get; set; }
        public string WAREHOUSE_ID { get; set; }
    }
}
