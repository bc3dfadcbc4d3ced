/*
 * Declares inventory transfer orders. An order is loaded by id or by entity through SetData, with
 * a specstatus that defaults to 0. Allocation, confirmation, cancelling and closing then take no
 * order id. Manual allocation, manual confirmation from pick lists, save, search and EDI-flag
 * updates are also declared.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Enums;
using Quantum.Framework.Common.Core.Validation;
using SCM.WMS7.DataAccess.Sqlmaps;
using SCM.WMS7.DTO.Api;
using Quantum.Framework.WebWork.Communication;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebWork;
using SCM.WMS7.IDataAccess;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.RecombinedService;
using SCM.WMS7.Service.Asn;
using SCM.WMS7.Service.BaseInforService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Export.Model;
using SCM.WMS7.Service.Shipping;
using System.Collections.Generic;
using Quantum.Framework.EFExtend.Common;
using SCM.Contract.WMS7;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.Common;
using SCM.WMS7.IDataAccess.ISql;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Tso;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Tms;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 库存转移订单服务
    /// </summary>
    public interface IInvTransferService
    {
        /// <summary>
        /// Confirm, Allocate, CancelAllocate, CancelConfirm, Closed and the cancel methods take no
        /// order id. The order they act on comes from the instance, which these overloads set.
        /// </summary>
        void SetData(string otransferId, int specstatus = 0);

        /// <summary>
        /// Takes an inv_transfer entity that is already loaded instead of an id.
        /// </summary>
        void SetData(inv_transfer order, int specstatus = 0);

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="transferid"></param>
        /// <param name="processStatus"></param>
        void CancelConfirm();

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="transferid"></param>
        /// <param name="processStatus"></param>
        void CancelAllocate();

        /// <summary>
        /// Accepts any number of status values, passed as params.
        /// </summary>
        void CheckOrderStatus(params int[] status);


        // 二次开发保留到外部
        #region 下面所有接口无事务
        // 注意：只有当外部初始没有事务时，才调用该方法，并保留入参
        // 如果外部初始没有事务，该方法也没有设置事务时，会创建事务并自动提交事务
        // 如果创建了事务，在事务未执行完成时，那么在同线程中，不要使用ef框架的SaveChange方法
        /// <summary>
        /// 库存转移订单确认
        /// </summary>
        /// <param name="transferid">单据ID</param>
        /// <returns></returns>
        List<SyncResult> Confirm();

        /// <summary>
        /// 库存转移订单分配
        /// </summary>
        /// <param name="transferid">单据ID</param>
        /// <returns></returns>
        List<SyncResult> Allocate();


        /// <summary>
        /// 手动override前端传入的PickList
        /// </summary>
        /// <param name="pickList"></param>
        /// <param name="shippingId"></param>
        /// <param name="lineId"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        List<SyncResult> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, string transferid, string lineid);

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingWhDetailQueryDTO> GetAllocateInventory(SearchParameters searchParameters);

        /// <summary>
        /// 保存库存转移订单数据
        /// </summary>
        /// <param name="invTransferEditDTO"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        WebApiResult SaveInvTransferOrderInTrans(InvTransferEditDTO invTransferEditDTO);
        // 二次开发保留到外部
        #endregion

        // 外发开票 撤销开票
        List<SyncResult> RevokerBillingInvoice(List<string> transferIds);

        /// <summary>
        /// Takes the pick lines to confirm as InvTransferPickDetailQueryDTO and returns a list of
        /// SyncResult.
        /// </summary>
        List<SyncResult> ManualConfirm(List<InvTransferPickDetailQueryDTO> pickList);

        /// <summary>
        /// Takes a list of transfer ids, unlike the members that act on the order set by SetData.
        /// </summary>
        void UpdateInvTransferEdiFlg(List<string> invTranserId);

        void CancelToClosed();

        /// <summary>
        /// isDelMain defaults to true. CancelToClosed is the other cancel path.
        /// </summary>
        void CancelToDelete(bool isDelMain = true);

        void Closed();

        /// <summary>
        /// Takes a serial edit DTO for the transfer and returns nothing.
        /// </summary>
        void SaveInventoryTransferEdit(InventoryTransferSerialEditDTO inventoryTransferSerialEditDTO);

        /// <summary>
        /// Returns inv_transfer entities rather than DTOs.
        /// </summary>
        List<inv_transfer> Search(SearchParameters searchParameters);
    }

}
