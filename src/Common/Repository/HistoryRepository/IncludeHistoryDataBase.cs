using System.Linq.Expressions;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.Core.Common.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Repository.HistoryRepository
{
    public partial class IncludeHistoryDataBase<TSource, THistory> : IIncludeHistoryData where TSource : class, new()
        where THistory : class, new()
    {
        private IWmsWorkContext Unity;
        private CrudRepositoryBase repo;
        /// <summary>
        /// History仓储
        /// </summary>
        private IHistoryRepository<TSource> repositorys;
        /// <summary>
        /// Exposes the archive repository for TSource so callers can read history without knowing
        /// the THistory type.
        /// </summary>
        public IHistoryRepository<TSource> Repository => repositorys;

        /// <summary>
        /// Reads the hot table until SwitchToHistory is called.
        /// </summary>
        public IncludeHistoryDataBase(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this.Unity = unity;
            this.repo = repo;
            SwitchHotData();
        }

        /// <summary>
        /// Reads the archive table (THistory), as TSource rows.
        /// </summary>
        public void SwitchToHistory()
        {
            repositorys = new HistoryRepositoryBase<TSource, THistory>(repo);
        }

        /// <summary>
        /// Reads the hot table (TSource).
        /// </summary>
        public void SwitchHotData()
        {
            repositorys = new RepositoryBase<TSource>(repo);
        }
    }
}
