/*
 * Holds one carton of a shipping order: identifiers, type and status, container and waybill data,
 * dimensions and weights, review, pack and weigh stamps, and its packed lines in
 * packingdetaillist. It has no behaviour. Fields are filled from the row and read back when it is
 * saved, so property names and types have to keep matching the columns.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A packing carton: ShippingPackingService.SearchDetail and ReviewService answer shipping_packing_detail rows as this DTO and ReviewService maps it back onto the row it saves, so it carries the table's columns.</summary>
    public class ShippingPackingDetailEditDTO
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_QTY { get; set; }
        /// <summary>
        /// CARTON_STATUS is a non-nullable int, so a carton whose status was never set reads as 0.
        /// </summary>
        public int CARTON_STATUS { get; set; }
        public string CARTON_TYPE { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? GROSS_WGT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string REVIEW_BY { get; set; }
        public DateTime? REVIEW_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public string SPD_UDF1 { get; set; }
        public string SPD_UDF2 { get; set; }
        public string SPD_UDF3 { get; set; }
        public string WAYBILL_NO { get; set; }
        /// <summary>
        /// Each ShippingPackingDetailListEditDTO in this list also carries SHIPPING_PACKING_ID,
        /// CARTON_NO and SHIPPING_ORDER_ID. The list is null until assigned, so check it before
        /// iterating.
        /// </summary>
        public List<ShippingPackingDetailListEditDTO> packingdetaillist { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        /// <summary>
        /// THEORY_WEIGHT and PACKING_QTY (below) are non-nullable decimals that default to 0,
        /// unlike CARTON_WEIGHT and the other nullable weights, so a 0 here may mean the value was
        /// never set.
        /// </summary>
        public decimal THEORY_WEIGHT { get; set; }
        public string ADVISE_CARTON { get; set; }
        public string CREATED_BY { get; set; }
        public string HANDLABEL_ID { get; set; }
        public decimal? HEIGHT { get; set; }
        public string IS_WEIGHT { get; set; }
        public decimal? LENGTH { get; set; }
        public decimal? NET_WGT { get; set; }
        public string PACKER { get; set; }
        public decimal PACKING_QTY { get; set; }
        public DateTime? PACK_DATE { get; set; }
        public string SEAL_NO { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        public string SPD_REMARK { get; set; }
        public string SPD_UDF10 { get; set; }
        public string SPD_UDF4 { get; set; }
        public string SPD_UDF5 { get; set; }
        public string SPD_UDF6 { get; set; }
        public string SPD_UDF7 { get; set; }
        public string SPD_UDF8 { get; set; }
        public string SPD_UDF9 { get; set; }
        public decimal? VOLUME { get; set; }
        public string WEIGHT_BY { get; set; }
        public DateTime? WEIGHT_DATE { get; set; }
        public string WH_ID { get; set; }
        public decimal? WIDTH { get; set; }
    }
}
