/*
 * Serves the order and customer constraint details of location-converge rule details from one
 * batched lookup. On the first request for a non-empty constraint id, GetConstraints gathers both
 * constraint ids from every detail returned by GetDetails. It fetches their constraint details
 * through the constraint service in one call and groups them by CONSTRAINT_ID. Later requests read
 * that dictionary until Reset clears it.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Cache
{
    public class CacheLocConvergeRuleData : RuleRelatedDataBase<location_converge_rule, location_converge_rule_detail>, ILocConvergeRuleData
    {
        private IConstraintService constraintService;

        public CacheLocConvergeRuleData(IConstraintService constraintService, CrudRepositoryBase repo) : base(repo) 
        {
            this.constraintService = constraintService;
        }

         

        private Dictionary<string, List<constraints_detail>> constraintDetails = null;

        protected override string RuleIdField
        {
            get
            {
                return "LOC_CONVERGE_RULE_ID";
            }
        }


        public List<constraints_detail> GetDetailOrderConstraints(location_converge_rule_detail detail)
        {
            return GetConstraints(detail.ORDER_CONSTRAINT_ID);
        }

        public List<constraints_detail> GetDetaiCustomerConstraints(location_converge_rule_detail detail)
        {
            return GetConstraints(detail.CUSTOMER_CONSTRAINT_ID);
        }

        /// <summary>
        /// An empty id, or one with no loaded rows, yields a new empty list rather than null, so
        /// callers can iterate without checks.
        /// </summary>
        private List<constraints_detail> GetConstraints(string constraintId)
        {
            if (string.IsNullOrEmpty(constraintId))
                return new List<constraints_detail>();

            if (constraintDetails == null)
            {
                var details = GetDetails();
                var ids = new List<string>();
                foreach (var item in details)
                {
                    if (!string.IsNullOrEmpty(item.ORDER_CONSTRAINT_ID))
                    {
                        ids.Add(item.ORDER_CONSTRAINT_ID);
                    }
                    if (!string.IsNullOrEmpty(item.CUSTOMER_CONSTRAINT_ID))
                    {
                        ids.Add(item.CUSTOMER_CONSTRAINT_ID);
                    }
                }
                // Built once for all details together; until Reset runs, later lookups never call
                // the service again.
                constraintDetails = constraintService.GetDetailsByIds(ids)
                    .GroupBy(n=>n.CONSTRAINT_ID)
                    .ToDictionary(n=>n.Key, n=> n.ToList());  
            }

            List<constraints_detail> data = null;
            constraintDetails.TryGetValue(constraintId, out data);
            return data ?? new List<constraints_detail>();
        }

        /// <summary>
        /// Clears the constraint index along with the base state, so the next lookup rebuilds it
        /// from the details current at that time.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            constraintDetails = null;
        }
    }
}
