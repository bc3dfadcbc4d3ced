/*
 * Works out which warehouse data a user's licence allows, and applies that to dynamic queries,
 * in-memory lists and batch checks. A licence is built from the database and kept in
 * CacheManagerEx under the user id with a VERSION stamp. It combines the active user_lisense row,
 * the active task-assign rules linked to the user with their detail lines ordered by
 * TASK_ASSIGN_PRIOR, and the user's areas. The static entry points first call CheckUserLisence.
 * Then, for each rule of the requested type, OutReturn expands the rule into area, zone and
 * location id lists, stores them per type and rule in areazonelocdatas, and writes the licence
 * back to the cache. When the target type has no location, zone or area property, OutRenturnMain
 * turns those locations into receipt, shipping order, replenishment or count ids instead.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Applications;
using Quantum.Applications.Common;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.RequestModels;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Interfaces;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;
using System.Text;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 用户授权角色共用方法
    /// 用户授权角色结构：
    /// 1.获取授权的人员在Redis，如果没有则在用户授权表中获取，并保存到Redis
    /// 2.授权规则：用户授权----》角色。用户----》角色规则-----》实际配置规则
    /// </summary>
    public partial class UserLisenceMethod
    {
        /// <summary>
        /// Work context from the constructor; it supplies the unit of work for the instance-side
        /// database reads.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// User id set by SetUserId; GetUserLisence uses it and falls back to the logged-in user
        /// only when it is null or empty.
        /// </summary>
        private string userId;
        /// <summary>
        /// Licence cache resolved once per instance; every instance method reads and writes
        /// licences through it.
        /// </summary>
        private CacheManagerEx cache;

        /// <summary>
        /// Made by the container (UserLisenseService resolves it): the work context and its cache.
        /// </summary>
        public UserLisenceMethod(IWmsWorkContext unity)
        {
            this.unity = unity;
            // Resolved here, so the instance methods never resolve the cache again.
            this.cache = unity.Resolve<CacheManagerEx>();
        }

        #region 判断登录人是否有授权
        /// <summary>
        /// 检查当前登录人是否有授权
        /// </summary>
        /// <param name="whulModel">授权信息</param>
        /// <param name="unity">传入工作单元,如果没有则在方法中获取</param>
        /// <param name="wh">传入作业仓WH_GID,如果没有则在方法中获取</param>
        /// <returns></returns>
        public static bool CheckUserLisence(ref WhUserLisence whulModel, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            #region 获取用户在Redis是否已存在授权

            // The licence is always looked up for the logged-in user, not for any id passed
            // elsewhere.
            var user = UserContext.GetLoginUser();
            var cache = unity.Resolve<CacheManagerEx>();
            // A cached entry is reused only when it is licensed ("Y") and its VERSION is not
            // expired.
            WhUserLisence whLisenceCache = cache.GetUserLisenseInfo(user.UserID);

            // A cached "N" entry fails this test and also fails the rebuild test below (IS_LISENCE
            // is not empty), so it is returned as false without touching whulModel or the
            // database.
            if (whLisenceCache != null && whLisenceCache.IS_LISENCE == "Y")
            {
                // An expired "Y" entry is dropped so that the block below rebuilds it from the
                // database.
                if (!cache.IsUserLisenseExpired(whLisenceCache.VERSION))
                {
                    whulModel = whLisenceCache;
                    return true;
                }
                else
                {
                    // Setting this to null sends control into the rebuild branch, which creates a
                    // fresh WhUserLisence.
                    whLisenceCache = null;
                }
            }
            #endregion
            #region 授权信息没有，开始构建

            // Reached only when nothing usable was cached: either nothing was found, or an expired
            // "Y" entry was cleared.
            if (whLisenceCache == null || string.IsNullOrEmpty(whLisenceCache.IS_LISENCE))
            {
                string userid = user.UserID;
                // A container is created only when none was passed; UnityTool may also fill wh
                // through the ref.
                if (unity == null)
                {
                    unity = UnityTool.GetUnityContainer(ref wh);
                }
                var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                // The user counts as licensed only when an active user_lisense row exists; its
                // TASK_GAIN_SEQ_TYPE and TASK_LOAD_MODE are copied onto the licence.
                var itemModel = _unitofWork.DataContext.user_lisense.AsNoTracking().FirstOrDefault(f => f.USER_ID == userid && f.IS_ACTIVE == "Y");
                if (itemModel != null)
                {
                    //获取用户授权的角色详情
                    var ruleDetails = _unitofWork.DataContext.user_lisense_detail.AsNoTracking().Where(f => f.USER_ID == userid).ToList();
                    //获取授权的区域ids
                    List<string> AreaIds = _unitofWork.DataContext.user_area.AsNoTracking().Where(f => f.USER_ID == userid).Select(n => n.AREA_ID).ToList();


                    // Stays empty when the user has no rule links, so a licensed user can have
                    // zero DETAIL_RULES, and callers then apply no filtering.
                    List<LisenceRuleData> lisenceRuleData = new List<LisenceRuleData>();
                    // Rule links are user_lisense_detail rows; each one names a
                    // TASK_ASSIGN_RULE_ID.
                    if (ruleDetails.Any())
                    {
                        // First the linked rule ids are collected; the next two steps keep only
                        // the rules whose header is active.
                        var ruleids = ruleDetails.Select(s => s.TASK_ASSIGN_RULE_ID).ToList();
                        // Inactive rule headers drop out here. Example: links to R1 and R2 with
                        // only R1 active leave ruleids = [R1].
                        var _taskAssignRules = _unitofWork.DataContext.task_assign_rule.AsNoTracking().Where(w => ruleids.Contains(w.TASK_ASSIGN_RULE_ID) && w.IS_ACTIVE == "Y").ToList();
                        // ruleids is narrowed to the active headers before the detail lines are
                        // loaded.
                        ruleids = _taskAssignRules.Select(s => s.TASK_ASSIGN_RULE_ID).ToList();
                        // Detail lines are ordered by TASK_ASSIGN_PRIOR, and that order carries
                        // into DETAIL_RULES. The ToList before Select is needed because a
                        // statement lambda cannot become an expression tree, so the mapping runs
                        // in memory. This path does not copy TASK_ASSIGN_SEQUENCE the way
                        // BuildUserLisence does.
                        lisenceRuleData = _unitofWork.DataContext.task_assign_rule_detail.AsNoTracking().Where(w => ruleids.Contains(w.TASK_ASSIGN_RULE_ID)).OrderBy(o => o.TASK_ASSIGN_PRIOR).ToList().Select(s =>
                        {
                            // AutoMapper copies the matching fields; RULE_ID and TYPE are then set
                            // by hand from the rule id and the assign type.
                            var item = WmsAutoMapper.Mapper.Map<task_assign_rule_detail, LisenceRuleData>(s);
                            item.RULE_ID = s.TASK_ASSIGN_RULE_ID;
                            item.TYPE = s.TASK_ASSIGN_TYPE;
                            return item;
                        }).ToList();
                    }
                    // Always true at this point, because the only way in with a non-null value was
                    // the IS_LISENCE check above; the else branch keeps the same field set.
                    if (whLisenceCache == null)
                    {
                        whLisenceCache = new WhUserLisence
                        {
                            WH_GID = wh.WH_GID,
                            IS_LISENCE = "Y",
                            DETAIL_RULES = lisenceRuleData,
                            TASK_GAIN_SEQ_TYPE = itemModel.TASK_GAIN_SEQ_TYPE,
                            TASK_LOAD_MODE = itemModel.TASK_LOAD_MODE,
                            areazonelocdatas = new List<LisenceAreaZoneLocData>(),
                            UserAreaIds = AreaIds
                        };
                    }
                    else
                    {
                        whLisenceCache.IS_LISENCE = "Y";
                        whLisenceCache.DETAIL_RULES = lisenceRuleData;
                        whLisenceCache.TASK_GAIN_SEQ_TYPE = itemModel.TASK_GAIN_SEQ_TYPE;
                        whLisenceCache.TASK_LOAD_MODE = itemModel.TASK_LOAD_MODE;
                        whLisenceCache.areazonelocdatas = new List<LisenceAreaZoneLocData>();
                        whLisenceCache.UserAreaIds = AreaIds;
                    }
                }
                else
                {
                    // With no active user_lisense row, the licence is stored as "N" with no rules,
                    // so later calls return false straight from the cache.
                    if (whLisenceCache == null)
                    {
                        whLisenceCache = new WhUserLisence { WH_GID = wh.WH_GID, IS_LISENCE = "N", DETAIL_RULES = null };//不授权
                    }
                    else
                    {
                        whLisenceCache.IS_LISENCE = "N";
                        whLisenceCache.DETAIL_RULES = null;
                    }
                }

                // UserId and VERSION are stamped in both branches before caching;
                // IsUserLisenseExpired later compares against this VERSION.
                whLisenceCache.UserId = userid;
                // The VERSION comes from CommonMethod.GetVersion and is what IsUserLisenseExpired
                // checks on the next call.
                whLisenceCache.VERSION = CommonMethod.GetVersion();

                // Removes duplicate LOC_IDS in each area entry before storing; here the list is
                // new or null, so the loop only matters if that changes.
                if (whLisenceCache != null && whLisenceCache.areazonelocdatas != null)
                {
                    foreach (var item in whLisenceCache.areazonelocdatas)
                    {
                        item.LOC_IDS = item.LOC_IDS.Distinct().ToList();
                    }
                }
                // The rebuilt licence is cached whether or not it is licensed, so an "N" result is
                // also remembered.
                cache.SetUserLisenseInfo(whLisenceCache);
                whulModel = whLisenceCache;
                // Only a freshly built "Y" licence gives true; whulModel is filled in both cases.
                if (whLisenceCache.IS_LISENCE == "Y")
                {
                    return true;
                }
            }
            #endregion
            // Reached for a cached "N" licence or a freshly built unlicensed one.
            return false;

        }

        /// <summary>
        /// 获取当前登录人的角色授权
        /// </summary>
        /// <param name="userId">登录人：为NULL时取当前登录人</param>
        /// <returns></returns>
        public WhUserLisence GetUserLisense(string userId)
        {
            // A null type means no filtering by TYPE and no requirement that any rule exist.
            return GetUserLisenseByType(userId, null);
        }

        /// <summary>
        /// 获取当前登录用户的授权角色。
        /// </summary>
        /// <param name="userId">用户id</param>
        /// <param name="type">授权角色</param>
        /// <returns></returns>
        public WhUserLisence GetUserLisenseByType(string userId, string type)
        {
            // Sets the instance's userId, which GetUserLisence reads; the value stays in place for
            // later calls on this instance.
            SetUserId(userId);
            WhUserLisence whLisence = GetUserLisence(type);
            // Returns null when the user is not licensed, or when a type is given and no rule of
            // that type remains after GetUserLisence narrows DETAIL_RULES. Example: rules of type
            // "PK" only, asked for "PT", gives null. With a null type, a licensed user with zero
            // rules is still returned.
            if (whLisence == null || whLisence.IS_LISENCE == "N" || (!string.IsNullOrEmpty(type) && whLisence.DETAIL_RULES.Count == 0))
            {
                return null;
            }
            return whLisence;
        }
        /// <summary>
        /// Collects the licences of every user with an active licence that has at least one rule of
        /// the given type. Each iteration calls SetUserId, so afterwards userId holds the last id
        /// in the list.
        /// </summary>
        public List<WhUserLisence> GetUserLisenseByType(string type)
        {
            // Ids come from active user_lisense rows, with duplicates removed.
            var userIds = GetAllUserIds(type);
            var models = new List<WhUserLisence>();
            foreach (var userid in userIds)
            {
                //设置授权
                var model = GetUserLisenseByType(userid, type);
                // Users who are unlicensed, or who have no rule of this type, come back as null
                // and are left out.
                if (model != null)
                {
                    models.Add(model);
                }
            }
            return models;
        }
        /// <summary>
        /// The users with an active license; GetUserLisenseByType(type) then drops those without
        /// a rule of that type.
        /// </summary>
        private List<string> GetAllUserIds(string type)
        {
            // Uses the instance's work context, not a container built from a warehouse.
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // The type argument plays no part in this query; GetUserLisenseByType(userid, type)
            // filters by type afterwards.
            return _unitofWork.DataContext.user_lisense.AsNoTracking().Where(f => f.IS_ACTIVE == "Y").Select(f => f.USER_ID).Distinct().ToList();
        }

        private void SetUserId(string userId)
        {
            // Instance state: every later GetUserLisence call on this object uses this id until it
            // is set again.
            this.userId = userId;
        }
        /// <summary>
        /// 获取授权信息
        /// </summary>
        /// <returns></returns>
        public WhUserLisence GetUserLisence(string type = null)
        {
            // An empty or null userId falls back to the logged-in user.
            string user_id = !string.IsNullOrEmpty(userId) ? userId : UserContext.GetLoginUser().UserID;
            // Unlike CheckUserLisence, a cached entry is used here without any VERSION or
            // IS_LISENCE check.
            WhUserLisence whLisence = cache.GetUserLisenseInfo(user_id);//判断Redis是否存在授权
            if (whLisence == null)//如果没有GetUserLisenseInfo，则重新构建并保存到Redis
            {
                // Only on a cache miss; the result is stored even when it is unlicensed ("N").
                whLisence = BuildUserLisence(user_id);
                if (whLisence != null && whLisence.areazonelocdatas != null)
                {
                    foreach (var item in whLisence.areazonelocdatas)
                    {
                        item.LOC_IDS = item.LOC_IDS.Distinct().ToList();
                    }
                }
                // Stored before any type narrowing, so the cache keeps the full DETAIL_RULES list.
                cache.SetUserLisenseInfo(whLisence);
            }
            //获取用户授权列表已经授权的授权项目
            if (!string.IsNullOrEmpty(type) && whLisence.DETAIL_RULES != null && whLisence.DETAIL_RULES.Count > 0)
            {
                // Narrows DETAIL_RULES on the returned object to rules whose TYPE equals type;
                // this narrowed list is not written back to the cache here.
                whLisence.DETAIL_RULES = whLisence.DETAIL_RULES.Where(n => n.TYPE == type).ToList();
            }
            return whLisence;
        }
        /// <summary>
        /// 构建一个新的用户授权信息
        /// </summary>
        /// <returns></returns>
        private WhUserLisence BuildUserLisence(string userid)
        {
            // Builds the licence for any user id without touching the cache; GetUserLisence caches
            // the result.
            WhUserLisence whLisence = null;
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

            // Same licensing test as CheckUserLisence: an active user_lisense row for the user.
            var itemModel = _unitofWork.DataContext.user_lisense.AsNoTracking().FirstOrDefault(f => f.USER_ID == userid && f.IS_ACTIVE == "Y");
            // WH_GID comes from the warehouse CommonMethod.GetWh returns for this work context, in
            // both the licensed and the unlicensed case.
            var wh = CommonMethod.GetWh(unity);
            if (itemModel != null)
            {
                //获取用户授权的角色详情
                var ruleDetails = _unitofWork.DataContext.user_lisense_detail.AsNoTracking().Where(f => f.USER_ID == userid).ToList();
                //获取授权的区域ids
                List<string> AreaIds = _unitofWork.DataContext.user_area.AsNoTracking().Where(f => f.USER_ID == userid).Select(n => n.AREA_ID).ToList();


                // Filled only when the user has rule links; otherwise a licensed user gets an
                // empty rule list.
                List<LisenceRuleData> lisenceRuleData = new List<LisenceRuleData>();
                if (ruleDetails.Any())
                {
                    var ruleids = ruleDetails.Select(s => s.TASK_ASSIGN_RULE_ID).ToList();
                    var _taskAssignRules = _unitofWork.DataContext.task_assign_rule.AsNoTracking().Where(w => ruleids.Contains(w.TASK_ASSIGN_RULE_ID) && w.IS_ACTIVE == "Y").ToList();
                    ruleids = _taskAssignRules.Select(s => s.TASK_ASSIGN_RULE_ID).ToList();
                    // Same load as in CheckUserLisence: active rule headers, then their detail
                    // lines ordered by TASK_ASSIGN_PRIOR and mapped in memory.
                    lisenceRuleData = _unitofWork.DataContext.task_assign_rule_detail.AsNoTracking().Where(w => ruleids.Contains(w.TASK_ASSIGN_RULE_ID)).OrderBy(o => o.TASK_ASSIGN_PRIOR).ToList().Select(s =>
                    {
                        var item = WmsAutoMapper.Mapper.Map<task_assign_rule_detail, LisenceRuleData>(s);
                        item.RULE_ID = s.TASK_ASSIGN_RULE_ID;
                        item.TYPE = s.TASK_ASSIGN_TYPE;
                        return item;
                    }).ToList();
                    //补充授权规则内容取顺序号
                    foreach (var userlisence in ruleDetails.Where(n => n.TASK_ASSIGN_SEQUENCE.HasValue))
                    {
                        // Only the first mapped line for the rule (the lowest TASK_ASSIGN_PRIOR)
                        // gets the sequence. Example: rule R1 with lines of priority 1 and 2 and a
                        // link sequence of 5 sets 5 only on the priority-1 line.
                        var lisenceRule = lisenceRuleData.FirstOrDefault(n => n.RULE_ID == userlisence.TASK_ASSIGN_RULE_ID);
                        if (lisenceRule != null)
                        {
                            // The per-user sequence overrides the mapped value only when the link
                            // row has one (HasValue above).
                            lisenceRule.TASK_ASSIGN_SEQUENCE = userlisence.TASK_ASSIGN_SEQUENCE;
                        }
                    }
                }
                // areazonelocdatas is left unset here; OutReturn builds it later, per type and
                // rule, when a filter runs.
                whLisence = new WhUserLisence
                {
                    WH_GID = wh.WH_GID,
                    UserId = userid,
                    IS_LISENCE = "Y",
                    DETAIL_RULES = lisenceRuleData,
                    TASK_GAIN_SEQ_TYPE = itemModel.TASK_GAIN_SEQ_TYPE,
                    TASK_LOAD_MODE = itemModel.TASK_LOAD_MODE,
                    UserAreaIds = AreaIds
                };
            }
            else
            {
                // An unlicensed licence has no DETAIL_RULES (null) and no area data.
                whLisence = new WhUserLisence { WH_GID = wh.WH_GID, UserId = userid, IS_LISENCE = "N" };//不授权
            }
            // VERSION is stamped here, and the cache layer later uses it for expiry in
            // CheckUserLisence.
            whLisence.VERSION = CommonMethod.GetVersion();
            return whLisence;
        }


        /// <summary>
        /// 检查是否开启授权，并返回区域仓位关系
        /// </summary>
        /// <param name="type">授权类型，如收货，上架，出库拣货，补货等</param>
        /// <param name="unity"></param>
        /// <param name="wh"></param>
        /// <returns>返回区域仓、仓位关系</returns>
        public static List<LisenceAreaZoneLocData> GetUserLisence(string type, IWmsWorkContext unity, WHConfigQueryDTO wh)
        {
            // Returns the area, zone and location entries already computed for this type, or null
            // when the user is unlicensed, has no rules, or has no area data yet.
            WhUserLisence whulModel = null;
            // May rebuild and cache the licence; no OutReturn call happens here, so entries appear
            // only after a filter method has run for the type.
            if (!UserLisenceMethod.CheckUserLisence(ref whulModel, unity, wh))
            {
                return null;
            }
            if (whulModel == null)
            {
                return null;
            }
            // A licensed user with no rules gets null, the same as an unlicensed one.
            var licenses = whulModel.DETAIL_RULES;
            if (licenses == null || licenses.Count == 0)
            {
                return null;
            }
            // The entries are filtered by type only, across every rule; there may be one entry per
            // rule id.
            var areazonelocdatas = whulModel.areazonelocdatas;
            if (areazonelocdatas != null)
            {
                // Entries are matched by TYPE only, so a type with no computed entries returns an
                // empty list, not null.
                return areazonelocdatas.Where(f => f.TYPE == type).ToList();
            }
            return null;
        }

        /// <summary>
        /// 用户授权查询过滤。不包含状态过滤，状态有具体业务确定
        /// 过滤功能：根据授权过滤区域，库位，订单类型，售出客户类型。
        /// </summary>
        /// <typeparam name="T">泛型过滤层，需要支持loc，to_loc字段</typeparam>
        /// <param name="type">授权类型</param>
        /// <param name="search">动态条件查询</param>
        /// <param name="wh">作业仓</param>
        /// <param name="areaList">查询参数中的区域</param>
        /// <param name="zoneList">查询参数中的仓位</param>
        /// <param name="locList">查询参数中的库位</param>
        /// <summary>
        /// The shipping order ids (SHIPPING_ORDER_ID of the T rows) the user's licence of that type
        /// allows, read through the licence search UserLisenceSearch builds over T; null when the
        /// licence restricts nothing.
        /// </summary>
        public static List<string> RenUserLisenceKeyID<T>(string type, WHConfigQueryDTO wh, List<string> areaIdList = null, List<string> zoneIdList = null, List<string> locList = null, AreaAuthFilterLevel levels = AreaAuthFilterLevel.AREA) where T : class
        {
            // A fresh SearchParameters, so the only conditions counted are the ones
            // UserLisenceSearch adds.
            var search = new SearchParameters();
            // Adds licence conditions to search.QueryModel.Items and may compute and cache area
            // data on the way.
            UserLisenceSearch<T>(type, search, wh, areaIdList, zoneIdList, locList, levels);
            // No conditions means the user is unlicensed, has no rules, or no rule yielded a
            // condition; null tells the caller not to restrict.
            if (search.QueryModel.Items.Count == 0)
            {
                return null;
            }
            // The container may fill wh through the ref; it is used to resolve the repository.
            var unity = UnityTool.GetUnityContainer(ref wh);
            // The id is read by reflection, so T is expected to have a SHIPPING_ORDER_ID property.
            var keyProperty = typeof(T).GetProperty("SHIPPING_ORDER_ID");
            // Loads every T row matching the licence conditions, reads SHIPPING_ORDER_ID from
            // each, and drops empty ids and duplicates. Example: rows with ids S1, S1, "" and S2
            // give [S1, S2].
            return unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<T>(n => true, false)
                .Where(search.QueryModel, "")
                .ToList()
                .Select(n => Convert.ToString(keyProperty.GetValue(n)))
                .Where(n => !string.IsNullOrEmpty(n))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Adds dynamic-search conditions to search for the logged-in user's licence of the given
        /// type. It adds an assignee condition in own-data mode, and for each rule of the type one
        /// In condition on an area, zone or location property of T, or, if T has none of these, on
        /// a key field from OutRenturnMain. Area, zone and location lists computed for a rule are
        /// cached on the licence through OutReturn. Nothing is added when the user is unlicensed or
        /// has no rules.
        /// </summary>
        public static void UserLisenceSearch<T>(string type, SearchParameters search, WHConfigQueryDTO wh, List<string> areaList = null, List<string> zoneList = null, List<string> locList = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.AREA)
        {

            WhUserLisence whulModel = null;
            // UnityTool may fill wh through the ref before it is passed on.
            var unity = UnityTool.GetUnityContainer(ref wh);
            // Unlicensed users, or users whose cached "N" licence is reused, get no conditions, so
            // the query is left unrestricted.
            if (!UserLisenceMethod.CheckUserLisence(ref whulModel, unity, wh))
            {
                return;
            }
            if (whulModel == null)
            {
                return;
            }
            // DETAIL_RULES holds every type; the loop below keeps only rules whose TYPE matches.
            var licenses = whulModel.DETAIL_RULES;
            //没有授权规则，说明不用过滤
            if (licenses == null || licenses.Count == 0)
            {
                return;
            }

            // T's properties are matched by upper-cased name, so the match does not depend on
            // letter case.
            PropertyInfo[] pros = typeof(T).GetProperties();
            // The location property is the first one named LOC or FROM_LOC.
            var prolocModel = pros.FirstOrDefault(f => f.Name.ToUpper() == "LOC" || f.Name.ToUpper() == "FROM_LOC");
            // The zone property is the first whose name contains ZONE_ID, so a name such as
            // TO_ZONE_ID also matches if it comes first.
            var proZoneModel = pros.FirstOrDefault(f => f.Name.ToUpper().Contains(nameof(task_assign_rule_detail.ZONE_ID)));
            // The area property is PICK_AREA or the first name containing AREA_ID;
            // UserLisenceFilter and UserLisenceExec leave out PICK_AREA.
            var proAreaModel = pros.FirstOrDefault(f => f.Name.ToUpper() == "PICK_AREA" || f.Name.ToUpper().Contains(nameof(task_assign_rule_detail.AREA_ID)));


            // The assignee property is ASSIGN_BY or DESIGNATE_BY; it is used only in own-data load
            // mode.
            var assignbyproModel = pros.FirstOrDefault(f => f.Name.ToUpper() == "ASSIGN_BY" || f.Name.ToUpper() == "DESIGNATE_BY");

            // In own-data load mode, with an assignee property on T, rows are also limited to ones
            // assigned to the logged-in user.
            if (assignbyproModel != null && !string.IsNullOrEmpty(whulModel.TASK_LOAD_MODE) && whulModel.TASK_LOAD_MODE == UserLisenceTaskLoadMode.OwnData.OrdinalCode())
            {
                var user = UserContext.GetLoginUser();
                // An Equal condition on the assignee field; it has no OrGroup, unlike the rule
                // conditions below.
                search.QueryModel.Items.Add(new ConditionItem
                {
                    Field = assignbyproModel.Name,
                    Method = QueryMethod.Equal,
                    Value = user.UserID
                });
            }

            // One pass per rule of this type; each pass may add at most one condition.
            foreach (var item in licenses.Where(w => w.TYPE == type))
            {
                // Cached per-rule results from earlier OutReturn calls; the five lists below start
                // empty when there is no entry for this type and rule.
                var areazonelocdatas = whulModel.areazonelocdatas;
                List<string> locids = new List<string>();
                List<string> areaids = new List<string>();
                List<string> zoneids = new List<string>();
                List<string> ordertypes = new List<string>();
                List<string> customertypes = new List<string>();
                // A new list here is handed to OutReturn, which assigns it to
                // whulModel.areazonelocdatas.
                if (areazonelocdatas == null)
                {
                    areazonelocdatas = new List<LisenceAreaZoneLocData>();
                }
                else
                {
                    //存储缓存中授权的区域
                    var resitem = areazonelocdatas.FirstOrDefault(f => f.TYPE == type && f.RULE_ID == item.RULE_ID);
                    // The cached lists are the same instances stored on the licence, so
                    // OutReturn's appends below go straight into the cached entry.
                    if (resitem != null)
                    {
                        locids = resitem.LOC_IDS;
                        zoneids = resitem.ZONE_IDS;
                        areaids = resitem.AREA_IDS;
                        ordertypes = resitem.ORDER_TYPES;
                        customertypes = resitem.CUSTOMER_TYPES;
                    }
                }

                // Recomputes when any of the location, area or zone lists is null or empty, not
                // only when all are; an entry that stays empty is recomputed on every call.
                var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                //存储授权规则需要判断
                if (locids == null || locids.Count == 0 || areaids == null || areaids.Count == 0 || zoneids == null || zoneids.Count == 0)
                {

                    // For each dimension, a caller list replaces the cached one, and a null cached
                    // list with no caller list becomes empty. OutReturn appends into these lists
                    // in place, so a caller's areaList, zoneList or locList grows too.
                    if (areaids == null && areaList == null)
                    {
                        areaids = new List<string>();
                    }
                    else if (areaList != null)
                    {
                        // The caller's area list is passed on by reference, so OutReturn may add
                        // rule areas and stored entries will share it.
                        areaids = areaList;
                    }
                    if (zoneids == null && zoneList == null)
                    {
                        zoneids = new List<string>();
                    }
                    else if (zoneList != null)
                    {
                        zoneids = zoneList;
                    }
                    if (locids == null && locList == null)
                    {
                        locids = new List<string>();
                    }
                    else if (locList != null)
                    {
                        // After this, OutReturn fills the lists from the rule's lines and replaces
                        // the cached entry for this type and rule.
                        locids = locList;
                    }
                    //数据不存在进行授权计算
                    OutReturn(_unitofWork, type, item.RULE_ID, areaids, zoneids, locids, areazonelocdatas, whulModel, wh, ordertypes, customertypes);



                }

                // The area condition is used only when filterLevel is not AREA. With the default
                // AREA level, a T that has an area property and a ZONE_ID-like property gets the
                // zone condition instead.
                if (proAreaModel != null && areaids != null && areaids.Any() && filterLevel != AreaAuthFilterLevel.AREA)
                {
                    // The OrGroup text carries the field kind and the rule id; how groups combine
                    // is left to the dynamic search's Where.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = proAreaModel.Name,
                        Method = QueryMethod.In,
                        Value = areaids,
                        OrGroup = "AREA_ID," + item.RULE_ID
                    });
                }
                else if (proZoneModel != null && zoneids != null && zoneids.Any())
                {

                    // Chosen when the area condition was skipped and zone ids exist; the OrGroup
                    // is tagged ZONE_ID and the rule id.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = proZoneModel.Name,
                        Method = QueryMethod.In,
                        Value = zoneids,
                        OrGroup = "ZONE_ID," + item.RULE_ID
                    });
                }
                else if (prolocModel != null && locids != null && locids.Any())
                {
                    // Chosen only when no area or zone condition applied and location ids exist.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = prolocModel.Name,
                        Method = QueryMethod.In,
                        Value = locids,
                        OrGroup = "LOC," + item.RULE_ID
                    });
                }
                else if (prolocModel == null && proAreaModel == null && proZoneModel == null)
                {
                    // Fallback for a T with none of the three property kinds: the licence is
                    // turned into key ids of the document type.
                    List<LisenceMainData> maindatas = new List<LisenceMainData>();
                    // At ZONE level the zone ids go in the location slot, and OutRenturnMain then
                    // filters PK rows by L.ZONE_ID instead of LOC.
                    if (filterLevel == AreaAuthFilterLevel.ZONE)
                    {
                        // Only this path passes filterLevel on; UserLisenceFilter and
                        // UserLisenceExec use the default AREA level.
                        locids = zoneids;
                    }

                    // OutRenturnMain adds an entry for PT, PK, REP and COUNT only; in own-data
                    // mode it also limits rows to the logged-in user.
                    OutRenturnMain(_unitofWork, type, locids, maindatas, ordertypes, customertypes, filterLevel: filterLevel, taskLoadMode: whulModel.TASK_LOAD_MODE);
                    //根据type找到对应的主表字段进行过滤
                    var mdmodel = maindatas.FirstOrDefault(f => f.TYPE == type);
                    // This uses the same "AREA_ID," OrGroup prefix as the area condition, although
                    // it filters a key field.
                    search.QueryModel.Items.Add(new ConditionItem
                    {
                        Field = mdmodel.FIELD,
                        Method = QueryMethod.In,
                        Value = mdmodel.MAIN_IDS,
                        OrGroup = "AREA_ID," + item.RULE_ID
                    });
                }


            }
        }
        /// <summary>
        /// 用户授权查询数据过滤。
        /// 过滤功能：根据授权过滤区域，库位，订单类型，售出客户类型。
        /// 过滤机制，通过规则按顺序号依次查询过滤后，合并数据。
        /// </summary>
        /// <typeparam name="T">泛型过滤层，需要支持loc，to_loc字段</typeparam>
        /// <param name="type">授权类型</param>
        /// <param name="models">数据源</param>
        /// <param name="wh">作业仓</param>
        /// <param name="areaList">查询参数中的区域</param>
        /// <param name="zoneList">查询参数中的仓位</param>
        /// <param name="locList">查询参数中的库位</param>
        public static List<T> UserLisenceFilter<T>(string type, List<T> models, WHConfigQueryDTO wh, List<string> areaList = null, List<string> zoneList = null, List<string> locList = null)
        {

            // Returns a new list of the rows the user's licence of this type allows, or the same
            // models list when nothing restricts them. Results from the own-data check and from
            // each rule are combined as a union.
            WhUserLisence whulModel = null;
            var unity = UnityTool.GetUnityContainer(ref wh);
            if (!UserLisenceMethod.CheckUserLisence(ref whulModel, unity, wh))
            {
                // Unlicensed users, those with a cached "N", or those with no rules get the input
                // list back unchanged.
                return models;
            }
            if (whulModel == null)
            {
                return models;
            }
            var licenses = whulModel.DETAIL_RULES;
            //没有授权规则，说明不用过滤
            if (licenses == null || licenses.Count == 0)
            {
                return models;
            }

            // Collects the union. If the user has rules but none of this type, and own-data mode
            // adds nothing, the result is an empty list.
            var filterModels = new List<T>();

            // Same property lookups as UserLisenceSearch, except that the area match here is by
            // AREA_ID only, without PICK_AREA.
            PropertyInfo[] pros = typeof(T).GetProperties();
            // The first property named LOC or FROM_LOC, in any case, becomes the location key.
            var prolocModel = pros.FirstOrDefault(f => f.Name.ToUpper() == "LOC" || f.Name.ToUpper() == "FROM_LOC");
            var proZoneModel = pros.FirstOrDefault(f => f.Name.ToUpper().Contains(nameof(task_assign_rule_detail.ZONE_ID)));
            // Without PICK_AREA, a type whose only area property is PICK_AREA falls to the zone,
            // location or key-field paths.
            var proAreaModel = pros.FirstOrDefault(f => f.Name.ToUpper().Contains(nameof(task_assign_rule_detail.AREA_ID)));

            // Same assignee lookup as UserLisenceSearch; it matters only in own-data load mode.
            var assignbyproModel = pros.FirstOrDefault(f => f.Name.ToUpper() == "ASSIGN_BY" || f.Name.ToUpper() == "DESIGNATE_BY");

            // In own-data mode, rows assigned to the logged-in user are added first; the rule
            // passes then add further rows.
            if (assignbyproModel != null && !string.IsNullOrEmpty(whulModel.TASK_LOAD_MODE) && whulModel.TASK_LOAD_MODE == UserLisenceTaskLoadMode.OwnData.OrdinalCode())
            {
                var user = UserContext.GetLoginUser();
                // DefaultLambdaExpression builds a predicate over T; Append and Contains set the
                // comparison, and the predicate is compiled and run in memory.
                var expr = new DefaultLambdaExpression<T>();
                expr.Append(assignbyproModel, user.UserID);
                // The compiled predicate runs over the in-memory list; rows whose assignee value
                // equals the user id are kept.
                var fms = models.Where(expr.GetExpression().Compile()).ToList();
                // Rows whose hash code is already in the result are skipped, so a row matched by
                // several rules appears once.
                filterModels.AddRange(fms.Where(w => !filterModels.Select(s => s.GetHashCode()).Contains(w.GetHashCode())));
            }

            // Each rule of this type adds its matching rows; rules of other types are ignored.
            foreach (var item in licenses.Where(w => w.TYPE == type))
            {
                var areazonelocdatas = whulModel.areazonelocdatas;
                List<string> locids = new List<string>();
                List<string> areaids = new List<string>();
                List<string> zoneids = new List<string>();
                List<string> ordertypes = new List<string>();
                List<string> customertypes = new List<string>();
                if (areazonelocdatas == null)
                {
                    areazonelocdatas = new List<LisenceAreaZoneLocData>();
                }
                else
                {
                    //存储缓存中授权的区域
                    var resitem = areazonelocdatas.FirstOrDefault(f => f.TYPE == type && f.RULE_ID == item.RULE_ID);
                    if (resitem != null)
                    {
                        locids = resitem.LOC_IDS;
                        zoneids = resitem.ZONE_IDS;
                        areaids = resitem.AREA_IDS;
                        ordertypes = resitem.ORDER_TYPES;
                        customertypes = resitem.CUSTOMER_TYPES;
                    }
                }

                // The recompute step below is the same as in UserLisenceSearch: caller lists
                // replace cached ones, and OutReturn appends into them in place.
                var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                //存储授权规则需要判断
                if (locids == null || locids.Count == 0 || areaids == null || areaids.Count == 0 || zoneids == null || zoneids.Count == 0)
                {

                    // A null cached list and no caller list become empty; a given caller list is
                    // used as is.
                    if (areaids == null && areaList == null)
                    {
                        areaids = new List<string>();
                    }
                    else if (areaList != null)
                    {
                        areaids = areaList;
                    }
                    if (zoneids == null && zoneList == null)
                    {
                        zoneids = new List<string>();
                    }
                    else if (zoneList != null)
                    {
                        zoneids = zoneList;
                    }
                    if (locids == null && locList == null)
                    {
                        locids = new List<string>();
                    }
                    else if (locList != null)
                    {
                        locids = locList;
                    }
                    //数据不存在进行授权计算
                    OutReturn(_unitofWork, type, item.RULE_ID, areaids, zoneids, locids, areazonelocdatas, whulModel, wh, ordertypes, customertypes);



                }
                // A fresh predicate per rule, so conditions from different rules never combine
                // inside one expression.
                var expr = new DefaultLambdaExpression<T>();
                // The order here is location, then zone, then area, the reverse of
                // UserLisenceSearch, so the narrowest non-empty list available on T is used.
                if (prolocModel != null && locids != null && locids.Any())
                {
                    // Keeps rows whose location value is in this rule's location ids.
                    expr.Contains(prolocModel, locids);
                    var fms = models.Where(expr.GetExpression().Compile()).ToList();
                    filterModels.AddRange(fms.Where(w => !filterModels.Select(s => s.GetHashCode()).Contains(w.GetHashCode())));
                }
                else if (proZoneModel != null && zoneids != null && zoneids.Any())
                {
                    // Used only when T has no location property or this rule produced no location
                    // ids.
                    expr.Contains(proZoneModel, zoneids);
                    var fms = models.Where(expr.GetExpression().Compile()).ToList();
                    filterModels.AddRange(fms.Where(w => !filterModels.Select(s => s.GetHashCode()).Contains(w.GetHashCode())));
                }
                else if (proAreaModel != null && areaids != null && areaids.Any())
                {
                    // Last of the three: area ids are used only when both the location and zone
                    // paths were unavailable.
                    expr.Contains(proAreaModel, areaids);
                    var fms = models.Where(expr.GetExpression().Compile()).ToList();
                    filterModels.AddRange(fms.Where(w => !filterModels.Select(s => s.GetHashCode()).Contains(w.GetHashCode())));
                }
                else if (prolocModel == null && proAreaModel == null && proZoneModel == null)
                {
                    //根据type找到对应的主表字段进行过滤
                    List<LisenceMainData> maindatas = new List<LisenceMainData>();
                    // No filterLevel is passed here, so for PK the location ids are matched on
                    // LOC.
                    OutRenturnMain(_unitofWork, type, locids, maindatas, ordertypes, customertypes, taskLoadMode: whulModel.TASK_LOAD_MODE);
                    var mdmodel = maindatas.FirstOrDefault(f => f.TYPE == type);
                    // The key field is matched by exact property name; when T lacks it, this rule
                    // adds no rows.
                    var fieldp = pros.FirstOrDefault(f => f.Name == mdmodel.FIELD);//过滤关键字是否存在
                    // If the key property is missing, nothing is added for this rule, and the
                    // result may stay empty.
                    if (fieldp != null)
                    {
                        expr.Contains(fieldp, mdmodel.MAIN_IDS);
                        var fms = models.Where(expr.GetExpression().Compile()).ToList();
                        filterModels.AddRange(fms.Where(w => !filterModels.Select(s => s.GetHashCode()).Contains(w.GetHashCode())));
                    }
                }


            }
            // A new list: rows in their original order per rule pass, with rows added by an
            // earlier pass coming first.
            return filterModels;
        }
        /// <summary>
        /// 用户授权构建，
        /// 构建功能：1.授权过滤出来的库位：单表  2.授权过滤出来的主键数据：多表情况下反查时使用
        /// type is null = "PT","PK","REP","COUNT"
        /// </summary>
        /// <param name="_unitofWork"></param>
        /// <param name="type">功能授权标识</param>
        /// <param name="ruleid">授权规则</param>
        /// <param name="areaids">传入查询库位过滤区域</param>
        /// <param name="zoneids">传入查询库位过滤仓位</param>
        /// <param name="locids">传入查询库位过滤库位</param>
        /// <param name="areazonelocdatas"></param>
        /// <param name="whulModel"></param>
        /// <param name="wh"></param>
        public static void OutReturn(UnitOfWork<scmwmsContext> _unitofWork, string type, string ruleid, List<string> areaids, List<string> zoneids, List<string> locids, List<LisenceAreaZoneLocData> areazonelocdatas, WhUserLisence whulModel, WHConfigQueryDTO wh, List<string> ordertypes, List<string> customertypes, bool isLocConvert = true)
        {
            // Only active detail lines of this rule and type are used, in priority order; when
            // there are none, nothing is changed and nothing is cached.
            var linebyRules = _unitofWork.DataContext.task_assign_rule_detail.AsNoTracking().Where(w => w.TASK_ASSIGN_RULE_ID == ruleid && w.IS_ACTIVE == "Y" && w.TASK_ASSIGN_TYPE == type).OrderBy(o => o.TASK_ASSIGN_PRIOR).ToList();
            // With no lines, the caller's lists stay as they were and no area entry is added for
            // this rule.
            if (linebyRules == null || !linebyRules.Any())
            {
                return;
            }
            // Pairs of rule id and line id; later they choose which filter rows apply to each
            // line.
            var ruleLines = linebyRules.Select(s => new { TASK_ASSIGN_RULE_ID = s.TASK_ASSIGN_RULE_ID, LINE_ID = s.LINE_ID }).ToList();
            // The line ids limit the filter rows loaded to this rule's active lines of this type.
            var rulelineids = ruleLines.Select(s => s.LINE_ID).ToList();

            //3.获取仓位数据，没有仓位数据就通过area获取
            var filterlist = _unitofWork.DataContext.task_assign_rule_filter.AsNoTracking().Where(w => w.TASK_ASSIGN_RULE_ID == ruleid && rulelineids.Contains(w.LINE_ID)).ToList();
            // Location usages from every line are gathered into one list, without removing
            // duplicates.
            List<string> locUsagelist = new List<string>();
            // Every line adds its areas, zones and location usages, and for PK its order and
            // customer types, into the caller's lists.
            linebyRules.ForEach(f =>
            {
                 //1.构建仓位  
                if (!string.IsNullOrEmpty(f.EXECUTE_AREA))
                {
                    // Comma-separated areas, with empty parts removed; values not already in the
                    // list are appended. Example: "A1,,A2" with areaids [A1] adds A2.
                    areaids.AddRange(f.EXECUTE_AREA.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Where(w => !areaids.Contains(w)));
                }
                if (!string.IsNullOrEmpty(f.EXECUTE_ZONE))
                {
                    // Zones are merged the same way as areas.
                    zoneids.AddRange(f.EXECUTE_ZONE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList().Where(w => !zoneids.Contains(w)));
                   
                }
                 //1.构建库容
                 if (!string.IsNullOrEmpty(f.LOC_USAGE))
                {
                    // Usages are added as listed, duplicates included; they limit the location
                    // lookups below.
                    locUsagelist.AddRange(f.LOC_USAGE.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
                }

                //2.构建订单类型
                if (type == "PK")
                {
                    // Order types and customer types are collected only for PK and are used later
                    // by OutRenturnMain's SQL.
                    if (!string.IsNullOrEmpty(f.ORDER_TYPE_SC))
                    {
                        // Appended to the caller's ordertypes list, which is also the list stored
                        // in the area entry below.
                        ordertypes.AddRange(f.ORDER_TYPE_SC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
                    }
                    //3.构建客户类型
                    if (!string.IsNullOrEmpty(f.CUSTOMER_TYPE_PSC))
                    {
                        // Customer types also go into the list stored in the area entry.
                        customertypes.AddRange(f.CUSTOMER_TYPE_PSC.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList());
                    }
                }

             });
            // Each area is expanded to its zones through area_detail. With isLocConvert false,
            // this and the zone-based location lookups are skipped.
            if (areaids.Count > 0 & isLocConvert)
            {
                // Zones belonging to any of the collected areas, without duplicates.
                var zones = _unitofWork.DataContext.area_detail.AsNoTracking().Where(w => areaids.Contains(w.AREA_ID)).Select(s => s.ZONE_ID).Distinct().ToList();
                // Zones not already present are appended, so areas and explicit zones both count.
                zoneids.AddRange(zones.Where(w => !zoneids.Contains(w)));//加入仓位

            }
         
            //加入库区条件下，原仓位限制改成库区限制
            var temp_location = new List<location>();
            // Three cases: zones and usages give the locations in those zones with one of those
            // usages; zones alone give every location in them; usages alone give locations with
            // that usage anywhere. Example: zones [Z1] and usages [U1] load only the Z1 locations
            // with usage U1.
            if (zoneids.Count > 0 && locUsagelist.Count > 0 & isLocConvert)
            {
                // Both conditions must hold: the zone is one of zoneids and LOC_USAGE_SC is one of
                // the usages.
                temp_location.AddRange(_unitofWork.DataContext.locations.AsNoTracking().Where(w => zoneids.Contains(w.ZONE_ID) && locUsagelist.Contains(w.LOC_USAGE_SC)).ToList());
            }
            else if (zoneids.Count > 0 & isLocConvert)
            {
                // No usage limit: every location in the collected zones.
                temp_location.AddRange(_unitofWork.DataContext.locations.AsNoTracking().Where(w => zoneids.Contains(w.ZONE_ID)).ToList());
            }
            else if (locUsagelist.Count > 0) {
                // Reached when there are no zones, or when isLocConvert is false; zones are not
                // considered here.
                temp_location.AddRange(_unitofWork.DataContext.locations.AsNoTracking().Where(w => locUsagelist.Contains(w.LOC_USAGE_SC)).ToList());
            }
            // Filter rows narrow the candidate locations only when some locations were found.
            if (temp_location.Count > 0)
            {
                // Each line's filter rows are applied in turn to the shrinking list, so the result
                // has to pass every line's filters.
                foreach (var item in ruleLines)//取授权规则最小编号
                {
                    // Only filter rows of this exact rule and line apply; RuleFilter replaces
                    // temp_location through the ref.
                    RuleFilter(filterlist.Where(w => w.TASK_ASSIGN_RULE_ID == item.TASK_ASSIGN_RULE_ID && w.LINE_ID == item.LINE_ID).ToList(), ref temp_location);
                }
                // The surviving location codes, without duplicates, are appended to the location
                // ids already present.
                locids.AddRange(temp_location.Select(s => s.LOC).Distinct().ToList());
            }
            // If the rule gave only usages, the zones are taken from the locations found;
            // duplicates are possible here and are not removed.
            if (zoneids == null || zoneids.Count == 0)
            {
                if (temp_location != null && temp_location.Count > 0)
                {
                    // Zone ids come from each remaining location, one per location.
                    zoneids.AddRange(temp_location.Select(x => x.ZONE_ID));
                }
            }

            // Lines are in priority order, so the first line's MAX_TASK_COUNT and
            // DEFAULT_TASK_COUNT apply to the whole rule, with 0 when null.
            var onerule = linebyRules.First();
            // Areas are derived from the zones only when the rule gave no areas; every area that
            // lists one of those zones is added.
            if (areaids == null || areaids.Count == 0)
            {
                if (zoneids != null && zoneids.Count > 0)
                {
                    // The area_detail rows for the zones give the area ids, duplicates included.
                    areaids.AddRange(_unitofWork.DataContext.area_detail.AsNoTracking().Where(w => zoneids.Contains(w.ZONE_ID))?.Select(x => x.AREA_ID)?.ToList());
                }
            }
            // At most one entry is kept per type and rule; an older one is removed before the new
            // one is added.
            var areamodel = areazonelocdatas.FirstOrDefault(f => f.TYPE == type && f.RULE_ID == ruleid);
            if (areamodel != null)
            {
                // The new entry has the same type and rule id, so lookups in the filter methods
                // find this one.
                areazonelocdatas.Remove(areamodel);
            }
            // The entry holds the same list instances the caller keeps using, so later appends by
            // the caller change the cached object as well.
            areazonelocdatas.Add(new LisenceAreaZoneLocData { TYPE = type, AREA_IDS = areaids, ZONE_IDS = zoneids, LOC_IDS = locids, ORDER_TYPES = ordertypes, CUSTOMER_TYPES = customertypes, RULE_ID = ruleid, MAX_TASK_COUNT = onerule.MAX_TASK_COUNT.GetValueOrDefault(), DEFAULT_TASK_COUNT = onerule.DEFAULT_TASK_COUNT.GetValueOrDefault() });

            // Needed when the caller passed a new local list because the licence had none.
            whulModel.areazonelocdatas = areazonelocdatas;
            // The cache comes from a container built from wh, which the call may fill through the
            // ref.
            var cache = UnityTool.GetUnityContainer(ref wh).Resolve<CacheManagerEx>();
            // Before saving, duplicates are removed from each entry's location list, so later
            // reads see distinct location ids.
            if (whulModel != null && whulModel.areazonelocdatas != null)
            {
                foreach (var item in whulModel.areazonelocdatas)
                {
                    // This assigns a new list to LOC_IDS, so the entry no longer shares the
                    // caller's locids instance.
                    item.LOC_IDS = item.LOC_IDS.Distinct().ToList();
                }
            }
            // The whole licence is saved, so the next check for this user reuses these area
            // entries.
            cache.SetUserLisenseInfo(whulModel);

        }
        /// <summary>
        /// 用户授权构建
        /// 构建功能：授权过滤出来的主键数据：过滤出客户类型、订单类型过滤的订单号和容器号
        /// type is null = "PT","PK","REP","COUNT"
        /// </summary>
        /// <param name="_unitofWork"></param>
        /// <param name="type">功能授权标识</param>
        /// <param name="locids">传入查询库位</param>
        /// <param name="maindatas">返回查询主键数据</param>
        /// <param name="ordertypes">传入查询订单类型过滤</param>
        /// <param name="customertypes">传入查询客户类型过滤</param>
        private static void OutRenturnMain(UnitOfWork<scmwmsContext> _unitofWork, string type, List<string> locids, List<LisenceMainData> maindatas, List<string> ordertypes, List<string> customertypes, string execstep = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.AREA, string taskLoadMode = null)
        {
            //2.根据库位数据和主参数反查其他主键数据
            var user = UserContext.GetLoginUser();
            // Location ids are split into chunks of 1000 for the IN lists. Example: 2300 ids give
            // chunks of 1000, 1000 and 300; the loop stops at a chunk under 500 or at an empty
            // chunk.
            List<List<string>> grouplocids = new List<List<string>>();//库位按1000分组执行
            // With no location ids, PT, REP and COUNT give empty id lists, and PK runs the query
            // with no location limit.
            if (locids != null && locids.Any())
            {
                var index = 0;
                // Up to 1000 ids go through as a single chunk.
                if (locids.Count > 1000)
                {
                    while (true)
                    {
                        // Takes the next chunk of up to 1000 ids.
                        var temlocids = locids.Skip(index * 1000).Take(1000).ToList();
                        if (temlocids.Count == 0) { break; }
                        grouplocids.Add(temlocids);
                        // A chunk of 500 to 999 ids does not stop the loop, but the next chunk is
                        // empty and ends it.
                        if (temlocids.Count < 500)
                        {
                            break;
                        }
                        index++;
                    }
                }
                else
                {
                    // The caller's list itself is the only chunk.
                    grouplocids.Add(locids);
                }
            }


            // PT: receipts of putaway lines that are not complete and sit at one of the locations.
            if (type == "PT")
            {
                //查找未完成上架明细对应的收货单
                var rightreceiptid = new List<string>();
                foreach (var grpids in grouplocids)
                {
                    // Lines whose status is Complete are left out; each chunk is queried
                    // separately.
                    var putawaydatas = _unitofWork.DataContext.putaway_detail.AsNoTracking().Where(w => !new int[] { PutawayStatus.Complete }.Contains(w.PT_STATUS_SC) && grpids.Contains(w.LOC)).ToList();
                    // Duplicates are removed within each chunk, but a receipt may repeat across
                    // chunks.
                    rightreceiptid.AddRange(putawaydatas.Select(s => s.RECEIPT_ID).Distinct().ToList());
                }
                // The key field is RECEIPT_ID; UserLisenceSearch and UserLisenceFilter filter T on
                // it.
                maindatas.Add(new LisenceMainData { FIELD = "RECEIPT_ID", TYPE = "PT", MAIN_IDS = rightreceiptid });
            }

            //2.批量查找主键数据：可获取拣货订单、补货任务和盘点任务
            else if (type == "PK")
            {
                // PK: shipping orders from pick details and from stockup details; stockup rows add
                // only orders not yet collected.
                var shippingorderids = new List<string>();
                //1.查找拣货汇总表数据
                if (grouplocids.Any())
                {
                    // Each chunk builds two SQL strings: one over pick details and one over
                    // stockup details.
                    foreach (var grpids in grouplocids)
                    {
                        // Status codes are excluded as written; the location join lets the
                        // zone-level filter use L.ZONE_ID.
                        string sql = " SELECT SPD.SHIPPING_ORDER_ID,SPD.LOC,SPD.ALLOCATED_QTY,SPD.PICKED_QTY,SPD.REVIEWED_QTY FROM SHIPPING_PICK_DETAIL SPD \r\n                                JOIN SHIPPING_ORDER SO ON SPD.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID\r\n                                JOIN SHIPPING_TRADE_PARTNER STP ON SPD.SHIPPING_ORDER_ID = STP.SHIPPING_ORDER_ID\r\n                                INNER JOIN location l ON spd.LOC = l.LOC\r\n                                LEFT JOIN CUSTOMER C ON STP.CUSTOMER_ID = C.CUSTOMER_ID\r\n                                WHERE SPD.ORDER_STATUS_SC NOT IN('150', '60') ";
                        // Stockup rows use their own status column and codes.
                        string sql1 = " SELECT SSD.SHIPPING_ORDER_ID,SSD.LOC FROM SHIPPING_STOCKUP_DETAIL SSD \r\n                            JOIN SHIPPING_ORDER SO ON SSD.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID\r\n                            JOIN SHIPPING_TRADE_PARTNER STP ON SSD.SHIPPING_ORDER_ID = STP.SHIPPING_ORDER_ID\r\n                            INNER JOIN location l ON SSD.LOC = l.LOC\r\n                            LEFT JOIN CUSTOMER C ON STP.CUSTOMER_ID = C.CUSTOMER_ID\r\n                            WHERE SSD.STOCKUP_STATUS_SC NOT IN ('150','30') ";
                        // At AREA level the ids are matched on LOC; at any other level they are
                        // matched on the location's ZONE_ID.
                        if (filterLevel == AreaAuthFilterLevel.AREA)
                        {
                            sql += " AND SPD.LOC IN ('" + string.Join("','", grpids.Select(SqlText)) + "')";
                            sql1 += " AND SSD.LOC IN ('" + string.Join("','", grpids.Select(SqlText)) + "')";
                        }
                        else
                        {
                            // At zone level the same chunk holds zone ids, as UserLisenceSearch
                            // passes zoneids.
                            sql += " AND  L.ZONE_ID IN ('" + string.Join("','", grpids.Select(SqlText)) + "')";
                            sql1 += " AND  L.ZONE_ID IN ('" + string.Join("','", grpids.Select(SqlText)) + "')";
                        }
                        // In own-data mode only rows marked assigned or designated to the
                        // logged-in user are kept.
                        if (taskLoadMode == UserLisenceTaskLoadMode.OwnData.OrdinalCode())
                        {
                            sql += " AND SPD.IS_ASSIGN = 'Y' AND SPD.ASSIGN_BY = '" + SqlText(user.UserID) + "'";
                            sql1 += " AND SSD.IS_DESIGNATE = 'Y' AND SSD.DESIGNATE_BY = '" + SqlText(user.UserID) + "'";
                        }
                        // Order types collected by OutReturn for PK, matched on the shipping
                        // order.
                        if (ordertypes != null && ordertypes.Any())
                        {
                            sql += " AND SO.ORDER_TYPE_SC IN ('" + string.Join("','", ordertypes.Select(SqlText)) + "')";
                            sql1 += " AND SO.ORDER_TYPE_SC  IN ('" + string.Join("','", ordertypes.Select(SqlText)) + "')";
                        }
                        // Rows without a customer are left out whenever customer types are given.
                        if (customertypes != null && customertypes.Any())
                        {
                            sql += "  AND C.CUSTOMER_ID IS NOT NULL AND C.CUSTOMER_TYPE_PSC IN ('" + string.Join("','", customertypes.Select(SqlText)) + "')";
                            sql1 += " AND C.CUSTOMER_ID IS NOT NULL AND C.CUSTOMER_TYPE_PSC  IN ('" + string.Join("','", customertypes.Select(SqlText)) + "')";
                        }

                        //2.查找出货订单
                        var taskdatas = _unitofWork.DataContext.Database.SqlQuery<ShippingPickDetailQuery>(sql, null).ToList();
                        // execstep limits pick rows by quantity: Pick keeps rows with
                        // ALLOCATED_QTY above 0, and Shipping keeps rows with PICKED_QTY above 0.
                        if (!string.IsNullOrEmpty(execstep))
                        {
                            // execstep is compared with the enum names as strings.
                            if (execstep == OrderOptionStep.Pick.ToString())
                            {
                                taskdatas = taskdatas.Where(w => w.ALLOCATED_QTY > 0).ToList();
                            }
                            if (execstep == OrderOptionStep.Review.ToString())
                            {
                                taskdatas = taskdatas.Where(w => w.SHIPPED_QTY + w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                            }
                            // Rows with PICKED_QTY of 0 are dropped for the Shipping step.
                            if (execstep == OrderOptionStep.Shipping.ToString())
                            {
                                taskdatas = taskdatas.Where(w => w.PICKED_QTY > 0).ToList();
                            }
                        }

                        // Pick order ids, with duplicates removed per chunk.
                        shippingorderids.AddRange(taskdatas.Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList());
                        //2.查找运输单出货订单
                        var taskdatas1 = _unitofWork.DataContext.Database.SqlQuery<ShippingStockupQuery>(sql1, null).ToList();

                        // Stockup orders already found through pick details are dropped; this
                        // compares against every chunk collected so far.
                        if (taskdatas1.Any() && shippingorderids.Any())
                        {
                            // Removes stockup rows whose order was already added.
                            taskdatas1 = taskdatas1.Where(w => !shippingorderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                        }

                        if (taskdatas1.Any())
                        {
                            // Stockup order ids are added last, with duplicates removed per chunk.
                            shippingorderids.AddRange(taskdatas1.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                        }
                    }
                }
                else
                {
                    // Without location ids, the same two queries run with no location join or
                    // location filter, so every matching order of the other filters is allowed.
                    StringBuilder sql = new StringBuilder();
                    sql.AppendFormat("SELECT SPD.SHIPPING_ORDER_ID,SPD.LOC,SPD.ALLOCATED_QTY,SPD.PICKED_QTY,SPD.REVIEWED_QTY FROM SHIPPING_PICK_DETAIL SPD \r\n                                JOIN SHIPPING_ORDER SO ON SPD.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID\r\n                                JOIN SHIPPING_TRADE_PARTNER STP ON SPD.SHIPPING_ORDER_ID = STP.SHIPPING_ORDER_ID\r\n                                LEFT JOIN CUSTOMER C ON STP.CUSTOMER_ID = C.CUSTOMER_ID\r\n                                WHERE SPD.ORDER_STATUS_SC NOT IN('150', '60')");
                    StringBuilder sql1 = new StringBuilder();
                    sql1.AppendFormat("SELECT SSD.SHIPPING_ORDER_ID,SSD.LOC FROM SHIPPING_STOCKUP_DETAIL SSD \r\n                            JOIN SHIPPING_ORDER SO ON SSD.SHIPPING_ORDER_ID = SO.SHIPPING_ORDER_ID\r\n                            JOIN SHIPPING_TRADE_PARTNER STP ON SSD.SHIPPING_ORDER_ID = STP.SHIPPING_ORDER_ID\r\n                            LEFT JOIN CUSTOMER C ON STP.CUSTOMER_ID = C.CUSTOMER_ID\r\n                            WHERE SSD.STOCKUP_STATUS_SC NOT IN ('150','30')");

                    // Own-data mode applies without locations too; values go through SqlText as in
                    // the chunked branch.
                    if (taskLoadMode == UserLisenceTaskLoadMode.OwnData.OrdinalCode())
                    {
                        sql.AppendFormat(" AND SPD.IS_ASSIGN = 'Y' AND SPD.ASSIGN_BY = '{0}'", SqlText(user.UserID));
                        sql1.AppendFormat(" AND SSD.IS_DESIGNATE = 'Y' AND SSD.DESIGNATE_BY = '{0}'", SqlText(user.UserID));
                    }
                    if (ordertypes != null && ordertypes.Any())
                    {
                        sql.AppendFormat(" AND SO.ORDER_TYPE_SC IN('{0}')", string.Join("','", ordertypes.Select(SqlText)));
                        sql1.AppendFormat(" AND SO.ORDER_TYPE_SC IN('{0}')", string.Join("','", ordertypes.Select(SqlText)));
                    }
                    if (customertypes != null && customertypes.Any())
                    {
                        sql.AppendFormat(" AND C.CUSTOMER_ID IS NOT NULL AND C.CUSTOMER_TYPE_PSC IN('{0}')", string.Join("','", customertypes.Select(SqlText)));
                        sql1.AppendFormat(" AND C.CUSTOMER_ID IS NOT NULL AND C.CUSTOMER_TYPE_PSC IN('{0}')", string.Join("','", customertypes.Select(SqlText)));
                    }

                    //2.查找出货订单
                    var taskdatas = _unitofWork.DataContext.Database.SqlQuery<ShippingPickDetailQuery>(sql.ToString(), null).ToList();
                    // The same quantity rules by execstep as in the chunked branch.
                    if (!string.IsNullOrEmpty(execstep))
                    {
                        if (execstep == OrderOptionStep.Pick.ToString())
                        {
                            taskdatas = taskdatas.Where(w => w.ALLOCATED_QTY > 0).ToList();
                        }
                        if (execstep == OrderOptionStep.Review.ToString())
                        {
                            taskdatas = taskdatas.Where(w => w.SHIPPED_QTY + w.PICKED_QTY - w.REVIEWED_QTY > 0).ToList();
                        }
                        if (execstep == OrderOptionStep.Shipping.ToString())
                        {
                            taskdatas = taskdatas.Where(w => w.PICKED_QTY > 0).ToList();
                        }
                    }


                    // Pick orders are added first, and then stockup orders not already present.
                    shippingorderids.AddRange(taskdatas.Select(w => w.SHIPPING_ORDER_ID).Distinct().ToList());
                    //2.查找运输单出货订单
                    var taskdatas1 = _unitofWork.DataContext.Database.SqlQuery<ShippingStockupQuery>(sql1.ToString(), null).ToList();

                    // Stockup rows whose order is already allowed through pick details are
                    // removed.
                    if (taskdatas1.Any() && shippingorderids.Any())
                    {
                        taskdatas1 = taskdatas1.Where(w => !shippingorderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                    }


                    if (taskdatas1.Any())
                    {
                        shippingorderids.AddRange(taskdatas1.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList());
                    }
                }

                // The key field is SHIPPING_ORDER_ID; it is also the field RenUserLisenceKeyID
                // reads.
                maindatas.Add(new LisenceMainData { FIELD = "SHIPPING_ORDER_ID", TYPE = "PK", MAIN_IDS = shippingorderids });
            }

            else if (type == "REP")
            {
                // REP: replenishments that are not closed or complete, taken from the chunked
                // source locations.
                List<string> repids = new List<string>();

                foreach (var grpids in grouplocids)
                {
                    // Statuses are compared by enum name; FROM_LOC must be in the chunk.
                    var taskdatas = _unitofWork.DataContext.replenishment.AsNoTracking().Where(w => !new string[] { ReplenishmentStatus.Closed.ToString(), ReplenishmentStatus.Conmplete.ToString() }.Contains(w.REPLENISHMENT_STATUS_SC) && grpids.Contains(w.FROM_LOC)).ToList();

                    // Own-data mode filters in memory on ASSIGN_BY after the rows are loaded.
                    if (taskLoadMode == UserLisenceTaskLoadMode.OwnData.OrdinalCode())
                    {
                        
                        taskdatas = taskdatas.Where(w => w.ASSIGN_BY == user.UserID).ToList();
                    }
                    // Duplicates are removed per chunk.
                    repids.AddRange(taskdatas.Select(s => s.REPLENISHMENT_ID).Distinct().ToList());

                }
                // The key field is REPLENISHMENT_ID.
                maindatas.Add(new LisenceMainData { FIELD = "REPLENISHMENT_ID", TYPE = "REP", MAIN_IDS = repids });

            }
            else if (type == "COUNT")
            {
                // COUNT: inventory count lines that are not closed or confirmed, at the chunked
                // locations.
                List<string> countids = new List<string>();

                foreach (var grpids in grouplocids)
                {
                    // Count lines whose status is Closed or Confirmed are left out.
                    var taskdatas = _unitofWork.DataContext.inv_count_detail.AsNoTracking().Where(w => !new int[] { InvCountStatus.Closed, InvCountStatus.Confirmed }.Contains(w.INVCOUNT_STATUS_SC) && grpids.Contains(w.LOC)).ToList();
                    // As with REP, assignment is checked in memory.
                    if (taskLoadMode == UserLisenceTaskLoadMode.OwnData.OrdinalCode())
                    {
                        
                        taskdatas = taskdatas.Where(w => w.ASSIGN_BY == user.UserID).ToList();
                    }
                    countids.AddRange(taskdatas.Select(s => s.INVCOUNT_ID).Distinct().ToList());

                }
                // The key field is INVCOUNT_ID; for any other type no entry is added.
                maindatas.Add(new LisenceMainData { FIELD = "INVCOUNT_ID", TYPE = "COUNT", MAIN_IDS = countids });
            }

        }
        /// <summary>
        /// SQL文本值转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string SqlText(string value)
        {
            // Null becomes empty; each backslash is doubled, then each single quote is doubled.
            // Example: O'Ne\il becomes O''Ne\\il.
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
        }
        /// <summary>
        /// 区域过滤数据
        /// </summary>
        /// <param name="filterlist"></param>
        /// <param name="locList"></param>
        private static void RuleFilter(List<task_assign_rule_filter> filterlist, ref List<location> locList)
        {
            #region 过滤掉不是顶级表的过滤字段

            // Only filter rows whose FILTER_TABLE is "LOCATION" are used; SEQ_NO becomes SortId,
            // and field, group, logic, operator and value are copied into RuleSetValue for the
            // builder.
            var sbf = QtRuleSet.BuildSqlWhereByRule(filterlist.Where(x => x.FILTER_TABLE == "LOCATION").Select(s => new RuleSetValue()
            {
                SortId = Convert.ToInt32(s.SEQ_NO),
                FiledValue = s.FILTER_FIELD,
                Group = s.GROUP,
                Logic = s.LOGIC,
                Op = s.OPERATOR,
                Val = s.FILTER_VALUE
            }).ToList(), null, null);

            // The builder's output is used as a predicate string.
            var where = sbf.ToString();
            // An empty condition leaves the list unchanged.
            if (!string.IsNullOrEmpty(where))
            {
                // The string runs as a System.Linq.Dynamic.Core predicate over location, so
                // FILTER_FIELD values must be location property names; the ref hands the narrowed
                // list back.
                locList = locList.AsQueryable().Where(where).ToList();
            }
            #endregion
        }
        #endregion
        #region 出库授权批量
        /// <summary>
        /// 用户授权执行，导出库位，执行出顺序格式
        /// 格式：LIST<T> 列表，T 类型自定义约束，列名约定：类型ys.loc,
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="type">授权类型</param>
        /// <param name="models">数据源</param>
        /// <param name="wh">作业仓</param>
        /// <param name="areaList">查询参数中的区域</param>
        public static void UserLisenceExec<T>(string type, List<T> models, WHConfigQueryDTO wh, List<string> areaList = null)
        {
            // Checks models against the user's licence of this type. It throws a BusinessException
            // listing the location, zone, area or key values that no rule allows, and returns
            // silently when the user is unlicensed or has no rules.
            WhUserLisence whulModel = null;
            var unity = UnityTool.GetUnityContainer(ref wh);
            // An unlicensed user passes every check, because the method returns before any
            // validation.
            if (!UserLisenceMethod.CheckUserLisence(ref whulModel, unity, wh))
            {
                return;
            }
            if (whulModel == null)
            {
                return;
            }
            var lisenses = whulModel.DETAIL_RULES;
            //没有授权规则，说明不用过滤
            if (lisenses == null || lisenses.Count == 0)
            {
                return;
            }
            // Property lookup is the same as in UserLisenceFilter: LOC or FROM_LOC, then names
            // containing ZONE_ID, then names containing AREA_ID.
            PropertyInfo[] pros = typeof(T).GetProperties();
            var prolocModel = pros.FirstOrDefault(f => f.Name.ToUpper() == "LOC" || f.Name.ToUpper() == "FROM_LOC");
            var proZoneModel = pros.FirstOrDefault(f => f.Name.ToUpper().Contains(nameof(task_assign_rule_detail.ZONE_ID)));
            var proAreaModel = pros.FirstOrDefault(f => f.Name.ToUpper().Contains(nameof(task_assign_rule_detail.AREA_ID)));
            // Allowed locations, zones and areas are pooled across all rules of the type, so a
            // value allowed by any rule passes.
            List<string> tempLocs = new List<string>();
            List<string> tempZones = new List<string>();

            List<string> tempareas = new List<string>();
            // Key-field entries from OutRenturnMain are collected for types with no location, zone
            // or area property.
            var maindatas = new List<LisenceMainData>();
            // Each rule adds its values to exactly one of the pools, by the same area, zone,
            // location priority as UserLisenceSearch.
            foreach (var item in lisenses.Where(w => w.TYPE == type))
            {
                var areazonelocdatas = whulModel.areazonelocdatas;
                List<string> locids = new List<string>();
                List<string> areaids = new List<string>();
                List<string> zoneids = new List<string>();
                List<string> ordertypes = new List<string>();
                List<string> customertypes = new List<string>();
                if (areazonelocdatas == null)
                {
                    areazonelocdatas = new List<LisenceAreaZoneLocData>();
                }
                else
                {
                    //存储缓存中授权的区域
                    var resitem = areazonelocdatas.FirstOrDefault(f => f.TYPE == type && f.RULE_ID == item.RULE_ID);
                    if (resitem != null)
                    {
                        locids = resitem.LOC_IDS;
                        zoneids = resitem.ZONE_IDS;
                        areaids = resitem.AREA_IDS;
                        ordertypes = resitem.ORDER_TYPES;
                        customertypes = resitem.CUSTOMER_TYPES;
                    }
                }

                // In the recompute step below, only areaList is taken from the caller; zone and
                // location lists come from the cache or start empty.
                var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();

                //存储授权规则需要判断
                if (locids == null || locids.Count == 0 || areaids == null || areaids.Count == 0 || zoneids == null || zoneids.Count == 0)
                {

                    // A caller's areaList replaces the cached areas and is appended to in place by
                    // OutReturn.
                    if (areaids == null && areaList == null)
                    {
                        areaids = new List<string>();
                    }
                    else if (areaList != null)
                    {
                        areaids = areaList;
                    }
                    // Null cached lists become empty so OutReturn can append to them.
                    if (zoneids == null)
                    {
                        zoneids = new List<string>();
                    }
                    // Same for locations; no caller location list is taken in this method.
                    if (locids == null)
                    {
                        locids = new List<string>();
                    }
                    //数据不存在进行授权计算
                    OutReturn(_unitofWork, type, item.RULE_ID, areaids, zoneids, locids, areazonelocdatas, whulModel, wh, ordertypes, customertypes);

                }
                // Area ids win when T has an area property; only values not already pooled are
                // added.
                if (proAreaModel != null && areaids != null && areaids.Any())
                {
                    tempareas.AddRange(areaids.Where(w => !tempareas.Contains(w)));

                }
                else if (proZoneModel != null && zoneids != null && zoneids.Any())
                {
                    // Zones are pooled only when the area path did not apply for this rule.
                    tempZones.AddRange(zoneids.Where(w => !tempZones.Contains(w)));
                }
                else if (prolocModel != null && locids != null && locids.Any())
                {
                    // Locations are pooled only when neither the area path nor the zone path
                    // applied.
                    tempLocs.AddRange(locids.Where(w => !tempLocs.Contains(w)));
                }
                else if (prolocModel == null && proAreaModel == null && proZoneModel == null)
                {
                    //根据type找到对应的主表字段进行过滤
                    OutRenturnMain(_unitofWork, type, locids, maindatas, ordertypes, customertypes, taskLoadMode: whulModel.TASK_LOAD_MODE);
                }

            }
            //库位超区域判断
            if (tempLocs.Any() && prolocModel != null)
            {
                // Trimmed, non-blank location values of every model; blank or null values are not
                // checked.
                var dataLocs = new List<string>();
                models.ForEach(f =>
                {
                    // The value is read by reflection and compared as trimmed text.
                    var vl = prolocModel.GetValue(f, null);
                    if (vl != null && vl.ToString().Trim() != "")
                    {
                        dataLocs.Add(vl.ToString().Trim());
                    }
                });
                // Values not in the pool, duplicates included. Example: two rows at location X
                // with X not allowed give "X,X".
                var errorLocs = dataLocs.Where(w => !tempLocs.Contains(w)).ToArray();
                if (errorLocs.Any())
                {
                    // The message is formatted with the offending values joined by commas.
                    throw new BusinessException(string.Format(C.R("UserLisence_000001"), string.Join(",", errorLocs)));
                }
            }

            //仓位班区域判断
            if (tempZones.Any() && proZoneModel != null)
            {
                // Zone values are checked the same way as locations.
                var dataZones = new List<string>();
                models.ForEach(f =>
                {
                    var vl = proZoneModel.GetValue(f, null);
                    if (vl != null && vl.ToString().Trim() != "")
                    {
                        dataZones.Add(vl.ToString().Trim());
                    }
                });


                // Zone values outside the pool, duplicates kept.
                var errorZones = dataZones.Where(w => !tempZones.Contains(w)).ToArray();
                if (errorZones.Any())
                {
                    throw new BusinessException(string.Format(C.R("UserLisence_000002"), string.Join(",", errorZones)));
                }
            }

            //区域班区域判断
            if (tempareas.Any() && proAreaModel != null)
            {
                // Area values are checked the same way; the three checks run in order and the
                // first failure throws.
                var dataAreas = new List<string>();
                models.ForEach(f =>
                {
                    var vl = proAreaModel.GetValue(f, null);
                    if (vl != null && vl.ToString().Trim() != "")
                    {
                        dataAreas.Add(vl.ToString().Trim());
                    }
                });

                // Area values outside the pool, duplicates kept.
                var errorAreas = dataAreas.Where(w => !tempareas.Contains(w)).ToArray();
                if (errorAreas.Length > 0)
                {
                    throw new BusinessException(string.Format(C.R("UserLisence_000003"), string.Join(",", errorAreas)));
                }
            }

            //批量授权判断
            if (maindatas.Any(a => a.TYPE == type))
            {
                // The values of the models' key field for this type.
                var dataids = new List<string>();
                // Allowed ids from every matching OutRenturnMain entry.
                var rightids = new List<string>();
                // With several rules of this type there is one entry per rule, so the models'
                // values are read again for each entry.
                foreach (var maindata in maindatas.Where(w => w.TYPE == type))
                {
                    // The allowed ids are pooled across entries, so an id allowed by any rule
                    // passes.
                    rightids.AddRange(maindata.MAIN_IDS);
                    models.ForEach(f =>
                    {
                        // The key property is matched by exact name; if T lacks it, no model
                        // values are collected and nothing fails.
                        var model = pros.FirstOrDefault(p => p.Name == maindata.FIELD);
                        if (model != null)
                        {
                            var vl = model.GetValue(f, null);
                            if (vl != null && vl.ToString().Trim() != "")
                            {
                                dataids.Add(vl.ToString().Trim());
                            }
                        }
                    });

                }
                // Duplicates are removed before the check, unlike the location, zone and area
                // checks.
                var errorids = dataids.Distinct().Where(w => !rightids.Contains(w)).ToArray();
                if (errorids.Any())
                {
                    // The key-field message lists each offending id once.
                    throw new BusinessException(string.Format(C.R("UserLisence_000004"), string.Join(",", errorids)));
                }
            }

        }
        #endregion

    }
}
