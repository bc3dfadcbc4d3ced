/*
 * Checks whether a user is authorized for a warehouse area, either given directly or found from a
 * zone through cached location data. Both public entry points go to the private overload, which
 * reads the user's licence and returns whether its area list contains the area. That overload also
 * stores the licence's area list, or an empty list when there is none, in
 * UserAreaAuthorizationAreas. The IsEmptyUserAreaAuthAll option decides whether a missing area or
 * an empty licence counts as allowed.
 */
using System;
using System.Collections.Generic;
using SCM.WMS7.Model;
using SCM.Contract.Common.IService;
using SCM.WMS7.Service.IService;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.Response;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.TaskPerformance
{
    public partial class UserLisenseService : BaseService, IUserLisenseService
    {
        public bool IsUserAreaAuthorizationInZone(string userId, string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId))
            {
                throw new ArgumentNullException("zoneId", "IsUserAreaAuthorizationInZone");
            }
            // The zone is mapped to its area through CacheLocationData; an empty result means the
            // zone has no area set.
            var areaId = _unity.Resolve<CacheLocationData>().GetAreaIdByZoneId(zoneId);
            string noAuthorizationMsg = null;
            if (string.IsNullOrEmpty(areaId))
            {
                noAuthorizationMsg = $"{C.R("ZONE_ID")}[{zoneId}]没有设置{C.R("AREA_ID")}";
                // With no options or the flag off, a zone without an area is an error. Otherwise
                // the message is carried forward, so a user whose licence lists no areas can still
                // pass.
                if (taskOptions == null || !taskOptions.IsEmptyUserAreaAuthAll)
                {                   
                    throw new BusinessException(noAuthorizationMsg);
                }
            }
            return IsUserAreaAuthorizationInArea(userId, areaId, noAuthorizationMsg);
        }

        public bool IsUserAreaAuthorizationInArea(string userId, string areaId)
        {
            return IsUserAreaAuthorizationInArea(userId, areaId, null);
        }
        private bool IsUserAreaAuthorizationInArea(string userId, string areaId,string noAuthorizationMsg)
        {
            // A message means the caller already knows the area is empty, so the empty area is
            // tolerated here.
            if (string.IsNullOrEmpty(noAuthorizationMsg) && string.IsNullOrEmpty(areaId))
            {
                throw new ArgumentNullException("areaId", "IsUserAreaAuthorizationInArea");
            }
            WhUserLisence licence = GetUserLisence(userId);
            if (licence == null)
            {
                // The stored list is reset before returning, so later reads of
                // UserAreaAuthorizationAreas see no areas.
                UserAreaAuthorizationAreas = new List<string>();
                if (taskOptions == null || !taskOptions.IsEmptyUserAreaAuthAll)
                {
                    return false;
                }
                return true;
            }
            if (licence.UserAreaIds == null || !licence.UserAreaIds.Any())
            {
                UserAreaAuthorizationAreas = new List<string>();
                if (taskOptions == null || !taskOptions.IsEmptyUserAreaAuthAll)
                {
                    return false;
                }
                return true;
            }
            // The user has areas but the zone has none, so no match is possible and the deferred
            // message is raised.
            if (!string.IsNullOrEmpty(noAuthorizationMsg))
            {
                throw new BusinessException(noAuthorizationMsg);
            }
            UserAreaAuthorizationAreas = licence.UserAreaIds;
            // For example, licence areas ["A1","A2"] with areaId "A2" give true, and with "B1"
            // give false.
            return licence.UserAreaIds.Contains(areaId);
        }
    }
}
