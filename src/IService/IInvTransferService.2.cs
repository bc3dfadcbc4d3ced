/*
 * Declares the inventory transfer order workflow in the same shape as the move order service.
 * SetData binds an order by id or entity. Confirm, Allocate, CancelAllocate, CancelConfirm,
 * CheckOrderStatus, CancelToClosed, CancelToDelete and Closed take no order argument, so they act
 * on that bound order. Manual allocation and confirmation, saving, invoice revoke, EDI flags and
 * search take their input directly.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IInvTransferService
    {
        void SetData(string otransferId, int specstatus = 0);
        void SetData(inv_transfer order, int specstatus = 0);
        void CancelConfirm();
        void CancelAllocate();
        void CheckOrderStatus(params int[] status);
        List<SyncResult> Confirm();
        List<SyncResult> Allocate();
        List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string transferid, string lineid);
        List<ShippingWhDetailQueryDTO> GetAllocateInventory(SearchParameters searchParameters);
        /// <summary>
        /// Returns a WebApiResult rather than the SyncResult list the other actions return.
        /// </summary>
        WebApiResult SaveInvTransferOrderInTrans(InvTransferEditDTO invTransferEditDTO);
        List<SyncResult> RevokerBillingInvoice(List<string> transferIds);
        List<SyncResult> ManualConfirm(List<InvTransferPickDetailQueryDTO> pickList);

        /// <summary>
        /// 更改表体edi标志
        /// </summary>
        /// <param name="invTranserId"></param>
        void UpdateInvTransferEdiFlg(List<string> invTranserId);

        void CancelToClosed();
        /// <summary>
        /// isDelMain defaults to true.
        /// </summary>
        void CancelToDelete(bool isDelMain = true);
        void Closed();

        void SaveInventoryTransferEdit(InventoryTransferSerialEditDTO inventoryTransferSerialEditDTO);
        List<inv_transfer> Search(SearchParameters searchParameters);
    }
}
