/*
 * Groups SKU rows under one LPN_ID in two separate lists, SKU_INFO and SKU_INFO_LIST.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class InvMoveLpnSkuInfoDTO
    {
        public string LPN_ID { get; set; }
        public List<InvMoveSkuInfoDTO> SKU_INFO { get; set; }
        public List<InvMoveSkuInfoDTO> SKU_INFO_LIST { get; set; }
    }
}
