/*
 * Returns the production shift records that match dynamic search parameters, as a list.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.VAS
{
    public interface IProductionShiftService
    {
        /// <summary>
        /// 反查
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        List<production_shift> Search(SearchParameters parameters);
    }
}
