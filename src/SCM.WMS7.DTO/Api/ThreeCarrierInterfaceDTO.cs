/*
 * Gathers what a carrier call needs for one shipping order and packing: the carrier and CpCode,
 * carton number and weight, waybill number, print ID, packing and order details, product
 * attributes as JSON text, report UDF values, and multi-platform and multi-package info. Its five
 * bool switches default to false, and CARTON_WEIGHT may be null.
 */
using SCM.WMS7.DTO.Edit;
using SCM.Message.DTO.WMSDTO;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ThreeCarrierInterfaceDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARTON_NO { get; set; }
        public decimal? CARTON_WEIGHT { get; set; }
        public string CpCode { get; set; }
        public bool IS_WAVE { get; set; }
        public bool IsCaseGetWayBill { get; set; }
        public bool IsInterfaceInvoke { get; set; }
        public bool IsNotByBussinessNo { get; set; }
        public bool IsUpdateWayBillInfo { get; set; }
        public MultiPlatformEditDTO MultiPlatformEditDto { get; set; }
        public string PRINT_ID { get; set; }
        /// <summary>
        /// PackingDetail holds one packing record while PackingDetailList holds many. They are
        /// separate properties, so filling one leaves the other null.
        /// </summary>
        public SCM.WMS7.DTO.Query.ShippingPackingDetailQueryDTO PackingDetail { get; set; }
        public List<SCM.WMS7.DTO.Query.ShippingPackingDetailListQueryDTO> PackingDetailList { get; set; }
        public string ProductAttrsJson { get; set; }
        public UDFSettingDTO ReportValueInfo { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_PACKING_ID { get; set; }
        public List<global::SCM.WMS7.DTO.Query.ShippingOrderDetailQueryDTO> ShippingDetailList { get; set; }
        public string WayBillNo { get; set; }
        public MultiPackageInfo multiPackageInfo { get; set; }
    }
}
