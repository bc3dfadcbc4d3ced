using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table tt_dorletix_shipping_barcode: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SHIPPING_ORDER_ID), nameof(BARCODE_ID))]
    [Table("tt_dorletix_shipping_barcode")]
    public partial class tt_dorletix_shipping_barcode
    {
        public string BARCODE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
