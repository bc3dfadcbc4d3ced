/*
 * Reads warehouse base-configuration lists and builds lookup values. Each of the three list
 * methods opens a child container built from the warehouse config, resolves the repository from
 * it, loads every row of one table and maps the rows to DTOs before the scope is disposed. The
 * user dictionary takes two calls to the role-management client: the user-warehouse links of the
 * current warehouse first, then the users with those ids, giving a user-id-to-name map. The
 * language lookup passes its text and language straight to the cloud client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Mobile;
using Quantum.Framework;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.WMS7.Proxy.ThirdParty;
namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        #region AllListMethod

        /// <summary>
        /// 获取所有计价方式列表
        /// </summary>
        public List<BillingPriceMethodQueryDTO2> GetAllBillingPriceMethod(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                var lstData = scope.Resolve<CrudRepositoryBase>().GetAll<billing_price_method>();
                // Mapping runs inside the using block, so the rows are converted before the scope
                // that supplied the repository is disposed.
                return WmsAutoMapper.Mapper.Map<List<billing_price_method>, List<BillingPriceMethodQueryDTO2>>(lstData);
            }
        }

        /// <summary>
        /// 获取所有上架策略
        /// </summary>
        public List<PutawayStrategyQueryDTO> GetAllPutawayStrategy(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                var lstData = scope.Resolve<CrudRepositoryBase>().GetAll<putaway_strategy>();
                return WmsAutoMapper.Mapper.Map<List<putaway_strategy>, List<PutawayStrategyQueryDTO>>(lstData);
            }
        }

        /// <summary>
        /// 获取所有接口设置
        /// </summary>
        public List<InterfaceSettingQueryDTO> GetAllInterfaceSetting(WHConfigQueryDTO whConfigDto)
        {
            using (var scope = UnityTool.GetCreateChildContainer(whConfigDto))
            {
                var lstData = scope.Resolve<CrudRepositoryBase>().GetAll<interface_setting>();
                return WmsAutoMapper.Mapper.Map<List<interface_setting>, List<InterfaceSettingQueryDTO>>(lstData);
            }
        }
        /// <summary>
        /// 获取操作人字典
        /// </summary>
        public Dictionary<string, string> GetConvertUserIdDictionary(string param, WHConfigQueryDTO whConfigDto)
        {
            var roleManageClient = UnityTool.GetUnityContainer(whConfigDto);
            SearchParameters searchparameter = new SearchParameters();
            searchparameter.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "WH_GID",
                Value = CommonMethod.GetWhGid(roleManageClient)
            });
            // Turning paging off means the first call returns every user-warehouse link for this
            // warehouse.
            searchparameter.PageInfo.IsPaging = false;
            var query = SCMRoleManageClinet.GetInstance().GetUserWH(searchparameter);
            // With no linked users the second query is skipped and an empty dictionary is
            // returned.
            if (query.Count == 0)
            {
                return new Dictionary<string, string>(); ;
            }
            var userIdArray = query.Select(n => n.USERINFO_ID).Distinct().ToArray();
            // The warehouse condition is removed so the second query filters only on the collected
            // user ids, while the same parameters object keeps paging turned off.
            searchparameter.QueryModel.Items.Clear();
            searchparameter.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "UserInfoId",
                Method = QueryMethod.Contains,
                Value = userIdArray
            });
            // The page size equals the count of distinct ids, e.g. three ids give a page size of
            // 3.
            searchparameter.PageInfo.PageSize = userIdArray.Length;
            // Grouping by UserID before ToDictionary stops duplicate user records from throwing;
            // the first record's UserName is kept for each id.
            var result = SCMRoleManageClinet.GetInstance().GetUsers(searchparameter).GroupBy(n => n.UserID).ToDictionary(n => n.Key, n => n.First().UserName);
            return result;
        }
        /// <summary>
        /// 根据传入的语言和文本返回对应的文本
        /// </summary>
        public string GetConvertWMSConvertLanguage(string text, string lang)
        {            
            return SCMCloudClinet.GetInstance().GetViewTextByKey(text, lang);
        }
        #endregion AllListMethod
    }
}
