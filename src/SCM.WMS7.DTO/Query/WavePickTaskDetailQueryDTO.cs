/*
 * Declares the pick task detail DTO. It has every property of WavePickTaskDetailListQueryDTO, plus
 * customer name, order type, owner, sequence, SKU UDF, UOM ID, order line, PK_LOGICAL_LOC and two
 * string lists.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A wave pick task line: MIVETROService answers v_wave_pick_task_detail_list rows as this DTO (Mapper.Map&lt;List&lt;v_wave_pick_task_detail_list&gt;, List&lt;WavePickTaskDetailQueryDTO&gt;&gt;), so it carries the view's columns.</summary>
    public class WavePickTaskDetailQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        /// <summary>
        /// GUIDList and WAVE_PICK_TASK_IDList are null, not empty, until a caller assigns them;
        /// GUID and TASK_ID each hold a single value.
        /// </summary>
        public List<string> GUIDList { get; set; }
        public string LPN_ID { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_LOC { get; set; }
        /// <summary>
        /// SEQ_NO is a non-nullable decimal and reads 0 when unset.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_UDF5 { get; set; }
        public string TASK_ID { get; set; }
        /// <summary>
        /// UOM_ID and UOM are separate string properties, and setting one leaves the other null.
        /// </summary>
        public string UOM_ID { get; set; }
        public List<string> WAVE_PICK_TASK_IDList { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        /// <summary>
        /// These have the same types as in the list DTO, so ACT_QTY, REAL_QTY, VOLUME and WEIGHT
        /// read 0 when unset.
        /// </summary>
        public decimal ACT_QTY { get; set; }
        public string GUID { get; set; }
        public string LOT { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string LPN { get; set; }
        public string PICK_AREA { get; set; }
        public string PICK_ID { get; set; }
        public int? PICK_STATUS { get; set; }
        public string PICK_TASK_TYPE { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public decimal REAL_QTY { get; set; }
        public string TASK_STATUS { get; set; }
        public string UOM { get; set; }
        public decimal VOLUME { get; set; }
        public string WAVE_ID { get; set; }
        public string WAVE_PICK_TASK_DETAIL_UDF5 { get; set; }
        public decimal WEIGHT { get; set; }
        public string WO_STATUS { get; set; }
        public string WO_TYPE { get; set; }
        public string WO_UDF1 { get; set; }
        public string WO_UDF2 { get; set; }
        public string WO_UDF3 { get; set; }
    }
}
