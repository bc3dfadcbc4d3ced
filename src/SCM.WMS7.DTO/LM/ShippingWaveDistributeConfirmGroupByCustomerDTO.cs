/*
 * One customer's row when a shipping wave's distribution is confirmed by customer: ordered,
 * allocated, picked, shipped, planned and distributed quantities, the customer's ten user fields,
 * and the shipping orders grouped under that customer.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.LM
{
    public class ShippingWaveDistributeConfirmGroupByCustomerDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string CUSTOMER_UDF1 { get; set; }
        public string CUSTOMER_UDF10 { get; set; }
        public string CUSTOMER_UDF2 { get; set; }
        public string CUSTOMER_UDF3 { get; set; }
        public string CUSTOMER_UDF4 { get; set; }
        public string CUSTOMER_UDF5 { get; set; }
        public string CUSTOMER_UDF6 { get; set; }
        public string CUSTOMER_UDF7 { get; set; }
        public string CUSTOMER_UDF8 { get; set; }
        public string CUSTOMER_UDF9 { get; set; }
        public decimal? DISTRIBUTE_SEQUENCE { get; set; }
        public decimal? ORDER_QTY { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? PLAN_DISTRIBUTED_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        /// <summary>
        /// Binding by name has to use SHIPPING_ORDRE_ID_LIST exactly as it stands.
        /// </summary>
        public List<string> SHIPPING_ORDRE_ID_LIST { get; set; }
        public string SKU_ID { get; set; }
        public string UOM_ID { get; set; }
        /// <summary>
        /// DISTRIBUTED_QTY and UNDISTRIBUTED_QTY are set independently; nothing here derives either
        /// one from ORDER_QTY or from the other.
        /// </summary>
        public decimal? DISTRIBUTED_QTY { get; set; }
        public decimal? UNDISTRIBUTED_QTY { get; set; }
    }
}
