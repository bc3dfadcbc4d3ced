/*
 * Maps billing_contract_detail rows keyed by CONTRACT_ID with LINE_ID. Each row ties a RATE_ID to
 * a contract and carries active and copy flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_contract_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CONTRACT_ID), nameof(LINE_ID))]
    [Table("billing_contract_detail")]
    public partial class billing_contract_detail
    {
        public string CONTRACT_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_COPY { get; set; }
        public decimal? LINE_ID { get; set; }
        /// <summary>
        /// Not part of the key, so one contract may list the same rate on several lines.
        /// </summary>
        public string RATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
