/*
 * Declares the tally rule contract: create, read, update and delete for rule headers and details
 * through query and edit DTOs, lookups by type and by tally class, and the use of rules to resolve
 * locations and group numbers. Single lookups take a string id, while batch deletes take a list
 * and answer with one bool. The location and group-number lookups each come in two forms. The
 * single form returns a string. The batch form takes lists plus an IWmsWorkContext and returns a
 * ConcurrentDictionary keyed by string.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model;
using System.Collections.Generic;
using System.Collections.Concurrent;
using SCM.WMS7.Model.Models;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.IService
{
    public interface ITallyRuleService
    {
        /// <summary>
        /// Returns rule headers filtered by dynamic search parameters; the next member does the
        /// same for rule details.
        /// </summary>
        List<TallyRuleQueryDTO> GetQueryModeList(SearchParameters searchParameters);
        List<TallyRuleDetailQueryDTO> GetQueryDetailModeList(SearchParameters seachParameters);
        TallyRuleEditDTO GetByID(string id);
        /// <summary>
        /// Deletes every given id and reports the whole batch as a single bool, not one result per
        /// id.
        /// </summary>
        bool Delete(List<string> ids);
        /// <summary>
        /// Create and Update both hand back an edit DTO, so callers can read the saved record from
        /// the return value.
        /// </summary>
        TallyRuleEditDTO Create(TallyRuleEditDTO editDTO);
        TallyRuleEditDTO Update(TallyRuleEditDTO editDTO);
        List<TallyRuleQueryDTO> GetByType(string type);
        List<TallyRuleDetailQueryDTO> GetDetailsByTallyRuleId(string id);
        TallyRuleDetailEditDTO GetDetailByID(string id);
        /// <summary>
        /// Works like Delete, but for details: a list of ids in, one bool out.
        /// </summary>
        bool DeleteDetails(List<string> id);
        /// <summary>
        /// 创建要货规则明细
        /// </summary>
        /// <param name="edit"></param>
        /// <returns></returns>
        TallyRuleDetailEditDTO CreateDetail(TallyRuleDetailEditDTO edit);
        /// <summary>
        /// Update counterpart of CreateDetail; it returns the edit DTO in the same way.
        /// </summary>
        TallyRuleDetailEditDTO UpdateDetail(TallyRuleDetailEditDTO edit);
        /// <summary>
        /// 获取要货判定依据类别值
        /// </summary>
        /// <param name="id">要货规则id</param>
        /// <returns>要货规则明细Id集合</returns>
        List<string> GetClassificationType(string id);

        /// <summary>
        /// Maps a list of input values to string pairs; the parameter name is used as declared.
        /// </summary>
        Dictionary<string, string> GetTypeValue(List<string> patermaters);
        /// <summary>
        /// 根据规则类别获取规则
        /// </summary>
        /// <param name="tallyClass"></param>
        /// <returns></returns>
        List<TallyRuleQueryDTO> GetByTallyRuleByTallyClass(string tallyClass);
        /// <summary>
        /// 根据规则明细和条件返回规则id
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        string GetLocByTallyRulesAndSku(string ownerId, string skuId);
        /// <summary>
        /// 根据指定的规则明细获取相对应的组号值
        /// </summary>
        /// <param name="level"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetGroupNumber(int level, string key, List<TallyRuleDetailQueryDTO> ruleDetailList);

        /// <summary>
        /// Batch overload of the owner-and-SKU lookup. Owner ids and SKU ids come as separate
        /// lists, and the caller supplies the work context. The ConcurrentDictionary result type
        /// allows entries to be added from several threads.
        /// </summary>
        ConcurrentDictionary<string, string> GetLocByTallyRulesAndSku(List<string> ownerId, List<string> skuId, IWmsWorkContext unity);

        /// <summary>
        /// Batch overload of GetGroupNumber. Unlike the single form it takes no level, only keys
        /// and rule details, and it resolves them against the given work context.
        /// </summary>
        ConcurrentDictionary<string, string> GetGroupNumber(List<string> keys, List<TallyRuleDetailQueryDTO> ruleDetailList, IWmsWorkContext unity);

        /// <summary>
        /// 与组批规则相关的组号更新
        /// </summary>
        /// <param name="detailList">收货明细列表</param>
        /// <param name="ruleDetailList">根据组批规则ID获取的组批规则明细列表</param>
        void GetGroupIdsUpdateDetail(List<v_receipt_detail_list> detailList, List<TallyRuleDetailQueryDTO> ruleDetailList, string tallyRulesId, WHConfigQueryDTO wh);
    }
}
