using AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// CRUD contract for sorter rules and their detail rows.
    /// </summary>
    public interface ISorterRuleService
    {
        /// <summary>
        /// Dynamic search over sorter rules; unlike detail lookup, a single rule is fetched by id
        /// in GetEditByID.
        /// </summary>
        List<sorter_rule> Seach(SearchParameters searchParameters);

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        sorter_rule Create(SorterRuleEditDTO editDto);

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        sorter_rule Update(SorterRuleEditDTO editDto);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        sorter_rule GetEditByID(string id);

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        bool Delete(List<string> ids);

        /// <summary>
        /// Detail rows are fetched through the whole DTO rather than by id, and deleted by passing
        /// a list of DTOs.
        /// </summary>
        List<sorter_rule_detail> SeachDetails(SearchParameters searchParameters);
        /// <summary>
        /// 创建明细
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        sorter_rule_detail CreateDetail(SorterRuleDetailEditDTO editDto);

        /// <summary>
        /// 修改明细
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        sorter_rule_detail UpdateDetail(SorterRuleDetailEditDTO editDto);

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="editDto"></param>
        /// <returns></returns>
        sorter_rule_detail GetEditDetailByID(SorterRuleDetailEditDTO editDto);

        /// <summary>
        /// 删除详情表
        /// </summary>
        /// <param name="deleteList"></param>
        /// <returns></returns>
        bool DetailDelete(List<SorterRuleDetailEditDTO> deleteList);
    }
}
