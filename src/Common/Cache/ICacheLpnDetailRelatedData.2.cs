/*
 * Declares lpn_detail lookups: the details of one LPN id, or the details matching a QueryModel.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ICacheLpnDetailRelatedData
    {
        List<lpn_detail> GetDetailsByLpnId(string lpnId);
        
        List<lpn_detail> SearchLpnDetails(QueryModel search);
    }
}
