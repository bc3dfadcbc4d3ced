/*
 * Two classes that narrow a caller's list of location or owner IDs to those the signed-in user is
 * allowed to use. Each loads the user's allowed list on the first GetAuthority call and keeps it,
 * together with the HasAuthority flag, for the rest of the instance's life. When that list is
 * non-empty, the requested IDs are intersected with it. When it is empty, the user is treated as
 * unrestricted and the request is passed back unchanged.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.Common.UserAuthority
{
    /// <summary>
    /// 用户对于库位的权限控制
    /// </summary>
    public class LocUserAuthority : IUserAuthority<string>
    {
        /// <summary>
        /// Cached allowed location IDs. This is null until the first GetAuthority call and never
        /// null afterwards.
        /// </summary>
        private List<string> authorities;

        private bool hasAuthority;

        private Quantum.Framework.IWmsWorkContext unity;

        private DTO_LOGIN_USER_INFO LoginUser => UserContext.GetLoginUser();
        /// <summary>
        /// Passed to GetAuthorizationLocs only on the first load. Changing it with
        /// SetAreaAuthFilterLevel after that load has no effect on the cached list.
        /// </summary>
        private AreaAuthFilterLevel areaAuthFilterLevel;

        /// <summary>
        /// 设置查询区域的权限控制
        /// </summary>
        /// <param name="filterLevel"></param>
        public void SetAreaAuthFilterLevel(AreaAuthFilterLevel filterLevel)
        {
            areaAuthFilterLevel = filterLevel;
        }

        private string SessionId => UserContext.GetUserSessionID();

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="unity"></param>
        public LocUserAuthority(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            this.areaAuthFilterLevel = AreaAuthFilterLevel.库位;
        }
        /// <summary>
        /// 有权限
        /// </summary>
        public bool HasAuthority
        {
            get { return hasAuthority; }
            private set { this.hasAuthority = value; }
        }
        /// <summary>
        /// 获取权限
        /// </summary>
        /// <returns></returns>
        public List<string> GetAuthority(params string[] locIds)
        {
            // The allowed list is loaded only once. Later calls reuse it even if the user's
            // permissions have changed since.
            if (authorities == null)
            {
                var daLocs = CommonMethod.GetAuthorizationLocs(LoginUser, SessionId, null, false, unity, null, null, null, areaAuthFilterLevel, null);
                // A null or empty result means no restriction applies, not that access is denied.
                HasAuthority = daLocs != null && daLocs.Count > 0;
                if (HasAuthority)
                {
                    authorities = daLocs;
                }
                else
                {
                    authorities = new List<string>();
                }
            }

            // With no IDs requested, a restricted user gets the full allowed list. An unrestricted
            // user gets an empty list.
            if(locIds.Length == 0)
            {
                // 未指定要查询的LOC
                if (HasAuthority)
                {
                    // 有权限限制，返回全部授权的，或全部不授权
                    return authorities;
                }
                else
                {
                    // 无授权控制，返回入参传值（入参为空）
                    return locIds.ToList();
                }
            }

            if(HasAuthority)
            {
                // Example: allowed {A,B} and requested {B,C} gives [B]. Requested {C} alone has no
                // overlap, so the method returns null rather than an empty list.
                var daIntersect = authorities.Intersect(locIds);
                if (daIntersect.Count() != 0)
                    return daIntersect.ToList();
                return default;
            }
            else
            {
                // An unrestricted user gets every requested ID back, including duplicates.
                return locIds.ToList();
            }
        }
    }
    /// <summary>
    /// 用户对于货主的权限控制
    /// </summary>
    public class OwnerUserAuthority : IUserAuthority<string>
    {
        /// <summary>
        /// Cached allowed owner IDs, loaded on the first GetAuthority call.
        /// </summary>
        private List<string> authorities;

        private bool hasAuthority;

        private Quantum.Framework.IWmsWorkContext unity;

        public OwnerUserAuthority(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }


        public bool HasAuthority
        {
            get { return hasAuthority; }
            private set { this.hasAuthority = value; }
        }
        public List<string> GetAuthority(params string[] ownerIds)
        {
            if (authorities == null)
            {
                // Only the first OWNER condition is used. Its Value is read as a string array.
                var daConditions = CommonMethod.GetUserAuthorityCondition(unity, DataAuthorityType.OWNER.ToString());
                // No OWNER condition means the user is not restricted by owner.
                HasAuthority = daConditions.Count > 0;
                if (HasAuthority)
                    authorities = (daConditions.First().Value as string[]).ToList();
                else
                    authorities = new List<string>();
            }

            // This follows the same rules as the location version: with no IDs requested, a
            // restricted user gets the full allowed list.
            if (ownerIds.Length == 0)
            {
                // 未指定要查询的货主
                if (HasAuthority)
                {
                    // 有权限限制，返回全部授权的，或全部不授权
                    return authorities;
                }
                else
                {
                    // 无授权控制，返回入参传值（入参为空）
                    return ownerIds.ToList();
                }
            }

            if (HasAuthority)
            {
                var daIntersect = authorities.Intersect(ownerIds);
                // An empty intersection falls through and returns null, so callers must handle
                // null as well as a list.
                if (daIntersect.Count() != 0)
                    return daIntersect.ToList();
                return default;
            }
            else
            {
                return ownerIds.ToList();
            }
        }
    }
}
