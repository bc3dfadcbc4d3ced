/*
 * Holds four strings: LOC with the WH_ID, OWNER_ID and SKU_ID it goes with. There is no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuPutawayEditDTO
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
