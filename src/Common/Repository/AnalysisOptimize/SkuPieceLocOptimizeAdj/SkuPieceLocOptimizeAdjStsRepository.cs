/*
 * Repository for sku_piece_loc_optimize_adj_sts rows. It adds no members of its own, and every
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
    /// 供应链动销优化调整期间统计结果 仓储
    /// </summary>
    public class SkuPieceLocOptimizeAdjStsRepository : RepositoryBaseExtend<sku_piece_loc_optimize_adj_sts>, ISkuPieceLocOptimizeAdjStsRepository
    {
        /// <summary>
        /// Passes the fill service, the CRUD repository and the unit of work to the base
        /// constructor unchanged.
        /// </summary>
        public SkuPieceLocOptimizeAdjStsRepository(BaseService fillService, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWork)
            : base(fillService, repo, unitOfWork)
        { }
    }
}
