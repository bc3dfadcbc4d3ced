namespace SCM.WMS7.Service.Common.Repository.AnalysisOptimize.SkuPieceLocOptimizeAdj
{
    /// <summary>The repository of replenishment_setting_adj (implemented over RepositoryBaseExtend).</summary>
    public interface IReplenishmentSettingAdjRepository : IRepository<replenishment_setting_adj>
    {
    }
}
