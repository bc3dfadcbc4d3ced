/*
 * Maps the v_shipping_list view as an EF Core entity keyed on SHIPPING_ORDER_ID, and lets each row
 * act as a KPI order record through IWhKPIData. GetOrderId returns SHIPPING_ORDER_ID, so the key
 * EF Core uses and the id the KPI code sees are always the same value. IsMatch tests one row
 * already in memory against a dynamic-search QueryModel. It wraps the row in a one-element array,
 * turns that array into an in-memory IQueryable, applies the framework's Where with the query, and
 * reports whether any row is left. A row therefore matches exactly when that filter keeps it,
 * without a database round trip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_list: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID))]
    [Table("v_shipping_list")]
    public partial class v_shipping_list : global::SCM.WMS7.Model.WhKPIData.IWhKPIData
    {
        /// <summary>
        /// Nullable like every date column here, so a missing ship date reaches filters and KPI
        /// code as null rather than as DateTime.MinValue.
        /// </summary>
        public DateTime? ACTUAL_SHIP_DATE { get; set; }
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string CARRIER_REF { get; set; }
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ADDRESS { get; set; }
        public string CUSTOMER_CITY { get; set; }
        public string CUSTOMER_CONTACT { get; set; }
        public string CUSTOMER_COUNTRY { get; set; }
        public string CUSTOMER_COUNTY { get; set; }
        public string CUSTOMER_EMAIL { get; set; }
        public string CUSTOMER_GROUP { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_PHONE { get; set; }
        public string CUSTOMER_REF { get; set; }
        public string CUSTOMER_STATE { get; set; }
        public string CUSTOMER_ZIP { get; set; }
        public string DEST_PORT { get; set; }
        public string DEST_WH_ID { get; set; }
        public string DISEASE_TYPE_SC { get; set; }
        public string DOOR { get; set; }
        public string DRIVER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public string INCO_TERMS_SC { get; set; }
        /// <summary>
        /// The IS_* flags are strings, not bools, so tests on them compare text and must match the
        /// exact stored value.
        /// </summary>
        public string IS_BILLING { get; set; }
        public string IS_CANCEL { get; set; }
        public string IS_EDI_SYNC { get; set; }
        public string IS_ORDER_REVIEW { get; set; }
        public string IS_ORDER_STOCKUP { get; set; }
        public string IS_WAVE { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string ORDER_FEATURE { get; set; }
        public string ORDER_FROM_SC { get; set; }
        public string ORDER_GROUP { get; set; }
        /// <summary>
        /// ORDER_STATUS_SC and STOCKUP_STATUS_SC are non-nullable ints, so EF Core throws while
        /// reading any row where the view returns NULL for either one.
        /// </summary>
        public int ORDER_STATUS_SC { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string OUTBOUND_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PRIORITY { get; set; }
        public string PRODUCT_LINE { get; set; }
        /// <summary>
        /// QTY, STOCKUP_QTY and this column are non-nullable decimals, so the view has to supply a
        /// number, such as 0, rather than NULL, or the row fails to load.
        /// </summary>
        public decimal PRODUCT_LINEID_TICKET_SEQ_NO { get; set; }
        public decimal QTY { get; set; }
        public DateTime? REQUEST_ARRIVAL_DATE { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string RETURN_VENDOR_ID { get; set; }
        public string ROUTE { get; set; }
        public string SERVICE_TYPE { get; set; }
        /// <summary>
        /// EF Core's primary key and the value GetOrderId returns. In tracking queries, two view
        /// rows that share this id resolve to one entity instance, so duplicate ids would merge
        /// into a single object.
        /// </summary>
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_SOURCE_SC { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string SO_ID { get; set; }
        public string SO_REMARK { get; set; }
        /// <summary>
        /// The numbered SO_UDF columns are not contiguous: 23, 24, 27–31 and 33 are absent. They
        /// are also listed in text order, so SO_UDF10 follows SO_UDF1.
        /// </summary>
        public string SO_UDF1 { get; set; }
        public string SO_UDF10 { get; set; }
        public string SO_UDF11 { get; set; }
        public string SO_UDF12 { get; set; }
        public string SO_UDF13 { get; set; }
        public string SO_UDF14 { get; set; }
        public string SO_UDF15 { get; set; }
        public string SO_UDF16 { get; set; }
        public string SO_UDF17 { get; set; }
        public string SO_UDF18 { get; set; }
        public string SO_UDF19 { get; set; }
        public string SO_UDF2 { get; set; }
        public string SO_UDF20 { get; set; }
        public string SO_UDF21 { get; set; }
        public string SO_UDF22 { get; set; }
        public string SO_UDF25 { get; set; }
        public string SO_UDF26 { get; set; }
        public string SO_UDF3 { get; set; }
        public string SO_UDF32 { get; set; }
        public string SO_UDF34 { get; set; }
        public string SO_UDF35 { get; set; }
        public string SO_UDF4 { get; set; }
        public string SO_UDF5 { get; set; }
        public string SO_UDF6 { get; set; }
        public string SO_UDF7 { get; set; }
        public string SO_UDF8 { get; set; }
        public string SO_UDF9 { get; set; }
        public string SRC_PORT { get; set; }
        public decimal STOCKUP_QTY { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public string STOP { get; set; }
        /// <summary>
        /// TOTAL_ALLOCATED_QTY, TOTAL_PICKED_QTY and TOTAL_SHIPPED_QTY are non-nullable here, but
        /// v_shipping_equipment_detail declares its columns of the same names as decimal?. Copying
        /// values from that view into this one therefore needs a rule for null.
        /// </summary>
        public decimal TOTAL_ALLOCATED_QTY { get; set; }
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal TOTAL_GROSS_WGT { get; set; }
        /// <summary>
        /// Nullable, unlike the other totals. In C#, a lifted comparison such as TOTAL_SHIPPED_QTY
        /// &gt;= TOTAL_ORDER_QTY yields false when this value is null. For example, 10 &gt;= null
        /// is false, not true.
        /// </summary>
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_PICKED_QTY { get; set; }
        public decimal TOTAL_REVIEWED_QTY { get; set; }
        public decimal TOTAL_SHIPPED_QTY { get; set; }
        public decimal TOTAL_STOCKUP_QTY { get; set; }
        public string TRAILER_NUMBER { get; set; }
        public string TRAILER_OWNER { get; set; }
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string VEHICLE_NUMBER { get; set; }
        public string VOYAGE { get; set; }
        public string WAVE_ACTION_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string WAYBILL_NO { get; set; }
        public string WH_ID { get; set; }
        public string WORK_SHIFT { get; set; }
        public string WORKBENCH { get; set; }

        /// <summary>The order's id (a KPI order row).</summary>
        public string GetOrderId() => SHIPPING_ORDER_ID;

        /// <summary>True when this row satisfies the query's conditions.</summary>
        public bool IsMatch(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query)
            => global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(new[] { this }.AsQueryable(), query).Any();
    }
}
