using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_info_client: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("inv_info_client")]
    public partial class inv_info_client
    {
        public string DATA_ID { get; set; }
        public decimal DATA_ID_LINE { get; set; }
        public int PROCESS_STEPS { get; set; }
        public int PROCESS_STEPS_STATUS { get; set; }
        public string WH_ID { get; set; }
    }
}
