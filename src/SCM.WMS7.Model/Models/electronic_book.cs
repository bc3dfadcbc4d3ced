/*
 * Maps one row of electronic_book for Entity Framework Core, keyed on the integer EBOOK_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table electronic_book: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(EBOOK_ID))]
    [Table("electronic_book")]
    public partial class electronic_book
    {
        /// <summary>
        /// EBKOOK_UDF2 and EBKOOK_UDF3 bind to columns spelled exactly this way, so renaming the
        /// properties would change the mapped columns.
        /// </summary>
        public string EBKOOK_UDF2 { get; set; }
        public string EBKOOK_UDF3 { get; set; }
        public string EBOOK_FROM_SC { get; set; }
        /// <summary>
        /// An int key. It is 0 on a new instance, and by EF Core's default convention a single
        /// integer key is treated as generated by the store on insert.
        /// </summary>
        public int EBOOK_ID { get; set; }
        public string EBOOK_NO { get; set; }
        public string EBOOK_PROJECT { get; set; }
        public string EBOOK_SEQNO { get; set; }
        public string GENERAL_TRADE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SUPERVISORY_TERM { get; set; }
    }
}
