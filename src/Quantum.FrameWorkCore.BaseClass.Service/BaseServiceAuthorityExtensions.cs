// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Service), which can't be had: a service's
// narrowing of a query to the locations the login user is granted (service.CheckAuthority(query, "LOC")). It lives in
// src/ because the grants are the project's own (user_area -> area_detail -> location, CommonMethod.GetAuthorizationLocs),
// which the separately built stubs cannot see.
using System;
using System.Collections.Generic;
using System.Linq;
using E = global::System.Linq.Expressions.Expression;

namespace Quantum.FrameWorkCore.BaseClass.Service
{
    public static class BaseServiceAuthorityExtensions
    {
        /// <summary>
        /// With the service's IsUseUserAuth set, the rows of <paramref name="query"/> whose location field
        /// <paramref name="fieldName"/> (e.g. "LOC", "PICK_LOC") is one the login user is granted; else the query as given.
        /// </summary>
        public static IQueryable<T> CheckAuthority<T>(this BaseService service, IQueryable<T> query, string fieldName)
        {
            if (!service.IsUseUserAuth)
            {
                return query;
            }
            var locs = global::SCM.WMS7.Service.Common.CommonMethod.GetAuthorizationLocs(global::Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), global::Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID());
            var row = E.Parameter(typeof(T), "n");
            var field = E.PropertyOrField(row, fieldName);
            var contains = E.Call(typeof(Enumerable), nameof(Enumerable.Contains), new[] { typeof(string) },
                E.Constant(locs), field);
            return query.Where(E.Lambda<global::System.Func<T, bool>>(contains, row));
        }
    }
}
