using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.IService;
using SCM.WMS7.DTO.CustomsDeclaration.RALBENO;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Compares stock with the ERP.
    /// </summary>
    public interface ISAPInvCompareService
    {
        /// <summary>
        /// Returns detail rows for the given comparison.
        /// </summary>
        List<InvCompareDetail> GetDataList(InvCompare invCompare);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// All ids travel in one string.
        /// </summary>
        void CheckPickDetailLot(string ids);
#endif
    }
}
