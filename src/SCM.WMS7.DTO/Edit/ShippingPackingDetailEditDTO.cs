using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingPackingDetailEditDTO
    {
        public string CARTON_NO { get; set; }
        public decimal? CARTON_QTY { get; set; }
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
        public List<ShippingPackingDetailListEditDTO> packingdetaillist { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public decimal THEORY_WEIGHT { get; set; }
    }
}
