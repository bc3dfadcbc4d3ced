/*
 * Data contract for a vendor SKU lot record. It carries vendor, owner and SKU identifiers, pack
 * and unit ids, pack and receipt quantities, integer flags and counters, a remark, audit fields
 * and ten user-defined strings. Every property has [DataMember] and none sets Name or Order, so
 * DataContractSerializer writes each one under its property name in alphabetical order. No
 * property is nullable except the strings, so unset numbers come through as 0 and unset dates as
 * DateTime.MinValue.
 */
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.IOutContract.OMS;
using SCM.OMS.DTO;
using SCM.OutContract.ASN.IService;
using SCM.OutContract.AWV;
using SCM.SearchDTO;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace SCM.WMS7.Proxy
{
    namespace ApiDataDTO
    {
        /// <summary>
        /// [DataContract] makes serialization opt-in, so a property added later without
        /// [DataMember] would be skipped silently.
        /// </summary>
        [DataContract]
        public class BrinezoVendorSkuLotDTO
        {
            [DataMember]
            public long Id { get; set; }
            [DataMember]
            public string VendorGid { get; set; }
            [DataMember]
            public string VendorId { get; set; }
            [DataMember]
            public string VendorName { get; set; }
            [DataMember]
            public string OwnerId { get; set; }
            [DataMember]
            public string SkuGid { get; set; }
            [DataMember]
            public string SkuId { get; set; }
            [DataMember]
            public string SkuName { get; set; }
            [DataMember]
            public string SkuSpec { get; set; }
            [DataMember]
            public string SkuDesc { get; set; }
            [DataMember]
            public string ExternalLot { get; set; }
            [DataMember]
            public string PackGid { get; set; }
            [DataMember]
            public string PackId { get; set; }
            /// <summary>
            /// CasePackQty and InPackQty are decimals rather than nullable values, so a missing
            /// pack quantity cannot be told apart from 0.
            /// </summary>
            [DataMember]
            public decimal CasePackQty { get; set; }
            [DataMember]
            public decimal InPackQty { get; set; }
            [DataMember]
            public string UomId { get; set; }
            [DataMember]
            public string EaUomId { get; set; }
            [DataMember]
            public decimal ReceiptQty { get; set; }
            /// <summary>
            /// IsUrgent, IsPrint and PrintCount are plain ints that default to 0; no range is
            /// enforced here.
            /// </summary>
            [DataMember]
            public int IsUrgent { get; set; }
            [DataMember]
            public int IsPrint { get; set; }
            [DataMember]
            public int PrintCount { get; set; }
            [DataMember]
            public string VslRemark { get; set; }
            /// <summary>
            /// Ts and the audit dates are non-nullable DateTime, so a record with no value set
            /// carries DateTime.MinValue through serialization.
            /// </summary>
            [DataMember]
            public DateTime Ts { get; set; }
            [DataMember]
            public string CreatedBy { get; set; }
            [DataMember]
            public DateTime CreatedDate { get; set; }
            [DataMember]
            public string UpdatedBy { get; set; }
            [DataMember]
            public DateTime UpdatedDate { get; set; }
            /// <summary>
            /// VslUdf1 through VslUdf10 are untyped free strings, null unless set, and nothing here
            /// constrains their content.
            /// </summary>
            [DataMember]
            public string VslUdf1 { get; set; }
            [DataMember]
            public string VslUdf2 { get; set; }
            [DataMember]
            public string VslUdf3 { get; set; }
            [DataMember]
            public string VslUdf4 { get; set; }
            [DataMember]
            public string VslUdf5 { get; set; }
            [DataMember]
            public string VslUdf6 { get; set; }
            [DataMember]
            public string VslUdf7 { get; set; }
            [DataMember]
            public string VslUdf8 { get; set; }
            [DataMember]
            public string VslUdf9 { get; set; }
            [DataMember]
            public string VslUdf10 { get; set; }

        }
    }
}
