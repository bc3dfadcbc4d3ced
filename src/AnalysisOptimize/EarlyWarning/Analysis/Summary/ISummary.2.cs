/*
 * Contract that takes an IQueryable of vinventory and returns another IQueryable of the same
 * element type.
 */
using SCM.WMS7.Model.Models;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary
{
    public interface ISummary
    {
        IQueryable<vinventory> Summary(IQueryable<vinventory> query);
    }
}
