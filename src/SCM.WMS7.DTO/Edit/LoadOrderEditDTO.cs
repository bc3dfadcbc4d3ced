/*
 * Gathers one load order's header data as plain properties: carrier, driver and vehicle, dock and
 * route, dates, status codes, totals and twenty LOAD_UDF text slots. The class has no logic, so
 * the totals and statuses hold whatever the mapping code sets.
 */
using System;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>The load order form: LoadOrderService.AddLoadOrder and LoadOrderServiceNew.Add map it onto the load_order they save, and LoadOrderService maps load_order back onto it (messages, BillingService.BuildLoadOrderCharge), so it carries the table's columns.</summary>
    public class LoadOrderEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string DELIVERY_DC { get; set; }
        public string DRIVER_NAME { get; set; }
        public string DRIVER_TEL { get; set; }
        public string EQUIPMENT_TYPE_PSC { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        /// <summary>
        /// IS_TRANSFER is a string, like IS_BILLING further down, rather than a bool.
        /// </summary>
        public string IS_TRANSFER { get; set; }
        public string LD_CONTAINER { get; set; }
        public string LOAD_ID { get; set; }
        public string LOAD_MODE { get; set; }
        /// <summary>
        /// Status appears as LOAD_STATUS and LOAD_STATUS_CODE, both strings, and as STATUS further
        /// down, an int that reads 0 when unset. Each is set on its own.
        /// </summary>
        public string LOAD_STATUS { get; set; }
        public string LOAD_STATUS_CODE { get; set; }
        /// <summary>
        /// The LOAD_UDF properties run in text order (1, 10 to 19, 2, 20, 3 to 9), and all twenty
        /// from LOAD_UDF1 to LOAD_UDF20 are present.
        /// </summary>
        public string LOAD_UDF1 { get; set; }
        public string LOAD_UDF10 { get; set; }
        public string LOAD_UDF11 { get; set; }
        public string LOAD_UDF12 { get; set; }
        public string LOAD_UDF13 { get; set; }
        public string LOAD_UDF14 { get; set; }
        public string LOAD_UDF15 { get; set; }
        public string LOAD_UDF16 { get; set; }
        public string LOAD_UDF17 { get; set; }
        public string LOAD_UDF18 { get; set; }
        public string LOAD_UDF19 { get; set; }
        public string LOAD_UDF2 { get; set; }
        public string LOAD_UDF20 { get; set; }
        public string LOAD_UDF3 { get; set; }
        public string LOAD_UDF4 { get; set; }
        public string LOAD_UDF5 { get; set; }
        public string LOAD_UDF6 { get; set; }
        public string LOAD_UDF7 { get; set; }
        public string LOAD_UDF8 { get; set; }
        public string LOAD_UDF9 { get; set; }
        public int STATUS { get; set; }
        public string ServiceProviderGid { get; set; }
        public string ServiceProviderID { get; set; }
        /// <summary>
        /// TOTAL_LOAD_LPN_QTY and the other load totals below are nullable, except
        /// TOTAL_CONTAINER_QTY, ACTUAL_QTY and QTY, which read 0 when unset.
        /// </summary>
        public decimal? TOTAL_LOAD_LPN_QTY { get; set; }
        public string TRANSPORT_MODE { get; set; }
        public string VIN_NUMBER { get; set; }
        public string WH_ID { get; set; }
        public decimal ACTUAL_QTY { get; set; }
        /// <summary>
        /// ACTUAL_SHIP_DATE, CREATED_DATE, ED_WHEN, LOAD_DATE, ORDER_DATE and UPDATED_DATE are all
        /// nullable, so any of them can be absent on a load.
        /// </summary>
        public DateTime? ACTUAL_SHIP_DATE { get; set; }
        public string AUDIT_STATUS { get; set; }
        public string CARRIER_CODE { get; set; }
        public string CAR_ID { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string DOCK_ID { get; set; }
        public string EDI_SN { get; set; }
        public DateTime? ED_WHEN { get; set; }
        public string ED_WHO { get; set; }
        public decimal? INSURED_AMOUNT { get; set; }
        public string IS_BILLING { get; set; }
        public string LANE { get; set; }
        public string LOAD_BY { get; set; }
        public DateTime? LOAD_DATE { get; set; }
        public string LOAD_LICENSE_FILES { get; set; }
        public string LOAD_REMARK { get; set; }
        public string LOAD_TOWER_NO { get; set; }
        public DateTime? ORDER_DATE { get; set; }
        public string ORDER_EXTERNAL_ID { get; set; }
        public string ORDER_TYPE { get; set; }
        public string PUT_ARK { get; set; }
        public decimal QTY { get; set; }
        public string ROUTE_ID { get; set; }
        public string ROW_VERSION { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string STORE_BILL_ID { get; set; }
        public decimal TOTAL_CONTAINER_QTY { get; set; }
        /// <summary>
        /// TOTAL_GROSS_WGT is nullable here but non-nullable on LoadOrderCarrierInfoEditDTO and
        /// LoadOrderDetailEditDTO, so copying it between them needs a choice for null.
        /// </summary>
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_LOAD_CASE_QTY { get; set; }
        public decimal? TOTAL_LOAD_QTY { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string TRAN_MODE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
    }
}
