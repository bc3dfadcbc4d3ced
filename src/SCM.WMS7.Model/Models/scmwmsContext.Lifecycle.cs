using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Config.Lifecycle;

namespace SCM.WMS7.Model.Models
{
    public partial class scmwmsContext
    {
        /// <summary>The lifecycle masters and their status changes that LifecycleService keeps.</summary>
        public virtual DbSet<Lifecycle> lifecycle { get; set; }
        public virtual DbSet<Lifecycle_Detail> lifecycle_detail { get; set; }
    }
}
