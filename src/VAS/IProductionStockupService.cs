using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS
{
    /// <summary>
    /// 备货信息service
    /// </summary>
    public interface IProductionStockupService
    {
        /// <summary>
        /// 查询
        /// </summary>
        List<production_stockup_detail> Search(SearchParameters search);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Looks up inventory rows that can serve the stockup detail described by the query.
        /// </summary>
        List<vinventory> GetInvs(ProductionOrderStockupDetailQueryEditDTO queryModel);
#endif

        /// <summary>
        /// Sets the lot fields that must match when stockup picks inventory.
        /// </summary>
        void SetForceLotFields(List<string> forceLotFields);

        /// <summary>
        /// Lists stockup details for one order, with productionType telling which kind of work
        /// order the orderId belongs to.
        /// </summary>
        List<ProductionStockupDetailQueryDTO> SearchProductionStockupDetails(string orderId, ProductionType productionType,
            SearchParameters searchParameters, GoSkipSetting skipSetting);
    }
}
