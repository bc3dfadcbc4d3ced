using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Repository
{
    /// <summary>
    /// Data access for vinventory rows (Tools/ServiceRegister.cs registers VinventoryRepository as it).
    /// </summary>
    public interface IVinventoryRepository : IRepository<vinventory>
    {
    }
}
