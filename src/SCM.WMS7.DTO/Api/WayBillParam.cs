/*
 * Gathers what one waybill request works from: the order, owner, carrier and carrier interface
 * records, plus the wave, order, packing and carton identifiers. It also holds the weight and a
 * wave pick detail row. Boolean flags mark which carrier platform applies, and IsWave, IsCheck and
 * IsUpdate mark the mode of the request.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WayBillParam
    {
        public CarrierEditDTO Carrier { get; set; }
        public string CarrierId { get; set; }
        public CarrierInterfaceEditDTO CarrierInterface { get; set; }
        public string CartonNo { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// The platform flags are separate booleans, so nothing in this type prevents more than one
        /// from being true at once.
        /// </summary>
        public bool IsCaiNiao { get; set; }
        public bool IsCheck { get; set; }
        public bool IsDouYin { get; set; }
        public bool IsJD { get; set; }
        public bool IsKuaiDi100 { get; set; }
        public bool IsKuaiDiNiao { get; set; }
        public bool IsPinDuoDuo { get; set; }
        public bool IsSFGJ { get; set; }
        public bool IsSTO { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsVipShop { get; set; }
        public bool IsWave { get; set; }
        public bool IsYD { get; set; }
        public ShippingOrderEditDTO Order { get; set; }
        public string OrderId { get; set; }
        public OwnerEditDTO Owner { get; set; }
        /// <summary>
        /// ProcessDataCount and WeightQty are non-nullable, so unset values read as 0.
        /// </summary>
        public int ProcessDataCount { get; set; }
        public string ShippingPackingId { get; set; }
        public VWavePickTaskDetailList VWavePickTaskDetailList { get; set; }
        public string WaveId { get; set; }
        public decimal WeightQty { get; set; }
    }
}
