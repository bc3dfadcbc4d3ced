using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table rf_editor_defaults: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("rf_editor_defaults")]
    public partial class rf_editor_defaults
    {
    }
}
