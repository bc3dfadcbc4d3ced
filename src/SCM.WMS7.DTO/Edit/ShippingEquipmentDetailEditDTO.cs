/*
 * Records one piece of equipment used for a shipping order. It holds the driver name, ID card and
 * phone, the equipment number, type and status, EQUIPMENT_REVIEW_BY with its date, a billing flag,
 * package and gross weight totals, UDF strings, and who last updated it and when.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingEquipmentDetailEditDTO
    {
        public string DRIVER_NAME { get; set; }
        public string EQIPMENT_STATUS { get; set; }
        public string EQUIPMENT_NO { get; set; }
        public string GUID { get; set; }
        public string ID_CARD { get; set; }
        /// <summary>
        /// LINE_ID and SED_LINE_ID are two separate non-nullable decimals, and each reads 0 when it
        /// is not set.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WH_ID { get; set; }
        public string EQUIPMENT_REVIEW_BY { get; set; }
        public DateTime? EQUIPMENT_REVIEW_DATE { get; set; }
        public string EQUIPMENT_TYPE_ID { get; set; }
        public string IS_BILLING { get; set; }
        public decimal SED_LINE_ID { get; set; }
        public string SHIPPING_EQUIPMENT_UDF1 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF10 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF15 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF16 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF2 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF3 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF4 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF7 { get; set; }
        public string SHIPPING_EQUIPMENT_UDF8 { get; set; }
        public string TEL { get; set; }
        /// <summary>
        /// Nullable totals stay null, not 0, when the weight or package count is not given.
        /// </summary>
        public decimal? TOTAL_GROSS_WEIGHT { get; set; }
        public decimal? TOTAL_PACKAGE { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
