/*
 * Contract that accepts a list of IEarlyWarningResult items to save and returns nothing.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.SaveResult
{
    public interface ISaveResult
    {
        void Save(IList<IEarlyWarningResult> results);
    }
}
