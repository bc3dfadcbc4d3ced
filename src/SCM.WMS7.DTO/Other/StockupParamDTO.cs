/*
 * Parameters for one stockup pick, extending LotAttributeEditDTO with source and target location,
 * LPN and case ids, order, line and customer keys, picked quantity and unit, container id, plus
 * pick and UDF extension objects.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class StockupParamDTO : global::SCM.WMS7.DTO.Query.LotAttributeEditDTO
    {
        public string CASE_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        /// <summary>
        /// Nullable, so a missing picked quantity stays distinct from 0.
        /// </summary>
        public decimal? PICKED_QTY { get; set; }
        public SCM.WMS7.DTO.Edit.ShippingPickApiEditDTO PICK_UDF { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public UDFSettingDTO UDF_DATA { get; set; }
        public string UOM_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
    }
}
