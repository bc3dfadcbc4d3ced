/*
 * Looks up LPN details either by one LPN id or through a dynamic-search QueryModel, and both
 * return lpn_detail lists.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheLpnDetailRelatedData
    {
        List<lpn_detail> GetDetailsByLpnId(string lpnId);
        List<lpn_detail> SearchLpnDetails(QueryModel search);
    }
}
