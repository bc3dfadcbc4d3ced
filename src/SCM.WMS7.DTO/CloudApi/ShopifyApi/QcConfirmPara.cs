/*
 * Every field is a string, including DAMAGE_QTY, GOOD_QTY and LINE_ID. Quantities therefore arrive
 * as text, and nothing here checks that they are numbers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CloudApi.ShopifyApi
{
    public class QcConfirmPara
    {
        public string CASE_ID { get; set; }
        public string DAMAGE_QTY { get; set; }
        public string DAMAGE_REASON { get; set; }
        public string GOOD_QTY { get; set; }
        public string LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string REMARK { get; set; }
        public string SKU_ID { get; set; }
    }
}
