/*
 * Holds one SKU-to-customer store row, with no logic. It carries CUSTOMER_SKU_ID, names beside the
 * ids, a status string and creation audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuStoreEditDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_STORE_STATUS { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// CREATED_DATE is nullable, so the creation time may be absent while CREATED_BY is set, or
        /// the other way round.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_SKU_ID { get; set; }
    }
}
