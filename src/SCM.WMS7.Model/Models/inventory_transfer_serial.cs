/*
 * Maps the inventory_transfer_serial table, one row per serial number on a transfer line. The key
 * combines TRANSFER_ID, LINE_ID and SERIAL_NO, so the same serial may recur on other lines or
 * transfers but only once per line. EF Core generates none of the three.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inventory_transfer_serial: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TRANSFER_ID), nameof(LINE_ID), nameof(SERIAL_NO))]
    [Table("inventory_transfer_serial")]
    public partial class inventory_transfer_serial
    {
        public DateTime? EXPIRE_DATE { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public decimal ORDER_LINE_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SERIAL_FROM { get; set; }
        public string SERIAL_NO { get; set; }
        public string SERIAL_QR_CODE { get; set; }
        /// <summary>
        /// Non-nullable int: a new row inserts 0 unless set.
        /// </summary>
        public int SERIAL_STATUS { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string TRANSFER_ID { get; set; }
    }
}
