using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The receipt_process_list row as the UI edits and lists it (registered against receipt_process_list with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReceiptProcessListQueryDTO
    {
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string EXECUTE_RPSTEP_DESCR { get; set; }
        public int EXECUTE_RPSTEP_SC { get; set; }
        public string GUID { get; set; }
        public string PROCESS_CODE { get; set; }
        public int PROCESS_STATUS { get; set; }
        public string RECEIPT_ID { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
