/*
 * Holds one wave order line's quantities during distribution, with per-order assignment records
 * nested in a list. Both levels report completion by comparing distributed quantity against
 * ordered quantity.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Wave
{
    public class WaveOrderDistributeInfo
    {
        public string WAVE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string CUSTOMER_ID { get; set; }

        public string OWNER_ID { get; set; }
        public string SKU_OWNER_ID {get;set;}
        public string SKU_ID { get; set; }
        public decimal ORDER_QTY { get; set; }

        public decimal DISTRIBUTED_QTY { get; set; }
        public decimal WAIT_DISTRIBUTE_QTY { get; set; }

        /// <summary>
        /// This is the per-order breakdown of this line, and it is null until a caller assigns it,
        /// since nothing here initializes it.
        /// </summary>
        public List<WaveOrderDistributeAssignInfo> ORDER_ASSIGN_INFO_LIST { get; set; }
        public String PACK_ID { get; set; }

        public string UDF1 { get; set; }
        public string UDF2 { get; set; }

        public string UDF3 { get; set; }

        public decimal UDF4 { get; set; }

        public decimal UDF5 { get; set; }

        public allocate_rule_detail ruleDetail { get; set; }

        /// <summary>
        /// The check uses &lt;=, so over-distribution also counts as complete: ORDER_QTY 10 with
        /// DISTRIBUTED_QTY 12 returns true. WAIT_DISTRIBUTE_QTY is not consulted.
        /// </summary>
        public bool IsDistributedCompleted()
        {
            return this.ORDER_QTY <= DISTRIBUTED_QTY;
        }
    }

    public class WaveOrderDistributeAssignInfo
    {
        public string SHIPPING_ORDER_ID { get; set; }
        /// <summary>
        /// This is non-nullable here, unlike the parent's LINE_ID.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public decimal ORDER_QTY { get; set; }

        public decimal DISTRIBUTED_QTY { get; set; }

        public decimal WAIT_DISTRIBUTE_QTY { get; set; }

        public bool IsDistributedCompleted()
        {
            return this.ORDER_QTY <= DISTRIBUTED_QTY;
        }
    }
}
