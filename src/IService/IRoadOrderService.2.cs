/*
 * Declares one search over road_order entities driven by SearchParameters.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IRoadOrderService
    {
        List<road_order> Search(SearchParameters searchParameters);
    }
}
