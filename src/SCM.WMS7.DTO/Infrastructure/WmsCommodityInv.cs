/*
 * Commodity inventory data keyed by owner, warehouse and SKU, with the SKU name and a picture URL.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Infrastructure
{
    public class WmsCommodityInv
    {
        public string LIST_PICTURE_URL { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// Holds several SKU ids; it is a separate property from the single SKU_ID.
        /// </summary>
        public List<string> SKU_ID_List { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
