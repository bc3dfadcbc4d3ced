/*
 * Maps billing_contract_payment_mode rows keyed by PAYMENT_MODE_ID. Each row names a payment mode
 * for a CONTRACT_ID and a CLIENT_ID, together with an IO_TYPE.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_contract_payment_mode: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PAYMENT_MODE_ID))]
    [Table("billing_contract_payment_mode")]
    public partial class billing_contract_payment_mode
    {
        public string CLIENT_ID { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// A GUID column that is not the key here. Nothing in this class fills it or reads it.
        /// </summary>
        public string GUID { get; set; }
        public string IO_TYPE { get; set; }
        public string PAYMENT_MODE_ID { get; set; }
        public string PAYMENT_MODE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
