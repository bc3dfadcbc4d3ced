/*
 * Provides the lookup dictionaries and lists that translate stored codes and IDs into display
 * names for one warehouse configuration. Each database read first resolves a CrudRepositoryBase
 * from a container built from the WHConfigQueryDTO. Most methods use a child container that the
 * using block disposes. The control-declaration, user and status-bar methods instead take the
 * container from GetUnityContainer and do not dispose it. User names come from the role-management
 * client in two steps: warehouse-to-user links first, then the users themselves. Translated text
 * comes from the cloud client.
 */
using EFCore.BulkExtensions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using Quantum.FrameWorkCore.UI.DynamicUI.Grid;
using Quantum.FrameWorkCore.WebUI.QtBarStandard;
using SCM.Common.DTO.Configuration;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Proxy.ThirdParty;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework.Core.ExtensionDependency;
using Quantum.FrameWorkCore.BaseClassDynamicUI.EditForm;
using Quantum.FrameWorkCore.BaseClassDynamicUI.EditGrid;
using Quantum.FrameWorkCore.UI.DynamicUI.Grid.EasyUI;
using SCM.WMS7.Proxy.Code;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 获取ABC规则，在语言转换前使用。
        /// </summary>
        /// <param name="whConfigDto">仓库配置</param>
        /// <returns></returns>
        public Dictionary<string, string> GetConvertABCRuleDataDictionary(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                var crudRepositoryBase = scope.Resolve<CrudRepositoryBase>();
                // AsNoTracking makes this a read-only query, so the loaded rules are not tracked
                // by the context. Only rows with IS_ACTIVE equal to "Y" are returned, so an ID of
                // an inactive rule will not be found in the result.
                var query = crudRepositoryBase.GetQueryableByQuery<abc_rule>(n => n.IS_ACTIVE == "Y").AsNoTracking();
                // The projection reads only the ID and name columns. ToDictionary throws if two
                // active rules share the same ABC_RULE_ID.
                return query.Select(n => new { n.ABC_RULE_ID, n.ABC_RULE_NAME }).ToDictionary(n => n.ABC_RULE_ID, n => n.ABC_RULE_NAME);
            }
        }



        /// <summary>
        /// 获取报关单
        /// </summary>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetConvertControlDeclarationDictionary(WHConfigQueryDTO whConfigDto)
        {
            // Loads every control_declaration row with no filter. ToDictionary throws if two rows
            // share the same GUID.
            var dtos = UnityTool.GetUnityContainer(whConfigDto).Resolve<CrudRepositoryBase>().GetAll<control_declaration>();
            return dtos.ToDictionary(n => n.GUID, n => n.NAME);
        }


        /// <summary>
        /// 获得所有的计价模式
        /// </summary>
        /// <returns></returns>
        public List<BillingPriceMethodQueryDTO2> GetAllBillingPriceMethod(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                var allStatus = scope.Resolve<CrudRepositoryBase>().GetAll<billing_price_method>();
                // Mapping happens inside the using block, so the rows are converted to DTOs before
                // the child container is disposed.
                List<BillingPriceMethodQueryDTO2> allStatusDTO = WmsAutoMapper.Mapper.Map<List<billing_price_method>, List<BillingPriceMethodQueryDTO2>>(allStatus);
                return allStatusDTO;
            }
        }

        /// <summary>
        /// 获得所有的上架策略
        /// </summary>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<PutawayStrategyQueryDTO> GetAllPutawayStrategy(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                List<putaway_strategy> allPutaway_strategy = scope.Resolve<CrudRepositoryBase>().GetAll<putaway_strategy>();
                List<PutawayStrategyQueryDTO> allPutaway_strategyDTO = WmsAutoMapper.Mapper.Map<List<putaway_strategy>, List<PutawayStrategyQueryDTO>>(allPutaway_strategy);
                return allPutaway_strategyDTO;
            }
        }

        /// <summary>
        /// 获得所有对外接口配置信息
        /// </summary>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<InterfaceSettingQueryDTO> GetAllInterfaceSetting(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                List<interface_setting> allExternalSys = scope.Resolve<CrudRepositoryBase>().GetAll<interface_setting>();
                List<InterfaceSettingQueryDTO> allExternalSysDTO = WmsAutoMapper.Mapper.Map<List<interface_setting>, List<InterfaceSettingQueryDTO>>(allExternalSys);
                return allExternalSysDTO;
            }
        }

        /// <summary>
        /// 获得所有用户信息
        /// </summary>
        /// <param name="param"></param>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public Dictionary<string, string> GetConvertUserIdDictionary(string param, WHConfigQueryDTO whConfigDto)
        {
            Quantum.Framework.IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer(whConfigDto);
            SearchParameters sp = new SearchParameters();
            // The first lookup keeps only the user-warehouse links whose WH_GID matches the
            // warehouse of the current context.
            sp.QueryModel.Items.Add(new ConditionItem { Field = "WH_GID", Value = CommonMethod.GetWhGid(wmsWorkContext) });
            // Paging is turned off so every link comes back, not just the first page.
            sp.PageInfo.IsPaging = false;
            var userwarhousedtos = SCMRoleManageClinet.GetInstance().GetUserWH(sp);
            // An empty link list returns an empty dictionary before the second remote call, so an
            // IN condition with no values is never sent.
            if (userwarhousedtos.Count == 0)
            {
                return new Dictionary<string, string>();
            }
            // Distinct removes a user who appears in several links, so the IN list and the page
            // size count each user once.
            var userlist = userwarhousedtos.Select(n => n.USERINFO_ID).Distinct().ToArray();
            // The same SearchParameters object is reused, so the old WH_GID condition must be
            // cleared. IsPaging stays false from the first query. PageSize equals the number of
            // distinct users, for example 3 distinct IDs give PageSize 3.
            sp.QueryModel.Items.Clear();
            sp.QueryModel.Items.Add(new ConditionItem { Field = "UserInfoId", Method = QueryMethod.In, Value = userlist });
            sp.PageInfo.PageSize = userlist.Length;
            var userdtos = SCMRoleManageClinet.GetInstance().GetUsers(sp);
            // Grouping by UserID keeps the dictionary from throwing on duplicate users and keeps
            // the first UserName. For example, two rows for user "u1" produce one entry.
            return userdtos.GroupBy(n => n.UserID).ToDictionary(n => n.Key, n => n.First().UserName);
        }
        /// <summary>
        /// 获得状态栏数据，只对入库通知单-设备状态进行翻译。
        /// </summary>
        /// <param name="statusType"></param>
        /// <param name="id"></param>
        /// <param name="lineId"></param>
        /// <param name="whConfigDto"></param>
        /// <returns></returns>
        public List<StrongStatusBarPara> GetCustStatusBarConvertDictionary(string statusType, string id, decimal lineId, WHConfigQueryDTO whConfigDto)
        {
            List<StrongStatusBarPara> list = new List<StrongStatusBarPara>();
            // Only the equipment-status type with a non-empty receipt ID and a positive line ID is
            // handled. Every other call returns an empty list.
            if (statusType == BaseData.StatusType.EquipmentStatus.ToString() && !string.IsNullOrEmpty(id) && lineId > 0)
            {
                Quantum.Framework.IWmsWorkContext wmsWorkContext = UnityTool.GetUnityContainer(whConfigDto);
                var query = wmsWorkContext.Resolve<CrudRepositoryBase>();
                // Code-to-text dictionary for equipment statuses, keyed by the status code as a
                // string. It is used below to translate each row.
                var dict = CommonMethod.GetSysCodeDictonary(BaseData.StatusType.EquipmentStatus.ToString(), wmsWorkContext);
                // Rows are ordered by SEQ_NO so the status bar shows the steps in sequence.
                List<receipt_equipment_status> sysvalues = query.GetByQuery<receipt_equipment_status>(sv => sv.RECEIPT_ID == id && sv.LINE_ID == lineId).OrderBy(ob => ob.SEQ_NO).ToList();
                foreach (receipt_equipment_status sysvalue in sysvalues)
                {
                    string sebgindate = string.Empty;
                    string seenddate = string.Empty;
                    // A missing execute start or end date stays an empty string instead of a
                    // formatted date.
                    if (sysvalue.EXECUTE_B_DATE.HasValue)
                    {
                        sebgindate = sysvalue.EXECUTE_B_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                    }
                    if (sysvalue.EXECUTE_E_DATE.HasValue)
                    {
                        seenddate = sysvalue.EXECUTE_E_DATE.Value.ToString("yyyy/MM/dd HH:mm:ss");
                    }
                    // The status shows the dictionary text when STATUS.ToString() is a key, and
                    // otherwise falls back to the stored STATUS_NAME. The date field uses
                    // UPDATED_DATE.ToString() with its default formatting, not the fixed
                    // yyyy/MM/dd HH:mm:ss pattern used for the start and end dates.
                    list.Add(new StrongStatusBarPara { sort = Convert.ToInt32(sysvalue.SEQ_NO), status = dict.ContainsKey(sysvalue.STATUS.ToString()) ? dict[sysvalue.STATUS.ToString()] : sysvalue.STATUS_NAME, date = sysvalue.UPDATED_DATE.ToString(), by = sysvalue.UPDATED_BY, showstartdate = sebgindate, showenddate = seenddate });
                }
            }
            return list;
        }

        /// <summary>
        /// 根据翻译KEY、语言区域获取翻译后的值
        /// 针对页面不方便获取指定语言的值，可考虑用此方法获取，并修改此方法支持翻译。
        /// </summary>
        /// <param name="text"></param>
        /// <param name="lang"></param>
        /// <returns></returns>
        public string GetConvertWMSConvertLanguage(string text, string lang)
        {
            SCMCloudClinet clinet = SCMCloudClinet.GetInstance();
            // The lookup goes straight to the cloud client's GetViewTextByKey with the given key
            // and language. It does not use a warehouse container.
            return clinet.GetViewTextByKey(text, lang);
        }
    }
}
