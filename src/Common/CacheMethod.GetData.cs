/*
 * Gives warehouse services one place to read reference data. A generic path loads a whole entity
 * table and keeps it in the shared ICache. The key is the session warehouse's WH_GID plus the type
 * name in lower case. DTO lookups map that cached table and filter it in memory. ClearCache
 * removes the entry and can reload it at once through AsynchronousCache on a MultiTask. The typed
 * getters query the database directly with AsNoTracking and return null for an empty id, while a
 * system setting, the case print template and the thread count are held as session data through
 * SessionEx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Repository;
using SCM.WMS7.Service.Tools;
using SCM.Contract.Common.Model;
using Quantum.Framework;
using Quantum.Core;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.Models;
using SCM.Contract.WebWork;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Model;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.Encrypt;
using SCM.Contract.Common;
using SCM.Contract.WebWork.IService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.CustomsDeclaration.wartss;
using Quantum.FrameWorkCore.Utility;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common
{
    #region 缓存方法类

    /// <summary>
    /// 缓存读取的通用方法
    /// </summary>
    public class CacheMethod
    {
        /// <summary>
        /// Cache instance read and written by GetData and ClearCache. It is static, so it is
        /// obtained once for the class and every caller shares it. Only the key prefix separates
        /// one warehouse's entries from another's.
        /// </summary>
        public static ICache Client = CacheManager.GetCache();

        #region 通用方法
        /// <summary>
        /// 通用从缓存里取数据
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        /// <param name="unity"></param>
        /// <param name="IsReport"></param>
        /// <returns></returns>
        private static List<TModel> GetData<TModel>(IWmsWorkContext unity = null, bool IsReport = false, WHConfigQueryDTO wh = null) where TModel : class
        {
            CacheManager.GetCache();

            // Warehouse of the current session. When there is none, the key prefix is empty, so
            // such callers share one entry per type. The prefix comes from here even when wh picks
            // a different container below.
            var client = CommonHelper.GetWarehouseFromSession();

            // A given wh decides the data source: the container is built for that warehouse
            // config, which is how AsynchronousCache reloads a chosen warehouse. Without wh, a
            // passed-in unity is used, and only a null one falls back to the default container.
            if (wh != null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            else if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }

            // The unit of work is resolved before the cache is checked, so it is resolved even on
            // a cache hit.
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // The key is WH_GID followed by the type name in lower case. For example, WH_GID "W01"
            // and TModel sku give "W01sku". ClearCache builds the same string, so the two must
            // change together.
            var key = typeof(TModel).Name.ToUpper();
            var cacheName = (client?.WH_GID ?? string.Empty) + key.ToLower();

            List<TModel> data;
            try
            {
                // A null result counts as a miss. On a miss the entire table is read with no
                // filter and stored under the key with no expiry argument. Later calls for the
                // same warehouse and type then get the stored list until the entry is removed.
                data = Client.Get<List<TModel>>(cacheName);

                if (data == null)
                {
                    data = uow.DataContext.Set<TModel>().ToList();
                    Client.Set(cacheName, data);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return data;
        }

        /// <summary>
        /// 获取DTO 缓存
        /// </summary>
        /// <param name="exp"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static TDto GetDto<TDto, TModel>(Func<TDto, bool> exp, IWmsWorkContext unity)
            where TModel : class
        {
            // Returns the first DTO that satisfies exp, in the order of the cached table. It
            // returns null when the list is null or nothing matches.
            var list = GetDtoList<TDto, TModel>(exp, unity);
            return list.FirstOrDefault();
        }

        /// <summary>
        /// 获取DTO 缓存
        /// </summary>
        /// <param name="exp"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<TDto> GetDtoList<TDto, TModel>(Func<TDto, bool> exp, IWmsWorkContext unity)
            where TModel : class
        {
            // The whole cached table is mapped to TDto before exp runs, so the filter works in
            // memory on every row and can test DTO-only properties.
            var list = GetData<TModel>(unity);
            if (list != null)
            {
                var temp = WmsAutoMapper.Mapper.Map<List<TModel>, List<TDto>>(list).Where(exp).ToList();
                // An empty match leads to one more GetData call with IsReport true, followed by
                // the same map and filter. Whatever that second pass yields, empty or not, is
                // returned.
                if (temp == null || temp.Count == 0)
                {
                    list = GetData<TModel>(unity, true);
                    temp = WmsAutoMapper.Mapper.Map<List<TModel>, List<TDto>>(list).Where(exp).ToList();

                }
                return temp;
            }
            else
            {
                // Null is returned only when GetData yields null. Otherwise the caller always gets
                // a list, which may be empty.
                return null;
            }
        }

        /// <summary>
        /// 清理缓存
        /// </summary>
        /// <typeparam name="TModel"></typeparam>
        public static void ClearCache<TModel>(bool IsReaptLoad = true, WHConfigQueryDTO wh = null) where TModel : class
        {
            var user = UserContext.GetLoginUser();
            CacheManager.GetCache();
            var client = CommonHelper.GetWarehouseFromSession();
            // Same key GetData builds, taken from the session warehouse and not from wh.
            var cacheName = (client?.WH_GID ?? string.Empty) + typeof(TModel).Name.ToLower();
            // When the key exists it is removed. If IsReaptLoad is true, the table is reloaded
            // right away so the next reader does not pay for the load. wh goes to the task so the
            // reload reads the intended warehouse's database.
            if (Client.ContainsKey(cacheName))
            {
                Client.Remove(cacheName);
                if (IsReaptLoad)
                {
                    //创建刷新缓存任组，用于刷新缓存，解决分仓缓存未刷新问题
                    MultiTask multiTask = new MultiTask();
                    // AsynchronousCache accepts its argument as a single WHConfigQueryDTO or as an
                    // enumerable holding one, so either hand-off shape works. A null wh reloads
                    // through the default container.
                    var tagTest = multiTask.Go(AsynchronousCache<TModel>, new List<object>() { wh }, 10);

                    //统一处理异常
                    multiTask.BuildBigException(tagTest);
                }
                // Returning here skips the second key form below, so at most one of the two
                // entries is removed per call.
                return;
            }
            else
            {
                // Second key form: the connection string of wh's container, an underscore and the
                // upper-case type name, hashed by Md5EncryptString. This entry is removed if
                // present, with no reload.
                cacheName = UnityTool.GetUnityContainer(ref wh).Resolve<UnitOfWork<scmwmsContext>>().DataContext.Database.GetDbConnection().ConnectionString + "_" + typeof(TModel).Name.ToUpper();
                cacheName = Md5Encrypt.Md5EncryptString(cacheName);

                if (Client.ContainsKey(cacheName))
                {
                    Client.Remove(cacheName);
                }
            }
        }

        /// <summary>
        /// 创建刷新缓存任组，用于刷新缓存，解决分仓缓存未刷新问题（异步)
        /// </summary>
        /// <param name="obj"></param>
        private static void AsynchronousCache<TModel>(object obj) where TModel : class
        {
            // Picks the warehouse for the reload. A single config, or the first config in an
            // enumerable, goes through GetData's wh path. A null, a non-enumerable object or an
            // enumerable without configs falls back to GetData with no arguments. The loaded list
            // is only cached, never returned.
            if (obj != null)
            {
                var whConfigs = obj is WHConfigQueryDTO single ? new List<WHConfigQueryDTO> { single } : (obj as IEnumerable<object>)?.OfType<WHConfigQueryDTO>().ToList();
                // OfType already drops null items, so this check mostly confirms that at least one
                // config was found.
                if (whConfigs != null && whConfigs.Count > 0 && whConfigs.FirstOrDefault() != null)
                {
                    var wh = whConfigs.FirstOrDefault();
                    GetData<TModel>(null, false, wh);
                }
                else
                {
                    GetData<TModel>();
                }
            }
            else
            {
                GetData<TModel>();
            }
        }
        #endregion

        #region Session
        /// <summary>
        /// Stores data as session data through SessionEx under cacheName, not in the shared Client.
        /// ClearCache therefore never removes these values.
        /// </summary>
        private static void SetCacheData<T>(string cacheName, T data)
        {
            ICache Client = CacheManager.GetCache();
            SessionEx.NewInstanceEachCall.SetSession(cacheName, data);
        }

        /// <summary>
        /// Counterpart of SetCacheData for the same name. Callers below treat a null result as not
        /// yet stored.
        /// </summary>
        private static T GetCacheData<T>(string cacheName)
        {
            ICache Client = CacheManager.GetCache();
            return SessionEx.NewInstanceEachCall.GetSession<T>(cacheName);
        }
        #endregion

        #region 强类型缓存获取
        /// <summary>
        /// 获取区域
        /// </summary>
        /// <param name="zoneid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static zone GetZone(string zoneid, IWmsWorkContext unity)
        {
            // This getter and the ones after it read the database on every call. AsNoTracking
            // returns detached entities, so changing them does not write back through this
            // context. Zones whose IS_ACTIVE is not "Y" count as missing.
            if (string.IsNullOrEmpty(zoneid))
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.zones.AsNoTracking().FirstOrDefault(f => f.ZONE_ID == zoneid && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取轮转规则
        /// </summary>
        /// <param name="rotationRuleID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<rotation_rule_detail> GetRotationRuleDetailList(string rotationRuleID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(rotationRuleID))
            {
                return null;
            }
            // Returns the rule's active detail lines with no ordering applied. An empty id gives
            // null, while an unknown id gives an empty list.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.rotation_rule_detail.AsNoTracking().Where(f => f.ROTATION_RULE_ID == rotationRuleID && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取分配策略
        /// </summary>
        /// <param name="allocateRuleID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<allocate_rule_detail> GetAllocateRuleDetailList(string allocateRuleID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(allocateRuleID))
            {
                return null;
            }
            // Same pattern as the rotation detail: active lines of one allocate rule, empty list
            // for an unknown id.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.allocate_rule_detail.AsNoTracking().Where(f => f.ALLOCATE_RULE_ID == allocateRuleID && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取补货规则
        /// </summary>
        /// <param name="stockupRuleID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<stockup_rule_detail> GetStockupRuleDetailList(string stockupRuleID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(stockupRuleID))
            {
                return null;
            }
            // Unlike the other detail getters, this one has no IS_ACTIVE filter, so inactive lines
            // are returned too.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.stockup_rule_detail.AsNoTracking().Where(f => f.STOCKUP_RULE_ID == stockupRuleID).ToList();
        }

        /// <summary>
        /// 获取补货规则
        /// </summary>
        /// <param name="stockupRuleID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static stockup_rule GetStockupRule(string stockupRuleID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(stockupRuleID))
            {
                return null;
            }
            // The header row is returned only while active. Its detail lines come separately from
            // GetStockupRuleDetailList.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.stockup_rule.AsNoTracking().FirstOrDefault(f => f.STOCKUP_RULE_ID == stockupRuleID && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取分配策略
        /// </summary>
        /// <param name="allocateStrategyID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static allocate_strategy GetAllocateStrategy(string allocateStrategyID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(allocateStrategyID))
            {
                return null;
            }
            // First active strategy with this id, or null.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.allocate_strategy.AsNoTracking().FirstOrDefault(f => f.ALLOCATE_STRATEGY_ID == allocateStrategyID && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取分配规则
        /// </summary>
        /// <param name="allocateruleID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static allocate_rule GetAllocateRule(string allocateruleID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(allocateruleID))
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.allocate_rule.AsNoTracking().FirstOrDefault(f => f.ALLOCATE_RULE_ID == allocateruleID && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取品质规则
        /// </summary>
        /// <param name="constraintID"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static constraints GetConstraint(string constraintID, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(constraintID))
            {
                return null;
            }
            // Inactive constraints count as missing, the same as an unknown id.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.constraints.AsNoTracking().FirstOrDefault(f => f.CONSTRAINT_ID == constraintID && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取商品
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static sku GetSku(string ownerid, string skuid, IWmsWorkContext unity)
        {
            // Only skuid is checked; ownerid goes into the query as given. The sku_rule navigation
            // is loaded with the SKU, and no IS_ACTIVE filter applies.
            if (string.IsNullOrEmpty(skuid))
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.skus.Include(x => x.sku_rule).AsNoTracking().FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == skuid);
        }

        /// <summary>
        /// 获取商品
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static sku_udf GetSkuUdf(string ownerid, string skuid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(skuid))
            {
                return null;
            }
            // Same owner-and-SKU match as GetSku, without loading any related rows.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.sku_udf.AsNoTracking().FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == skuid);
        }

        /// <summary>
        /// 获取商品质
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static sku_rule GetSkuRule(string ownerid, string skuid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(skuid))
            {
                return null;
            }
            // Reads sku_rule on its own, for callers that do not need the sku row GetSku loads
            // with it.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.sku_rule.AsNoTracking().FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == skuid);
        }

        /// <summary>
        /// 获取商品库位关系
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static sku_loc GetSkuLoc(string ownerid, string skuid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(skuid))
            {
                return null;
            }
            // Returns the first SKU-location row for the pair, even when several exist.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.sku_loc.AsNoTracking().FirstOrDefault(f => f.OWNER_ID == ownerid && f.SKU_ID == skuid);
        }

        /// <summary>
        /// 获取业主参数设置
        /// </summary>
        /// <param name="ownerid"></param>
        /// <param name="settingid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static owner_work_setting GetOwnerWorkSetting(string ownerid, string settingid, IWmsWorkContext unity)
        {
            bool builrole = true;
            var user = UserContext.GetLoginUser();
            // Null has four causes: an empty owner or setting id, no matching row, or a
            // role-restricted row the user may not see.
            if (string.IsNullOrEmpty(ownerid) || string.IsNullOrEmpty(settingid))
            {
                return null;
            }
            var item = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.owner_work_setting.AsNoTracking().FirstOrDefault(f => f.OWNER_ID == ownerid && f.SETTING_ID == settingid);
            if (item == null) return null;
            // Role gate: AUTHORIZE_ROLE_IDS is split on commas with empty parts dropped, and the
            // row is kept if the user holds any listed role. For example, "R1,,R2" becomes R1 and
            // R2. A user with R2 gets the row, while one with only R3 gets null.
            if (item.IS_AUTHORIZE_ROLE == "Y")
            {
                //查看此权限角色设置是否包含当前用户角色
                var roleids = item.AUTHORIZE_ROLE_IDS.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries).ToList();//权限角色IDs
                builrole = user.RoleIDs.Intersect(roleids).Count() > 0;
            }

            if (builrole)
            {
                return item;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="settingid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static sys_setting GetSysSetting(string settingid, IWmsWorkContext unity)
        {
            bool builrole = true;
            var user = UserContext.GetLoginUser();
            if (string.IsNullOrEmpty(settingid))
            {
                return null;
            }
            var item = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.sys_setting.AsNoTracking().FirstOrDefault(f => f.SYS_SETTING_ID == settingid);
            if (item == null) return null;
            // Same gate as GetOwnerWorkSetting, applied to the system row. Rows whose
            // IS_AUTHORIZE_ROLE is not "Y" go to every user.
            if (item.IS_AUTHORIZE_ROLE == "Y")
            {
                //查看此权限角色设置是否包含当前用户角色
                var roleids = item.AUTHORIZE_ROLE_IDS.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries).ToList();//权限角色IDs
                builrole = user.RoleIDs.Intersect(roleids).Count() > 0;
            }

            if (builrole)
            {
                return item;
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// 参数配置 优先读取业主参数配置,如果没有则读取系统参数
        /// </summary>
        /// <param name="settingid"></param>
        /// <param name="ownerid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static owner_work_setting GetSetting(string settingid, string ownerid = null, IWmsWorkContext unity = null)
        {
            var user = UserContext.GetLoginUser();

            // Unlike the getters above, unity is optional here, and null falls back to the default
            // container.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Only both ids empty stops early. An owner id with an empty settingid still queries
            // both tables.
            if (string.IsNullOrEmpty(ownerid) && string.IsNullOrEmpty(settingid))
            {
                return null;
            }

            // Owner rows take precedence. A matching owner row is returned, and the system table
            // is read only when there is no owner id or no owner row.
            if (!string.IsNullOrEmpty(ownerid))
            {
                var item = uow.DataContext.owner_work_setting.AsNoTracking().FirstOrDefault(f => f.OWNER_ID == ownerid && f.SETTING_ID == settingid);
                if (item != null)
                {
                    // Here a failed role check does not hide the row. Instead VALUE is replaced
                    // with VALUE_DEFAULT, so the user sees the default. The entity is untracked,
                    // so the change stays in the returned object. A null AUTHORIZE_ROLE_IDS skips
                    // the check.
                    if (item.IS_AUTHORIZE_ROLE == "Y" && item.AUTHORIZE_ROLE_IDS != null)
                    {
                        //查看此权限角色设置是否包含当前用户角色
                        var roleids = item.AUTHORIZE_ROLE_IDS.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries).ToList();//权限角色IDs
                        var builrole = user.RoleIDs.Intersect(roleids).Count() > 0;
                        if (!builrole)
                        {
                            item.VALUE = item.VALUE_DEFAULT;
                        }
                    }
                    return item;
                }
            }

            var sysItem = uow.DataContext.sys_setting.AsNoTracking().FirstOrDefault(f => f.SYS_SETTING_ID == settingid);
            if (sysItem != null)
            {
                // The system row is copied into an owner_work_setting so callers handle a single
                // type. OWNER_ID "SYSTEM" marks that the value came from the system table.
                var owner_wwetting = new owner_work_setting();
                owner_wwetting.OWNER_ID = "SYSTEM";
                owner_wwetting.SETTING_ID = sysItem.SYS_SETTING_ID;
                owner_wwetting.SETTING_DESCR_CH = sysItem.SYS_SETTING_DESCR_CH;
                owner_wwetting.SETTING_DESCR_EN = sysItem.SYS_SETTING_DESCR_EN;
                owner_wwetting.VALUE_DEFAULT = sysItem.VALUE_DEFAULT;
                owner_wwetting.VALUE = sysItem.VALUE;
                owner_wwetting.IS_MODIFIABLE = sysItem.IS_MODIFIABLE;
                owner_wwetting.IS_OWNER = sysItem.IS_OWNER;
                owner_wwetting.KEY_WORDS = sysItem.KEY_WORDS;
                owner_wwetting.PARAM_TYPE = sysItem.PARAM_TYPE;
                owner_wwetting.PROFESSION = sysItem.PROFESSION;
                owner_wwetting.SETTING_UDF_DESCR = sysItem.UDF_DESCR;
                owner_wwetting.SYS_GROUP = sysItem.SYS_GROUP;
                owner_wwetting.IS_AUTHORIZE_ROLE = sysItem.IS_AUTHORIZE_ROLE;
                owner_wwetting.AUTHORIZE_ROLE_IDS = sysItem.AUTHORIZE_ROLE_IDS;


                // Same default-value substitution as for owner rows, applied to a restricted
                // system row.
                if (owner_wwetting.IS_AUTHORIZE_ROLE == "Y" && owner_wwetting.AUTHORIZE_ROLE_IDS != null)
                {

                    //查看此权限角色设置是否包含当前用户角色
                    var roleids = owner_wwetting.AUTHORIZE_ROLE_IDS.Split(new char[] { ','}, StringSplitOptions.RemoveEmptyEntries).ToList();//权限角色IDs
                    var builrole = user.RoleIDs.Intersect(roleids).Count() > 0;
                    if (!builrole)
                    {
                        owner_wwetting.VALUE = owner_wwetting.VALUE_DEFAULT;
                    }
                }


                return owner_wwetting;
            }

            // When neither table has the id, an empty object is returned instead of null. Callers
            // can then read its fields without first checking the object for null.
            return new owner_work_setting();
        }

        /// <summary>
        /// 获取批属性规则
        /// </summary>
        /// <param name="lottemplatedetailid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<lot_template_detail> GetLotTemplateDetail(string lottemplatedetailid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(lottemplatedetailid))
            {
                return null;
            }
            // The id is matched against LOT_TEMPLATE_ID, so the result is every active detail line
            // of that template.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.lot_template_detail.AsNoTracking().Where(f => f.LOT_TEMPLATE_ID == lottemplatedetailid && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取包装明细
        /// </summary>
        /// <param name="packid"></param>
        /// <param name="packlevel"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static pack_detail GetPackDetail(string packid, string packlevel, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(packid))
            {
                return null;
            }

            // A requested level of "41" is looked up as level "4". Every other level is matched
            // exactly as given.
            if (packlevel == "41")
                packlevel = "4";

            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.pack_detail.AsNoTracking().FirstOrDefault(f => f.PACK_ID == packid && f.PACK_LEVEL == packlevel);
        }

        /// <summary>
        /// Finds the pack's detail row by unit of measure instead of by level. If several rows
        /// share the UOM, the first is returned.
        /// </summary>
        public static pack_detail GetPackDetailByUom(string packid, string uomid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(packid))
            {
                return null;
            }

            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.pack_detail.AsNoTracking().FirstOrDefault(f => f.PACK_ID == packid && f.UOM_ID == uomid);
        }
        /// <summary>
        /// 获取包装明细集合
        /// </summary>
        /// <param name="packid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<pack_detail> GetPackDetailList(string packid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(packid))
            {
                return null;
            }
            var list = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.pack_detail.AsNoTracking().Where(f => f.PACK_ID == packid).ToList();
            // An empty result becomes null, not an empty list. Sorting compares PACK_LEVEL as
            // strings, so for example "10" would sort before "2".
            if (list != null && list.Count > 0)
            {
                return list.OrderBy(s => s.PACK_LEVEL).ToList();
            }

            return null;
        }

        /// <summary>
        /// 获取包装
        /// </summary>
        /// <param name="packid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static pack GetPack(string packid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(packid))
            {
                return null;
            }
            // The pack_detail rows are loaded with the pack, and an inactive pack yields null.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.packs.Include(p => p.pack_detail).AsNoTracking().FirstOrDefault(f => f.PACK_ID == packid && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取UOM
        /// </summary>
        /// <param name="uomid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static uom GetUom(string uomid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(uomid))
            {
                return null;
            }
            // Inactive units of measure count as missing.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.uoms.AsNoTracking().FirstOrDefault(f => f.UOM_ID == uomid && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取上架规则明细
        /// </summary>
        /// <param name="putawayruleid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<putaway_rule_detail> GetPtawayRuleDetails(string putawayruleid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(putawayruleid))
            {
                return null;
            }

            // Active detail lines of one putaway rule; the header row comes from GetPutawayRule.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.putaway_rule_detail.AsNoTracking().Where(f => f.PUTAWAY_RULE_ID == putawayruleid && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取上架规则
        /// </summary>
        /// <param name="putawayruleid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static putaway_rule GetPutawayRule(string putawayruleid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(putawayruleid))
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.putaway_rule.AsNoTracking().FirstOrDefault(f => f.PUTAWAY_RULE_ID == putawayruleid && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取QC规则明细
        /// </summary>
        /// <param name="qcruleid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<qc_rule_detail> GetQcRuleDetails(string qcruleid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(qcruleid))
            {
                return null;
            }
            // Active detail lines of one QC rule; the header row comes from GetQcRule.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.qc_rule_detail.AsNoTracking().Where(f => f.QC_RULE_ID == qcruleid && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取QC规则
        /// </summary>
        /// <param name="qcruleid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static qc_rule GetQcRule(string qcruleid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(qcruleid))
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.qc_rule.AsNoTracking().FirstOrDefault(f => f.QC_RULE_ID == qcruleid && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取上架策略
        /// </summary>
        /// <param name="psid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static putaway_strategy GetPutawayStrategy(string psid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(psid))
            {
                return null;
            }
            // First active putaway strategy with this id, or null.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.putaway_strategy.AsNoTracking().FirstOrDefault(f => f.PUTAWAY_STRATEGY_ID == psid && f.IS_ACTIVE == "Y");
        }



        /// <summary>
        /// 获取二次验货信息
        /// </summary>
        /// <param name="psid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<validation_ot_rule_detail> GetValidationOtRuleDetail(string psid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(psid))
            {
                return null;
            }
            // Active lines of the validation rule whose VALIDATION_OT_RULE_ID equals psid.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.validation_ot_rule_detail.AsNoTracking().Where(f => f.VALIDATION_OT_RULE_ID == psid && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 收货校验
        /// </summary>
        /// <param name="psid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<validation_in_rule_detail> GetValidationInRuleDetail(string psid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(psid))
            {
                return null;
            }
            // Unlike the outbound version, this query has no IS_ACTIVE filter, so inactive inbound
            // lines are included.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.validation_in_rule_detail.AsNoTracking().Where(f => f.VALIDATION_IN_RULE_ID == psid).ToList();
        }

        /// <summary>
        /// 获取系统代码类型
        /// </summary>
        /// <param name="typeid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<sys_code_detail> GetSysCodeDetail(string typeid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(typeid))
            {
                return null;
            }
            // Returns every active code row whose SYS_CODE_TYPE equals typeid.
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.sys_code_detail.AsNoTracking().Where(f => f.SYS_CODE_TYPE == typeid && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取承运人
        /// </summary>
        /// <param name="carrierId"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static carrier GetCarrier(string carrierId, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(carrierId))
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.carriers.AsNoTracking().FirstOrDefault(f => f.CARRIER_ID == carrierId && f.IS_ACTIVE == "Y");
        }

        /// <summary>
        /// 获取货位信息
        /// </summary>
        /// <param name="locationIds"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static List<location> GetLocations(List<string> locationIds, IWmsWorkContext unity)
        {
            // An empty id list returns null without a query. EF Core turns Contains on the list
            // into an IN condition, so every id is sent to the database.
            if (!locationIds.Any())
            {
                return null;
            }
            return unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.locations.AsNoTracking().Where(f => locationIds.Contains(f.LOC) && f.IS_ACTIVE == "Y").ToList();
        }

        /// <summary>
        /// 获取条码分类规则
        /// </summary>
        /// <param name="ruleid"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static BarcodeRuleEditDTO GetBarcodeRule(string ruleid, IWmsWorkContext unity)
        {
            if (string.IsNullOrEmpty(ruleid))
            {
                return null;
            }
            // An empty id gives null, but an id with no active rule gives this empty DTO, so
            // callers get an object rather than null in that case.
            var r = new BarcodeRuleEditDTO();

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var item = uow.DataContext.barcode_rule.AsNoTracking().FirstOrDefault(f => f.BARCODE_RULE_ID == ruleid && f.IS_ACTIVE == "Y");
            if (item != null)
            {
                r = new BarcodeRuleEditDTO();
                WmsAutoMapper.Mapper.Map(item, r);

                // Detail lines are read by rule id alone and ordered by LINE_ID. They are attached
                // only when at least one exists; otherwise the list keeps the DTO's default.
                var list = uow.DataContext.barcode_rule_detail.AsNoTracking().Where(f => f.BARCODE_RULE_ID == ruleid).OrderBy(o => o.LINE_ID).ToList();

                if (list != null && list.Count > 0)
                {
                    r.BarcodeRuleDetailList = WmsAutoMapper.Mapper.Map<List<barcode_rule_detail>, List<BarcodeRuleDetailEditDTO>>(list);
                }
            }

            return r;
        }

        /// <summary>
        /// 获取系统参数值
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="sysID"></param>
        /// <returns></returns>
        public static string GetSysSettingValueInCache(IWmsWorkContext unity, string sysID)
        {
            // An empty id gives an empty string, while an id with no row gives null.
            if (string.IsNullOrEmpty(sysID))
            {
                return "";
            }

            var client = unity.Resolve<WHConfigQueryDTO>();
            // The key joins WH_GID, the literal sys_setting and the id, for example
            // "W01_sys_setting_X". The warehouse comes from the container here, not from the
            // session helper GetData uses.
            var skey = $"{client.WH_GID}_{"sys_setting"}_{sysID}";

            var mSysSettingEditDTO = GetCacheData<SysSettingEditDTO>(skey);
            // On a session miss the row is read and stored. A missing row is not stored, so the
            // lookup repeats on every call. No role check is applied here, unlike GetSysSetting.
            if (mSysSettingEditDTO == null)
            {
                var item = unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.sys_setting.AsNoTracking().FirstOrDefault(f => f.SYS_SETTING_ID == sysID);
                if (item != null)
                {
                    mSysSettingEditDTO = new SysSettingEditDTO();
                    WmsAutoMapper.Mapper.Map(item, mSysSettingEditDTO);
                    SetCacheData(skey, mSysSettingEditDTO);
                }
            }

            return mSysSettingEditDTO?.VALUE;
        }

        /// <summary>
        /// 获取在线装箱单模板信息
        /// </summary>
        /// <param name="unity"></param>
        /// <returns></returns>
        public static CasePrintDto GetCasePrintInCache(IWmsWorkContext unity)
        {
            // Reads only from the session and never loads from the database. A template exists
            // only after SaveCasePrintInCache has stored one under the same WH_GID key.
            var skey = "casePrint";

            var client = unity.Resolve<WHConfigQueryDTO>();
            var rkey = $"{client.WH_GID}_{skey}";

            return GetCacheData<CasePrintDto>(rkey);
        }

        /// <summary>
        /// Stores the template under the "{WH_GID}_casePrint" key that GetCasePrintInCache reads.
        /// </summary>
        public static void SaveCasePrintInCache(IWmsWorkContext unity,CasePrintDto casePrintDto)
        {
            var skey = "casePrint";

            var client = unity.Resolve<WHConfigQueryDTO>();
            var rkey = $"{client.WH_GID}_{skey}";

            SetCacheData(rkey, casePrintDto);
        }

        /// <summary>
        /// 获取波次执行的线程数(缓存中存储）
        /// </summary>
        /// <param name="whid"></param>
        /// <param name="IsRepeatLoad"></param>
        /// <returns></returns>
        public static int GetWhThreadCount(string whid = "", bool IsRepeatLoad = false)
        {
            ICache Client = CacheManager.GetCache();

            var client = CommonHelper.GetWarehouseFromSession();

            // An empty whid falls back to the session warehouse. whid only forms the session key;
            // for example "W01" gives "W01THREAD_COUNT".
            if (string.IsNullOrEmpty(whid))
            {
                whid = client?.WH_GID ?? string.Empty;
            }

            // A stored positive count is returned directly unless IsRepeatLoad forces a reread. A
            // stored value of zero or below never counts as stored.
            var ret = SessionEx.NewInstanceEachCall.GetSession<int>(whid + "THREAD_COUNT");
            if (!IsRepeatLoad)
            {
                if (ret > 0)
                    return ret;
            }

            // The count comes from the first config GetWhconfigs returns, whichever whid was
            // passed.
            var whConfig = CommonMethod.GetWhconfigs().FirstOrDefault();
            if (whConfig != null)
            {
                var thcount = Convert.ToInt32(whConfig.THREAD_COUNT);
                // Zero becomes 1 so at least one thread runs. For example, THREAD_COUNT 0 stores
                // and returns 1, while 4 stores and returns 4.
                if (thcount == 0)
                {
                    thcount = 1;
                }

                SessionEx.NewInstanceEachCall.SetSession<int>(whid + "THREAD_COUNT", thcount);

                return Convert.ToInt32(thcount);
            }
            else
            {
                // With no config, 1 is returned and nothing is stored, so the next call reads the
                // configs again.
                return 1;
            }
        }
        #endregion
    }
    #endregion
}
