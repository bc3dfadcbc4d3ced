using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Ext;
using Quantum.FrameWorkCore.EFEx.MultiTenancys;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Manager;
using SCM.WMS7.Service.Manager.OutBound;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Tools;
using Quantum.Framework.Core.NetCore.SCM;
using SCM.Configration.DTO;
using SCM.WebWork.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.EnumConstant;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.DTO.Work.Edit;
using SCM.WMS7.Local.Impl;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Proxy.ApiClientEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.LogOperationService;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Rule;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.UI.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Load (outbound shipment) order operations. Init loads the current order that the instance
    /// methods and the LoadOrder property work on.
    /// </summary>
    public interface ILoadOrderService
    {
        #region 查询

        /// <summary>
        /// mercyType defaults to empty.
        /// </summary>
        List<LoadOrderQueryDTO> SearchLoadOrder(SearchParameters seachParameters, string mercyType = "");

        /// <summary>
        /// 发运订单明细
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<load_order_detail> SearchLoadOrderDetail(SearchParameters seachParameters);

        /// <summary>
        /// 查询发运单详情
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        LoadOrderEditDTO GetLoadOrderEditDTOById(string id);

        List<LoadOrderDetailQueryDTO> GetLoadOrderDetailDto(SearchParameters seachParameters);

        List<LoadPlanDetailQueryDto> LoadPlanDetailQueryDto(SearchParameters seachParameters);
        List<VLoadOrderDetailListQueryDTO> SearchLoadOrderDetailList(SearchParameters seachParameters);

        /// <summary>
        /// 获取tms的明细数据组装成 courier 的 dto
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        List<LoadOrderDetailQueryDTO> GetDetails(string loadId);
        #endregion

        /// <summary>
        /// 创建出货单
        /// </summary>
        /// <param name="adto"></param>
        /// <returns></returns>
        string AddLoadOrder(LoadOrderEditDTO adto);

        /// <summary>
        ///创建明细
        /// </summary>
        /// <param name="odDto"></param>
        /// <param name="isCompleteLoad"></param>
        List<SyncResult> AddLoadOrderDetails(List<LoadOrderDetailQueryDTO> odDto, bool isCompleteLoad = false);

        /// <summary>
        /// 拣货数据，比现有的效率高
        /// </summary>
        /// <param name="pickDatas"></param>
        /// <returns></returns>
        void SetPickDetails(List<shipping_pick_detail> pickDatas);

        /// <summary>
        /// Adds details to one given load order; isCompleteLoad tells it whether the load is being
        /// completed.
        /// </summary>
        void AddLoadOrderDetails(string loadId, List<LoadOrderDetailQueryDTO> odDto, bool isCompleteLoad);

        /// <summary>
        /// 删除出货单
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        List<SyncResult> DeleteLoadOrder(List<string> loadIds);

        /// <summary>
        /// Removes only the listed detail lines of the given load.
        /// </summary>
        void DeleteLoadDetail(string loadId, List<decimal> lineIds);

        /// <summary>
        /// 出货单完成
        /// </summary>
        /// <param name="loadIds"></param>
        /// <param name="loadOrderCompletedRequest">装柜后的封条信息</param>
        /// <returns></returns>
        List<SyncResult> LoadCompleteById(List<string> loadIds, string loadStatus = "30", LoadOrderCompletedRequest loadOrderCompletedRequest = null );

        /// <summary>
        /// 完成出货单 捡货
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        List<SyncResult> ShippingByPickId(List<string> loadIds, List<IValidation> customzedValidations = null);

        /// <summary>
        /// 查询容器数量
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        int ShippingContainerCount(string loadId);

        /// <summary>
        /// The ids arrive as a single string.
        /// </summary>
        List<SyncResult> CancelLoad(string ids);

        /// <summary>
        /// Cancels only the load lines passed in.
        /// </summary>
        SyncResult CancelLoadByLineIds(List<LoadOrderDetailQueryDTO> list);

        /// <summary>
        /// 取消出货单LoadOrder
        /// </summary>
        /// <param name="loadorder">出货单</param>
        void CancelLoadMain(load_order loadorder);

        /// <summary>
        /// Reverts the shipped state of the listed loads.
        /// </summary>
        List<SyncResult> CancelShipped(List<string> loadIds);


        /// <summary>
        /// With isOnlyAdd set, the plan is only added.
        /// </summary>
        string AddLoadingPlan(LoadOrderPlan adto, bool isOnlyAdd = false);

        #region 查询 计划
        /// <summary>
        /// 获取计划明细
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        List<LoadPlanDetailQueryDto> GetPlanDetails(string loadId);
        #endregion

        #region 集装箱
        /// <summary>
        /// 获取集装箱总数
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        decimal GetShippingContainerQty(string loadId);

        /// <summary>
        /// Container quantity per load id.
        /// </summary>
        Dictionary<string, decimal> GetShippingContainerQty(List<string> loadIds);

        #endregion

        /// <summary>
        /// Creates invoices for the listed loads; CancelInvoice reverses them.
        /// </summary>
        List<SyncResult> CreateInvoice(List<string> ids);

        List<SyncResult> CancelInvoice(List<string> ids);


        #region 装车实绩
        List<LoadTransferDetailQueryDTO> GetLoadTransferDetailDto(SearchParameters seachParameters);

        /// <summary>
        /// 获取装车实绩明细中的container
        /// </summary>
        /// <param name="loadId"></param>
        /// <returns></returns>
        List<load_transfer_detail> GetLoadTransferDetails(string loadId);

        LoadTransferDetailEditDTO GetLoadTransferDetailDtoById(string Id);

        string AddLoadTransferDetailDto(LoadTransferDetailEditDTO detailQueryDTO);
        /// <summary>
        /// 未Load的containerId
        /// </summary>
        /// <returns></returns>
        List<load_transfer_detail> GetUntransfersDetails(string loadId);

        /// <summary>
        /// Deletes transfer details of one load by guid.
        /// </summary>
        void DeleteLoadTransferDetail(string loadId, List<string> guid);

        /// <summary>
        /// isIncrement chooses whether the details are added to the existing ones.
        /// </summary>
        List<SyncResult> AddLoadLoadTransferDetail(List<LoadTransferDetailDTO> odDto, bool isIncrement);


        #endregion


        /// <summary>
        /// 初始化出库箱
        /// </summary>
        /// <param name="loadId"></param>
        void Init(string loadId);

        /// <summary>
        /// Same as Init by id, but uses a load order the caller already has.
        /// </summary>
        void Init(load_order order);
        load_order GetLoadOrder(string loadId);


       /// <summary>
       /// Removes load details that are tied to transfer records.
       /// </summary>
       void DeleteLoadDetailsByTransfer(List<load_order_detail> details);

        /// <summary>
        /// isComplteStatus marks deletion that happens while the load is completing.
        /// </summary>
        void DeleteLoadDetails(List<load_order_detail> details, bool isComplteStatus = false);

        /// <summary>
        /// Closes the current load.
        /// </summary>
        void Close();


        #region 装车
        /// <summary>
        /// Loads the given transfer records.
        /// </summary>
        void DoTransfersDetails(List<load_transfer_detail> loadTransfers);
        /// <summary>
        /// Creates transfer details from shipping containers.
        /// </summary>
        void AddLoadLoadTransferDetail(List<shipping_container> containers);
        //删除container
        void DeleteLoadLoadTransferDetail(List<string> containerIds);

        /// <summary>
        /// bind去除一步，那么在分配的时候就需要清空分配结果再声称运输容器
        /// </summary>
        /// <returns></returns>
        ILoadOrderService SetLoadTransfer(bool includeTransfer);


        #endregion

        /// <summary>
        /// 发运完成
        /// </summary>
        void LoadCompleted();

        /// <summary>
        /// 发运出货单
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="customzedValidations"></param>
        Action Shiped(string loadId, List<IValidation> customzedValidations = null);



        /// <summary>
        /// loadMode "0" searches by VIN, and "1" by pallet.
        /// </summary>
        LoadOrderEditDTO SearchCreateLoadOrder(string vinNumber, string loadMode); //loadMode = "0"表示VIN,loadMode = "1" 表示PALLET

        /// <summary>
        /// Loads one picked LPN onto the load for the given carrier.
        /// </summary>
        void LoadingByPickLpn(string loadid, string lpn,string carrierId);

        /// <summary>
        /// 根据 集装箱单号统计数量
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        Dictionary<string, decimal> GetCustomerContainerQty(List<string> loadIds);


#if CANNOT_COMPILE // nobody implements or calls it; nothing shows what the count and the text per key are
        /// <summary>
        /// 根据 出库单单号统计数量
        /// </summary>
        /// <param name="loadIds"></param>
        /// <returns></returns>
        Dictionary<string, System.Tuple<int, string>> GetLpnQty(List<string> loadIds);
#endif


        /// <summary>
        /// Load order currently held by this service.
        /// </summary>
        LoadOrderEditDTO GetNowLoadOrder();

        /// <summary>
        /// 更改承运人信息
        /// </summary>
        /// <param name="carrierInfo"></param>
        void UpdateCarrierInfo(LoadOrderCarrierInfoEditDTO carrierInfo);

        /// <summary>
        /// 通知仓门信息更改
        /// </summary>
        /// <param name="noticeCabinetInfo"></param>
        void UpdateNoticeCabinet(LoadOrderNoticeCabinetEditDTO noticeCabinetInfo);

        /// <summary>
        /// 仓口信息更改
        /// </summary>
        /// <param name="cabinetInfo"></param>
        void UpdateCabinet(LoadOrderCabinetEditDTO cabinetInfo);

        /// <summary>
        /// Confirms the dock assignment of the load.
        /// </summary>
        void ConfirmCabinet(string loadId);


        #region 日志
        /// <summary>
        /// isCommit controls whether the log is saved immediately. unity lets the caller pass in
        /// its own work context.
        /// </summary>
        void OperationLog(List<string> loadOrderIds, string type, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null, IWmsWorkContext unity = null);

        /// <summary>
        /// Asynchronous variant of the operation log.
        /// </summary>
        void OperationLogAsync(List<string> loadOrderIds, string type, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null);

        /// <summary>
        /// Variant that takes the warehouse config directly.
        /// </summary>
        void OperationLog(List<string> loadOrderIds, string type, WHConfigQueryDTO wh, string operationType = "LOAD_ORDER", bool isCommit = true, bool isSuccess = true, DTO_LOGIN_USER_INFO user = null);

        #endregion



        #region RF 运输
        /// <summary>
        /// Current load order set by Init.
        /// </summary>
        load_order LoadOrder { get; }//当前loadorder
        #endregion

        #region 封条
        List<LoadSealQueryDTO> GetLoadSealQueryDTOs(SearchParameters seachParameters);

        /// <summary>
        /// Lines are passed as one string.
        /// </summary>
        List<SyncResult> AutoAllocationSeal(string LoadID, string Lines);

        /// <summary>
        /// replaceStr defaults to empty.
        /// </summary>
        List<SyncResult> AllocateStatus(string LoadID, string replaceStr = "");

        List<SyncResult> MualOKSeal(string LoadID, string type);

        List<SyncResult> MualAllSeal(List<LoadSealEditDTO> list);

        /// <summary>
        /// reson and repSealIds are optional.
        /// </summary>
        List<SyncResult> ReplaceSeal(string LoadID, string SealID, string reson = null, string repSealIds = null);

        List<SealQueryDTO> SearchSeals(SearchParameters seachParameters);


        #endregion
        /// <summary>
        /// 发运Shiped出货单之后计算出 合单交接悬停框
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        List<SyncResult> ShippingNew(List<string> orderIds);

        /// <summary>
        /// Ships whole orders by order id.
        /// </summary>
        List<SyncResult> WholeOrderShippedNew(List<string> orderIds);

        /// <summary>
        /// 发运Shiped出货单之后计算出 合单交接悬停框
        /// pickIds 不为null 则发运部分订单的意思
        /// </summary>
        /// <param name="loadId"></param>
        /// <param name="pickIds"></param>
        /// <param name="customzedValidations"></param>
        /// <param name="IsUpdateLoadOrderStatus"></param>
        /// <returns></returns>
        Action Shiped(string loadId,List<string> pickIds, List<IValidation> customzedValidations = null, bool IsUpdateLoadOrderStatus = true);
    }
}
