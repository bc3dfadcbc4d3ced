/*
 * Declares a service that holds one outbound container: the loaded header is exposed as Order and
 * its lines as Details. Init with an id returns the service itself, as do SetAutoCreate,
 * OnlyAttachContainer and DisabledAutoCommit, so setup calls can be chained. Members such as
 * Picked, PartPick, DeleteAll, UpdateStatus and SetWeight take no container id, which makes them
 * depend on the container the instance already holds. Alongside these sit id-based reads and batch
 * operations such as Search, GetContainers, Delete and AllConfirmPick, which return per-item
 * SyncResult lists.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common.EFEx;

using System;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库-箱
    /// </summary>
    public interface IShippingContainerService
    {
        /// <summary>
        /// Only a getter is declared, so callers cannot replace the header, unlike
        /// CustomizedDimension and RelatedLoadOrder, which are settable.
        /// </summary>
        shipping_container Order { get; }

        List<shipping_container_detail> Details { get; }

        /// <summary>
        /// 自定义尺寸
        /// </summary>
        Action<shipping_container_detail, string> CustomizedDimension { set; get; }

        /// <summary>
        /// Settable by callers, holding a LoadOrderQueryDTO.
        /// </summary>
        LoadOrderQueryDTO RelatedLoadOrder { set; get; }

        /// <summary>
        /// 创建容器ID
        /// </summary>
        /// <param name="count">容器ID个数</param>
        List<string> GenerateIds(int count);

        /// <summary>
        /// 获取出库容器
        /// </summary>
        ShippingContainerEditDTO GetContainer(string shippingContainerId);

        /// <summary>
        /// Same parameter as GetContainer, but it returns the shipping_container entity instead of
        /// the edit DTO, as does GetContainer3.
        /// </summary>
        shipping_container GetContainer2(string shippingContainerId);

        shipping_container GetContainer3(string shippingContainerId);

        /// <summary>
        /// Batch form of the entity lookup, taking a list of container ids.
        /// </summary>
        List<shipping_container> GetContainers(List<string> shippingContainerIds);

        /// <summary>
        /// 级联获取出库容器信息
        /// </summary>
        List<ShippingContainerQueryDTO> Search(SearchParameters seachParameters);

        /// <summary>
        /// Same input as Search plus an optional QueryModel that defaults to null.
        /// </summary>
        List<ShippingContainerQueryDTO> SearchEliminateOrder(SearchParameters seachParameters, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query = null);

        List<ShippingContainerDetailQueryDTO> SearchDetail(SearchParameters seachParameters);

        List<ShippingContainerDetailQueryDTO> GetDetails(string shippingContainerId);

        /// <summary>
        /// This GetDetails overload adds a caseId and returns shipping_container_detail entities
        /// instead of query DTOs.
        /// </summary>
        List<shipping_container_detail> GetDetails(string shippingContainerId, string caseId);

        List<ShippingContainerDetailQueryDTO> GetDetailsBySku(string shippingContainerId, string skuId);


        /// <summary>
        /// 创建容器
        /// </summary>
        string Create(ShippingContainerEditDTO dto, bool isAppointId = false, bool isSetDefault = true, string OwnerId = null);

        List<string> BatchCreate(List<ShippingContainerEditDTO> dtoList);

        string CreateWithContainerId(ShippingContainerEditDTO dto);

        /// <summary>
        /// 编辑容器
        /// </summary>
        void Edit(ShippingContainerEditDTO dto);
        /// <summary>
        /// 批量删除
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> Delete(List<string> shippingContainerIds);

        /// <summary>
        /// 判断箱子是否有拣配,已拣配不允许修改
        /// </summary>
        bool HasProcess(int process);

        /// <summary>
        /// Takes line ids as decimals, with IsDelDetail defaulting to true, and returns a single
        /// string rather than a result list.
        /// </summary>
        string CancelReview(List<decimal> lineIds, bool IsDelDetail = true);


        /// <summary>
        /// 清空所有
        /// </summary>
        List<ShippingContainerDetailEditDTO> DeleteAll();
        /// <summary>
        /// 装箱提交时验证检视数量是否完成
        /// </summary>
        void AllPcReview(string isFlg, string isProcessSampling = "Y", string isUnitofWorkCommit = "Y", bool isUpdateStatus = true, bool isCheckQty = true);

        /// <summary>
        /// The split flag defaults to false, and the post-split callback and custom IValidation
        /// default to null, so a plain call passes only the pick DTO.
        /// </summary>
        void Pick(DTO.Api.ShippingContainerPickSkuDTO pickSku, bool isSplitSurplusPickDetail = false, Action<shipping_pick_detail> splitPickPostAction = null, SCM.WMS7.Service.Common.Processor.IValidation customizedValidation = null);

        /// <summary>
        /// isAutoCreate defaults to true when omitted.
        /// </summary>
        void Attached(List<shipping_pick_detail> pickDetails, bool isAutoCreate = true);

        void AppointFlag(string flag);

        /// <summary>
        /// A params array, so any number of status codes may be passed, including none.
        /// </summary>
        void SetOperationStatus(params int[] status);

        /// <summary>
        /// 批量箱子整体拣选确认
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> AllConfirmPick(List<string> ids);

        /// <summary>
        /// Takes pick query DTOs rather than ids, and like CloseContainer and AllConfirmPick it
        /// returns a SyncResult list.
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> BatchConfirmPick(List<ShippingContainerPickQueryDTO> dtos);

        List<SCM.WMS7.DTO.Other.SyncResult> CloseContainer(List<ShippingContainerPickQueryDTO> dtos);

        List<ShippingContainerPickQueryDTO> GetContainerManualPickDetail(SearchParameters searchParameters);

        void AssignSorting(string sortingPort);

        /// <summary>
        /// Read/write switch on the instance, as is IsAutoRemoveWhenEmptyDetail below.
        /// </summary>
        bool IsCheckStatus { get; set; }

        bool IsAutoRemoveWhenEmptyDetail { get; set; }

        /// <summary>
        /// Input is shipping order ids; the result maps string keys to decimal quantities.
        /// </summary>
        Dictionary<string, decimal> GetShippingContainerQty(List<string> shippingOrderIds);

        List<DTO.Api.ShippingContainerInfoBySku> GetShippingContainerInfo(List<string> shippingOrderIds);


        /// <summary>
        /// 初始化出库箱
        /// </summary>
        /// <param name="shippingContainerId">出库箱ID</param>
        /// <param name="pickMode"> 装箱模式</param>
        /// <param name="customerId">客户ID</param>
        /// <param name="bindingType">绑定类型</param>
        // @pickMode ShippingBindingMode：-1 和订单保持一致；0 按SKU装箱 ；1-按订单装箱   2-按订单装箱-大款单独成箱  3 按订单装箱-共享容器模式
        IShippingContainerService Init(string shippingContainerId, string customerId = null, string bindingType = null, string pickMode = null);

        /// <summary>
        ///  初始化出库箱空白的箱子
        /// </summary>
        void Init(shipping_container order);

        /// <summary>
        /// 设置udf
        /// </summary>
        void SetShippingContainerUdf(SCM.WMS7.DTO.Api.UDFSettingDTO shippingContainerUdf);


        /// <summary>
        /// 手动设置出库容器头关联的拣选头(特殊场景使用,如果只操作一个出库订单可使用该方式设置出库工单关系)[ShippingContainerService.SetPickShippingOrderIds]
        /// </summary>
        void SetPickShippingOrderIds(List<string> shippingOrderIds);

        /// <summary>
        /// Returns the service so it can be chained after Init.
        /// </summary>
        IShippingContainerService SetAutoCreate(bool isAutoCreate);

        /// <summary>
        ///  仅仅加载出库箱，也不获取detail
        /// </summary>
        IShippingContainerService OnlyAttachContainer();

        /// <summary>
        /// The status list is optional and defaults to null.
        /// </summary>
        void DeleteDetails(List<ShippingContainerDetailQueryDTO> list, List<int> status = null);

        List<string> GetShippingOrderIds(string shippingContainerId);

        void CheckCanReview();

        /// <summary>
        /// Takes a raw QueryModel instead of SearchParameters and returns only string ids.
        /// </summary>
        List<string> SearchIdByDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search);

        Dictionary<string, List<ShippingOrderQueryDTO>> SearchDetailOrderInfos(List<string> shippingContainerIds);

        void SetShippingContainer(string shippingContainerId);

        void SetShippingContainerId(string shippingContainerId);

        void SetLpnNo(string lpnNo);

        void Picked();

        void PartPick();

        void SendReviewMessage(List<shipping_container> shippingContainerList);

        /// <summary>
        /// Returns the same list type that RefreshContainerType consumes, so its output can be
        /// passed straight to it.
        /// </summary>
        List<DTO.Api.SkuLpnSettingUsedInfoDTO> CalcSkuLpnSettingUsedInfo(string shippingContainerType);

        /// <summary>
        /// isDeleteContainerType defaults to false.
        /// </summary>
        void RefreshContainerType(List<DTO.Api.SkuLpnSettingUsedInfoDTO> lpnUsedInfos, bool isDeleteContainerType = false);

        void SetExtendInfo(ShippingContainerEditDTO containerInfo);

        /// <summary>
        /// 根据出库箱获取箱子类型和箱子的qty
        /// </summary>
        List<ShippingContainerTypeQueryDTO> GetContainerType(string shippingContainerId);

        string ReceivingRDIFCheckResult(DTO.Api.RFIDCheckResultContanerToRFIDInfo param);

        void SetBindingType(string bindingType);

        void SetWeight(decimal weight);

        void UpdateStatus(int status);

        void AddInvSerialNo(string serialNo);

        /// <summary>
        /// Returns the service for chaining, like SetAutoCreate.
        /// </summary>
        IShippingContainerService DisabledAutoCommit();

        /// <summary>
        /// Takes both container detail rows and pick detail entities in one call.
        /// </summary>
        void DeleteShippingContainerDetail(string shippingContainerId, List<ShippingContainerDetailQueryDTO> details, List<shipping_pick_detail> picks);

        List<shipping_container> SearchByShippingOrderIds(List<string> orderIds);
    }
}
