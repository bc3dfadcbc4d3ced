using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// There are three levels: rule, rule detail, and detail execute row. Rules are keyed by id,
    /// details and execute rows by guid.
    /// </summary>
    public interface ITaskGenerationRuleService
    {
        /// <summary>
        /// 获取列表实体列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_generate_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// 获取列表实体列表 - 任务生成规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_generate_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 获取列表实体列表 - 任务生成规则执行表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_generate_detail_excute> SearchDetailExe(SearchParameters searchParameters);
        /// <summary>
        /// 获取任务生成规则
        /// </summary>
        /// <param name="id">任务生成规则Id</param>
        /// <returns></returns>
        task_generate_rule Get(string id);
        /// <summary>
        /// 获取全部任务生成规则明细
        /// </summary>
        /// <param name="id">任务生成规则Id</param>
        /// <returns></returns>
        List<task_generate_rule_detail> GetDetails(string id);
        /// <summary>
        /// 获取任务生成规则明细
        /// </summary>
        /// <param name="guid">规则明细Id</param>
        /// <returns></returns>
        task_generate_rule_detail GetDetail(string guid);

        /// <summary>
        /// Returns execute rows by rule id, across all of the rule's details.
        /// </summary>
        List<task_generate_detail_excute> GetRuleDetailExes(string id);
        /// <summary>
        /// Returns execute rows of one detail, by that detail's guid.
        /// </summary>
        List<task_generate_detail_excute> GetDetailExes(string detailGuid);
        task_generate_detail_excute GetDetailExe(string guid);
        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="entity"></param>
        /// <returns>任务生成规则Id</returns>
        string Create(TaskGenerateRuleEditDTO entity);
        /// <summary>
        /// Returns nothing, unlike Create, which returns the rule id.
        /// </summary>
        void Edit(TaskGenerateRuleEditDTO entity);
        /// <summary>
        /// Takes the rule id.
        /// </summary>
        void Delete(string id);


        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="detailEntity"></param>
        /// <returns>任务生成规则明细Id</returns>
        string CreateDetail(TaskGenerateRuleDetailEditDTO detailEntity);
        /// <summary>
        /// Returns nothing, unlike CreateDetail, which returns the detail id.
        /// </summary>
        void EditDetail(TaskGenerateRuleDetailEditDTO detailEntity);

        /// <summary>
        /// Takes a rule id, unlike DeleteDetail, which takes a single detail guid.
        /// </summary>
        void DeleteDetails(string id);
        void DeleteDetail(string guid);


        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="detailExeEntity"></param>
        /// <returns></returns>
        string CreateDetailExe(TaskGenerateDetailExcuteEditDTO detailExeEntity);

        void EditDetailExe(TaskGenerateDetailExcuteEditDTO detailExeEntity);

        /// <summary>
        /// Takes the guid of one execute row.
        /// </summary>
        void DeleteDetailExe(string guid);
    }
}
