/*
 * Declares the inventory move order workflow. SetData binds an order by id or by entity. Confirm,
 * Allocate, CancelAllocate, CancelConfirm, CheckOrderStatus, SplitMoveData and BatchSplitLpn take
 * no order argument, so they act on the order the instance was given through SetData, which must
 * be called first on the same instance. Searches, manual allocation, invoice revoke, EDI flag
 * updates and location suggestion take their input directly.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvMoveService
    {
        void SetData(string otransferId, int specstatus = 0);
        void SetData(inv_move order, int specstatus = 0);
        void CancelConfirm();
        /// <summary>
        /// Two overloads: guids paired with line ids, or already loaded pick detail entities.
        /// </summary>
        void SetAllocatePickDetails(List<string> guids, List<decimal> lineIds);
        void SetAllocatePickDetails(List<inv_move_pick_detail> pickDetails);
        void CancelAllocate();
        /// <summary>
        /// The params array lets a caller pass any number of status values in one call.
        /// </summary>
        void CheckOrderStatus(params int[] status);
        List<SyncResult> Confirm();
        List<SyncResult> Allocate();
        InvMoveEditDTO GetMoveDto(SearchParameters searchParam);
        List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string transferid, string lineid);
        List<ShippingWhDetailQueryDTO> GetInvMoveAllocateInventory(SearchParameters searchParameters);
        List<InvMoveDetailEditDTO> GetMoveDetailsDto(SearchParameters searchParam);
        InvMoveEditDTO SplitMoveData(bool isSaveNew = false);
        List<inv_move> Search(SearchParameters searchParam);
        List<SyncResult> RevokerBillingInvoice(List<string> moveIds);
        void BatchSplitLpn(decimal lpnQty);

        void UpdateInvMoveEdiFlg(List<string> invMoveId);

        /// <summary>
        /// 建议库位
        /// </summary>
        /// <param name="request"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        SuggectLocResponseDTO CalcSuggestLocIds(SuggestLocRequestDTO request, SuggestLocOptions options);
    }
}
