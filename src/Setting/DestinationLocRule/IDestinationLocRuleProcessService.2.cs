/*
 * Declares upkeep of destination location rules on three levels: the rule, its details keyed by
 * guid, and sort entries keyed by rule id plus a decimal line id. Search methods take generic
 * search parameters. Get methods load one rule, one detail, all details of a rule, or the sorts of
 * one detail line.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Setting.DestinationLocRule
{
    /// <summary>
    /// 目的地规则处理服务
    /// </summary>
    public interface IDestinationLocRuleProcessService
    {
        /// <summary>
        /// Exposed as a decimal to match the lineId parameters of the sort methods.
        /// </summary>
        decimal MaxLineId { get; }

        /// <summary>
        /// 初始化
        /// </summary>
        void Init(string ruleId);

        //获取
        List<destination_loc_rule> Search(SearchParameters searchParameters);

        List<destination_loc_rule_detail> SearchDetails(SearchParameters searchParameters);

        List<destination_loc_rule_sort> SearchDetailSorts(SearchParameters searchParameters);

        destination_loc_rule Get(string ruleId);

        /// <summary>
        /// Looks up a detail by guid alone, while sorts need both the rule id and a line id.
        /// </summary>
        destination_loc_rule_detail GetDetail(string guid);

        //完整的明细
        List<destination_loc_rule_detail> GetDetails(string ruleId);

        //完整的明细排序
        List<destination_loc_rule_sort> GetDetailSorts(string ruleId, decimal lineId);

        //新增
        string Create(DestinationLocRuleEditDTO entity);

        //编辑
        void Edit(DestinationLocRuleEditDTO entity);

        //删除
        void Delete(string ruleId);

        //明细新增
        string CreateDetail(DestinationLocRuleDetailEditDTO detailEntity);

        //明细编辑
        void EditDetail(DestinationLocRuleDetailEditDTO detailEntity);

        //明细删除
        void DeleteDetail(string ruleId, string guid);

        //明细排序新增
        void CreateDetailSort(string ruleId, decimal lineId, List<DestinationLocRuleSortEditDTO> detailSortEntitys);

        //明细排序删除
        void DeleteDetailSort(string ruleId, decimal lineId);


        //修改规则明细启用标记
        void UpdateRuleDetailEnableTag(string guid, string isActive);
    }
}
