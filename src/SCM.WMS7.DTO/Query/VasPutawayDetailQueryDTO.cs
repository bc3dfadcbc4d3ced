using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// A vas_putaway_detail row as the search answers it: filled from the table by GetVasPutawayDetail (GetQueryModeList&lt;vas_putaway_detail, VasPutawayDetailQueryDTO&gt;), so it carries the table's columns; VasOrderService.8's putaway also takes it as a search form over vas_finish_detail (GetSqlWhereByModel), so LINE_ID is nullable and an unset one adds no condition.
    /// </summary>
    public class VasPutawayDetailQueryDTO
    {
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PT_STATUS_SC { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VAS_DETAIL_ID { get; set; }
        public string VAS_FINISH_GUID { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PUTAWAY_GUID { get; set; }
        public string WH_ID { get; set; }
    }
}
