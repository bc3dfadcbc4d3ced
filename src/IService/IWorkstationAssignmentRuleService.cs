using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for workstation assignment rules, their detail lines and each detail's sort fields.
    /// </summary>
    public interface IWorkstationAssignmentRuleService
    {
        /// <summary>
        /// 最大行ID
        /// </summary>
        decimal MaxLineId { get; }
        /// <summary>
        /// 查询工作站分配规则列表
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns></returns>
        List<workstation_assignment_rule> Search(SearchParameters searchParameters);
        /// <summary>
        /// 查询工作站分配规则细节列表
        /// </summary>
        /// <param name="searchParameters">参数</param>
        /// <returns></returns>
        List<workstation_assignment_rule_detail> SearchDetail(SearchParameters searchParameters);
        /// <summary>
        /// 查询工作站分配规则
        /// </summary>
        /// <param name="id">任务调度规则中文名</param>
        /// <returns></returns>
        workstation_assignment_rule Get(string id);
        /// <summary>
        /// 查询工作站分配规则细节列表
        /// </summary>
        /// <param name="id">任务调度规则中文名</param>
        /// <returns></returns>
        List<workstation_assignment_rule_detail> GetDetails(string id);
        /// <summary>
        /// 查询工作站分配细节
        /// </summary>
        /// <param name="id">调度规则中文名</param>
        /// <param name="lineId">行号</param>
        /// <returns></returns>
        workstation_assignment_rule_detail GetDetail(string id, decimal lineId);
        /// <summary>
        /// 创建工作站分配规则
        /// </summary>
        /// <param name="entity">编辑</param>
        void Create(WorkstationAssignmentRuleEditDTO entity);
        /// <summary>
        /// 编辑工作站分配规则
        /// </summary>
        /// <param name="entity">编辑</param>
        void Edit(WorkstationAssignmentRuleEditDTO entity);
        /// <summary>
        /// 删除工作站分配规则
        /// </summary>
        /// <param name="id">任务调度规则中文名</param>
        void Delete(string id);
        /// <summary>
        /// 创建工作站分配规则细节
        /// </summary>
        /// <param name="detailEntity">详情编辑</param>
        decimal CreateDetail(WorkstationAssignmentRuleDetailEditDTO detailEntity);
        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="detailEntity">详情编辑</param>
        void EditDetail(WorkstationAssignmentRuleDetailEditDTO detailEntity);
        /// <summary>
        /// 删除所有细节
        /// </summary>
        /// <param name="id">任务调度规则中文名</param>
        void DeleteDetails(string id);
        /// <summary>
        /// 删除工作站分配细节
        /// </summary>
        /// <param name="id">任务调度规则中文名</param>
        /// <param name="lineId">行号</param>
        void DeleteDetail(string id, decimal lineId);
        /// <summary>
        /// 获取明细排序字段
        /// </summary>
        /// <returns></returns>
        List<WorkstationAssignmentRuleSortEditDTO> GenerateDetailSort(WorkstationAssignmentRuleDetailEditDTO data);
        /// <summary>
        /// 创建工作站分配排序
        /// </summary>
        /// <param name="data">工作站分配排序编辑</param>
        void CreateDetailSort(WorkstationAssignmentRuleSortEditDTO data);
        /// <summary>
        /// 删除工作站分配排序
        /// </summary>
        /// <param name="guId"></param>
        void DeleteSort(string guId);
        /// <summary>
        /// 获取工作站分配规则细节排序
        /// </summary>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        List<workstation_assignment_rule_sort> GetDetailSort(string id, decimal lineId);
        /// <summary>
        /// 转化细节对应字段
        /// </summary>
        /// <param name="taskSchedulerRuleId"></param>
        /// <param name="lineId"></param>
        /// <returns></returns>
        WorkstationAssignmentRuleDetailEditDTO DetailSortConvertField(string taskSchedulerRuleId, decimal lineId);
        /// <summary>
        /// 明细排序服务初始化
        /// </summary>
        /// <param name="ruleId">工作站分配详细规则id</param>
        void Init(string ruleId);
    }
}
