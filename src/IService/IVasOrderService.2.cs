/*
 * Declares the VasOrder workflow: searching and editing orders and their details, allocating stock
 * (automatically, per line, in batch or by hand), confirming and cancelling picks, confirming
 * finish and putaway, closing, and revoking billing invoices. Init takes an order id, while the
 * VasOrder and ManufacturePlan properties take none, so those properties report whatever the
 * instance currently holds. FinishConfirm and ConfirmPick each have two overloads that differ in
 * both arguments and return type.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Jalvavia;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WavePickTaskData;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 增值单服务接口。
    /// </summary>
    [DynamicWebApi(false)]
    public interface IVasOrderService
    {
        List<VasOrderQueryDTO> SearchVasOrder(SearchParameters searchParameters);
        VasOrderEditDTO GetVasOrderEditDtoById(string id);
        List<SyncResult> DeleteVasOrder(List<string> ids);
        string SaveVasOrder(VasOrderEditDTO vasOrderEditDTO);
        List<SyncResult> VasOrderClose(List<string> ids);
        List<SyncResult> VForciblyClose(List<string> ids);
        List<VasClassTypeQueryDTO> GetVasClassTypeList(SearchParameters searchParameters);
        /// <summary>
        /// wh is optional and defaults to null. The result is a list of SyncResult, even though
        /// only one order id is given.
        /// </summary>
        List<SyncResult> AutoAllocate(string vasOrderId, WHConfigQueryDTO wh = null);
        List<VasOrderDetailQueryDTO> GetVasOrderDetail(SearchParameters searchParameters);
        string SaveVasOrderDetail(VasOrderDetailEditDTO detailEditDTO);
        List<VasPickDetailQueryDTO> GetVasPickDetail(SearchParameters searchParameters);
        List<VasFinishDetailQueryDTO> GetVasFinishDetail(SearchParameters searchParameters);
        List<VasPutawayDetailQueryDTO> GetVasPutawayDetail(SearchParameters searchParameters);
        /// <summary>
        /// Detail lines are named by decimal line ids under one order id, and nothing is returned.
        /// </summary>
        void DeleteDetail(string id, List<decimal> lineIds);
        List<ShippingWhDetailQueryDTO> GetVasInvAllocateDetail(VasOrderDetailAllocateEditDTO vasAllocateDTO);
        string SaveManualAllocate(List<ShippingPickDetailQueryDTO> spdList);
        List<SyncResult> DetailAutoAllocate(string vasOrderId, List<decimal> lineIds);
        /// <summary>
        /// Picks are confirmed by guid strings here, whereas DetailAutoAllocate names lines by
        /// decimal line ids.
        /// </summary>
        List<SyncResult> DetailComfirmPick(string vasOrderId, List<string> listGuids);
        List<SyncResult> DetailCancelAllocate(string vasOrderId, List<string> listKey);
        /// <summary>
        /// This overload works on a whole order by id and returns results. The overload taking a
        /// VasPickDetailEditDTO returns nothing.
        /// </summary>
        List<SyncResult> ConfirmPick(string vasOrderId);
        List<SyncResult> DetailCancelPick(string vasOrderId, List<string> listGuids);
        List<SyncResult> DetailFinishConfirm(string id, List<string> listGuids);
        string VasManualPutaway(VasPutawayDetailEditDTO putawayDetailDTO);
        /// <summary>
        /// This overload returns SyncResult rows. The overload that also takes a
        /// VasOrderReceivedReqeustDTO returns vas_finish_detail entities instead.
        /// </summary>
        List<SyncResult> FinishConfirm(string vasOrderId);
        List<SyncResult> CancelFinishConfirm(string vasOrderId);
        List<SyncResult> DetailPutawayConfirm(List<string> putawayGuids);
        List<SyncResult> DetailCancelPutaway(List<string> putawayGuids);
        string UpdateVasOrder(VasOrderEditDTO vasOrderEditDTO);
        Dictionary<string, string> GetLotAttrDefault(VasOrderDetailEditDTO vasDetailDTO);


        /// <summary>
        /// Takes and returns untyped object lists, so the row shape is set by the implementation.
        /// The operation string is passed through alongside the order id.
        /// </summary>
        List<object> SaveImportVasOrderDetailInfo(string id, string operation, List<object> vasDetailList);
        string VasHandoverByLpn(HandoverDTO v);
        List<vas_finish_detail> FinishConfirm(string vasOrderId, VasOrderReceivedReqeustDTO received);

        string CreateVasOrder(VasOrderEditDTO vasOrderEditDTO);
        void SaveVasOrderDetail2(VasOrderDetailEditDTO detailEditDTO);
        void CheckVasClassTypeInLotAttribute(VasOrderDetailEditDTO detailEditDTO, List<string> vasClassTypes);
        vas_order VasOrder { get; }
        void ProcessManufacturePlan();
        /// <summary>
        /// Takes the same vas_finish_detail list type that FinishConfirm(vasOrderId, received)
        /// returns, so that result can be passed straight on.
        /// </summary>
        void AutoAllocatePickToShipp(List<vas_finish_detail> finishList);
        manufacture_plan ManufacturePlan { get; }
        /// <summary>
        /// Also takes a vas_finish_detail list, the type that FinishConfirm(vasOrderId, received)
        /// returns.
        /// </summary>
        void SendFinishDetailMessageToOms(List<vas_finish_detail> finishDetailList);
        string GenerateVasOrder(VasOrderEditDTO vasOrderEditDTO);
        List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds);

        SyncResult SaveVasSkuBom(VasSkuBomEditDTO skuBomEditDto);
        void Init(string vasOrderId);
        void CheckExist();
        void ConfirmPick(VasPickDetailEditDTO pickDto);
        /// <summary>
        /// The batch form of AutoAllocate takes many order ids and the same optional wh, which
        /// defaults to null.
        /// </summary>
        List<SyncResult> BatchAutoAllocate(List<string> vasOrderIdList, WHConfigQueryDTO wh = null);
        /// <summary>
        /// Filters by lists of owner ids and VasClassType values, plus a single createdDate and an
        /// int number.
        /// </summary>
        List<VasOrderQueryDTO> GetVasOrderList(List<string> ownerid, List<string> vasClassType, DateTime createdDate, int number);
        void SetOptions(VasOrderOptions options);
    }
}
