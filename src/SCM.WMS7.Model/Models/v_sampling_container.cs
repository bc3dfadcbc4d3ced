using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_sampling_container: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_sampling_container")]
    public partial class v_sampling_container
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
    }
}
