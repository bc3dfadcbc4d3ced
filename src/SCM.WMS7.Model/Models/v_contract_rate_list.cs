using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_contract_rate_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_contract_rate_list")]
    public partial class v_contract_rate_list
    {
        public string CONTRACT_CLAUSSE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public string RATE_ID { get; set; }
        public decimal? STATUS { get; set; }
    }
}
