/*
 * Identifies a pack by PACK_ID, UOM_ID and nullable PACK_QTY, with EA_UOM_ID; shaped like
 * PackInfo.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class PackDetailKey
    {
        public string EA_UOM_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string UOM_ID { get; set; }
    }
}
