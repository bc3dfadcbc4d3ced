/*
 * Declares the contract for VAS orders across their lifecycle: search, edit and delete, allocation
 * (automatic, per detail line or in batch), pick confirmation and cancellation, finish
 * confirmation, putaway and closing. Bulk operations return a SyncResult list, while single saves
 * return a string. Alongside the calls keyed by order id, it has stateful members. Init takes an
 * order id, but CheckExist, the void ConfirmPick overload and the VasOrder and ManufacturePlan
 * properties take no order id at all.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Customization;
using SCM.WMS7.Service.Outbound.Allocate;
using SCM.WMS7.Service.Outbound.Pick;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IVasOrderService
    {
        List<VasOrderQueryDTO> SearchVasOrder(SearchParameters searchParameters);

        VasOrderEditDTO GetVasOrderEditDtoById(string id);

        List<SyncResult> DeleteVasOrder(List<string> ids);

        /// <summary>
        /// SaveVasOrder, UpdateVasOrder, CreateVasOrder and GenerateVasOrder all take the same
        /// VasOrderEditDTO and return a string.
        /// </summary>
        string SaveVasOrder(VasOrderEditDTO vasOrderEditDTO);

        List<SyncResult> VasOrderClose(List<string> ids);

        List<SyncResult> VForciblyClose(List<string> ids);

        List<VasClassTypeQueryDTO> GetVasClassTypeList(SearchParameters searchParameters);

        /// <summary>
        /// The WHConfigQueryDTO is optional and defaults to null; BatchAutoAllocate has the same
        /// optional parameter for a list of order ids.
        /// </summary>
        List<SyncResult> AutoAllocate(string vasOrderId, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

        List<VasOrderDetailQueryDTO> GetVasOrderDetail(SearchParameters searchParameters);

        string SaveVasOrderDetail(VasOrderDetailEditDTO detailEditDTO);

        List<VasPickDetailQueryDTO> GetVasPickDetail(SearchParameters searchParameters);

        List<VasFinishDetailQueryDTO> GetVasFinishDetail(SearchParameters searchParameters);

        List<VasPutawayDetailQueryDTO> GetVasPutawayDetail(SearchParameters searchParameters);

        /// <summary>
        /// Detail lines are addressed by an order id plus decimal line numbers, the same keys
        /// DetailAutoAllocate takes, while the detail pick, finish and cancel calls take string
        /// keys.
        /// </summary>
        void DeleteDetail(string id, List<decimal> lineIds);

        List<ShippingWhDetailQueryDTO> GetVasInvAllocateDetail(VasOrderDetailAllocateEditDTO vasAllocateDTO);

        string SaveManualAllocate(List<ShippingPickDetailQueryDTO> spdList);

        List<SyncResult> DetailAutoAllocate(string vasOrderId, List<decimal> lineIds);

        List<SyncResult> DetailComfirmPick(string vasOrderId, List<string> listGuids);

        List<SyncResult> DetailCancelAllocate(string vasOrderId, List<string> listKey);

        /// <summary>
        /// This overload confirms by order id and returns results; the void overload below takes a
        /// single pick detail DTO.
        /// </summary>
        List<SyncResult> ConfirmPick(string vasOrderId);

        List<SyncResult> DetailCancelPick(string vasOrderId, List<string> listGuids);

        List<SyncResult> DetailFinishConfirm(string id, List<string> listGuids);

        string VasManualPutaway(VasPutawayDetailEditDTO putawayDetailDTO);

        /// <summary>
        /// FinishConfirm is overloaded: this form takes only the order id, and the other also takes
        /// a received request and returns finish detail entities.
        /// </summary>
        List<SyncResult> FinishConfirm(string vasOrderId);

        List<SyncResult> CancelFinishConfirm(string vasOrderId);

        List<SyncResult> DetailPutawayConfirm(List<string> putawayGuids);

        List<SyncResult> DetailCancelPutaway(List<string> putawayGuids);

        string UpdateVasOrder(VasOrderEditDTO vasOrderEditDTO);

        Dictionary<string, string> GetLotAttrDefault(VasOrderDetailEditDTO vasDetailDTO);

        /// <summary>
        /// Import rows go in and come back as untyped object lists, and the operation is a free
        /// string.
        /// </summary>
        List<object> SaveImportVasOrderDetailInfo(string id, string operation, List<object> vasDetailList);
        string VasHandoverByLpn(HandoverDTO v);
        /// <summary>
        /// The returned list has the type that AutoAllocatePickToShipp and
        /// SendFinishDetailMessageToOms take as input.
        /// </summary>
        List<vas_finish_detail> FinishConfirm(string vasOrderId, VasOrderReceivedReqeustDTO received);

        string CreateVasOrder(VasOrderEditDTO vasOrderEditDTO);
        /// <summary>
        /// Takes the same DTO as SaveVasOrderDetail but returns nothing.
        /// </summary>
        void SaveVasOrderDetail2(VasOrderDetailEditDTO detailEditDTO);

        void CheckVasClassTypeInLotAttribute(VasOrderDetailEditDTO detailEditDTO, List<string> vasClassTypes);

        vas_order VasOrder { get; }

        void ProcessManufacturePlan();

        void AutoAllocatePickToShipp(List<vas_finish_detail> finishList);

        manufacture_plan ManufacturePlan { get; }

        void SendFinishDetailMessageToOms(List<vas_finish_detail> finishDetailList);

        string GenerateVasOrder(VasOrderEditDTO vasOrderEditDTO);

        List<SyncResult> RevokerBillingInvoice(List<string> assemblyIds);
        SyncResult SaveVasSkuBom(VasSkuBomEditDTO skuBomEditDto);

        void Init(string vasOrderId);

        void CheckExist();

        void ConfirmPick(VasPickDetailEditDTO pickDto);

        List<SyncResult> BatchAutoAllocate(List<string> vasOrderIdList, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null);

        /// <summary>
        /// Combines owner and class-type lists with a creation date and an int number.
        /// </summary>
        List<VasOrderQueryDTO> GetVasOrderList(List<string> ownerid, List<string> vasClassType, DateTime createdDate, int number);

        /// <summary>
        /// Options are set on their own, apart from Init and any order id.
        /// </summary>
        void SetOptions(VasOrderOptions options);
    }
}
