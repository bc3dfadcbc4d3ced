/*
 * One picked line holding SKU, target LPN, wave, lot attributes and a non-nullable picked quantity
 * that defaults to 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.JalvaviaFdc
{
    public class StockupTaskDetailDTO
    {
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO lotDto { get; set; }
        public decimal pickedQty { get; set; }
        public string skuId { get; set; }
        public string toLpnId { get; set; }
        public string waveId { get; set; }
    }
}
