using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Task generation rules in three levels: rule, detail, and detail execution.
    /// </summary>
    public interface ITaskGenerationRuleService
    {
        /// <summary>
        /// 搜索任务生成规则
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_generate_rule> Search(SearchParameters searchParameters);

        /// <summary>
        /// 任务生成规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_generate_rule_detail> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 任务生成规则明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<task_generate_detail_excute> SearchDetailExe(SearchParameters searchParameters);
        

        /// <summary>
        /// 获取规则
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        task_generate_rule Get(string id);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        List<task_generate_rule_detail> GetDetails(string id);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        task_generate_rule_detail GetDetail(string guid);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        List<task_generate_detail_excute> GetRuleDetailExes(string id);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="detailGuid"></param>
        /// <returns></returns>
        List<task_generate_detail_excute> GetDetailExes(string detailGuid);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        task_generate_detail_excute GetDetailExe(string guid);

        /// <summary>
        ///  创建规则
        /// </summary>
        /// <param name="entity"></param>
        string Create(TaskGenerateRuleEditDTO entity);

        /// <summary>
        /// The members below repeat the create, edit and delete pattern at the detail and execution
        /// levels. Create members return the new key.
        /// </summary>
        void Edit(TaskGenerateRuleEditDTO entity);

        void Delete(string id);

        string CreateDetail(TaskGenerateRuleDetailEditDTO detailEntity);

        void EditDetail(TaskGenerateRuleDetailEditDTO detailEntity);

        /// <summary>
        /// 删除详情
        /// </summary>
        /// <param name="id"></param>
        void DeleteDetails(string id);

        /// <summary>
        /// 删除指定详情
        /// </summary>
        /// <param name="guid"></param>
        void DeleteDetail(string guid);

        /// <summary>
        ///  创建规则
        /// </summary>
        /// <param name="detailExeEntity"></param>
        string CreateDetailExe(TaskGenerateDetailExcuteEditDTO detailExeEntity);

        /// <summary>
        /// Edits one execution row, identified through the DTO.
        /// </summary>
        void EditDetailExe(TaskGenerateDetailExcuteEditDTO detailExeEntity);

        /// <summary>
        /// Deletes one execution row by its guid.
        /// </summary>
        void DeleteDetailExe(string guid);
    }
}
