/*
 * Maps each sampling_container_task_detail row to an EF Core entity keyed by GUID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sampling_container_task_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sampling_container_task_detail")]
    public partial class sampling_container_task_detail
    {
        public string DETAIL_COLLECTION_TYPE { get; set; }
        public string GUID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? QTY_EACH { get; set; }
        /// <summary>
        /// ROW_VERSION is a plain string property. No attribute here marks it as a concurrency
        /// token, so EF saves it like any other column.
        /// </summary>
        public string ROW_VERSION { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        /// <summary>
        /// QTY_EACH and SAMPLING_SKU_QTY are both nullable, so a line can hold null rather than 0
        /// for either.
        /// </summary>
        public decimal? SAMPLING_SKU_QTY { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
        public string SAMPLING_TYPE { get; set; }
        public string SKU_BARCODE { get; set; }
        public string SKU_ID { get; set; }
    }
}
