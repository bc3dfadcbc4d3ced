/*
 * Groups the P_ prefixed parameters of an inventory execution call in the Proc namespace. Source
 * fields (P_FROM_*) and target fields (P_TO_*) pair up for location, lot, key lot, LPN, case, SKU,
 * owner and SKU owner. Quantity, weights, volume, unit price, operation type, an inventory check
 * flag, user and warehouse complete the set.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Proc
{
    public class SP_INVENTORY_EXECUTE
    {
        public string P_FROM_CASE_ID { get; set; }
        public string P_FROM_KEY_LOT { get; set; }
        public string P_FROM_LOC { get; set; }
        public string P_FROM_LOT { get; set; }
        public string P_FROM_LPN_ID { get; set; }
        public string P_FROM_OWNER_ID { get; set; }
        public string P_FROM_SKU_ID { get; set; }
        public string P_FROM_SKU_OWNER_ID { get; set; }
        public decimal? P_GROSS_WGT { get; set; }
        public string P_IS_CHECK_INV { get; set; }
        public decimal? P_NET_WGT { get; set; }
        public string P_OPERATION_TYPE { get; set; }
        /// <summary>
        /// P_QTY is the only non-nullable number, so it reads 0 when unset, while P_TO_QTY, the
        /// weights, volume and unit price stay null.
        /// </summary>
        public decimal P_QTY { get; set; }
        public string P_TO_CASE_ID { get; set; }
        public string P_TO_KEY_LOT { get; set; }
        public string P_TO_LOC { get; set; }
        public string P_TO_LOT { get; set; }
        public string P_TO_LPN_ID { get; set; }
        public string P_TO_OWNER_ID { get; set; }
        public decimal? P_TO_QTY { get; set; }
        public string P_TO_SKU_ID { get; set; }
        public string P_TO_SKU_OWNER_ID { get; set; }
        public decimal? P_UNIT_PRICE { get; set; }
        public string P_USER_ID { get; set; }
        public decimal? P_VOLUME { get; set; }
        public string P_WH_ID { get; set; }
    }
}
