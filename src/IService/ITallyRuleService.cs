/*
 * Declares searching and editing of tally rule headers and their detail lines, with query DTOs
 * built from SearchParameters and edit DTOs for single records. It also resolves a storage
 * location for an owner and SKU, either one pair at a time as a string or in batch as a
 * ConcurrentDictionary through an IWmsWorkContext. Group numbers are computed against a
 * rule-detail list that the caller passes in, so those details must be loaded first, for example
 * with GetDetailsByTallyRuleId.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Interface;
using Quantum.Framework;

namespace SCM.WMS7.Service.IService
{
    public interface ITallyRuleService
    {
        /// <summary>
        /// Searches headers only; detail rows have their own search in GetQueryDetailModeList.
        /// </summary>
        List<TallyRuleQueryDTO> GetQueryModeList(SearchParameters searchParameters);

        List<TallyRuleDetailQueryDTO> GetQueryDetailModeList(SearchParameters seachParameters);

        TallyRuleEditDTO GetByID(string id);

        /// <summary>
        /// Takes a batch of ids but returns one bool, so the result cannot show which id failed.
        /// </summary>
        bool Delete(List<string> ids);
        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="editDTO"></param>
        /// <returns></returns>
        TallyRuleEditDTO Create(TallyRuleEditDTO editDTO);

        /// <summary>
        /// Returns an edit DTO of the same type as its input, as Create does.
        /// </summary>
        TallyRuleEditDTO Update(TallyRuleEditDTO editDTO);
        /// <summary>
        /// Filters headers by a type string, while GetByTallyRuleByTallyClass filters them by tally
        /// class.
        /// </summary>
        List<TallyRuleQueryDTO> GetByType(string type);

        /// <summary>
        ///  获取库位规则下的详细设置
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        List<TallyRuleDetailQueryDTO> GetDetailsByTallyRuleId(string id);

        /// <summary>
        /// The detail members repeat the header pattern of get, batch delete, create and update,
        /// using detail DTOs.
        /// </summary>
        TallyRuleDetailEditDTO GetDetailByID(string id);

        bool DeleteDetails(List<string> id);

        TallyRuleDetailEditDTO CreateDetail(TallyRuleDetailEditDTO edit);


        TallyRuleDetailEditDTO UpdateDetail(TallyRuleDetailEditDTO edit);
       
        /// <summary>
        /// Returns a list of classification type strings for the id given.
        /// </summary>
        List<string> GetClassificationType(string id);

        /// <summary>
        /// 关键字
        /// 0=ALL，1=客户Owner，2=商品Sku，3=Pallet托盘ID，4=Quality质量状态，5=收货日期Date， 
        ///  6=批次属性Lot(指商品批次属性分层级存放)，7=商品大类，8=商品中类，9=商品小类，10=品牌过滤,
        ///  11=供应商，12=温区ID，13=单据类型，14=序列号
        /// </summary>
        /// <param name="patermaters"></param>
        /// <returns></returns>
        Dictionary<string, string> GetTypeValue(List<string> patermaters);

        /// <summary>
        /// 根据分配类型（Tallyclass:0 收货上架，1 补货上架）取得对应的策略
        /// </summary>
        /// <param name="tallyClass"></param>
        /// <returns></returns>
        List<TallyRuleQueryDTO> GetByTallyRuleByTallyClass(string tallyClass);

        /// <summary>
        /// 根据库位规则策略头档ID
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        string GetLocByTallyRulesAndSku(string ownerId,string skuId);

        /// <summary>
        /// 根据不同库位规则获取同一组
        /// </summary>
        /// <param name="level"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetGroupNumber(int level, string key, List<TallyRuleDetailQueryDTO> ruleDetailList);

        /// <summary>
        /// 根据指定的规则、货主、商品获取存放货位
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        ConcurrentDictionary<string, string> GetLocByTallyRulesAndSku(List<string> ownerId, List<string> skuId, IWmsWorkContext unity);
        /// <summary>
        /// 根据批量的Key、库位储位规则，计算同一组别
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="ruleDetailList"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        ConcurrentDictionary<string, string> GetGroupNumber(List<string> keys, List<TallyRuleDetailQueryDTO> ruleDetailList, IWmsWorkContext unity);

        /// <summary>
        /// Returns void, so its results can reach the caller only through the detail rows passed in
        /// or through stored data.
        /// </summary>
        void GetGroupIdsUpdateDetail(List<v_receipt_detail_list> detailList, List<TallyRuleDetailQueryDTO> ruleDetailList, string tallyRulesId, WHConfigQueryDTO wh);




    }
}
