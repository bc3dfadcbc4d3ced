/*
 * Builds one matcher per table named in a constraint's details and accepts an item only when every
 * matcher accepts it. The details come from the repository by constraint id or are passed in
 * directly. An optional list of allowed tables is checked before any matcher is built, and a table
 * name with no matcher throws. Until SetDetails has run, IsMatch accepts everything.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    public class ConstraintMatchManager : IConstraintMatchManager
    {
        IWmsWorkContext iocContainer;
        public ConstraintMatchManager(IWmsWorkContext iocContainer)
        {
            this.iocContainer = iocContainer;
        }

        /// <summary>
        /// Stays null until SetDetails runs, and IsMatch treats null as "no constraint".
        /// </summary>
        List<IConstraintMatch> constraintMatches;

        /// <summary>
        /// Loads the details of the constraint (see the overload taking details).
        /// </summary>
        public void SetDetails(string constraintId, IEnumerable<string> limitTables = null)
        {
            var details = iocContainer.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>()
                .GetByQuery<constraints_detail>(n => n.CONSTRAINT_ID == constraintId);
            SetDetails(details, limitTables);
        }

        /// <summary>
        /// One matcher per table the details name (SKU, SHIPPING_ORDER, SHIPPING_ORDER_DETAIL,
        /// LOCATION), each with that table's details; a table outside limitTables fails.
        /// </summary>
        public void SetDetails(List<constraints_detail> details, IEnumerable<string> limitTables = null)
        {
            // A null or empty limitTables skips the check; otherwise any detail whose table is not
            // listed throws before matchers are built.
            CheckConstraintTable(details, (limitTables ?? Enumerable.Empty<string>()).ToArray());
            // Replaces the matchers from any earlier call rather than adding to them.
            constraintMatches = new List<IConstraintMatch>();
            // Each table group gets its own matcher, so details for SKU and LOCATION give two
            // matchers that must both pass.
            foreach (var table in details.GroupBy(n => n.TABLE_NAME_SC))
            {
                IConstraintMatch match;
                // Names are compared after ToUpper, so "sku" also selects the SKU matcher; a null
                // name goes to default and throws.
                switch (table.Key?.ToUpper())
                {
                    case "SKU":
                        match = new SkuConstraintMatch(iocContainer.Resolve<CacheOwnerInfo>());
                        break;
                    case "SHIPPING_ORDER":
                        match = new ShippingOrderConstraintMatch(iocContainer.Resolve<Cache.CacheShippingOrderRelatedData>());
                        break;
                    case "SHIPPING_ORDER_DETAIL":
                        match = new ShippingOrderDetailConstraintMatch(iocContainer.Resolve<Cache.CacheShippingOrderRelatedData>());
                        break;
                    case "LOCATION":
                        match = new LocationConstraintMatch(iocContainer.Resolve<Cache.CacheLocationData>());
                        break;
                    default:
                        throw new BusinessException(C.R("{0}[{1}]设置只能包含{2}").FormatTo(C.R("CONSTRAINT_ID"), table.First().CONSTRAINT_ID, "SKU,SHIPPING_ORDER,SHIPPING_ORDER_DETAIL,LOCATION"));
                }
                match.SetDetails(table.ToList());
                constraintMatches.Add(match);
            }
        }

        void CheckConstraintTable(List<constraints_detail> details, string[] limitTables)
        {
            if (limitTables.Length == 0)
            {
                return;
            }
            if (details.Any(n => n.TABLE_NAME_SC.IsNotIn(limitTables)))
            {
                throw new BusinessException(C.R("{0}[{1}]设置只能包含{2}").FormatTo(C.R("CONSTRAINT_ID"), details[0].CONSTRAINT_ID, limitTables.Select(n => C.R(n)).Plain(",")));
            }
        }

        public bool IsMatch<T>(T data) where T : class
        {
            // With no details at all the list is empty, and the loop below also ends with true.
            if (constraintMatches == null) { return true; }
            // Stops at the first matcher that rejects, so later matchers do not run for that item.
            foreach (var constraint in constraintMatches)
            {
                if (!constraint.IsMatch(data))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
