/*
 * Holds a customer's SKU with its order quantity, pack ID, pack level, pack quantity, location
 * group and PK_LOGICAL_LOC; every property is a string or a nullable decimal, so each starts null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePalletEstimationSourceData
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string LOC_GROUP { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SKU_ID { get; set; }
    }
}
