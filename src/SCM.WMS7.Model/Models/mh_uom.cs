using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table mh_uom: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("mh_uom")]
    public partial class mh_uom
    {

        /// <summary>The column names, for building queries by name.</summary>
        public static class FIELD_CODE
        {
            public const string PACK_QTY = "PACK_QTY";
            public const string PALLET_HI = "PALLET_HI";
            public const string PALLET_TI = "PALLET_TI";
        }
    }
}
