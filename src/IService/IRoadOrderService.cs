/*
 * Declares one dynamic search that returns road_order entities.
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
