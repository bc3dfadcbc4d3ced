using SCM.WMS7.Model.Models;

namespace SCM.WMS7.DTO.Interface
{
    /// <summary>The warehouse database of the current unit of work.</summary>
    public interface IDbFactory
    {
        scmwmsContext Context { get; }

        /// <summary>Saves <paramref name="entity"/> (attached as changed when the context does not track it) with the other pending changes.</summary>
        int SaveChanges<T>(T entity) where T : class;
    }
}
