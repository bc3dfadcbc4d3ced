using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table location_pick_route_authorization: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(PICK_ROUTE_ID), nameof(USER_ID))]
    [Table("location_pick_route_authorization")]
    public partial class location_pick_route_authorization
    {
        public string PICK_ROUTE_ID { get; set; }
        public string USER_ID { get; set; }
    }
}
