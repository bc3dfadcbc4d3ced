/*
 * Declares a stateful service around one inv_otransfer, exposed read-only through Order and loaded
 * by either SetData overload, by id or by entity, with specstatus defaulting to 0. Most
 * operations, such as Void, Reverse, Allocate, CostCheck and Confirm, take no order argument, so
 * they must act on the order loaded into the instance.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IIInvOtransferService
    {
        inv_otransfer Order { get;  }

        void SetData(string otransferId,int specstatus=0);

        void SetData(inv_otransfer order,int specstatus=0);

        void DeleteInvoice();

        void Void();

        void Reverse();

        void CancelConfirm();
        SyncResult CancelCostCheck();
        void CancelAllocate();

        /// <summary>
        /// params lets a caller pass any number of status codes, including none.
        /// </summary>
        void CheckOrderStatus(params int[] status);

        List<SyncResult> Confirm();

        SyncResult Allocate();
        SyncResult CostCheck();

        SyncResult AllocateToConfirm();

        List<SyncResult> RevokerBillingInvoice(List<string> otransferIds);
        void CheckDuplicate();

        /// <summary>
        /// 搜索 只返回查询范围内的符合权限的数据
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<inv_otransfer> Search(SearchParameters search);
    }
}
