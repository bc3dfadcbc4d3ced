/*
 * Folds stock rows that share a subclass-defined key into one row, summing INV_QTY and
 * AVAILABLE_QTY into the first row seen for that key.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    public abstract class SummaryBase : ISummary
    {
        public IQueryable<vinventory> Summary(IQueryable<vinventory> query)
        {
            var results = new Dictionary<string, vinventory>();
            foreach (var inv in query)
            {
                var key = GetSummaryKey(inv);
                var result = results.GetValueOrDefault(key);
                if (result == null)
                {
                    results.Add(key, inv);
                    continue;
                }
                result.INV_QTY += inv.INV_QTY;
                result.AVAILABLE_QTY = result.AVAILABLE_QTY + inv.AVAILABLE_QTY;
            }
            // The query has been fully read by this point. The result is an in-memory queryable,
            // so rows of 5 and 3 under one key come back as one row of 8.
            return results.Values.AsQueryable();
        }

        protected abstract string GetSummaryKey(vinventory inv);
    }
}
