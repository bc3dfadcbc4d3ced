/*
 * Repository for replenishment_setting_adj rows. It adds no members of its own, and every
 * operation comes from RepositoryBaseExtend.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Common.Method;
using SCM.WMS7.DTO.Utils;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository.Imp;
using SCM.WMS7.DTO.Enum;
using Quantum.Common;
using SCM.WMS7.Service.Common.Analysis.Optimize;

namespace SCM.WMS7.Service.Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>
    /// 补货参数调整表 仓储
    /// </summary>
    public class ReplenishmentSettingAdjRepository : RepositoryBaseExtend<replenishment_setting_adj>, IReplenishmentSettingAdjRepository
    {
        /// <summary>
        /// Passes the fill service, the CRUD repository and the unit of work to the base
        /// constructor unchanged.
        /// </summary>
        public ReplenishmentSettingAdjRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
            : base(fillService, repo, unitOfWork)
        { }
    }
}
