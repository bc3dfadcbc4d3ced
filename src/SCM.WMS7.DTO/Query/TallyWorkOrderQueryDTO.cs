using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A tally work order as the list answers it: GetTallyWorkOrders fills it from the view of the work orders (Map&lt;List&lt;v_tally_work_order&gt;, List&lt;TallyWorkOrderQueryDTO&gt;&gt;), so it carries the columns of tally_work_order; GetTallyWorkOrderExtends sets the totals, picker and putaway status of a work order on it.
    /// </summary>
    public class TallyWorkOrderQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string PICK_BY { get; set; }
        public DateTime? PLAN_ARRIVAL_DATE { get; set; }
        public string PRIORITY { get; set; }
        public string PT_STATUS_SC { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public DateTime? TALLY_COMPLETE_DATE { get; set; }
        public decimal TOTAL_CASE_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_PACKING_QTY { get; set; }
        public decimal TOTAL_TALLY_QTY { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string WORK_ORDER_ID { get; set; }
        public string WORK_ORDER_REMARK { get; set; }
        public string WORK_ORDER_UDF10 { get; set; }
        public string WORK_ORDER_UDF20 { get; set; }
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "TallyWorkStatus")]
        public int WORK_STATUS { get; set; }
    }
}
