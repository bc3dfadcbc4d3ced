/*
 * Searches production shift records with dynamic search parameters and returns the matches as a
 * list.
 */
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS
{
    /// <summary>
    /// 货品班组
    /// </summary>
    public interface IProductionShiftService
    {
        List<production_shift> Search(SearchParameters parameters);
    }
}
