using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Rule
{
    /// <summary>
    /// 预警规则服务
    /// </summary>
    public interface IEarlyWarningRuleService
    {
        /// <summary>
        /// 预警规则初始化
        /// </summary>
        /// <param name="ruleId"></param>
        void Init(string ruleId);

        /// <summary>
        /// 创建预警规则
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        string Create(EarlyWarningRuleEditDTO editDTO);

        /// <summary>
        /// 创建预警规则明细
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        string CreateDetail(EarlyWarningRuleDetailEditDTO editDTO);
        
        /// <summary>
        /// 创建预警规则通知
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        string CreateNotice(EarlyWarningRuleNoticeEditDTO editDTO);
        
        /// <summary>
        /// 创建预警规则通知模板
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        string CreateNoticeTemplate(EarlyWarningNoticeTemplateEditDTO editDTO);

        /// <summary>
        /// 编辑预警规则
        /// </summary>
        /// <param name="editDTO"></param>
        void Edit(EarlyWarningRuleEditDTO editDTO);

        /// <summary>
        /// 编辑预警规则明细
        /// </summary>
        /// <param name="editDTO"></param>
        void EditDetail(EarlyWarningRuleDetailEditDTO editDTO);

        /// <summary>
        /// 编辑预警规则通知
        /// </summary>
        /// <param name="editDTO"></param>
        void EditNotice(EarlyWarningRuleNoticeEditDTO editDTO);

        /// <summary>
        /// 删除预警规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);

        /// <summary>
        /// 删除预警规则明细
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 删除预警通知
        /// </summary>
        /// <param name="guid"></param>
        void DeleteNotice(string guid);
        
        /// <summary>
        /// 获取明细
        /// </summary>
        /// <param name="guid"></param>
        early_warning_rule_detail GetDetail(string guid);
        
        /// <summary>
        /// 查询列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<early_warning_rule> Search(SearchParameters search);

        /// <summary>
        /// 查询规则明细列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<early_warning_rule_detail> SearchDetail(SearchParameters search);

        /// <summary>
        /// 查询规则通知列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<early_warning_rule_notice> SearchNotice(SearchParameters search);

        /// <summary>
        /// 查询规则通知模板列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<early_warning_notice_template> SearchNoticeTemplate(SearchParameters search);

        /// <summary>
        /// 查询计算字段列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<early_warning_calc_field> SearchCalcField(SearchParameters search);

        /// <summary>
        /// 获取新增的规则明细明细最大行号
        /// </summary>
        decimal GetDetailNextLineId();
    }
}
