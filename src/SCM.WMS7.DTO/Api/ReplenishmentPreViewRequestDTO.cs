/*
 * Gathers the inputs for previewing one replenishment: the SKU, owner and lot attributes, the
 * inventory key, the task quantity, and model records for the SKU replenishment setting, the
 * stockup detail and the stockup inventory.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ReplenishmentPreViewRequestDTO
    {
        public string BillNo { get; set; }
        public InvKey Inv { get; set; }
        public bool IsExceedRepLine { get; set; }
        public long ItemId { get; set; }
        /// <summary>
        /// LineId is nullable, while ItemId is a non-nullable long that reads 0 when unset.
        /// </summary>
        public decimal? LineId { get; set; }
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO Lot { get; set; }
        public string OwnerId { get; set; }
        public string Priority { get; set; }
        public decimal RepTaskQty { get; set; }
        public string ShippingOrderId { get; set; }
        public string SkuId { get; set; }
        public sku_replenishment SkuRep { get; set; }
        public string Sloc { get; set; }
        public shipping_stockup_detail Stockup { get; set; }
        public vinventory StockupInv { get; set; }
        /// <summary>
        /// ToLocInvs is a list of vinventory rows and starts null, unlike StockupInv, which holds a
        /// single row.
        /// </summary>
        public List<SCM.WMS7.Model.Models.vinventory> ToLocInvs { get; set; }
        public string ToLocPlaceHolder { get; set; }
        public UDFSettingDTO UDFSetting { get; set; }
        public string WavetempId { get; set; }
    }
}
