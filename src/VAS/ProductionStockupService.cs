/*
 * Serves production stockup detail queries. Search returns a page of raw detail rows.
 * SearchProductionStockupDetails filters detail rows by the query model and maps them to DTOs,
 * then hands FillCompletedItem a callback that builds one fill setting per DTO and passes the
 * settings to the plan and finish quantity fillers. Each setting carries a lot where-clause built
 * from the SKU and lot info, leaving out the force-match lot fields. Skip paging is applied to the
 * DTO list last. The force-match fields come from SetForceLotFields, so that method has to be
 * called before searching.
 */
namespace SCM.WMS7.Service.VAS
{
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.Framework;
    using SCM.WMS7.DTO.Api;
    using static SCM.WMS7.DTO.AutoMapper;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Query;
    using SCM.WMS7.Model.Models;
    using SCM.WMS7.Service.Common;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 备货单相关业务
    /// </summary>
    public class ProductionStockupService : IProductionStockupService
    {
        private IWmsWorkContext unity;

        private CrudRepositoryBase repo;

        /// <summary>
        /// Set only by SetForceLotFields and read inside the SearchProductionStockupDetails
        /// callback.
        /// </summary>
        private List<string> forceLotFields;

        public ProductionStockupService(CrudRepositoryBase repo, IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = repo;
        }

        public List<production_stockup_detail> Search(SearchParameters search)
        {
            return repo.GetByPage<production_stockup_detail>(search).ToList();
        }

        /// <summary>
        /// 设置强制匹配批次属性
        /// 如果要在类初始化设置，则需要依赖的其它服务在依赖当前服务前被初始化完成
        /// </summary>
        /// <param name="forceLotFields"></param>
        public void SetForceLotFields(List<string> forceLotFields)
        {
            this.forceLotFields = forceLotFields;
        }

        /// <summary>
        /// Fills each row's plan quantity from the stock its lot query selects; which quantity is the plan quantity and
        /// how the query is run is shown nowhere in the tree.
        /// </summary>
        private void FillPlanQty(List<FillProductionStockupSetting> fillDatas)
        {
            throw new System.NotSupportedException("ProductionStockupService.FillPlanQty is not in this tree.");
        }

        /// <summary>
        /// Fills each row's finished quantity; where the finished quantity comes from is shown nowhere in the tree.
        /// </summary>
        private void FillFinishQty(List<FillProductionStockupSetting> fillDatas)
        {
            throw new System.NotSupportedException("ProductionStockupService.FillFinishQty is not in this tree.");
        }

        public List<ProductionStockupDetailQueryDTO> SearchProductionStockupDetails(string orderId, ProductionType productionType,
            Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters, GoSkipSetting skipSetting)
        {
            // Every row matching QueryModel is loaded at once; paging happens later on the mapped
            // list.
            var datas = this.repo.GetQueryableByQuery<production_stockup_detail>().Where(searchParameters.QueryModel).ToList();

            // With no rows, an empty list is returned without going through FillCompletedItem or
            // the paging processor.
            if (datas.IsEmpty())
            {
                return new List<ProductionStockupDetailQueryDTO>();
            }

            var result = WmsAutoMapper.Mapper.Map(datas, new List<ProductionStockupDetailQueryDTO>());

            result.FillCompletedItem(skipSetting, () =>
            {
                // Rule ids are collected from all mapped rows, each once.
                List<string> stockup_rule_ids = result.Select(n => n.STOCKUP_RULE_ID).Distinct().ToList();

                var detailConditionList = this.repo.GetQueryableByQuery<stockup_rule_detail>(n => stockup_rule_ids.Contains(n.STOCKUP_RULE_ID))
                .Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToList();

                List<FillProductionStockupSetting> fillDatas = new List<FillProductionStockupSetting>();

                foreach (var productionStockupDetailDto in result)
                {
                    // Resolved for each row with the same forceLotFields, so every row excludes
                    // the same lot fields.
                    int[] lotInfoExceptField = ConRegister.Resolve<IConditionService>().GetForceMatchLotFields(this.forceLotFields);
                    var str = LotUtils.GenerateWhere(productionStockupDetailDto.SKU_ID, productionStockupDetailDto.LOT_INFO, lotInfoExceptField);

                    // IsBim is true only for rows whose production type code is Manufacture, while
                    // ProductionType is the caller's argument for every row.
                    fillDatas.Add(new FillProductionStockupSetting
                    {
                        OrderId = productionStockupDetailDto.PRODUCTION_STOCKUP_ID,
                        ProductionType = productionType,
                        IsBim = productionStockupDetailDto.PRODUCTION_TYPE_SC == ProductionTypeSC.Manufacture,
                        ProductionStockupDetailDto = productionStockupDetailDto,
                        Query = str
                    });
                }

                this.FillPlanQty(fillDatas);

                this.FillFinishQty(fillDatas);

                return result;
            });

            ListGoSkipProcessor<ProductionStockupDetailQueryDTO> processor = new ListGoSkipProcessor<ProductionStockupDetailQueryDTO>();

            // Paging is applied to the in-memory list according to skipSetting.
            return processor.CalcSkipDatas(result, skipSetting);
        }
    }
}
