/*
 * Service contract for load orders. It covers searching orders, details, transfer details and
 * seals; adding and deleting load and transfer details; completing, shipping, cancelling and
 * reversing shipments; creating and cancelling invoices; carrier and cabinet updates; and
 * operation logging. Batch members mostly take lists of IDs and return List<SyncResult>. Init
 * takes a load ID or a load_order, and several members such as Close and LoadCompleted take no
 * arguments at all. LoadCompleteById defaults loadStatus to "30", and both Shiped overloads return
 * an Action for the caller to invoke.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service
{
    public interface ILoadOrderService
    {
        /// <summary>
        /// 查询出库单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LoadOrderQueryDTO> SearchLoadOrder(SearchParameters seachParameters,string mercyType = "");

        /// <summary>
        /// 获取石材托明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<load_order_detail> SearchLoadOrderDetail(SearchParameters seachParameters);

        /// <summary>
        /// 获取出库单编辑数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        LoadOrderEditDTO GetLoadOrderEditDTOById(string id);

        /// <summary>
        /// 查询所有明细（先查询托信息，再查询明细）
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<LoadOrderDetailQueryDTO> GetLoadOrderDetailDto(SearchParameters seachParameters);

        /// <summary>
        /// Takes SearchParameters and returns plan detail DTOs, while GetPlanDetails below returns
        /// the same type for one load ID.
        /// </summary>
        List<LoadPlanDetailQueryDto> LoadPlanDetailQueryDto(SearchParameters seachParameters);

        /// <summary>
        /// 获取明细列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<VLoadOrderDetailListQueryDTO> SearchLoadOrderDetailList(SearchParameters seachParameters);

        /// <summary>
        /// 获取issue view
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        List<LoadOrderDetailQueryDTO> GetDetails(string loadId);

        /// <summary>
        /// Takes a LoadOrderEditDTO and returns a string.
        /// </summary>
        string AddLoadOrder(LoadOrderEditDTO adto);

        /// <summary>
        /// 出库处理API
        /// </summary>
        /// <param name="odDto"></param>
        /// <param name="isCompleteLoad"></param>
        /// <returns></returns>
        List<SyncResult> AddLoadOrderDetails(List<LoadOrderDetailQueryDTO> odDto,bool isCompleteLoad = false);

        /// <summary>
        /// Takes shipping_pick_detail entities and returns nothing.
        /// </summary>
        void SetPickDetails(List<shipping_pick_detail> pickDatas);

        /// <summary>
        /// API
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="odDto"></param>
        void AddLoadOrderDetails(string loadId, List<LoadOrderDetailQueryDTO> odDto, bool isCompleteLoad);

        /// <summary>
        /// Marked Obsolete, so each call compiles with a warning.
        /// </summary>
        [Obsolete]
        List<SyncResult> DeleteLoadOrder(List<string> loadIds);

        /// <summary>
        /// Identifies details by decimal line IDs within one load.
        /// </summary>
        void DeleteLoadDetail(string loadId, List<decimal> lineIds);

        /// <summary>
        /// 出库确认
        /// </summary>
        /// <returns></returns>
        List<SyncResult> LoadCompleteById(List<string> loadIds, string loadStatus = "30",LoadOrderCompletedRequest loadOrderCompletedRequest = null);

        /// <summary>
        /// 出库操作
        /// </summary>
        List<SyncResult> ShippingByPickId(List<string> loadIds, List<IValidation> customzedValidations = null);

        /// <summary>
        /// 出库容器计数
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        int ShippingContainerCount(string loadId);

        /// <summary>
        /// 取消发货单
        /// </summary>
        List<SyncResult> CancelLoad(string ids);

        /// <summary>
        /// Takes detail DTOs rather than bare IDs and returns one SyncResult, unlike CancelLoad,
        /// which returns a list.
        /// </summary>
        SyncResult CancelLoadByLineIds(List<LoadOrderDetailQueryDTO> list);

        /// <summary>
        /// Takes a load_order entity instead of an ID.
        /// </summary>
        void CancelLoadMain(load_order loadorder);

        /// <summary>
        /// 发货撤回
        /// </summary>
        List<SyncResult> CancelShipped(List<string> loadIds);

        /// <summary>
        /// 新增装货单根据计划
        /// </summary>
        string AddLoadingPlan(LoadOrderPlan adto, bool isOnlyAdd = false);
        List<LoadPlanDetailQueryDto> GetPlanDetails(string loadId);

        /// <summary>
        /// Overloaded: this form returns one decimal for a single load ID, and the next returns a
        /// string-keyed dictionary of decimals for a list of load IDs.
        /// </summary>
        decimal GetShippingContainerQty(string loadId);

        Dictionary<string, decimal> GetShippingContainerQty(List<string> loadIds);

        /// <summary>
        /// 创建账单
        /// </summary>
        List<SyncResult> CreateInvoice(List<string> ids);

        /// <summary>
        /// 取消账单
        /// </summary>
        List<SyncResult> CancelInvoice(List<string> ids);

        /// <summary>
        /// Returns DTOs for SearchParameters, whereas GetLoadTransferDetails below returns
        /// load_transfer_detail entities for one load ID.
        /// </summary>
        List<LoadTransferDetailQueryDTO> GetLoadTransferDetailDto(SearchParameters seachParameters);

        List<load_transfer_detail> GetLoadTransferDetails(string loadId);

        /// <summary>
        /// Loads one transfer detail as an edit DTO by its Id.
        /// </summary>
        LoadTransferDetailEditDTO GetLoadTransferDetailDtoById(string Id);

        /// <summary>
        ///  新增中转明细
        /// </summary>
        /// <returns></returns>
        string AddLoadTransferDetailDto(LoadTransferDetailEditDTO detailQueryDTO);

        /// <summary>
        /// Has the same parameter and return types as GetLoadTransferDetails.
        /// </summary>
        List<load_transfer_detail> GetUntransfersDetails(string loadId);

        /// <summary>
        /// Removes transfer details by a list of guid strings within one load.
        /// </summary>
        void DeleteLoadTransferDetail(string loadId, List<string> guid);

        /// <summary>
        /// isIncrement has no default and must always be passed; the overload at
        /// AddLoadLoadTransferDetail further down takes shipping_container entities and returns
        /// nothing.
        /// </summary>
        List<SyncResult> AddLoadLoadTransferDetail(List<LoadTransferDetailDTO> odDto, bool isIncrement);

        /// <summary>
        /// Init is overloaded to take either a load ID string or a load_order entity.
        /// </summary>
        void Init(string loadId);

        void Init(load_order order);

        /// <summary>
        /// Returns the load_order entity for a load ID, unlike the LoadOrder property, which takes
        /// no argument.
        /// </summary>
        load_order GetLoadOrder(string loadId);

        /// <summary>
        /// Takes load_order_detail entities, as DeleteLoadDetails does.
        /// </summary>
        void DeleteLoadDetailsByTransfer(List<load_order_detail> details);

        /// <summary>
        /// isComplteStatus defaults to false.
        /// </summary>
        void DeleteLoadDetails(List<load_order_detail> details, bool isComplteStatus = false);

        void Close();

        void DoTransfersDetails(List<load_transfer_detail> loadTransfers);

        void AddLoadLoadTransferDetail(List<shipping_container> containers);

        /// <summary>
        /// Takes a list of container ID strings, while the add overload above takes
        /// shipping_container entities.
        /// </summary>
        void DeleteLoadLoadTransferDetail(List<string> containerIds);

        /// <summary>
        /// Returns an ILoadOrderService, so another call can be chained onto it, for example
        /// SetLoadTransfer(true).Init(loadId).
        /// </summary>
        ILoadOrderService SetLoadTransfer(bool includeTransfer);

        void LoadCompleted();

        /// <summary>
        /// customzedValidations defaults to null; the second Shiped overload also takes pickIds and
        /// an IsUpdateLoadOrderStatus flag that defaults to true.
        /// </summary>
        Action Shiped(string loadId,List<IValidation> customzedValidations = null);

        /// <summary>
        /// pda中转发货前查询
        /// </summary>
        /// <param name="vinNumber"></param>
        /// <param name="loadMode"></param>
        /// <returns></returns>
        LoadOrderEditDTO SearchCreateLoadOrder(string vinNumber, string loadMode);

        /// <summary>
        /// Takes three strings: a load ID, an LPN and a carrier ID.
        /// </summary>
        void LoadingByPickLpn(string loadid, string lpn, string carrierId);

        /// <summary>
        /// Returns decimals keyed by string for a list of load IDs, like the list overload of
        /// GetShippingContainerQty.
        /// </summary>
        Dictionary<string, decimal> GetCustomerContainerQty(List<string> loadIds);

        /// <summary>
        /// 获取【出库单】lpn统计
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        Dictionary<string, Tuple<int, string>> GetLpnQty(List<string> loadIds);

        /// <summary>
        /// 获取当前发货单
        /// </summary>
        /// <returns></returns>
        LoadOrderEditDTO GetNowLoadOrder();

        /// <summary>
        /// Each of these update methods takes its own edit DTO and returns nothing.
        /// </summary>
        void UpdateCarrierInfo(LoadOrderCarrierInfoEditDTO carrierInfo);

        void UpdateNoticeCabinet(LoadOrderNoticeCabinetEditDTO noticeCabinetInfo);
        void UpdateCabinet(LoadOrderCabinetEditDTO cabinetInfo);

        /// <summary>
        /// Takes only a load ID.
        /// </summary>
        void ConfirmCabinet(string loadId);

        /// <summary>
        /// operationType defaults to "LOAD_ORDER", isCommit and isSuccess to true, and user and
        /// unity to null. A bare null as the third argument fits both this overload and the one
        /// taking WHConfigQueryDTO, so such a call needs a cast.
        /// </summary>
        void OperationLog(List<string> loadOrderIds, string type, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null, IWmsWorkContext unity = null);

 
        /// <summary>
        /// Has the same defaults as OperationLog, but there is no unity parameter and the method
        /// returns void.
        /// </summary>
        void OperationLogAsync(List<string> loadOrderIds, string type, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null);

        /// <summary>
        /// Puts the WHConfigQueryDTO third, before the defaulted operationType, and has no unity
        /// parameter.
        /// </summary>
        void OperationLog(List<string> loadOrderIds, string type, WHConfigQueryDTO wh, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null);

        /// <summary>
        /// Read-only property with no setter in this contract.
        /// </summary>
        load_order LoadOrder { get; }

        List<LoadSealQueryDTO> GetLoadSealQueryDTOs(SearchParameters seachParameters);

        /// <summary>
        /// Takes the load ID and a Lines string.
        /// </summary>
        List<SyncResult> AutoAllocationSeal(string LoadID, string Lines);

        /// <summary>
        /// replaceStr defaults to an empty string.
        /// </summary>
        List<SyncResult> AllocateStatus(string LoadID, string replaceStr = "");
        List<SyncResult> MualOKSeal(string LoadID,string type);

        /// <summary>
        /// Takes a list of LoadSealEditDTO items rather than IDs.
        /// </summary>
        List<SyncResult> MualAllSeal(List<LoadSealEditDTO> list);


        /// <summary>
        /// reson and repSealIds both default to null, so only LoadID and SealID are required.
        /// </summary>
        List<SyncResult> ReplaceSeal(string LoadID,string SealID,string reson=null, string repSealIds = null);


        List<SealQueryDTO> SearchSeals(SearchParameters seachParameters);

        /// <summary>
        /// This member and WholeOrderShippedNew both take a list of order IDs and return SyncResult
        /// items.
        /// </summary>
        List<SyncResult> ShippingNew(List<string> orderIds);

        List<SyncResult> WholeOrderShippedNew(List<string> orderIds);

        /// <summary>
        /// 兼容拆分发货调用
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="pickIds"></param>
        /// <param name="customzedValidations"></param>
        /// <param name="IsUpdateLoadOrderStatus"></param>
        /// <returns></returns>
        Action Shiped(string loadId, List<string> pickIds, List<IValidation> customzedValidations = null, bool IsUpdateLoadOrderStatus = true);

    }
}
