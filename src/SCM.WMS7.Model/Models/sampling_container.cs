/*
 * Maps each sampling_container row to an EF Core entity keyed by SAMPLING_CONTAINER_ID; an
 * attribute ties the class to SamplingContainerQueryDTO.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sampling_container: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SAMPLING_CONTAINER_ID))]
    [SCM.WMS7.DTO.Print.EfEntityToDtoMapping(typeof(SCM.WMS7.DTO.Query.SamplingContainerQueryDTO))]
    [Table("sampling_container")]
    public partial class sampling_container
    {
        public string CONTAINER_BINDING_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string IS_SAMPLING_TASK { get; set; }
        public string IS_VALUABLE { get; set; }
        public string SAMPCONTAINER_UDF1 { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SHIPPING_CONTAINER_ID { get; set; }
        /// <summary>
        /// STATUS is a required int, so a container created in code writes 0 unless set. The
        /// quantity totals below stay null until assigned.
        /// </summary>
        public int STATUS { get; set; }
        /// <summary>
        /// TOTAL_QTY and TOTAL_SAMPLING_QTY are stored values. This class does not compute them
        /// from sampling_container_detail rows, so they change only when a caller sets them.
        /// </summary>
        public decimal? TOTAL_QTY { get; set; }
        public decimal? TOTAL_SAMPLING_QTY { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
