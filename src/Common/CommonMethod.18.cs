/*
 * Limits what a logged-in user can see to the warehouse areas, zones and locations granted to
 * them. GetAuthorizationAreas reads the user's areas, GetAuthorizationZones expands those areas
 * into zones, and GetAuthorizationLocs expands the zones into location codes. Each step can narrow
 * its result by lists the caller passes, and it returns a single marker string in place of an
 * empty list. The two search helpers use reflection to pick an area, zone or location property of
 * T and append conditions to a SearchParameters query, while ExecAddAuthAreaOrLoc filters a list
 * already in memory. None of the three does anything unless IsAreaAuthSwitchOn holds for the
 * warehouse's container, and each throws a BusinessException when a marker comes back.
 */
namespace SCM.WMS7.Service.Common
{
    using Autofac;
    using FluentFTP;
    using Newtonsoft.Json;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.ComponentModel;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Infrastructure.Mapping;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.RoleManage.DTO;
    using SCM.WebWork;
    using SCM.WMS7.Contract.IServices;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.Model.BaseData.Area;
    using SCM.WMS7.Model.BaseData.Delivery;
    using SCM.WMS7.Model.BaseData.Inventory;
    using SCM.WMS7.Model.BaseData.Location;
    using SCM.WMS7.Model.BaseData.Transfer;
    using SCM.WMS7.Model.BaseData.WorkOrder;
    using SCM.WMS7.Model.Dispatch;
    using SCM.WMS7.Model.Document;
    using SCM.WMS7.Service.Tools;
    using System;
    using System.Collections.Generic;
    using System.Data.Common;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Reflection;
    using BaseData = SCM.WMS7.Model.BaseData;
    using Model = SCM.WMS7.Model;

    public partial class CommonMethod
    {
        /// <summary>
        /// The areas the user is granted (user_area), narrowed to AreaList when one is given;
        /// ["NOT_RIGHT_AREA"] when none is left.
        /// </summary>
        public static List<string> GetAuthorizationAreas(DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh_id = null, bool refreshCache = false, IWmsWorkContext unity = null, List<string> AreaList = null)
        {
            // A work context passed in by the caller is reused, so nested calls share one
            // container. Otherwise one is obtained for the warehouse, and because wh_id is passed
            // by ref that lookup may reassign it.
            unity = unity ?? UnityTool.GetUnityContainer(ref wh_id);
            // A null loginUser gives a null userId, so the query then compares USER_ID with null.
            var userId = loginUser?.UserID;
            // The grants come from user_area rows, read without change tracking. Distinct
            // collapses an area that is granted to the user more than once.
            var areas = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetByQuery<SCM.WMS7.Model.Models.user_area>(n => n.USER_ID == userId, isNoTracking: true)
                .Select(n => n.AREA_ID).Distinct().ToList();
            // A null or empty AreaList means no narrowing. Intersect keeps only the granted areas.
            // For example, granted [A1, A2, A3] with AreaList [A2, A9] yields [A2], and AreaList
            // [A9] yields nothing.
            if (AreaList != null && AreaList.Count > 0)
                areas = areas.Intersect(AreaList).ToList();
            // An empty list is never returned. Callers test the first element against this marker
            // instead.
            return areas.Count > 0 ? areas : new List<string> { "NOT_RIGHT_AREA" };
        }

        /// <summary>
        /// The zones of the user's granted areas (area_detail), narrowed to zoneList when one is
        /// given; the area marker passes through, ["NOT_RIGHT_ZONE"] when no zone is left.
        /// </summary>
        public static List<string> GetAuthorizationZones(DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null, bool refreshCache = false, IWmsWorkContext unity = null, List<string> AreaList = null, List<string> zoneList = null)
        {
            // The container is resolved once here and handed down, so GetAuthorizationAreas does
            // not look one up again.
            unity = unity ?? UnityTool.GetUnityContainer(ref wh);
            var areas = GetAuthorizationAreas(loginUser, userssid, wh, refreshCache, unity, AreaList);
            // The area marker is passed back unchanged, so callers can tell "no area" from "no
            // zone" by the first element alone.
            if (areas.FirstOrDefault() == "NOT_RIGHT_AREA")
                return areas;
            // The zones come from area_detail rows whose AREA_ID is among the granted areas. A
            // zone listed under two granted areas appears only once.
            var zones = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetByQuery<SCM.WMS7.Model.Models.area_detail>(n => areas.Contains(n.AREA_ID), isNoTracking: true)
                .Select(n => n.ZONE_ID).Distinct().ToList();
            // zoneList narrows the zones in the same way AreaList narrows areas. Granted zones
            // [Z1, Z2] with zoneList [Z2] give [Z2], and zoneList [Z7] gives the zone marker.
            if (zoneList != null && zoneList.Count > 0)
                zones = zones.Intersect(zoneList).ToList();
            return zones.Count > 0 ? zones : new List<string> { "NOT_RIGHT_ZONE" };
        }

        /// <summary>
        /// The locations in the user's granted zones, narrowed to locList and locs when given;
        /// at the zone or area filter level the granted zones or areas themselves. The area and
        /// zone markers pass through, ["NOT_RIGHT_LOC"] when no location is left.
        /// </summary>
        public static List<string> GetAuthorizationLocs(DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO whid = null, bool refreshCache = false, IWmsWorkContext unity = null, List<string> AreaList = null, List<string> zoneList = null, List<string> locList = null, AreaAuthFilterLevel filterLevel = AreaAuthFilterLevel.None, List<string> locs = null)
        {
            unity = unity ?? UnityTool.GetUnityContainer(ref whid);
            // At the area level, under either spelling of the enum value, the result is a list of
            // area IDs, not locations. A caller using that level must compare the result with an
            // area column.
            if (filterLevel == AreaAuthFilterLevel.Area || filterLevel == AreaAuthFilterLevel.AREA)
                return GetAuthorizationAreas(loginUser, userssid, whid, refreshCache, unity, AreaList);
            var zones = GetAuthorizationZones(loginUser, userssid, whid, refreshCache, unity, AreaList, zoneList);
            // Either upstream marker ends the walk here. At the zone level, under either spelling,
            // the zone IDs themselves are the answer.
            if (zones.FirstOrDefault() == "NOT_RIGHT_AREA" || zones.FirstOrDefault() == "NOT_RIGHT_ZONE"
                || filterLevel == AreaAuthFilterLevel.Zone || filterLevel == AreaAuthFilterLevel.ZONE)
                return zones;
            // The locations are the LOC values of location rows that lie in the granted zones.
            var query = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetByQuery<SCM.WMS7.Model.Models.location>(n => zones.Contains(n.ZONE_ID), isNoTracking: true)
                .Select(n => n.LOC);
            // locList and locs are applied one after the other, so when both are given a location
            // must appear in both. For example, zone locations [L1, L2, L3] with locList [L1, L2]
            // and locs [L2, L3] give [L2].
            if (locList != null && locList.Count > 0)
                query = query.Intersect(locList);
            if (locs != null && locs.Count > 0)
                query = query.Intersect(locs);
            // Distinct removes a LOC value that appears in several location rows.
            var result = query.Distinct().ToList();
            return result.Count > 0 ? result : new List<string> { "NOT_RIGHT_LOC" };
        }

        /// <summary>
        /// The same with the work context passed as _unity.
        /// </summary>
        public static List<string> GetAuthorizationLocs(DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh, IWmsWorkContext _unity)
        {
            // This overload takes the defaults: no cache refresh, no area, zone or location
            // narrowing, and the None filter level. The result is therefore location codes, or one
            // of the three markers.
            return GetAuthorizationLocs(loginUser, userssid, wh, false, _unity);
        }

        /// <summary>
        /// 添加查询范围 权限大区跟货位
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="AreaList">附加条件：区域，过滤授权区域</param>
        public static void SearchAddAuthAreaOrLoc<T>(SearchParameters queryparameters, WHConfigQueryDTO wh, List<string> AreaList = null, List<string> locs = null)
        {
            // With the switch off, the query is left untouched and the search is not restricted by
            // area.
            if (!IsAreaAuthSwitchOn(UnityTool.GetUnityContainer(ref wh)))
            {
                return;
            }
            Type type = typeof(T);
            PropertyInfo[] propertys = type.GetProperties();
            // Only these four exact names count as a location property. If T has several of them,
            // the first one that GetProperties returns is used.
            var locproModel = propertys.FirstOrDefault(f => (f.Name == "LOC")
            || (f.Name == "FROM_LOC")
                || (f.Name == "PALLET_POSITION")
                || (f.Name == "LOC_CONVERGE")
            );
            // This is a substring match, so any property whose name contains AREA_ID qualifies,
            // including a prefixed one. The first match in GetProperties order wins, and the same
            // holds for ZONE_ID below.
            var areaproModel = propertys.FirstOrDefault(f => f.Name.Contains("AREA_ID"));
            var zoneModel = propertys.FirstOrDefault(f => f.Name.Contains("ZONE_ID"));
            var userInfo = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            // Because of the else-if chain, only one property is restricted. An area property
            // takes priority over a zone property, and a zone property over a location property.
            if (areaproModel != null)
            {
                List<string> afterAreas = GetAuthorizationAreas(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterAreas.Count > 0)
                {

                    // GetAuthorizationAreas can return only the area marker, so that is the only
                    // check needed in this branch.
                    if (afterAreas.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    // These three items share the OrGroup "AUTH_AREA_AREA_ID", which groups them
                    // as alternatives: the value is in the granted areas, the value equals an
                    // empty string, or the value is null.
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.In, Value = afterAreas.ToArray(), OrGroup = "AUTH_AREA_AREA_ID" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_AREA_ID" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_AREA_ID" });
                }
            }
            else if (zoneModel != null)
            {
                // Only AreaList is passed, so the zones are not narrowed by any zone list here.
                List<string> afterZones = GetAuthorizationZones(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterZones.Count > 0)
                {

                    // A zone result can carry either marker. The area marker is checked first, so
                    // each failure raises its own message key.
                    if (afterZones.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    if (afterZones.FirstOrDefault() == "NOT_RIGHT_ZONE")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000040"));
                    }
                    // This is the same three-item group as for areas, under the name
                    // "AUTH_AREA_ZONE_ID".
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.In, Value = afterZones.ToArray(), OrGroup = "AUTH_AREA_ZONE_ID" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_ZONE_ID" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_ZONE_ID" });
                }
            }
            else if (locproModel != null)//locs建议为要实际的货位起引作用
            {
                // The locs argument reaches GetAuthorizationLocs and shrinks the location list
                // before it becomes the In value.
                List<string> afterLocs = GetAuthorizationLocs(userInfo, userSessionId, wh, AreaList: AreaList, locs: locs);
                if (afterLocs.Count > 0)
                {

                    // The markers are checked in the order of the walk: area, then zone, then
                    // location. Each one raises a different message key.
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_ZONE")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000040"));
                    }
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_LOC")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000041"));
                    }
                    // The location codes are grouped with the empty and null alternatives under
                    // "AUTH_AREA_LOC".
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = locproModel.Name, Method = QueryMethod.In, Value = afterLocs.ToArray(), OrGroup = "AUTH_AREA_LOC" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = locproModel.Name, Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_LOC" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = locproModel.Name, Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_LOC" });
                }
            }
        }

        /// <summary>
        /// 添加查询范围 权限大区跟货位
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <param name="AreaList">附加条件：区域，过滤授权区域</param>
        public static void SearchAddAuthAoreAndZone<T>(SearchParameters queryparameters, WHConfigQueryDTO wh, List<string> AreaList = null)
        {
            // Like the method above, this one leaves the query untouched when area authorization
            // is off for the warehouse.
            if (!IsAreaAuthSwitchOn(UnityTool.GetUnityContainer(ref wh)))
            {
                return;
            }
            Type type = typeof(T);
            PropertyInfo[] propertys = type.GetProperties();
            var locproModel = propertys.FirstOrDefault(f => (f.Name == "LOC")
            || (f.Name == "FROM_LOC")
                || (f.Name == "PALLET_POSITION")
                || (f.Name == "LOC_CONVERGE")
            );
            // The property found here decides below whether the conditions use EndWith or In.
            var areaproModel = propertys.FirstOrDefault(f => f.Name.Contains("AREA_ID") || f.Name.Contains("GRID_PORT_AREA_ID"));//指针点类
            var zoneModel = propertys.FirstOrDefault(f => f.Name.Contains("ZONE_ID") || f.Name.Contains("GRID_PORT_ZONE_ID"));
            var userInfo = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            // Unlike SearchAddAuthAreaOrLoc, the three blocks are independent ifs. A type with
            // area, zone and location properties therefore gets up to three condition groups, one
            // for each property.
            if (areaproModel != null)
            {
                List<string> afterAreas = GetAuthorizationAreas(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterAreas.Count > 0)
                {

                    if (afterAreas.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    // When the chosen area property is GRID_PORT_AREA_ID, each granted area
                    // becomes its own EndWith item instead of one In item. For example, areas [A1,
                    // A2] give two EndWith items, and with the empty and null items the group
                    // holds four.
                    if (areaproModel.Name == nameof(PointingCategoryDTO.GRID_PORT_AREA_ID))
                    {
                        afterAreas.ForEach(f =>
                        {
                            queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.EndWith, Value = f, OrGroup = "AUTH_AREA_AREA_ID" });
                        });

                    }
                    else
                    {
                        queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.In, Value = afterAreas.ToArray(), OrGroup = "AUTH_AREA_AREA_ID" });
                    }
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_AREA_ID" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = areaproModel.Name, Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_AREA_ID" });
                }
            }
            // The zone block runs even after the area block has added its conditions, and it calls
            // the walk again from the areas.
            if (zoneModel != null)
            {
                List<string> afterZones = GetAuthorizationZones(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterZones.Count > 0)
                {

                    if (afterZones.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    if (afterZones.FirstOrDefault() == "NOT_RIGHT_ZONE")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000040"));
                    }
                    // The GRID_PORT_ZONE_ID property is handled the same way: one EndWith item per
                    // granted zone.
                    if (zoneModel.Name == nameof(PointingCategoryDTO.GRID_PORT_ZONE_ID))
                    {
                        afterZones.ForEach(f =>
                        {
                            queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.EndWith, Value = f, OrGroup = "AUTH_AREA_ZONE_ID" });
                        });

                    }
                    else
                    {
                        queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.In, Value = afterZones.ToArray(), OrGroup = "AUTH_AREA_ZONE_ID" });
                    }
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_ZONE_ID" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = zoneModel.Name, Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_ZONE_ID" });
                }
            }
            if (locproModel != null)
            {
                // No locs argument is passed here, so the In list covers every location in the
                // granted zones.
                List<string> afterLocs = GetAuthorizationLocs(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterLocs.Count > 0)
                {

                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_ZONE")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000040"));
                    }
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_LOC")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000041"));
                    }
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = locproModel.Name, Method = QueryMethod.In, Value = afterLocs.ToArray(), OrGroup = "AUTH_AREA_LOC" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = locproModel.Name, Method = QueryMethod.Equal, Value = "", OrGroup = "AUTH_AREA_LOC" });
                    queryparameters.QueryModel.Items.Add(new ConditionItem() { Field = locproModel.Name, Method = QueryMethod.Equal, Value = null, OrGroup = "AUTH_AREA_LOC" });
                }
            }
        }

        /// <summary>
        /// 执行按权限过滤 权限大区跟货位
        /// </summary>
        /// <param name="models"></param>
        /// <param name="wh"></param>
        /// <param name="AreaList">附加条件：区域，过滤授权区域</param>
        public static List<T> ExecAddAuthAreaOrLoc<T>(List<T> models, WHConfigQueryDTO wh, List<string> AreaList = null)
        {
            // When the switch is off, the same list instance is returned without filtering.
            if (!IsAreaAuthSwitchOn(UnityTool.GetUnityContainer(ref wh)))
            {
                return models;
            }
            Type type = typeof(T);
            PropertyInfo[] propertys = type.GetProperties();
            // Here only LOC or FROM_LOC count as a location property. PALLET_POSITION and
            // LOC_CONVERGE are not considered in this method.
            var locproModel = propertys.FirstOrDefault(f => f.Name == "LOC" || f.Name == "FROM_LOC");
            var areaproModel = propertys.FirstOrDefault(f => f.Name.Contains("AREA_ID"));
            var zoneModel = propertys.FirstOrDefault(f => f.Name.Contains("ZONE_ID"));
            var userInfo = UserContext.GetLoginUser();
            var userSessionId = UserContext.GetUserSessionID();
            // This builds a predicate over T to run in memory, not a search condition.
            DefaultLambdaExpression<T> defaultLambdaExpression = new DefaultLambdaExpression<T>();
            // The priority is the same as in SearchAddAuthAreaOrLoc: area, then zone, then
            // location. The first branch that applies returns its filtered list.
            if (areaproModel != null)
            {
                List<string> afterAreas = GetAuthorizationAreas(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterAreas.Count > 0)
                {
                    if (afterAreas.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    // The predicate is built from the chosen property and the granted list, then
                    // compiled and applied to each element. The result is a new list.
                    defaultLambdaExpression.Contains(areaproModel, afterAreas);
                    return models.Where(defaultLambdaExpression.GetExpression().Compile()).ToList();
                }
            }
            else if (zoneModel != null)
            {
                List<string> afterZones = GetAuthorizationZones(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterZones.Count > 0)
                {

                    if (afterZones.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    if (afterZones.FirstOrDefault() == "NOT_RIGHT_ZONE")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000040"));
                    }
                    defaultLambdaExpression.Contains(zoneModel, afterZones);
                    return models.Where(defaultLambdaExpression.GetExpression().Compile()).ToList();
                }
            }
            else if (locproModel != null)
            {
                List<string> afterLocs = GetAuthorizationLocs(userInfo, userSessionId, wh, AreaList: AreaList);
                if (afterLocs.Count > 0)
                {
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_AREA")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000039"));
                    }
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_ZONE")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000040"));
                    }
                    if (afterLocs.FirstOrDefault() == "NOT_RIGHT_LOC")
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Common_000041"));
                    }
                    defaultLambdaExpression.Contains(locproModel, afterLocs);
                    return models.Where(defaultLambdaExpression.GetExpression().Compile()).ToList();
                }
            }
            // This is reached when T has none of the properties, so the models come back
            // unfiltered.
            return models;
        }
    }
}
