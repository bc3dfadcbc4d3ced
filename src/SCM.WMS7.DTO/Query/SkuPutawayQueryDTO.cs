/*
 * Names a SKU, owner, warehouse and location for putaway, with LocList to hold several locations.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuPutawayQueryDTO
    {
        public List<string> LocList { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string LOC { get; set; }
        public string WH_ID { get; set; }
    }
}
