using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Long barcode rule contract. Rule, detail, filter and analysis are nested levels. Set the
    /// barcode and detail query first, because both setters return the service for chaining.
    /// </summary>
    public interface ILongBarcodeRuleService
    {
        /// <summary>
        /// 设置长条码编码
        /// </summary>
        /// <param name="longBarcode">长条码编码</param>
        /// <returns></returns>
        ILongBarcodeRuleService SetLongBarcode(string longBarcode);

        /// <summary>
        /// 查询长条码规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// 查询长条码规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询长条码规则过滤器
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule_filter> SearchFilter(SearchParameters searchParameters);

        /// <summary>
        /// 查询长条码规则分析
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule_analysis> SearchAnalysis(SearchParameters searchParameters);

        /// <summary>
        /// 通过作业菜单和字段查询对应的长条码规则
        /// </summary>
        /// <param name="menuId"></param>
        /// <param name="controlId"></param>
        /// <param name="filterInfo"></param>
        /// <returns></returns>
        List<LongBarcodeRuleRegisterControlByMenu> GetControlRuleDetailByMenu(string menuId, string controlId, RuleFilterInfo filterInfo);

        /// <summary>
        /// 解析条码返回解析出来的值（忽略一个条码有多个的情况）
        /// </summary>
        /// <param name="detailGuid"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        List<dynamic> AnalysisAsList(string detailGuid, string barcode);

        /// <summary>
        /// 解析条码
        /// </summary>
        /// <param name="detailGuid">明细guid</param>
        /// <param name="barcode">条形码</param>
        /// <returns></returns>
        dynamic Analysis(string detailGuid, string barcode);

        /// <summary>
        /// 创建长条码规则
        /// </summary>
        /// <param name="rule"></param>
        void Create(LongBarcodeRuleEditDTO rule);

        /// <summary>
        /// 修改长条码规则
        /// </summary>
        /// <param name="rule"></param>
        void Edit(LongBarcodeRuleEditDTO rule);

        /// <summary>
        /// 删除长条码规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);

        /// <summary>
        /// 创建长条码规则明细
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        string CreateDetail(LongBarcodeRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 修改长条码规则明细
        /// </summary>
        /// <param name="ruleDetail"></param>
        void EditDetail(LongBarcodeRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 删除长条码规则明细
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 删除过滤规则（还有与length规则关联的内容）
        /// </summary>
        /// <param name="guid"></param>
        void DeleteFilter(string guid);

        /// <summary>
        /// 刷新过滤器（删除与主界面规则相关的长度内容，重新新增）
        /// </summary>
        /// <param name="guid"></param>
        /// <param name="filters"></param>
        void RefreshFilter(string guid, List<ConstraintSetValue> filters);

        /// <summary>
        /// 创建长条码解析规则
        /// </summary>
        /// <param name="ruleDetailAnalysis"></param>
        /// <returns></returns>
        string CreateAnalysis(LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis);

        /// <summary>
        /// 修改长条码解析规则
        /// </summary>
        /// <param name="ruleDetailAnalysis"></param>
        void EditAnalysis(LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis);

        /// <summary>
        /// 删除长条码解析规则
        /// </summary>
        /// <param name="guid"></param>
        void DeleteAnalysis(string guid);

        /// <summary>
        /// Sets the query used to choose detail lines, then returns the service for chaining.
        /// </summary>
        ILongBarcodeRuleService SetDetailQuery(QueryModel detailQuery);
    }
}
