/*
 * Names a SKU by the OWNER_ID and SKU_ID pair, both of them strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Slotting
{
    public class SlottingNewSkuDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
