/*
 * Maps billing_contract_status rows keyed by GUID. Each row records a STATUS and its name for a
 * CONTRACT_ID, along with who executed it and when.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_contract_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("billing_contract_status")]
    public partial class billing_contract_status
    {
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string EXECUTE_BY { get; set; }
        public DateTime? EXECUTE_DATE { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// A non-nullable int here, while assembly_status uses decimal? and billing_invoice_status
        /// uses decimal for the same name, so code that sorts status rows across tables must
        /// convert.
        /// </summary>
        public int SEQ_NO { get; set; }
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
