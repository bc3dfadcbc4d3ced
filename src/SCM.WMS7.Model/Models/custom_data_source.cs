/*
 * Maps custom_data_source rows keyed by CUSTOM_DATA_SOURCE_ID, with the positions and
 * LPN_CONTAINER_ID stored as text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table custom_data_source: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CUSTOM_DATA_SOURCE_ID))]
    [Table("custom_data_source")]
    public partial class custom_data_source
    {
        public string CUSTOM_DATA_SOURCE_ID { get; set; }
        public string DATA_SOURCE { get; set; }
        public string FROM_POSITION { get; set; }
        public string LPN_CONTAINER_ID { get; set; }
        /// <summary>
        /// Non-nullable int, so a new row saved without setting it writes 0, and a NULL in the
        /// column cannot be loaded.
        /// </summary>
        public int STATUS { get; set; }
        public string TO_POSITION { get; set; }
    }
}
