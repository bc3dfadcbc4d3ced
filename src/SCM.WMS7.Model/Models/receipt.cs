/*
 * Maps the receipt header for EF Core, keyed on RECEIPT_ID. Related records hang off navigation
 * properties: one each of receipt_arrival, receipt_process, receipt_trade_partner,
 * receipt_transport and receipt_udf, and a list of receipt_detail lines. The header also holds
 * nullable TOTAL_ quantity, weight, volume and amount columns, along with several status codes. An
 * attribute pairs the class with ReceiptQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table receipt: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(RECEIPT_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.ReceiptQueryDTO))]
    [Table("receipt")]
    public partial class receipt
    {
        public DateTime? ACTUAL_ARRIVAL_DATE { get; set; }
        public string APPOINTMENT_ORDER_ID { get; set; }
        public string ARRIVAL_MODE { get; set; }
        public string BILLING_ENTITY_ID { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public DateTime? CLOSED_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DOMAIN_NAME { get; set; }
        /// <summary>
        /// ERP_ORDER and SKU_COUNT are non-nullable decimals, so an unset value is saved as 0.
        /// Every TOTAL_ column is nullable and stays NULL until set.
        /// </summary>
        public decimal ERP_ORDER { get; set; }
        public DateTime? EXPECTED_ARRIVAL_DATE { get; set; }
        public DateTime? EXPENSE_CHARGE_DATE { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public string FROM_WH_GID { get; set; }
        public string FROM_WH_ID { get; set; }
        public string INBOUND_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_ATTACHMENT { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_EDI_SYNC_FLG { get; set; }
        public string IS_EDI_SYNC_T { get; set; }
        public string IS_GENERATE_QC { get; set; }
        public string LABEL { get; set; }
        /// <summary>
        /// LOC_APPOINMENT_STATUS_SC, PT_STATUS_SC and RECEIPT_STATUS_SC are plain ints. Each
        /// defaults to 0 on a new receipt, and a NULL in the column fails when EF reads the row.
        /// </summary>
        public int LOC_APPOINMENT_STATUS_SC { get; set; }
        public string ORDER_CANCELLATION_REASON { get; set; }
        public string ORDER_CANCELLED_BY { get; set; }
        public string ORDER_CLOSE_BY { get; set; }
        public string ORDER_CLOSE_REASON { get; set; }
        public string OWNER_ID { get; set; }
        public string PO_ID { get; set; }
        public int PT_STATUS_SC { get; set; }
        public string RATE_OBJECT_ID { get; set; }
        public DateTime? RECEIPT_DATE { get; set; }
        public string RECEIPT_FROM_SC { get; set; }
        public string RECEIPT_ID { get; set; }
        public string RECEIPT_ORDER_SOURCE_SC { get; set; }
        public int RECEIPT_STATUS_SC { get; set; }
        public string RECEIPT_TYPE { get; set; }
        public string RECEIPT_TYPE_SC { get; set; }
        public string REFERENCE2 { get; set; }
        public string RMA { get; set; }
        public decimal SKU_COUNT { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal? TOTAL_ARRIVED_QTY { get; set; }
        public decimal? TOTAL_EXPECTED_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_PUTAWAY_QTY { get; set; }
        public decimal? TOTAL_RECEIVED_QTY { get; set; }
        public decimal? TOTAL_REJECTED_QTY { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WAREHOUSE_REF { get; set; }
        public string WH_ID { get; set; }
        public string WORKBENCH { get; set; }
        /// <summary>
        /// NotMapped keeps owner out of the EF model, so no relationship is built for it and it is
        /// null on loaded receipts until code sets it.
        /// </summary>
        [NotMapped]
        public virtual owner owner { get; set; }
        /// <summary>
        /// Unlike owner, these navigations are part of the EF model. They stay unloaded unless a
        /// query includes them or lazy-loading proxies are switched on, which virtual allows.
        /// </summary>
        public virtual receipt_arrival receipt_arrival { get; set; }
        /// <summary>
        /// The list starts empty rather than null, so detail lines can be added to a new receipt
        /// straight away. On a receipt loaded without its details the list is empty, which does not
        /// mean that no details exist.
        /// </summary>
        public virtual List<receipt_detail> receipt_detail { get; set; } = new List<receipt_detail>();
        public virtual receipt_process receipt_process { get; set; }
        public virtual receipt_trade_partner receipt_trade_partner { get; set; }
        public virtual receipt_transport receipt_transport { get; set; }
        public virtual receipt_udf receipt_udf { get; set; }
    }
}
