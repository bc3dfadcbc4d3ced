using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 长条码规则操作接口
    /// </summary>
    public interface ILongBarcodeRuleService
    {
        /// <summary>
        /// Returns the service type, so the long barcode can be set in a call chain before a later
        /// call. Rules are keyed by ruleId. Details, filters and analyses are keyed by guid. Create
        /// returns nothing, while CreateDetail and CreateAnalysis return a string. RefreshFilter
        /// takes a guid together with a whole list of ConstraintSetValue filters. AnalysisAsList
        /// and Analysis take the same detailGuid and barcode, but one returns a list and the other
        /// a single object.
        /// </summary>
        ILongBarcodeRuleService SetLongBarcode(string longBarcode);

        #region 查询方法

        /// <summary>
        /// 查询长条码规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// 查询长条码规则详情
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询长条码规则详情过滤条件
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule_filter> SearchFilter(SearchParameters searchParameters);

        /// <summary>
        /// 查询长条码规则详情解析
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<long_barcode_rule_analysis> SearchAnalysis(SearchParameters searchParameters);

        /// <summary>
        /// 根据菜单ID和控件ID获取相关长条码规则细项
        /// </summary>
        /// <param name="menuId"></param>
        /// <param name="controlId"></param>
        /// <param name="filterInfo">附加的过滤信息</param>
        /// <returns></returns>
        List<LongBarcodeRuleRegisterControlByMenu> GetControlRuleDetailByMenu(string menuId, string controlId, RuleFilterInfo filterInfo);

        #endregion



        #region 重载方法
        /// <summary>
        /// 解析条码
        /// </summary>
        /// <param name="detailGuid"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        List<object> AnalysisAsList(string detailGuid, string barcode);
                
        /// <summary>
        /// 解析条码
        /// </summary>
        /// <param name="detailGuid"></param>
        /// <param name="barcode"></param>
        /// <returns></returns>
        object Analysis(string detailGuid, string barcode);
        #endregion


        #region 新增方法

        /// <summary>
        /// 新增长条码规则
        /// </summary>
        /// <param name="rule"></param>
        void Create(LongBarcodeRuleEditDTO rule);

        /// <summary>
        /// 新增长条码规则
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        string CreateDetail(LongBarcodeRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 新增长条码规则
        /// </summary>
        /// <param name="ruleDetailAnalysis"></param>
        /// <returns></returns>
        string CreateAnalysis(LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis);

        #endregion


        #region 修改方法

        /// <summary>
        /// 修改长条码规则
        /// </summary>
        /// <param name="rule"></param>
        void Edit(LongBarcodeRuleEditDTO rule);

        /// <summary>
        /// 修改长条码规则详情
        /// </summary>
        /// <param name="ruleDetail"></param>
        /// <returns></returns>
        void EditDetail(LongBarcodeRuleDetailEditDTO ruleDetail);

        /// <summary>
        /// 修改长条码规则详情解析
        /// </summary>
        /// <param name="ruleDetailAnalysis"></param>
        /// <returns></returns>
        void EditAnalysis(LongBarcodeRuleAnalysisEditDTO ruleDetailAnalysis);


        #endregion


        #region 删除方法

        /// <summary>
        /// 删除长条码规则
        /// </summary>
        /// <param name="ruleId"></param>
        void Delete(string ruleId);

        /// <summary>
        /// 删除长条码规则详情
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        /// 删除长条码过滤条件
        /// </summary>
        /// <param name="guid"></param>
        void DeleteFilter(string guid);

        /// <summary>
        /// 刷新整理条码过滤条件
        /// </summary>
        /// <param name="guid"></param>
        void RefreshFilter(string guid, List<ConstraintSetValue> filters);

        /// <summary>
        /// 删除长条码规则详情解析
        /// </summary>
        /// <param name="guid"></param>
        void DeleteAnalysis(string guid);


        #endregion

        /// <summary>
        /// Also returns the service type for chaining. It takes a QueryModel, not the
        /// SearchParameters used by the search methods.
        /// </summary>
        ILongBarcodeRuleService SetDetailQuery(QueryModel detailQuery);
    }
}
