/*
 * Maps the shipping order header: it is keyed by SHIPPING_ORDER_ID and holds status codes, order
 * totals and flags. It also has navigation properties to its detail lines and to single related
 * records. An attribute names ShippingOrderQueryDTO as the DTO type paired with this entity.
 * Status fields are ints that default to 0, most totals are nullable decimals, and the flags are
 * strings whose values the class does not restrict.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.ShippingOrderQueryDTO))]
    [Table("shipping_order")]
    public partial class shipping_order
    {
        public DateTime? ACTUAL_SHIP_DATE { get; set; }
        public decimal? ACTUAL_WEIGHT { get; set; }
        public string ADDRESS1 { get; set; }
        public string ADD_WHO { get; set; }
        public string ADVISE_CARTON { get; set; }
        public string APPOINTMENT_ORDER_ID { get; set; }
        public string BILL_NAME { get; set; }
        public string BILL_PHONE { get; set; }
        public string BOM_ID { get; set; }
        public string BOM_VALIDATION_RULE_GUID { get; set; }
        public string CARIER_ID { get; set; }
        public DateTime? CLOSED_DATE { get; set; }
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_STATUS_SC { get; set; }
        public string CUST_ORDER_ID { get; set; }
        public string DEST_WH_GID { get; set; }
        public string DEST_WH_ID { get; set; }
        public string DISEASE_TYPE_SC { get; set; }
        public DateTime? EXPENSE_CHARGE_DATE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public DateTime? FIRST_PICK_DATE { get; set; }
        public string INSPECT_STATUS_SC { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_ATTACHMENT { get; set; }
        public string IS_BILLING { get; set; }
        public string IS_BOM_SPLIT_LINE { get; set; }
        public string IS_CANCEL { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string IS_EDI_SYNC_T { get; set; }
        public string IS_INVOICE_PRINT { get; set; }
        public string IS_PRODUCT_SUBMIT { get; set; }
        public string IS_RECEIPT_PRINT { get; set; }
        public string IS_SHIPPING_ALLOWED { get; set; }
        public string IS_SKU_SUMMARY_ALLOCATE { get; set; }
        public string IS_WAVE { get; set; }
        public string LABEL { get; set; }
        public DateTime? LETTER_TIME { get; set; }
        public string LOCK_STATUS { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string ORDER_CANCELLATION_REASON { get; set; }
        public string ORDER_CANCELLED_BY { get; set; }
        public string ORDER_CLOSE_BY { get; set; }
        public string ORDER_CLOSE_REASON { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string ORDER_GROUP { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC, PREALLOCATED_STATUS_SC, STOCKUP_STATUS_SC, SHIPPING_LOAD_STATUS and
        /// SIGN_STATUS are non-nullable ints. A new order that never sets them is saved with 0 in
        /// each.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string OUTBOUND_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_ID { get; set; }
        public int PREALLOCATED_STATUS_SC { get; set; }
        public string PRESET_LOT1 { get; set; }
        public string PRINT_RECORD { get; set; }
        public string PRIORITY { get; set; }
        public string PRODUCT_LINE { get; set; }
        public decimal? PRODUCT_LINEID_TICKET_SEQ_NO { get; set; }
        public DateTime? REQUEST_ARRIVAL_DATE { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string RETURN_VENDOR_ID { get; set; }
        public string RETURN_VENDOR_NAME { get; set; }
        public string ROUTE_ID { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public string SERVICE_TYPE { get; set; }
        public string SHIPPINGPLAN_NO { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public int SHIPPING_LOAD_STATUS { get; set; }
        /// <summary>
        /// Sole key, a string that nothing in this class generates, so it must be set before the
        /// order is added. Attaching a second instance with the same value to one context fails in
        /// the change tracker.
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_SOURCE_SC { get; set; }
        public string SHIPPING_PORT_LOC { get; set; }
        public string SITE_ID { get; set; }
        public decimal? SKU_COUNT { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SO_ID { get; set; }
        public string STATUS { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public string TMS_ORDER_GID { get; set; }
        public string TMS_ORDER_ID { get; set; }
        public string TMS_SHIPMENT_GID { get; set; }
        public string TMS_SHIPMENT_ID { get; set; }
        /// <summary>
        /// Most totals are nullable, so summing them needs care. In C#, 5 + null is null, while
        /// LINQ Sum over decimal? skips the nulls instead.
        /// </summary>
        public decimal? TOTAL_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal? TOTAL_CASE_QTY { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        /// <summary>
        /// TOTAL_INVOICE_AMOUNT, TOTAL_REP_CONFIRM_QTY and TOTAL_REP_QTY are the only non-nullable
        /// totals. They save as 0 when unset and never read back as null.
        /// </summary>
        public decimal TOTAL_INVOICE_AMOUNT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal? TOTAL_ORIGINAL_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public decimal? TOTAL_PREALLOCATED_QTY { get; set; }
        public decimal TOTAL_REP_CONFIRM_QTY { get; set; }
        public decimal TOTAL_REP_QTY { get; set; }
        public decimal? TOTAL_REVIEWED_QTY { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
        public decimal? TOTAL_SIGN_QTY { get; set; }
        public decimal? TOTAL_STOCKUP_QTY { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VAS_LOT_ATTR23 { get; set; }
        public string VAS_NO { get; set; }
        public string VAS_ORDER_ID { get; set; }
        public string VAS_PICK_GUID { get; set; }
        public string VAS_POSITION_TYPE { get; set; }
        public decimal? VAS_QTY { get; set; }
        public string VAS_TYPE { get; set; }
        public string WAVE_ACTION_ID { get; set; }
        public string WAVE_FLAG { get; set; }
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WH_ID { get; set; }
        public string WORK_SHIFT { get; set; }
        /// <summary>
        /// Initialised to an empty list, so code can add detail lines or loop over it without a
        /// null check. It is filled from the database when loaded, for example with Include, or on
        /// access if lazy-loading proxies are enabled, since the property is virtual.
        /// </summary>
        public virtual List<shipping_order_detail> shipping_order_detail { get; set; } = new List<shipping_order_detail>();
        /// <summary>
        /// Single related records stay null until loaded, so check them before reading. Because
        /// they are virtual, EF Core proxies can load them on first access when lazy loading is
        /// switched on.
        /// </summary>
        public virtual shipping_process shipping_process { get; set; }
        /// <summary>
        /// Ignored by EF Core: it is never queried or saved, starts empty, and holds only what code
        /// puts in it.
        /// </summary>
        [NotMapped]
        public virtual List<shipping_process_list> shipping_process_list { get; set; } = new List<shipping_process_list>();
        public virtual shipping_trade_partner shipping_trade_partner { get; set; }
        public virtual shipping_transport shipping_transport { get; set; }
        public virtual shipping_udf shipping_udf { get; set; }
        /// <summary>
        /// Declared after the navigations but mapped like any other column. It is a non-nullable
        /// int that defaults to 0.
        /// </summary>
        public int SIGN_STATUS { get; set; }
    }
}
