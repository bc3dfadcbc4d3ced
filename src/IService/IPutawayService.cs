using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for putaway detail search, confirmation cancelling and LPN lookup.
    /// </summary>
    public interface IPutawayService
    {
#if CANNOT_COMPILE // nobody implements or calls it
        List<PutawayDetailGroupSkuDTO> SearchDetailsGroupSku(QueryModel search);
#endif

        /// <summary>
        /// The optional raw where clause defaults to empty, which leaves only the SearchParameters
        /// filter.
        /// </summary>
        List<putaway_detail> SearchDetails(SearchParameters search, string sqlWere = "");

        List<string> SearchPutawayDetailIds(QueryModel search);

        /// <summary>
        /// Cancels confirmation for the given guids under one receipt and returns a result per
        /// item.
        /// </summary>
        List<SyncResult> CancelConfirm(string receiptId, List<string> guidIds);

        /// <summary>
        /// Looks up by both LPN and suggested location, so the same LPN can resolve differently per
        /// location.
        /// </summary>
#if CANNOT_COMPILE // nobody implements or calls it
        PutawayDetailQueryDTO GetPutawayDetailByLpn(string lpnId,string suggestLoc);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        void CancelPutaway(PutawayTaskDetailEditDTO taskDto);
#endif
    }
}
