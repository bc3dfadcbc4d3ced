/*
 * Carries one BOM receiving detail: the SKU id and its query data, the SKU and line UDF settings,
 * and a non-nullable received quantity.
 */
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class ReceivingBomDetailRequestDTO
    {
        public SkuQueryDTO1 Sku { get; set; }
        public string SkuId { get; set; }
        public UDFSettingDTO SkuUdf { get; set; }
        public UDFSettingDTO Udf { get; set; }
        public decimal ReceivedQty { get; set; }
    }
}
