using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table pos_trans_reponse_record: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("pos_trans_reponse_record")]
    public partial class pos_trans_reponse_record
    {
    }
}
