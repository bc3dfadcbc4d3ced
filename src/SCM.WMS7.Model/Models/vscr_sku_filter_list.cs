/*
 * Maps the keyless view vscr_sku_filter_list. EF Core never tracks its rows, so the service layer
 * can query them but cannot save changes through them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vscr_sku_filter_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vscr_sku_filter_list")]
    public partial class vscr_sku_filter_list
    {
        public string GUID { get; set; }
        /// <summary>
        /// A non-nullable int, so a null LINE_ID in the view makes reading that row fail.
        /// </summary>
        public int LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
