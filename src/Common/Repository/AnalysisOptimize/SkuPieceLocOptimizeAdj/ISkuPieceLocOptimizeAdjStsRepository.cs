namespace SCM.WMS7.Service.Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>The repository of sku_piece_loc_optimize_adj_sts (implemented over RepositoryBaseExtend).</summary>
    public interface ISkuPieceLocOptimizeAdjStsRepository : IRepository<sku_piece_loc_optimize_adj_sts>
    {
    }
}
