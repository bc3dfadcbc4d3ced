/*
 * Supplies converge-location assignment with the candidate locations for one rule line and with
 * the current assignment state of each location. The state map is loaded once, lazily, from
 * pick-task records with New status, and is then changed only in memory through RecodeAssignInfo
 * and GetAssignInfo; a rule change does not reload it. The candidate list is cached per rule and
 * cleared by Init when a different rule is given. Init should therefore run before
 * GetLocConverges, which otherwise caches and returns an empty list.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.LocConvergeAssign.DataProvide
{
    public class DataProvide : IDataProvide
    {
        private location_converge_rule_detail rule;
        private List<location_converge> converges;
        private CrudRepositoryBase repo;
        private Dictionary<string, AssignLocConvergeInfo> used;


        public DataProvide(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        /// <summary>
        /// The map is keyed by converge location id. The first access queries the database, and the
        /// same dictionary is then shared and changed by later calls.
        /// </summary>
        public Dictionary<string, AssignLocConvergeInfo> Used
        {
            get
            {
                if (used == null)
                {
                    used = GetUsed();
                }
                return used;

            }
        }

        public bool IsWaveAssigned(string waveId)
        {
            // True when any task-location record exists for the wave, whatever its status.
            return (repo.GetQueryableByQuery<wave_pick_task_customer_loc_cg>(n => n.WAVE_ID == waveId,false).Any());
        }

        private Dictionary<string, AssignLocConvergeInfo> GetUsed()
        {
            // Each converge location keeps one entry, built from its record with the largest
            // VOLUME. For example, records of volume 5 and 12 for one location yield the 12
            // record's customer and completion flag.
            return repo.GetByQuery<wave_pick_task_customer_loc_cg>(n => n.STATUS == CommonStatus.New,true,true).GroupBy(n => n.LOC_CONVERGE).ToDictionary(n => n.Key, n =>
             {
                 return n.OrderByDescending(m => m.VOLUME).Select(m => new AssignLocConvergeInfo()
                 {
                     LocConvergeId = m.LOC_CONVERGE,
                     Volumn = m.VOLUME,
                     CustomerId = m.CUSTOMER_ID,
                     IsAllocationCompleted = m.IS_ALLOCATION_COMPLETED == "Y"
                 }).First();
             });
        }

        public IEnumerable<location_converge> GetLocConverges()
        {
            if (converges == null)
            {
                if (rule == null)
                {
                    this.converges = new List<location_converge>();
                }
                else
                {
                    // Candidates must match the rule's assign dimension and be active. A rule
                    // status, when set, narrows them further, and the order by CARGO_ORDER then id
                    // fixes the sequence callers see.
                    var query = repo.GetQueryableByQuery<location_converge>(n => n.LOC_CONVERGE_Mode == rule.ASSIGN_DIMENSION && n.IS_ACTIVE == "Y", false);
                    if (rule.LOC_CONVERGE_STATUS != null)
                    {
                        int status = rule.LOC_CONVERGE_STATUS.Value;
                        query = query.Where(n => n.LOC_CONVERGE_STATUS == status);
                    }
                    this.converges = query.OrderBy(n => n.CARGO_ORDER).ThenBy(n => n.LOC_CONVERGE).ToList();
                }
            }
            return this.converges;
        }



        public void Init(location_converge_rule_detail rule)
        {
            // Passing the same rule again keeps the cached candidates, while any other rule, null
            // included, discards them.
            if (this.rule != null && this.rule == rule)
            {
                return;
            }
            this.rule = rule;
            Reset();
        }





        private void Reset()
        {
            // Only the candidate list is cleared, so the Used state survives rule changes.
            this.converges = null;
        }



        public void RecodeAssignInfo(AssignLocConvergeInfo assignInfo)
        {
            // Adds or replaces, so the latest info recorded for a location wins.
            if (!Used.ContainsKey(assignInfo.LocConvergeId))
            {
                Used.Add(assignInfo.LocConvergeId, assignInfo);
            }
            else
            {
                Used[assignInfo.LocConvergeId] = assignInfo;
            }
        }

        public AssignLocConvergeInfo GetAssignInfo(location_converge converge)
        {
            AssignLocConvergeInfo info = null;
            Used.TryGetValue(converge.LOC_CONVERGE, out info);
            // A location with no entry gets a blank info holding only its id. It is stored so that
            // later calls return and update the same object.
            if (info == null)
            {
                info = new AssignLocConvergeInfo() { LocConvergeId = converge.LOC_CONVERGE };
                Used.Add(converge.LOC_CONVERGE, info);
            }
            return info;
        }
    }
}
