using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_advise_carton: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("shipping_advise_carton")]
    public partial class shipping_advise_carton
    {
        public decimal CARTON_QTY { get; set; }
        public string CARTON_TYPE { get; set; }
        public string GUID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
