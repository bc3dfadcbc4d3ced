/*
 * Per-location counts for a putaway check, plus KEY_LOT_LIST; only SKU_COUNT may be null, while
 * the other counts read 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.BasicQuery
{
    public class PutawayLocSkuValid
    {
        public int COUNT { get; set; }
        public int FIFO_COUNT { get; set; }
        public string LOC { get; set; }
        public int LOT_ATT01_COUNT { get; set; }
        public int? SKU_COUNT { get; set; }
        public List<string> KEY_LOT_LIST { get; set; }
    }
}
