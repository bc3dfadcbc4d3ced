/*
 * Maps the collaborate_share_data table for Entity Framework Core, keyed by GUID alone. The title,
 * content and data columns are all plain strings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table collaborate_share_data: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("collaborate_share_data")]
    public partial class collaborate_share_data
    {
        public string COLLABORATE_CONTENT { get; set; }
        public string COLLABORATE_DATA { get; set; }
        public string COLLABORATE_TITLE { get; set; }
        /// <summary>
        /// Typed as string, not System.Guid, so the key is stored and compared as text.
        /// </summary>
        public string GUID { get; set; }
    }
}
