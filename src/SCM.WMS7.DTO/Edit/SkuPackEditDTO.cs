/*
 * Holds the WH_ID, OWNER_ID, SKU_ID and PACK_ID strings of one pack row, two default flags and a
 * quantity, with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuPackEditDTO
    {
        public string IS_IN_DEFAULT { get; set; }
        public string IS_OT_DEFAULT { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string MASTER_DATA_FROM { get; set; }
        /// <summary>
        /// PACK_QTY is nullable, so an absent quantity is null rather than 0.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        public string WH_ID { get; set; }
    }
}
