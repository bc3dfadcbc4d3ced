/*
 * SetData takes an otransfer id or an inv_otransfer, with specstatus defaulting to 0. The Order
 * property exposes an inv_otransfer. Actions such as Confirm, Allocate, Void and Reverse take no
 * order argument.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface IIInvOtransferService
    {
        inv_otransfer Order { get; }

        void SetData(string otransferId, int specstatus = 0);
        void SetData(inv_otransfer order, int specstatus = 0);
        void DeleteInvoice();
        void Void();
        void Reverse();
        void CancelConfirm();
        SyncResult CancelCostCheck();
        void CancelAllocate();
        /// <summary>
        /// Takes any number of int status values through params, so a caller can pass one or
        /// several.
        /// </summary>
        void CheckOrderStatus(params int[] status);
        List<SyncResult> Confirm();
        SyncResult Allocate();
        SyncResult CostCheck();
        SyncResult AllocateToConfirm();
        List<SyncResult> RevokerBillingInvoice(List<string> otransferIds);
        void CheckDuplicate();
        List<inv_otransfer> Search(SearchParameters search);
    }
}
