/*
 * Maps the tally_work_order table for Entity Framework Core with WORK_ORDER_ID as the key. The
 * tally_work_order_detail rows repeat this value as the first part of their key. The
 * EfEntityToDtoMapping attribute names TallyWorkOrderQueryDTO as the DTO type paired with this
 * entity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tally_work_order: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WORK_ORDER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.TallyWorkOrderQueryDTO))]
    [Table("tally_work_order")]
    public partial class tally_work_order
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_ORDER_ID2 { get; set; }
        public DateTime? PLAN_ARRIVAL_DATE { get; set; }
        public string PRIORITY { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public DateTime? TALLY_COMPLETE_DATE { get; set; }
        /// <summary>
        /// TOTAL_CASE_QTY, TOTAL_PACKING_QTY and TOTAL_TALLY_QTY are non-nullable decimals, 0 when
        /// unset, while TOTAL_ORDER_QTY is nullable. All four are stored columns, not sums computed
        /// from detail rows in this class.
        /// </summary>
        public decimal TOTAL_CASE_QTY { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal TOTAL_PACKING_QTY { get; set; }
        public decimal TOTAL_TALLY_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
        public string WORK_ORDER_ID { get; set; }
        public string WORK_ORDER_REMARK { get; set; }
        public string WORK_ORDER_UDF10 { get; set; }
        public string WORK_ORDER_UDF20 { get; set; }
        /// <summary>
        /// A non-nullable int, so it is 0 on a new instance. The detail and packing plan rows each
        /// hold their own WORK_STATUS.
        /// </summary>
        public int WORK_STATUS { get; set; }
    }
}
