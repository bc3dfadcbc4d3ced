/*
 * Defines a bag of grouping-key values for billing price-method grouping: five constraint strings,
 * a group, a time frame, a time period and a quantity. It also defines a wrapper that pairs any
 * key with an existing sequence and exposes them as an IGrouping, so a hand-built group can be
 * used wherever a LINQ GroupBy result is expected.
 */
using Newtonsoft.Json;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup
{
    /// <summary>
    /// 计价分组拼接后的分组键
    /// </summary>
    public class PriceMethodGroup
    {
        #region 各分组键
        public string Constraint { get; set; }
        public string Constraint2 { get; set; }
        public string Constraint3 { get; set; }
        public string Constraint4 { get; set; }
        public string Constraint5 { get; set; }
        public string Group { get; set; }
        public string TimeFrame { get; set; }
        public string TimePeriod { get; set; }
        public decimal Qty { get; set; }
        #endregion
    }
    /// <summary>
    /// Stores the sequence reference as given, with no copying, and every enumeration goes straight
    /// to it, so a deferred LINQ query passed in is evaluated again each time the group is
    /// enumerated.
    /// </summary>
    public class GroupingWrapper<TKey, TElement> : IGrouping<TKey, TElement>
    {
        private TKey key;
        private IEnumerable<TElement> collec;

        public GroupingWrapper(TKey key, IEnumerable<TElement> collec)
        {
            this.key = key;
            this.collec = collec;
        }

        public TKey Key => key;

        public IEnumerator<TElement> GetEnumerator()
        {
            return collec.GetEnumerator();
        }

        /// <summary>
        /// The non-generic enumerator forwards to the generic one, so both interfaces yield the
        /// same elements.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
