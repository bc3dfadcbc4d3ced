using SCM.WMS7.Service.Inv;
using static SCM.WMS7.Service.Inv.ABCAnalysisService;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// ABC分析服务
    /// </summary>
    public interface IABCAnalysisService
    {
        /// <summary>
        /// 是否全部执行完成
        /// </summary>
        bool IsComplate { get; set; }
        /// <summary>
        /// 设置执行参数
        /// </summary>
        void SetOptions(ABCExecuteAnalysisOptions options);
        /// <summary>
        /// 设置外部传入执行处理数据
        /// </summary>
        /// <param name="processData"></param>
        void SetProcessData(abc_analysis processData);
        /// <summary>
        /// 创建(仅生成主表数据)
        /// </summary>
        /// <returns>执行流水ID</returns>
        string Create(ABCExecuteAnalysisEditDTO request, QueryModel filter);

        /// <summary>
        /// 查询ABC分析主表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<abc_analysis> Search(SearchParameters searchParameters);
        /// <summary>
        /// 查询ABC分析数据详情
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="isOnlyDiff">是否只查询库位属性不一致的数据</param>
        /// <returns></returns>
        List<v_abc_analysis_detail> SearchVDetails(SearchParameters searchParameters, bool isOnlyDiff = false);
        /// <summary>
        /// ABC商品与系统库位分析详情查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="isOnlyDiff">是否只查询库位属性不一致的数据</param>
        /// <returns></returns>
        List<v_abc_analysis_detail_list> SearchVDetailLists(SearchParameters searchParameters, bool isOnlyDiff = false);

        /// <summary>
        /// 查询商品对应库位属性不一致的明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_abc_inv_loc_diff_detail> SearchInvLocDiffDetail(SearchParameters searchParameters);
        /// <summary>
        /// 开始执行ABC分析(仅明细表分析)
        /// </summary>
        /// <param name="id"></param>
        void Processing(string id);

        /// <summary>
        /// 重新执行完成的分析结果
        /// </summary>
        /// <param name="id"></param>
        void ReOpen(string id);
        /// <summary>
        /// 结束
        /// </summary>
        /// <param name="id"></param>
        void Complete(string id);
        /// <summary>
        /// 删除全部
        /// </summary>
        void Delete();

        /// <summary>
        /// 删除全部分析结果明细
        /// </summary>
        void DeleteDetails();

        /// <summary>
        /// 全部ABC分析
        /// </summary>
        void Analysis(string id = null);
        /// <summary>
        /// 执行ABC分析结果
        /// </summary>
        /// <param name="id"></param>
        void ExecuteAnalysisResult(string id);

        /// <summary>
        /// 删除ABC分析结果明细
        /// </summary>
        /// <param name="id"></param>

        void DeleteDetails(string id);
    }
}
