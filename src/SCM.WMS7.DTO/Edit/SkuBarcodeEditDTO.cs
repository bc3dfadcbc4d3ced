/*
 * Holds one SKU's barcode setup for an owner and warehouse: fifteen B_UDF strings and
 * SkuBarcodeList, whose SkuBarcodeListEditDTO entries each hold one barcode.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuBarcodeEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// SkuBarcodeList is null until assigned, so check it before iterating. Each entry also
        /// carries its own OWNER_ID and SKU_ID.
        /// </summary>
        public List<SkuBarcodeListEditDTO> SkuBarcodeList { get; set; }
        public string B_UDF1 { get; set; }
        public string B_UDF10 { get; set; }
        public string B_UDF11 { get; set; }
        public string B_UDF12 { get; set; }
        public string B_UDF13 { get; set; }
        public string B_UDF14 { get; set; }
        public string B_UDF15 { get; set; }
        public string B_UDF2 { get; set; }
        public string B_UDF3 { get; set; }
        public string B_UDF4 { get; set; }
        public string B_UDF5 { get; set; }
        public string B_UDF6 { get; set; }
        public string B_UDF7 { get; set; }
        public string B_UDF8 { get; set; }
        public string B_UDF9 { get; set; }
        public string WH_ID { get; set; }
    }
}
