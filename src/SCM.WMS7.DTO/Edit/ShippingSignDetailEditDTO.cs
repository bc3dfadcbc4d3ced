/*
 * Holds one sign record for a shipping order: signer, sign date, number and quantity, remark, five
 * UDF strings and audit stamps, with SHIPPING_SIGN_DETAIL_ID and SHIPPING_HISTORY_ID as its
 * identifiers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>A shipping_sign_detail row (ShippingSignService.CreateDetail/EditDetail map it onto the row they save).</summary>
    public class ShippingSignDetailEditDTO
    {
        /// <summary>
        /// Id is an int held beside the string SHIPPING_SIGN_DETAIL_ID. It reads 0 when unset,
        /// which is the same value as a record whose Id really is 0.
        /// </summary>
        public int Id { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public string SIGN_NUM { get; set; }
        public decimal? SIGN_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string REMARK { get; set; }
        public string SHIPPING_SIGN_DETAIL_ID { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string UDF3 { get; set; }
        public string UDF4 { get; set; }
        public string UDF5 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
