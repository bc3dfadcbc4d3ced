using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// A packing-material rule owns its detail lines, keyed by rule id and integer line id, and
    /// also owns order filters and SKU filters keyed by guid; Create and CreateDetail return the
    /// new key.
    /// </summary>
    public interface ISkuContainerRuleService
    {
        /// <summary>
        /// SkuContainerRule新增
        /// </summary>
        /// <param name="editModel"></param>
        string Create(SkuContainerRuleEditDTO editModel);
        /// <summary>
        /// 删除SkuContainerRule
        /// </summary>
        /// <param name="ids"></param>
        List<SyncResult> Delete(List<string> ids);
        /// <summary>
        /// 编辑SkuContainerRule
        /// </summary>
        /// <param name="editModel"></param>
        void Edit(SkuContainerRuleEditDTO editModel);
        /// <summary>
        /// 获取SkuContainerRule列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<sku_container_rule> Search(SearchParameters searchParameters);
        /// <summary>
        /// 通过Id获取规则
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        sku_container_rule GetRuleById(string id);
        /// <summary>
        /// 新增SkuContainerRuleDetail
        /// </summary>
        /// <param name="editStrategyModel"></param>
        string CreateDetail(SkuContainerRuleDetailEditDTO editStrategyModel);
        /// <summary>
        /// 删除SkuContainerRuleDetail
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineIds"></param>
        void DeleteDetail(string id, List<int> lineIds);
        /// <summary>
        /// 编辑SkuContainerRuleDetail
        /// </summary>
        /// <param name="editStrategyModel"></param>
        void EditDetail(SkuContainerRuleDetailEditDTO editStrategyModel);
        /// <summary>
        /// 获取SkuContainerRuleDetail列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<sku_container_rule_detail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 通过Id获取单据详情
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        sku_container_rule_detail GetDetailById(string id, int lineId);
        /// <summary>
        /// 获取SkuContainerRuleOrderFilter列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<sku_container_rule_order_filter> SearchOrderFilter(SearchParameters searchParameters);
        /// <summary>
        /// 新增SkuContainerRuleSkuFilter
        /// </summary>
        /// <param name="skuFilterList"></param>
        List<SyncResult> CreateSkuFilter(List<SkuContainerRuleSkuFilterEditDTO> skuFilterList);
        /// <summary>
        /// 删除SkuContainerRuleSkuFilter
        /// </summary>
        /// <param name="guids"></param>
        void DeleteSkuFilter(List<string> guids);
        /// <summary>
        /// 获取vscr_sku_filter_list列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<vscr_sku_filter_list> SearchSkuFilter(SearchParameters searchParameters);

        /// <summary>
        /// 设置包材规则
        /// </summary>
        /// <param name="id"></param>
        void SetSkuContainerRule(string id);
        /// <summary>
        /// 设置包材规则
        /// </summary>
        /// <param name="skuContainerRule"></param>
        void SetSkuContainerRule(sku_container_rule skuContainerRule);
        /// <summary>
        /// 设置包材规则详情
        /// </summary>
        /// <param name="ruleId"></param>
        /// <param name="lineId"></param>
        void SetSkuContainerRuleDetail(string ruleId, int lineId);
        /// <summary>
        /// 设置包材规则详情
        /// </summary>
        /// <param name="groupSupportStrategy"></param>
        void SetSkuContainerRuleDetail(sku_container_rule_detail groupSupportStrategy);

    }
}
