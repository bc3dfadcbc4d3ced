namespace SCM.WMS7.Service.Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>The repository of sku_piece_loc_optimize_adj_det (implemented over RepositoryBaseExtend).</summary>
    public interface ISkuPieceLocOptimizeAdjDetailRepository : IRepository<sku_piece_loc_optimize_adj_det>
    {
    }
}
