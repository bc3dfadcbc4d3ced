using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 分拨规则服务接口
    /// </summary>
    public interface IDistributeRuleService
    {

        /// <summary>
        /// 根据iD删除分拨规则实体
        /// </summary>
        /// <param name="DistributeRuleIDs">分拨规则ID</param>
        /// <returns></returns>
        string DeleteDistributeRuleById(List<string> DistributeRuleIDs);

        /// <summary>
        /// 根据iD获取分拨规则修改DTO实体
        /// </summary>
        /// <param name="DistributeRuleId"></param>
        /// <returns></returns>
        DistributeRuleEditDTO GetDistributeRuleEditDTOById(string DistributeRuleId);

        /// <summary>
        /// 根据id获取对应的规则详情DTO实体
        /// </summary>
        /// <param name="distributeRuleId"></param>
        /// <returns></returns>
        DistributeRuleDetailEditDTO GetDistributeRuleDetailEditDTOById(string distributeRuleId);

        /// <summary>
        /// 根据Id获取分拨规则关系DTO
        /// </summary>
        /// <param name="distributeRuleId"></param>
        /// <returns></returns>
        List<DistributeRuleRelationEditDTO> GetDistributeRuleRelationEditDTOList(string distributeRuleId);

        /// <summary>
        /// 查询分拨规则
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<DistributeRuleQueryDTO> GetDistributeRuleQueryDTOByParam(SearchParameters seachParameters);

        /// <summary>
        /// 保存分拨规则
        /// </summary>
        /// <param name="DistributeRuleDto"></param>
        /// <returns></returns>
        bool AddDistributeRule(DistributeRuleEditDTO DistributeRuleDto);

        /// <summary>
        /// 修改分拨规则
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        bool UpdateDistributeRule(DistributeRuleEditDTO rule);

        /// <summary>
        /// 
        /// app端查询分拨规则使用的方法，分拨规则数据无法获取te_store_visit数据50级
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<distribute_rule> Search(SearchParameters searchParameters);
    }
}
