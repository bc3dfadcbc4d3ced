/*
 * Collects data-access conditions for the current user and applies them to queries. Location-level
 * grants come through LocUserAuthority and owner grants through OwnerUserAuthority. Each is turned
 * into an In condition on a field, or into a fixed marker item when nothing requested is granted.
 * Append copies the collected conditions into a lambda and then clears them, while a snapshot of
 * the last additions stays available for GetLocs. Subclasses change only the filtered field and
 * the filter level, to zone or area.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Applications;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Model.EFEx;
using System.Linq.Expressions;
using SCM.WMS7.Proxy.ThirdParty;

namespace SCM.WMS7.Service.Common.UserAuthority
{
    /// <summary>
    /// 用户权限管理
    /// </summary>
    public partial class UserAuthorityManager
    {
        private IWmsWorkContext unity;
        private OwnerUserAuthority ownerAuthority;
        private LocUserAuthority locAuthority;
        /// <summary>
        /// This item is added in place of a grant list when nothing is granted, and the invalid
        /// flag is set alongside it.
        /// </summary>
        private readonly ConditionItem invaildAuthority = new ConditionItem
        {
            Field = "1",
            Value = "2",
        };
        private bool hasInvaildAuthority;
        private List<ConditionItem> authorities;
        /// <summary>
        /// A copy of authorities is taken after each add. Reset does not clear it, so GetLocs still
        /// works after Append.
        /// </summary>
        private List<ConditionItem> lastAuthorities;

        public bool HasInvaild => hasInvaildAuthority;
      

        /// <summary>
        /// 过滤的字段
        /// </summary>
        public virtual string Field => "LOC";

        /// <summary>
        /// 权限过滤等级
        /// 库位级权限管理
        /// </summary>
        public virtual AreaAuthFilterLevel FilterLevel => AreaAuthFilterLevel.LOC;
        public UserAuthorityManager(IWmsWorkContext unity)
        {
            this.unity = unity;
            Reset();
        }
        public void Reset()
        {
            hasInvaildAuthority = false;
            authorities = new List<ConditionItem>();
        }

        private bool? isTurnOn;
        /// <summary>
        /// The area switch is read once per instance and then reused.
        /// </summary>
        private bool IsTurnOn
        {
            get
            {
                if (!isTurnOn.HasValue)
                {
                    isTurnOn = CommonMethod.IsAreaAuthSwitchOn(unity);
                }
                return isTurnOn.Value;
            }
        }

        /// <summary>
        /// 获取最近添加的权限
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetLocs()
        {
            // Reads the condition for the current Field from the last snapshot. The result is null
            // when none was added, or when only the marker item is there.
            var authority = lastAuthorities?.FirstOrDefault(n => n.Field == Field);
            return authority?.Value as IEnumerable<string>;
        }

        /// <summary>
        /// 添加位置/储位权限
        /// </summary>
        public void AddLocAuthority(params string[] locIds)
        {
            AddLocAuthorityMain(Field, locIds);
        }

        /// <summary>
        /// Adds, as a condition on the field, the ids among locIds (every granted one when none is
        /// given) that the user is granted at the manager's filter level; when none of them is
        /// granted the authority is marked invalid.
        /// </summary>
        private void AddLocAuthorityMain(string field, params string[] locIds)
        {
            // With the area switch off nothing is added, and lastAuthorities keeps its previous
            // value.
            if (!IsTurnOn)
                return;
            if (locAuthority == null)
            {
                // Created once and set to this manager's level, so the zone and area subclasses
                // query at their own level.
                locAuthority = new LocUserAuthority(unity);
                locAuthority.SetAreaAuthFilterLevel(FilterLevel);
            }
            var granted = locAuthority.GetAuthority(locIds);
            if (granted == null)
            {
                hasInvaildAuthority = true;
                authorities.Add(invaildAuthority);
            }
            else if (locAuthority.HasAuthority)
            {
                // Nothing is added when a non-null result comes with HasAuthority false.
                authorities.Add(new ConditionItem { Field = field, Method = QueryMethod.In, Value = granted.ToArray() });
            }
            lastAuthorities = new List<ConditionItem>(authorities);
        }


        /// <summary>
        /// Adds, as an OWNER_ID condition, the owners among ownerIds (every granted one when none is
        /// given) that the user is granted; when none of them is granted the authority is marked
        /// invalid. Without an owner restriction for the user nothing is added.
        /// </summary>
        public void AddOwnerAuthority(params string[] ownerIds)
        {
            if (ownerAuthority == null)
            {
                ownerAuthority = new OwnerUserAuthority(unity);
            }
            // A null ownerIds becomes an empty array. Unlike location grants, this runs whether
            // the area switch is on or off.
            var granted = ownerAuthority.GetAuthority(ownerIds ?? new string[0]);
            if (granted == null)
            {
                hasInvaildAuthority = true;
                authorities.Add(invaildAuthority);
            }
            else if (ownerAuthority.HasAuthority)
            {
                authorities.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.In, Value = granted.ToArray() });
            }
            lastAuthorities = new List<ConditionItem>(authorities);
        }

        /// <summary>
        /// 把用户权限添加到query里
        /// </summary>
        public void Append<T>(DefaultLambdaExpression<T> lambda)
        {
            if (hasInvaildAuthority)
            {
                // With an invalid grant the lambda is left as it is, and the collected items and
                // the flag are kept.
                return;
            }
            if (authorities.Count == 0)
                return;
            if (lambda == null)
            {
                throw new ArgumentNullException("lambda");
            }
            foreach (ConditionItem ownerInfo in authorities)
            {
                // Items from the add methods hold string[] values. The marker item, whose Value is
                // a string, never gets here, since it always comes with the invalid flag.
                lambda.Contains(ownerInfo.Field, ownerInfo.Value as string[]);
            }
            // Clearing lets the next round of adds start empty.
            Reset();
        }

        public IQueryable<T> Append<T>(IQueryable<T> search)
        {
            // When the area switch is off the query is returned unchanged and the collected items
            // stay in place.
            if (!IsTurnOn)
            {
                return search;
            }
            var exp = new DefaultLambdaExpression<T>();
            Append(exp);
            if (exp.HasExpression())
            {
                return search.Where(exp.GetExpression());
            }
            return search;
        }

        /// <summary>
        /// 添加用户权限条件
        /// </summary>
        /// <param name="search"></param>
        public static void AddUserAuthority(IWmsWorkContext unity, UserAuthorityOption option, SearchParameters search)
        {
            // A null search, or a missing or disabled option, adds nothing; otherwise the
            // conditions for the option's type go into the query items.
            if (search == null)
                return;
            if (option == null || option.Disabled)
                return;
            search.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(unity,
                option.Type.ToString()));
        }
    }

    /// <summary>
    /// 源单位统权限管理
    /// </summary>
    public class UserAuthorityZoneManager : UserAuthorityManager
    {
        public UserAuthorityZoneManager(IWmsWorkContext unity) : base(unity) { }
        public override string Field => "ZONE_ID";

        /// <summary>
        /// 权限过滤等级
        /// 源区级权限管理
        /// </summary>
        public override AreaAuthFilterLevel FilterLevel => AreaAuthFilterLevel.Zone;
    }
    /// <summary>
    /// 库区统权限管理
    /// </summary>
    public class UserAuthorityAreaManager : UserAuthorityManager
    {
        public UserAuthorityAreaManager(IWmsWorkContext unity) : base(unity) { }
        private string referenceField;
        public void SetReferenceField(string referenceField)
        {
            this.referenceField = referenceField;
        }
        /// <summary>
        /// An empty or null reference field falls back to AREA_ID; set it before adding so the
        /// condition uses it.
        /// </summary>
        public override string Field => string.IsNullOrEmpty(referenceField) ? "AREA_ID" : referenceField;

        /// <summary>
        /// 权限过滤等级
        /// 库区级权限管理
        /// </summary>
        public override AreaAuthFilterLevel FilterLevel => AreaAuthFilterLevel.Area;
    }
}
