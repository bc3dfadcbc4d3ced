/*
 * Describes one LPN setting used for a SKU: its code, name and nullable quantity, and whether it
 * is a container-type LPN.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SkuLpnSettingUsedInfoDTO
    {
        public bool IS_CONTAINER_TYPE_LPN { get; set; }
        public string LPN_CODE { get; set; }
        public string LPN_NAME { get; set; }
        public decimal? LPN_QTY { get; set; }
    }
}
