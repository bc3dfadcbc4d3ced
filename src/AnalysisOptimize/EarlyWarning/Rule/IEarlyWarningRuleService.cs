/*
 * Maintains early warning rules with their detail lines, notices and notice templates, and
 * searches calc fields. Create methods take edit DTOs and return a string, while Edit methods
 * return nothing. Delete and Init take a rule id, but DeleteDetail and DeleteNotice take a guid,
 * so detail and notice rows are addressed by their own key rather than by the rule.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule
{
    public interface IEarlyWarningRuleService
    {
        #region 基本方法
        /// <summary>
        /// Takes only a rule id and returns nothing, so the id can reach later calls only through
        /// the implementing object.
        /// </summary>
        void Init(string ruleId);
        string Create(EarlyWarningRuleEditDTO editDTO);
        string CreateDetail(EarlyWarningRuleDetailEditDTO editDTO);
        string CreateNotice(EarlyWarningRuleNoticeEditDTO editDTO);
        string CreateNoticeTemplate(EarlyWarningNoticeTemplateEditDTO editDTO);
        void Edit(EarlyWarningRuleEditDTO editDTO);
        void EditDetail(EarlyWarningRuleDetailEditDTO editDTO);
        void EditNotice(EarlyWarningRuleNoticeEditDTO editDTO);
        void Delete(string ruleId);
        void DeleteDetail(string guid);
        void DeleteNotice(string guid);
        early_warning_rule_detail GetDetail(string guid);
        List<early_warning_rule> Search(SearchParameters search);
        List<early_warning_rule_detail> SearchDetail(SearchParameters search);
        List<early_warning_rule_notice> SearchNotice(SearchParameters search);
        List<early_warning_notice_template> SearchNoticeTemplate(SearchParameters search);
        List<early_warning_calc_field> SearchCalcField(SearchParameters search);
        #endregion

        decimal GetDetailNextLineId();
    }
}
