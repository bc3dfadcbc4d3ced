/*
 * Holds an owner order processing setting per warehouse, owner, customer and SKU: order and
 * receipt type codes with their descriptions, a run of IS_* stage flags kept as strings, EDI and
 * OMS edit controls, flow text and two quantities. OOPS_GUID is the value its step rows also
 * carry.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class OwnerOPSettingQueryDTO
    {
        public string ORDER_TYPE_DESCR { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string EDI_EDIT_CONTROL { get; set; }
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Twelve IS_* flags follow in alphabetical order. Because they are strings, comparisons
        /// must match the stored text exactly, including case.
        /// </summary>
        public string IS_EDI { get; set; }
        public string IS_HANDOVER { get; set; }
        public string IS_IMPORT { get; set; }
        public string IS_LOADING { get; set; }
        public string IS_MANUL { get; set; }
        public string IS_OMS { get; set; }
        public string IS_REVIEW { get; set; }
        public string IS_SO { get; set; }
        public string IS_STOCKUP { get; set; }
        public string IS_WAVE { get; set; }
        public string IS_WAVE_AFTER_ALLOCATE { get; set; }
        public string IS_WEIGHT { get; set; }
        public string OMS_EDIT_CONTROL { get; set; }
        public string OOPS_GUID { get; set; }
        public string ORDER_OPERATION_FLOW { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// O_QTY and STOCKUP_QTY are nullable, so a sum involving either one is null when it is
        /// unset.
        /// </summary>
        public decimal? O_QTY { get; set; }
        public string RECEIPT_TYPE_DESCR { get; set; }
        /// <summary>
        /// This setting carries both an order type code and a receipt type code, each with its own
        /// description field.
        /// </summary>
        public string RECEIPT_TYPE_SC { get; set; }
        public string SKU_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
