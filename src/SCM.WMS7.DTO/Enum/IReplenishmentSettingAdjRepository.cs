using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum
{
    public interface IReplenishmentSettingAdjRepository
    {
        List<replenishment_setting_adj> GetByPage(global::Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search, bool isTracking = false);
        void Insert(replenishment_setting_adj det);
    }
}
