/*
 * Declares the full-container rule service contract. It covers creating, editing, deleting and
 * searching rules and their detail lines, searching order filters, and creating, deleting and
 * searching SKU filters. It also lets callers set a current rule or rule detail. Rules are
 * addressed by a string id, and detail lines by the rule id together with an integer line id.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface ISkuContainerRuleService
    {
        /// <summary>
        /// 创建一个满箱规则
        /// </summary>
        /// <param name="editModel"></param>
        /// <returns>返回新建数据guid</returns>
        string Create(SkuContainerRuleEditDTO editModel);

        /// <summary>
        /// 批量删除满箱规则
        /// </summary>
        /// <param name="ids"></param>
        List<SyncResult> Delete(List<string> ids);

        /// <summary>
        /// 编辑一个满箱规则
        /// </summary>
        /// <param name="editModel"></param>
        void Edit(SkuContainerRuleEditDTO editModel);


        /// <summary>
        /// Returns model entities, not DTOs.
        /// </summary>
        List<sku_container_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// Looks up a single rule by its string id.
        /// </summary>
        sku_container_rule GetRuleById(string id);

        #region 满箱规则详情

        /// <summary>
        /// 创建一个满箱规则详情
        /// </summary>
        /// <param name="editStrategyModel"></param>
        /// <returns>返回新建数据guid</returns>
        string CreateDetail(SkuContainerRuleDetailEditDTO editStrategyModel);

        /// <summary>
        /// 批量删除满箱规则详情
        /// </summary>
        /// <param name="lineIds"></param>
        void DeleteDetail(string id, List<int> lineIds);

        /// <summary>
        /// 编辑一个满箱规则详情
        /// </summary>
        /// <param name="editStrategyModel"></param>
        void EditDetail(SkuContainerRuleDetailEditDTO editStrategyModel);

        List<sku_container_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// A detail is identified by the rule id together with its integer line id, the same key
        /// pair that DeleteDetail takes.
        /// </summary>
        sku_container_rule_detail GetDetailById(string id, int lineId);

        #endregion

        #region 订单满箱规则

        /// <summary>
        /// 搜索出库单的满箱规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<sku_container_rule_order_filter> SearchOrderFilter(SearchParameters searchParameters);

        #endregion

        #region Sku满箱规则

        /// <summary>
        /// 创建一条Sku满箱规则
        /// </summary>
        /// <param name="skuFilterList">商品满箱规则编辑Dto</param>
        /// <returns>创建结果</returns>
        List<SyncResult> CreateSkuFilter(List<SkuContainerRuleSkuFilterEditDTO> skuFilterList);

        /// <summary>
        /// 删除Sku满箱规则
        /// </summary>
        /// <param name="guids"></param>
        void DeleteSkuFilter(List<string> guids);

        /// <summary>
        /// 搜索Sku满箱规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<vscr_sku_filter_list> SearchSkuFilter(SearchParameters searchParameters);

        #endregion

        #region 占用优化

        /// <summary>
        /// SetSkuContainerRule accepts either the rule id or an already loaded entity.
        /// </summary>
        void SetSkuContainerRule(string id);

        void SetSkuContainerRule(sku_container_rule skuContainerRule);

        /// <summary>
        /// Same pattern for details: either a rule id with a line id, or the detail entity itself.
        /// </summary>
        void SetSkuContainerRuleDetail(string ruleId, int lineId);

        void SetSkuContainerRuleDetail(sku_container_rule_detail groupSupportStrategy);

        #endregion
    }
}
