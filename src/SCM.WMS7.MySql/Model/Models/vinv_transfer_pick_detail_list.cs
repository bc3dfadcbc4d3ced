/*
 * Maps rows of the view vinv_transfer_pick_detail_list. The view is keyless, so Entity Framework
 * Core reads these rows but never tracks them or saves them through the context. Each row names a
 * transfer line (TRANSFER_ID, LINE_ID) with its status, quantity, SKU, lot, location and LPN_ID.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.MySql.Model.Models
{
    /// <summary>The view vinv_transfer_pick_detail_list: transfer pick lines with their order's external id.</summary>
    [Keyless]
    [Table("vinv_transfer_pick_detail_list")]
    public partial class vinv_transfer_pick_detail_list
    {
        public string GUID { get; set; }
        public string TRANSFER_ID { get; set; }
        public string EXTERNAL_TRANSFER_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public int TRANSFER_STATUS_SC { get; set; }
        public decimal? TRANSFER_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public string SKU_ID { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
    }
}
