/*
 * Maps production_stockup_detail rows keyed by GUID. Each row ties a production order line to a
 * stock-up id and rule, with SKU, owner, location, lot, pack and quantities. All quantities and
 * the stock-up status are non-nullable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table production_stockup_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("production_stockup_detail")]
    public partial class production_stockup_detail
    {
        public string EA_UOM_ID { get; set; }
        public string FCL_LOGO { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOT_INFO { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        /// <summary>
        /// PACK_QTY, PICKED_QTY and STOCKUP_QTY are non-nullable decimals. A NULL column throws
        /// when read, and a new object left unset holds 0.
        /// </summary>
        public decimal PACK_QTY { get; set; }
        public decimal PICKED_QTY { get; set; }
        public string PRODUCTION_ORDER_ID { get; set; }
        public string PRODUCTION_STOCKUP_ID { get; set; }
        /// <summary>
        /// The type and the type code are stored as two independent strings, and nothing here keeps
        /// them in step.
        /// </summary>
        public string PRODUCTION_TYPE { get; set; }
        public string PRODUCTION_TYPE_SC { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal STOCKUP_QTY { get; set; }
        public string STOCKUP_RULE_ID { get; set; }
        public int STOCKUP_STATUS_SC { get; set; }
        public string UOM_ID { get; set; }
    }
}
