/*
 * Maps carton_rule rows keyed by CARTON_RULE_ID. Every column is a string, including IS_ACTIVE and
 * options such as CARTON_FIRST and SIZE_CONSTRAINT, so their effect rests on the text values
 * stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table carton_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(CARTON_RULE_ID))]
    [Table("carton_rule")]
    public partial class carton_rule
    {
        public string CARTON_FIRST { get; set; }
        public string CARTON_RULE_ID { get; set; }
        public string FAIL_DEFAULT_CARTON_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string SIZE_CONSTRAINT { get; set; }
        public string SKU_MUTEX { get; set; }
        public string CARTON_RULE_NAME { get; set; }
        public string SERVICE_PROVIDER_FIRST { get; set; }
    }
}
