/*
 * Models a handover header with its order lines in HandoverOrderDetailList. It also holds carrier,
 * handover user and time, creation type, status, and order, package, SKU and weight totals.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class HandoverOrderQueryDTO
    {
        /// <summary>
        /// This list has no initializer, so it stays null until it is assigned.
        /// </summary>
        public List<HandoverOrderDetailQueryDTO> HandoverOrderDetailList { get; set; }

        // The columns of handover_order that the DTO lacked (it is mapped onto the row or filled from it).
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CREATED_TYPE { get; set; }
        public string HANDOVER_BY { get; set; }
        public DateTime? HANDOVER_DATE { get; set; }
        public string HANDOVER_ID { get; set; }
        /// <summary>
        /// ConvertValue ties this string status to IConvertSysCode under the HandoverStatus code
        /// list.
        /// </summary>
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "HandoverStatus")]
        public string HANDOVER_STATUS { get; set; }
        public string H_UDF1 { get; set; }
        public decimal TOTAL_ORDER_COUNT { get; set; }
        public decimal TOTAL_PACKAGE_COUNT { get; set; }
        public decimal TOTAL_SKU_COUNT { get; set; }
        /// <summary>
        /// Among the totals only TOTAL_WEIGHT is nullable, so the three counts are 0 on a new
        /// instance.
        /// </summary>
        public decimal? TOTAL_WEIGHT { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
