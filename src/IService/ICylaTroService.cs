using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.CylaTro;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Assembly orders for one customer: creation, query, execution and serial binding.
    /// </summary>
    public interface ICylaTroService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        List<SyncResult> CreateAssemblyOrders(List<AssemblyOrderEditDTO> AssemblyOrders);
#endif
        List<AssemblyOrderQueryDTO> GetAssemblyOrder(SearchParameters parameters);
        CylaTroAssemblySerialQtyQuery GetAssemblySerialQty(string id);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Executes the assembly using the received lines, with the lot attributes applied to the
        /// output.
        /// </summary>
        void ExeAssemblyOrder(string assemblyId,List<AssemblyOrderReceivedReqeustDTO> receiveds, LotAttributeEditDTO lotAttr);
#endif
        /// <summary>
        /// Tells whether serial binding for an assembly detail is complete.
        /// </summary>
        bool SerialIsBingdingComplete(AssemblySerialDetailEditDTO data);
    }
}
