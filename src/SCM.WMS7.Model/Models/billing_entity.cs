/*
 * Maps billing_entity rows keyed by BILLING_ENTITY_ID: a named entity with its data source and its
 * create and update stamps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_entity: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BILLING_ENTITY_ID))]
    [Table("billing_entity")]
    public partial class billing_entity
    {
        public string BILLING_ENTITY_ID { get; set; }
        public string BILLING_ENTITY_NAME { get; set; }
        public string CREATED_BY { get; set; }
        /// <summary>
        /// Plain properties. Nothing here stamps the dates, so the caller must set them.
        /// </summary>
        public DateTime? CREATED_DATE { get; set; }
        public string DATA_SOURCE_SC { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
