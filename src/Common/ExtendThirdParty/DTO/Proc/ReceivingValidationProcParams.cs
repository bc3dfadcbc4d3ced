/*
 * Holds the receiving validation values as an ICustomizedProcParams, each property tagged with a
 * CustomizedProcParam number. The properties mirror ReceivingValidationApiParams under upper-case
 * names with the same types, but there is no warehouse ID here. The numbers rise with declaration
 * order from 1 to 44, and no property uses 8.
 */
using System;
using Quantum.Applications.Infrastructure.DataValue.Attributes;
using Quantum.Applications.Infrastructure.DataValue.DTO;

namespace SCM.WMS7.Service.Common.ExtendThirdParty.DTO.Proc
{
    public class ReceivingValidationProcParams : ICustomizedProcParams
    {
        /// <summary>
        /// The seven receipt-level IDs take 1 to 7, from RECEIPT_ID down to CASE_ID.
        /// </summary>
        [CustomizedProcParam(1)]
        public string RECEIPT_ID { get; set; }
        [CustomizedProcParam(2)]
        public string OWNER_ID { get; set; }
        [CustomizedProcParam(3)]
        public string SKU_ID { get; set; }
        [CustomizedProcParam(4)]
        public string LOT { get; set; }
        [CustomizedProcParam(5)]
        public string LOC { get; set; }
        /// <summary>
        /// LPN_ID is 6 and CASE_ID is 7, the last numbers before the gap.
        /// </summary>
        [CustomizedProcParam(6)]
        public string LPN_ID { get; set; }
        [CustomizedProcParam(7)]
        public string CASE_ID { get; set; }
        /// <summary>
        /// The jump from 7 to 9 leaves 8 unused; from here LOT_ATTRnn takes nn plus 8, so
        /// LOT_ATTR01 is 9, LOT_ATTR25 is 33 and LOT_ATTR30 is 38.
        /// </summary>
        [CustomizedProcParam(9)]
        public string LOT_ATTR01 { get; set; }
        [CustomizedProcParam(10)]
        public string LOT_ATTR02 { get; set; }
        [CustomizedProcParam(11)]
        public string LOT_ATTR03 { get; set; }
        [CustomizedProcParam(12)]
        public string LOT_ATTR04 { get; set; }
        [CustomizedProcParam(13)]
        public string LOT_ATTR05 { get; set; }
        [CustomizedProcParam(14)]
        public string LOT_ATTR06 { get; set; }
        [CustomizedProcParam(15)]
        public string LOT_ATTR07 { get; set; }
        [CustomizedProcParam(16)]
        public string LOT_ATTR08 { get; set; }
        [CustomizedProcParam(17)]
        public string LOT_ATTR09 { get; set; }
        [CustomizedProcParam(18)]
        public string LOT_ATTR10 { get; set; }
        [CustomizedProcParam(19)]
        public string LOT_ATTR11 { get; set; }
        [CustomizedProcParam(20)]
        public string LOT_ATTR12 { get; set; }
        [CustomizedProcParam(21)]
        public string LOT_ATTR13 { get; set; }
        [CustomizedProcParam(22)]
        public string LOT_ATTR14 { get; set; }
        [CustomizedProcParam(23)]
        public string LOT_ATTR15 { get; set; }
        [CustomizedProcParam(24)]
        public string LOT_ATTR16 { get; set; }
        [CustomizedProcParam(25)]
        public string LOT_ATTR17 { get; set; }
        [CustomizedProcParam(26)]
        public string LOT_ATTR18 { get; set; }
        [CustomizedProcParam(27)]
        public string LOT_ATTR19 { get; set; }
        [CustomizedProcParam(28)]
        public string LOT_ATTR20 { get; set; }
        [CustomizedProcParam(29)]
        public string LOT_ATTR21 { get; set; }
        [CustomizedProcParam(30)]
        public string LOT_ATTR22 { get; set; }
        [CustomizedProcParam(31)]
        public string LOT_ATTR23 { get; set; }
        [CustomizedProcParam(32)]
        public string LOT_ATTR24 { get; set; }
        [CustomizedProcParam(33)]
        public string LOT_ATTR25 { get; set; }
        /// <summary>
        /// LOT_ATTR26 and LOT_ATTR27 are nullable dates and LOT_ATTR28 to LOT_ATTR30 are nullable
        /// decimals, so each may be null, as in the API class.
        /// </summary>
        [CustomizedProcParam(34)]
        public Nullable<System.DateTime> LOT_ATTR26 { get; set; }
        [CustomizedProcParam(35)]
        public Nullable<System.DateTime> LOT_ATTR27 { get; set; }
        [CustomizedProcParam(36)]
        public Nullable<decimal> LOT_ATTR28 { get; set; }
        [CustomizedProcParam(37)]
        public Nullable<decimal> LOT_ATTR29 { get; set; }
        [CustomizedProcParam(38)]
        public Nullable<decimal> LOT_ATTR30 { get; set; }
        /// <summary>
        /// The six item fields take 39 to 44, in the same order as FactoryCode to ExpireDate in
        /// ReceivingValidationApiParams.
        /// </summary>
        [CustomizedProcParam(39)]
        public string FACTORY_CODE { get; set; }
        [CustomizedProcParam(40)]
        public string STORAGE_LOCATION { get; set; }
        [CustomizedProcParam(41)]
        public string SKU_PROPERTY { get; set; }
        [CustomizedProcParam(42)]
        public string EXTERNAL_LOT { get; set; }
        /// <summary>
        /// PRODUCE_DATE and EXPIRE_DATE, the last two numbers, are nullable dates.
        /// </summary>
        [CustomizedProcParam(43)]
        public Nullable<System.DateTime> PRODUCE_DATE { get; set; }
        [CustomizedProcParam(44)]
        public Nullable<System.DateTime> EXPIRE_DATE { get; set; }
    }
}
