/*
 * Holds three SKU text attributes and serves as the Sku part of a BOM receiving request.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class SkuQueryDTO1
    {
        public string CHINESE_MEDICINE_APPROVAL_NO { get; set; }
        public string COUNTRY_OF_ORIGIN { get; set; }
        public string FACTORY_NAME { get; set; }
    }
}
