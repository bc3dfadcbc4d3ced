/*
 * Declares maintenance of batch edit rules, their detail lines, filters and editable fields.
 * Searches take SearchParameters, lookups return edit DTOs, and saves and deletes return a bool.
 * GetListCondition turns a filter list, a batch model and an id string into a list of condition
 * strings.
 */
using AutoMapper;
using Quantum.Framework.Core.StandardLib.Attributes;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IBatchEditRuleService
    {
        bool DeleteBatchEditRuleById(string ruleid);

        /// <summary>
        /// A detail line is identified by its rule id together with a decimal line id.
        /// </summary>
        bool DeleteBatchEditRuleDetail(string ruleid,decimal ruleLineId);

        BatchEditRuleEditDTO GetBatchEditRuleEditDTOById(string ruleid);

        BatchEditRuleDetailEditDTO GetBatchEditRuleDetailEditDTOById(BatchEditRuleDetailQueryDTO query);

        List<BatchEditRuleQueryDTO> GetBatchEditRuleQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);

        List<BatchEditFieldQueryDTO> GetBatchEditFieldQueryDTOByParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);

        /// <summary>
        /// displayReferenceText is optional and defaults to true.
        /// </summary>
        List<BatchEditRuleDetailQueryDTO> GetBatchEditRuleDetailQueryDTOParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters args, bool displayReferenceText = true);

        List<BatchEditRuleFilterQueryDTO> GetBatchEditRuleFilterQueryDTOParam(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters args);

        bool SaveBatchEditRule(BatchEditRuleEditDTO BatchEditRuleDto);

        bool SaveBatchEditRuleDetail(BatchEditRuleDetailEditDTO DetailDto);

        /// <summary>
        /// 获取条件Sql
        /// </summary>
        /// <param name="filterList"></param>
        /// <param name="batchModel"></param>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<string> GetListCondition(List<BatchEditRuleFilterQueryDTO> filterList, BatchEditModelEditDTO batchModel, string ids);

        /// <summary>
        /// Returns batch_edit_field entities rather than the DTOs that
        /// GetBatchEditFieldQueryDTOByParam returns for the same parameter type.
        /// </summary>
        List<batch_edit_field> SearchBatchEditFields(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters seachParameters);
    }
}
