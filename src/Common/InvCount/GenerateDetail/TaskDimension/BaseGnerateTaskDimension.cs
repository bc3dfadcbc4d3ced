/*
 * Base class for splitting inventory count details into task groups. Init stores the rule and
 * starts an empty group map. A subclass's Group fills that map through AddGroup and returns the
 * keys, and GetDetails hands back one group's details. Init must run before Group or GetDetails,
 * and again before the instance is reused, because groups is only reset there. locData is a
 * location cache set up to read PK_LOGICAL_LOC.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.InvCount.GenerateDetail;
using System;
using System.Collections.Generic;
using System.Linq;
using Z.EntityFramework.Plus;

namespace SCM.WMS7.Service.Common.InvCount.GenerateDetail.TaskDimension
{
    public abstract class BaseGnerateTaskDimension : IGenerateTaskDimension
    {
        protected readonly IWmsWorkContext unity;
        protected readonly CacheLocationData locData;
        private inv_count_rule rule;
        /// <summary>
        /// Maps each group key to its details, and is filled only between Init and the next Init.
        /// </summary>
        private Dictionary<string, List<inv_count_detail>> groups;
        public BaseGnerateTaskDimension(IWmsWorkContext unity)
        {
            this.unity = unity;
            locData = new CacheLocationData(unity);
            locData.SetPropery("PK_LOGICAL_LOC");
        }
        public abstract List<string> Group(List<inv_count_detail> details);
        /// <summary>
        /// The keys come straight from the dictionary. SkuLocGnerateTaskDimension reorders them by
        /// its own index rather than relying on this order.
        /// </summary>
        protected List<string> GroupKeys { get { return groups.Keys.ToList(); } }
        protected inv_count_rule Rule
        {
            get
            {
                return rule;
            }
        }
        public void Init(inv_count_rule rule)
        {
            this.rule = rule;
            groups = new Dictionary<string, List<inv_count_detail>>();
        }

        protected void AddGroup(string groupKey, List<inv_count_detail> groupDetails)
        {
            // Dictionary.Add throws if the key is already present, so every group needs a distinct
            // key.
            groups.Add(groupKey, groupDetails);
        }
        public List<inv_count_detail> GetDetails(string groupKey)
        {
            CheckGroupExist(groupKey);
            // The stored list itself is returned, not a copy, so a caller that changes it changes
            // the group.
            return groups[groupKey];
        }

        protected string GenerateId()
        {
            return CommonMethod.GenerateGUID();
        }
        private void CheckGroupExist(string groupKey)
        {
            if (!groups.ContainsKey(groupKey))
            {
                throw new BusinessException(string.Format("分组[{0}]不存在", groupKey));
            }
        }
        protected void CheckLocExist(List<string> locIds, List<location> locs)
        {
            // A count mismatch only triggers the check. For example, ids A, B, C with locations A,
            // B throw, listing C. If nothing is missing, such as when locs holds a duplicate, the
            // method returns without error.
            if(locIds.Count != locs.Count)
            {
                var notExistLocIds = locIds.Except(locs.Select(n => n.LOC)).ToArray();
                if(notExistLocIds.Length == 0)
                {
                    return;
                }
                throw new BusinessException(string.Format(C.R("InvCount_GenerateDetail_000001"), C.R("LOC"), string.Join(",", notExistLocIds)));
            }
        }
    }
}
