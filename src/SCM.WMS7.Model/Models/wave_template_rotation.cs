/*
 * Maps rows of the wave_template_rotation table to objects keyed by WAVE_TEMPLATE_ID and LINE_ID.
 * A template may therefore list several rotation lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table wave_template_rotation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(WAVE_TEMPLATE_ID), nameof(LINE_ID))]
    [Table("wave_template_rotation")]
    public partial class wave_template_rotation
    {
        /// <summary>
        /// This is non-nullable, so a line added without a sequence number gets 0.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// This is part of the key and may be used once per template.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string SORT_MODE_SC { get; set; }
        public string WAVE_SORT_FIELD { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
