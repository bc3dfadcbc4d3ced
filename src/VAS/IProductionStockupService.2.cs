/*
 * Query side of production stockup: searches stockup detail rows, lists inventory for a stockup
 * query, and returns detail views for one order of a given production type.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Group;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS
{
    public interface IProductionStockupService
    {

        List<production_stockup_detail> Search(SearchParameters search);

        List<vinventory> GetInvs(ProductionOrderStockupDetailQueryEditDTO queryModel);

        void SetForceLotFields(List<string> forceLotFields);

        /// <summary>
        /// Takes a skip setting alongside the search parameters for the single order.
        /// </summary>
        List<ProductionStockupDetailQueryDTO> SearchProductionStockupDetails(string orderId, ProductionType productionType, SearchParameters searchParameters, GoSkipSetting skipSetting);
    }
}
