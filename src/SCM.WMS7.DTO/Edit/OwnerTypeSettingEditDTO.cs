/*
 * Carries one owner order-type setting row keyed by GUID, with a source location and LPN, SKU,
 * original lot and two string flags, IS_ACTIVE and IS_DEFAULT.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerTypeSettingEditDTO
    {
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string FROM_LOC { get; set; }
        public string FROM_LPN_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string ORIGINAL_LOT { get; set; }
        public string OWNER_ORDER_TYPE_DESCR { get; set; }
        public string OWNER_ORDER_TYPE_SC { get; set; }
        public decimal? REP_TASK_QTY { get; set; }
        /// <summary>
        /// SEQ_NO is a non-nullable decimal that reads 0 when unset, while ORDER_LINE_ID and
        /// REP_TASK_QTY are nullable and stay null.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string TYPE_ID_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public string WH_ID { get; set; }
    }
}
