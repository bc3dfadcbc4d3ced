using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The inv_transfer_status row as the UI edits and lists it (registered against inv_transfer_status with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvTransferStatusQueryDTO
    {
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string GUID { get; set; }
        public string ORDER_ID { get; set; }
        public decimal? SEQ_NO { get; set; }
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string CREATED_BY { get; set; }
    }
}
