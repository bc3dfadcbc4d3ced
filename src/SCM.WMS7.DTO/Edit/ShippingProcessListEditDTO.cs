using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>An order's process step: SplitAndCloseOfShippingOrder maps it onto the shipping_process_list rows it saves, so it carries the table's columns.</summary>
    public class ShippingProcessListEditDTO
    {
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public int EXECUTE_OPSTEP_SC { get; set; }
        public string GUID { get; set; }
        public string ORDER_ID { get; set; }
        public int PROCESS_STATUS { get; set; }
        public decimal? SEQ_NO { get; set; }
        public string EXECUTE_OPSTEP_DESCR { get; set; }
        public DateTime? LAST_OP_DT { get; set; }
        public string RETRY_TIME_INTERVAL { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
