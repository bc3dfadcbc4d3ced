using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table billing_service: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(BILLING_SERVICE_ID))]
    [Table("billing_service")]
    public partial class billing_service
    {
        public string BILLING_SERVICE_ID { get; set; }
        public string CHARGE_TYPE_PSC { get; set; }
        public string DATA_SOURCE_SC { get; set; }
    }
}
