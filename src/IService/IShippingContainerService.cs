using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.BulkInsert;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Handlers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 拣货箱
    /// </summary>
    public interface IShippingContainerService
    {
        /// <summary>
        /// 拣货箱
        /// </summary>
        shipping_container Order { get; }
        /// <summary>
        /// 拣货箱明细
        /// </summary>
        List<shipping_container_detail> Details { get; }
        /// <summary>
        /// 拣货箱明细维度
        /// </summary>
        Action<shipping_container_detail, string> CustomizedDimension { get; set; }

        /// <summary>
        /// 关联月台
        /// </summary>
        LoadOrderQueryDTO RelatedLoadOrder { get; set; }

        #region 新增
        /// <summary>
        /// 按需求数量生成ID主键列表
        /// </summary>
        /// <param name="count">生成数量</param>
        /// <returns>ID列表</returns>
        List<string> GenerateIds(int count);
        #endregion

        #region 修改

        /// <summary>
        /// Three lookups for one container: an edit DTO, and two that return the entity.
        /// </summary>
        ShippingContainerEditDTO GetContainer(string shippingContainerId);
        shipping_container GetContainer2(string shippingContainerId);
        shipping_container GetContainer3(string shippingContainerId);
        List<shipping_container> GetContainers(List<string> shippingContainerIds);
        #endregion

        #region 查询

        /// <summary>
        /// Container list queries; SearchEliminateOrder also accepts an optional QueryModel beside
        /// the search parameters.
        /// </summary>
        List<ShippingContainerQueryDTO> Search(SearchParameters seachParameters);
#if CANNOT_COMPILE // nobody implements or calls it
        List<ShippingContainerQueryDTO> SearchEliminateOrder(SearchParameters seachParameters, QueryModel query = null);
#endif
        List<ShippingContainerDetailQueryDTO> SearchDetail(SearchParameters seachParameters);
        List<ShippingContainerDetailQueryDTO> GetDetails(string shippingContainerId);
        /// <summary>
        /// Overload by case id returns entities, not query DTOs like the other detail lookups.
        /// </summary>
        List<shipping_container_detail> GetDetails(string shippingContainerId, string caseId);
        List<ShippingContainerDetailQueryDTO> GetDetailsBySku(string shippingContainerId, string skuId);
        #endregion

        #region 创建

        /// <summary>
        /// 新建提货托
        /// 重载方法--为报文提供服务，ID将系统自动生成，不需要上层业务传入
        /// </summary>
        /// <param name="dto">提货托实体对象</param>
        /// <param name="isAppointId">是否传入拣货箱ID</param>
        /// <param name="isSetDefault">是否设置默认值</param>
        /// <param name="OwnerId">货主</param>
        /// <returns>拣货箱ID</returns>
        string Create(ShippingContainerEditDTO dto, bool isAppointId = false, bool isSetDefault = true, string OwnerId = null);

        /// <summary>
        /// Creates several containers in one call and returns their ids.
        /// </summary>
        List<string> BatchCreate(List<ShippingContainerEditDTO> dtoList);

        /// <summary>
        /// 指定拣货箱号创建新拣货箱
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        string CreateWithContainerId(ShippingContainerEditDTO dto);

        #endregion

        #region 修改

        /// <summary>
        /// 修改提货托
        /// </summary>
        /// <param name="dto">DTO实体对象</param>
        void Edit(ShippingContainerEditDTO dto);

        #endregion

        #region 删除

        /// <summary>
        /// Returns a result per container so a partial failure can be reported per id.
        /// </summary>
        List<SyncResult> Delete(List<string> shippingContainerIds);

        #endregion

        #region 业务
        /// <summary>
        /// process is an integer code checked against the loaded container.
        /// </summary>
        bool HasProcess(int process);
        /// <summary>
        /// Cancels review for the given detail lines; IsDelDetail decides whether those details are
        /// deleted as well.
        /// </summary>
        string CancelReview(List<decimal> lineIds, bool IsDelDetail = true);

        /// <summary>
        /// Removes every detail of the loaded container and returns the removed details.
        /// </summary>
        List<ShippingContainerDetailEditDTO> DeleteAll();

        /// <summary>
        /// Review flags are passed as "Y"/"N" strings, apart from the two bools that switch off the
        /// status update and quantity check.
        /// </summary>
        void AllPcReview(string isFlg, string isProcessSampling = "Y", string isUnitofWorkCommit = "Y",bool isUpdateStatus = true,bool isCheckQty = true);

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="pickSku">拣货数据</param>
        /// <param name="isSplitSurplusPickDetail">是否拆分拣货数据</param>
        /// <param name="splitPickPostAction">拆分数据回调函数</param>
        /// <param name="customizedValidation">自定义校验</param>
        void Pick(ShippingContainerPickSkuDTO pickSku, bool isSplitSurplusPickDetail = false, Action<shipping_pick_detail> splitPickPostAction = null, IValidation customizedValidation = null);

        /// <summary>
        /// 按关联绑定方式绑定上架计划
        /// </summary>
        /// <param name="pickDetails">关联的下架明细</param>
        /// <param name="isAutoCreate">是否自动创建上架计划</param>
        void Attached(List<shipping_pick_detail> pickDetails, bool isAutoCreate = true);

        /// <summary>
        /// Sets a flag value on the loaded container.
        /// </summary>
        void AppointFlag(string flag);

        /// <summary>
        /// Takes any number of status codes.
        /// </summary>
        void SetOperationStatus(params int[] status);

#if CANNOT_COMPILE // nobody calls it; its implementation runs ContainerListStockupExec_old, which cannot compile (see ShippingContainerService.16.cs)
        /// <summary>
        /// Confirms picking for whole containers by id, one result per container.
        /// </summary>
        List<SyncResult> AllConfirmPick(List<string> ids);
#endif

        /// <summary>
        /// Confirms picking for selected manual-pick rows, one result per row.
        /// </summary>
        List<SyncResult> BatchConfirmPick(List<ShippingContainerPickQueryDTO> dtos);

        /// <summary>
        /// Closes containers chosen from the manual-pick rows.
        /// </summary>
        List<SyncResult> CloseContainer(List<ShippingContainerPickQueryDTO> dtos);

        /// <summary>
        /// Rows for manual picking against containers.
        /// </summary>
        List<ShippingContainerPickQueryDTO> GetContainerManualPickDetail(SearchParameters searchParameters);

        /// <summary>
        /// 集货复核分配分拣口
        /// </summary>
        /// <param name="sortingPort">分拣口</param>
        void AssignSorting(string sortingPort);

        #region 复核状态校验

        /// <summary>
        /// 是否校验复核状态
        /// </summary>
        bool IsCheckStatus { get; set; }

        #endregion

        /// <summary>
        /// When set, a container left with no details can be removed automatically.
        /// </summary>
        bool IsAutoRemoveWhenEmptyDetail { get; set; }

        /// <summary>
        /// 出库单在拣货箱里面的数量统计
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        Dictionary<string, decimal> GetShippingContainerQty(List<string> shippingOrderIds);

        #region 接口
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取拣货箱信息
        /// </summary>
        /// <param name="shippingOrderIds">单据</param>
        /// <returns></returns>
        List<ShippingContainerInfoBySku> GetShippingContainerInfo(List<string> shippingOrderIds);
#endif
        #endregion

        /// <summary>
        /// Loads the container as the working state for later calls and returns this service so
        /// calls can be chained.
        /// </summary>
        IShippingContainerService Init(string shippingContainerId, string customerId = null, string bindingType = null, string pickMode = null);

        /// <summary>
        /// Loads an already fetched container entity as the working state.
        /// </summary>
        void Init(shipping_container order);

        /// <summary>
        /// UDF values applied to the container.
        /// </summary>
        void SetShippingContainerUdf(UDFSettingDTO shippingContainerUdf);

        /// <summary>
        /// Limits picking to the given shipping orders.
        /// </summary>
        void SetPickShippingOrderIds(List<string> shippingOrderIds);

        /// <summary>
        /// Returns this service for chaining.
        /// </summary>
        IShippingContainerService SetAutoCreate(bool isAutoCreate);

        /// <summary>
        /// Returns this service for chaining.
        /// </summary>
        IShippingContainerService OnlyAttachContainer();

        /// <summary>
        /// status optionally restricts which details are deleted.
        /// </summary>
        void DeleteDetails(List<ShippingContainerDetailQueryDTO> list, List<int> status = null);

        List<string> GetShippingOrderIds(string shippingContainerId);

        /// <summary>
        /// Checks that the loaded container can go to review before it is reviewed.
        /// </summary>
        void CheckCanReview();

        /// <summary>
        /// Container ids matched through their detail rows.
        /// </summary>
        List<string> SearchIdByDetail(QueryModel search);

        /// <summary>
        /// Maps each container id to the shipping orders held in it.
        /// </summary>
        Dictionary<string, List<ShippingOrderQueryDTO>> SearchDetailOrderInfos(List<string> shippingContainerIds);

        void SetShippingContainer(string shippingContainerId);

        void SetShippingContainerId(string shippingContainerId);

        void SetLpnNo(string lpnNo);

        void Picked();

        void PartPick();

        void SendReviewMessage(List<shipping_container> shippingContainerList);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Works out how the container's LPN settings are used for the given container type.
        /// </summary>
        List<SkuLpnSettingUsedInfoDTO> CalcSkuLpnSettingUsedInfo(string shippingContainerType);
#endif

        /// <summary>
        /// Applies the usage worked out above; isDeleteContainerType also removes the container
        /// type.
        /// </summary>
        void RefreshContainerType(List<SkuLpnSettingUsedInfoDTO> lpnUsedInfos, bool isDeleteContainerType = false);

        void SetExtendInfo(ShippingContainerEditDTO containerInfo);

        List<ShippingContainerTypeQueryDTO> GetContainerType(string shippingContainerId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Result of an RFID check for a container, returned as a string.
        /// </summary>
        string ReceivingRDIFCheckResult(RFIDCheckResultContanerToRFIDInfo param);
#endif

        void SetBindingType(string bindingType);

        void SetWeight(decimal weight);

        void UpdateStatus(int status);

        void AddInvSerialNo(string serialNo);

        /// <summary>
        /// Turns off auto-commit so the caller commits the whole batch.
        /// </summary>
        IShippingContainerService DisabledAutoCommit();

        /// <summary>
        /// Removes the given container details together with their pick records.
        /// </summary>
        void DeleteShippingContainerDetail(string shippingContainerId, List<ShippingContainerDetailQueryDTO> details, List<shipping_pick_detail> picks);

        /// <summary>
        /// Containers holding any of the given shipping orders.
        /// </summary>
        List<shipping_container> SearchByShippingOrderIds(List<string> orderIds);
        #endregion
    }
}
