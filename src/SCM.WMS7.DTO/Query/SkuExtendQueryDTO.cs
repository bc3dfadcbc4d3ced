/*
 * Holds a few extension UDF fields for one owner's SKU, identified by owner, SKU ID and GUID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuExtendQueryDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string EXTEND_UDF11 { get; set; }
        public string EXTEND_UDF12 { get; set; }
        public string EXTEND_UDF1 { get; set; }
        public string EXTEND_UDF2 { get; set; }
        public string GUID { get; set; }
    }
}
