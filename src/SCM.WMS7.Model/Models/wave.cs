/*
 * Maps the wave table for Entity Framework Core, keyed by WAVE_ID, and through the
 * EfEntityToDtoMapping attribute names WaveQueryDTO as the DTO type paired with it. A row carries
 * the wave's template, type, status and operation modes, its carrier and print settings, a set of
 * IS_ flags, and running totals for ordered, allocated, picked, reviewed, stocked-up and shipped
 * quantities.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WAVE_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.WaveQueryDTO))]
    [Table("wave")]
    public partial class wave
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public DateTime? FIRST_PICK_DATE { get; set; }
        public string IS_ALLOCATE_WAYBILL { get; set; }
        public string IS_EXISTS_CANCEL_ORDER { get; set; }
        public string IS_PRINT_ORDERDETAIL { get; set; }
        public string IS_PRINT_ORDERINVOICE { get; set; }
        public string IS_PRINT_WAYBILL { get; set; }
        public string IS_WAVE_ASSIGN { get; set; }
        public string LABEL { get; set; }
        public string LOC_CONVERGE { get; set; }
        /// <summary>
        /// ORDER_COUNT and ROLL_CONTAINER_BINDING_STATUS are non-nullable ints, so a wave created
        /// in code starts at 0 for both unless they are set, and a NULL in the database cannot be
        /// read.
        /// </summary>
        public int ORDER_COUNT { get; set; }
        /// <summary>
        /// ORIGINAL_WAVE_ID is a plain string column, with no navigation to another wave defined
        /// here.
        /// </summary>
        public string ORIGINAL_WAVE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
        public string PRINT_RECORD { get; set; }
        public int ROLL_CONTAINER_BINDING_STATUS { get; set; }
        public string ROLL_CONTAINER_CODE { get; set; }
        public decimal? SKU_COUNT { get; set; }
        public string TASK_ISSUE_MARK { get; set; }
        public decimal? TOTAL_ALLOCATED_QTY { get; set; }
        /// <summary>
        /// TOTAL_CASE_COUNT and TOTAL_LPN_COUNT are required decimals, whereas the other TOTAL_
        /// quantities are nullable, so those may read back as null instead of zero.
        /// </summary>
        public decimal TOTAL_CASE_COUNT { get; set; }
        public decimal TOTAL_LPN_COUNT { get; set; }
        public decimal? TOTAL_ORDER_QTY { get; set; }
        public decimal? TOTAL_PICKED_QTY { get; set; }
        public decimal? TOTAL_REVIEWED_QTY { get; set; }
        public decimal? TOTAL_SHIPPED_QTY { get; set; }
        public decimal? TOTAL_STOCKUP_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WAVE_ID { get; set; }
        public string WAVE_IDENTITY { get; set; }
        public string WAVE_OPERATION_MODE { get; set; }
        public string WAVE_PICK_BY { get; set; }
        public string WAVE_STATUS_SC { get; set; }
        public string WAVE_STOCKUP_MODE { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WAVE_TEMPLATE_NAME { get; set; }
        public string WAVE_TYPE { get; set; }
        public string WAVE_UDF1 { get; set; }
        public string WAVE_UDF10 { get; set; }
        public string WAVE_UDF2 { get; set; }
        public string WAVE_UDF3 { get; set; }
        public string WAVE_UDF5 { get; set; }
        public string WAVE_UDF6 { get; set; }
        public string WH_ID { get; set; }
    }
}
