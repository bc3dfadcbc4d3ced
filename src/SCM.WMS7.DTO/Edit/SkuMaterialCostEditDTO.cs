/*
 * Holds one material cost record. It covers ERP and WMS order references; owner, warehouse and
 * vendor; the SKU with its lot data and dates; quantities, weights and volume; unit and
 * tax-included prices and amounts; transport details; cost type and status; and submit, confirm
 * and audit stamps. It has no behaviour, and nothing in it keeps amounts consistent with price and
 * quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuMaterialCostEditDTO
    {
        /// <summary>
        /// The money, weight and quantity values are nullable decimals, so an absent value reads
        /// null, and arithmetic on them yields null whenever any operand is null.
        /// </summary>
        public decimal? AMOUNT_PRICE { get; set; }
        public string CARRIER_REF { get; set; }
        public string COST_STATUS { get; set; }
        public string COST_TYPE { get; set; }
        public string ERP_ORDER_ID { get; set; }
        public string ERP_ORDER_ID2 { get; set; }
        public string ERP_SHIPMENT_NO { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal? GROSS_WEIGHT { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// LOT_ATTR01 to LOT_ATTR15 are all strings here, with no typed date or number slots.
        /// </summary>
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR06 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR08 { get; set; }
        public string LOT_ATTR09 { get; set; }
        public string LOT_ATTR10 { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string LOT_ATTR14 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public decimal? NET_WEIGHT { get; set; }
        public DateTime? ORDER_DATA { get; set; }
        public string ORDER_STATUS { get; set; }
        /// <summary>
        /// ORDRE_TYPE, ORDRE_TYPE_SC and ORDRE_TYPE_SYS are three separate members, so setting one
        /// leaves the others null.
        /// </summary>
        public string ORDRE_TYPE { get; set; }
        public string ORDRE_TYPE_SC { get; set; }
        public string ORDRE_TYPE_SYS { get; set; }
        public string OU { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SHIPMENT_DESC { get; set; }
        public string SKU_FEATURES { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? SKU_QTY { get; set; }
        public string SUBMIT_BY { get; set; }
        /// <summary>
        /// SUBMIT_DATE is a non-nullable DateTime, so an unset value reads DateTime.MinValue
        /// instead of null, unlike every other date here.
        /// </summary>
        public DateTime SUBMIT_DATE { get; set; }
        public decimal? TAX_INCLUDED_AMOUNT { get; set; }
        public decimal? TAX_INCLUDED_PRICE { get; set; }
        public decimal? TOTAL_GROSS_WEIGHT { get; set; }
        /// <summary>
        /// The _TON totals are held apart from TOTAL_GROSS_WEIGHT and TOTAL_NET_WEIGHT, and nothing
        /// here derives one from the other.
        /// </summary>
        public decimal? TOTAL_GROSS_WEIGHT_TON { get; set; }
        public decimal? TOTAL_NET_WEIGHT { get; set; }
        public decimal? TOTAL_NET_WEIGHT_TON { get; set; }
        public decimal? TOTAL_VOLUME_TON { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string VENDOR_ID { get; set; }
        public decimal? VOLUME { get; set; }
        public string WH_ID { get; set; }
        public string WH_NAME { get; set; }
        /// <summary>
        /// WMS_LINE_ID is a non-nullable decimal that reads 0 when unset.
        /// </summary>
        public decimal WMS_LINE_ID { get; set; }
        public string WMS_ORDER_ID { get; set; }
        public string CONFIRM_BY { get; set; }
        public DateTime? CONFIRM_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
