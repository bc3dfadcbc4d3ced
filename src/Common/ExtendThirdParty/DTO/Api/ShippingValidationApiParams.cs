/*
 * Request parameters for a shipping validation API call, typed as ICallApiRequest. It carries the
 * shipping order, owner, SKU, lot, location, LPN and case IDs, thirty lot attributes and six
 * further item fields, plus the warehouse ID. ShippingValidationProcParams holds the same values
 * under upper-case names, but has no WhGid.
 */
using Quantum.Applications.Infrastructure.DataValue.DTO;
using System;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Api
{
    public class ShippingValidationApiParams : ICallApiRequest
    {
        public string ShippingOrderId { get; set; }
        public string OwnerId { get; set; }
        public string SkuId { get; set; }
        public string Lot { get; set; }
        public string Loc { get; set; }
        public string LpnId { get; set; }
        public string CaseId { get; set; }
        public string LotAttr01 { get; set; }
        public string LotAttr02 { get; set; }
        public string LotAttr03 { get; set; }
        public string LotAttr04 { get; set; }
        public string LotAttr05 { get; set; }
        public string LotAttr06 { get; set; }
        public string LotAttr07 { get; set; }
        public string LotAttr08 { get; set; }
        public string LotAttr09 { get; set; }
        public string LotAttr10 { get; set; }
        public string LotAttr11 { get; set; }
        public string LotAttr12 { get; set; }
        public string LotAttr13 { get; set; }
        public string LotAttr14 { get; set; }
        public string LotAttr15 { get; set; }
        public string LotAttr16 { get; set; }
        public string LotAttr17 { get; set; }
        public string LotAttr18 { get; set; }
        public string LotAttr19 { get; set; }
        public string LotAttr20 { get; set; }
        public string LotAttr21 { get; set; }
        public string LotAttr22 { get; set; }
        public string LotAttr23 { get; set; }
        public string LotAttr24 { get; set; }
        public string LotAttr25 { get; set; }
        /// <summary>
        /// Attributes 01 to 25 are strings; 26 and 27 are nullable dates and 28 to 30 are nullable
        /// decimals, so each of these may be null.
        /// </summary>
        public DateTime? LotAttr26 { get; set; }
        public DateTime? LotAttr27 { get; set; }
        public decimal? LotAttr28 { get; set; }
        public decimal? LotAttr29 { get; set; }
        public decimal? LotAttr30 { get; set; }
        /// <summary>
        /// Item fields after the lot attributes, in the same order as numbers 39 to 44 in
        /// ShippingValidationProcParams.
        /// </summary>
        public string FactoryCode { get; set; }
        public string StorageLocation { get; set; }
        public string SkuProperty { get; set; }
        public string ExternalLot { get; set; }
        public DateTime? ProduceDate { get; set; }
        public DateTime? ExpireDate { get; set; }
        /// <summary>
        /// The warehouse ID, which ShippingValidationProcParams has no field for.
        /// </summary>
        public string WhGid { get; set; }
    }
}
