/*
 * Entity Framework Core maps this class onto replenishment_log; it has no [PrimaryKey] attribute
 * and no property named Id, so EF Core's key conventions find no key among the shown members.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replenishment_log: the columns the service layer reads and writes.</summary>
    [Table("replenishment_log")]
    public partial class replenishment_log
    {
        public string OPERATING_STATUS { get; set; }
        public string REPLENISHMENT_IDENTITY { get; set; }
        public string REPLENISHMENT_TEMPLATE_ID { get; set; }
        public string REPLENISHMENT_TEMPLATE_NAME { get; set; }
        public DateTime? REP_EXECUTE_DATE { get; set; }
        /// <summary>
        /// REP_GEN_ORDER_COUNT and REP_QUERY_SKU_COUNT are non-nullable decimals, 0 when unset.
        /// </summary>
        public decimal REP_GEN_ORDER_COUNT { get; set; }
        public decimal REP_QUERY_SKU_COUNT { get; set; }
        public string TRANSACTION_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
