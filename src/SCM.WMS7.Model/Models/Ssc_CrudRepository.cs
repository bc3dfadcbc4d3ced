using Quantum.FrameWorkCore.EFEx;

namespace SCM.WMS7.Model.Models
{
    /// <summary>
    /// The repository the TELDEFEN order updates read and write shipping orders, order lines and line
    /// UDFs through (GetByQuery, Insert); it works on the context of the current scope, which the
    /// scope's UnitOfWork commits.
    /// </summary>
    public class Ssc_CrudRepository : CrudRepositoryBase
    {
        public Ssc_CrudRepository()
        {
        }

        public Ssc_CrudRepository(IDbContextFactory factory) : base(factory)
        {
        }
    }
}
