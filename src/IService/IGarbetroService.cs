using AutoMapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Garbetro;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Stateful picking and warehouse-operation service. Many members store context (task,
    /// location, quantity, flags) that later calls such as Pick, ExecInvCount or
    /// ShippingContainerSplitMerge read, so the setters must run first.
    /// </summary>
    public interface IGarbetroService
    {
        /// <summary>
        /// Holder for the user licence options; the interface lets callers both read and replace
        /// it.
        /// </summary>
        UserLisenseOption UserLisenseOption { get; set; }
        /// <summary>
        /// 拣货信息
        /// </summary>
        Dictionary<string, decimal> PickInfo { get; }

        /// <summary>
        /// 是否启用用户权限控制
        /// </summary>
        bool IsUseUserAuth { get; set; }

        /// <summary>
        /// 保存在库SKU数据
        /// </summary>
        /// <param name="skuPackDto"></param>
        /// <param name="isUpdateSkuVolumeWeight"></param>
        /// <returns></returns>
        DTO.Other.SyncResult SaveSkuPackData(GarbetroSkuPackData skuPackDto, bool isUpdateSkuVolumeWeight);

        /// <summary>
        /// 设置当前操作任务
        /// </summary>
        /// <param name="taskid"></param>
        void SetTask(string taskid);

        /// <summary>
        /// 设置当前操作任务列表
        /// </summary>
        /// <param name="taskIds"></param>
        void SetCurrentTaskIds(List<string> taskIds);

        /// <summary>
        /// 设置当前操作任务列表
        /// </summary>
        /// <param name="tasks"></param>
        void SetCurrentTasks(List<wave_pick_task> tasks);

        /// <summary>
        /// 设置当前操作任务
        /// </summary>
        /// <param name="data"></param>
        void SetTaskData(wave_pick_task data);

        /// <summary>
        /// 当前操作库位
        /// </summary>
        /// <param name="loc"></param>
        void SetNowLoc(string loc);

        /// <summary>
        /// 前后库位
        /// </summary>
        /// <param name="next"></param>
        /// <param name="pre"></param>
        void SetNextOrPreLoc(bool next = false, bool pre = false);

        /// <summary>
        ///  根据箱号匹配任务
        /// </summary>
        /// <param name="cartonNos"></param>
        void AssignTasksByCartons(List<string> cartonNos);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取任务集下的所有明细
        /// </summary>
        /// <returns></returns>
        List<PickGroupLocDataDTO<List<WavePickTaskDetailQueryDTO>>> GetCurrentTaskDetails();
#endif

        /// <summary>
        /// 获取任务下的所有明细
        /// </summary>
        /// <returns></returns>
        List<WavePickTaskDetailQueryDTO> GetTaskDetails();

        /// <summary>
        /// 获取任务下待拣数为0的明细
        /// </summary>
        /// <returns></returns>
        List<WavePickTaskDetailQueryDTO> GetZeroTaskDetails();

        /// <summary>
        /// 设置任务下拣货明细条件
        /// </summary>
        void SetFilterTaskDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);
        /// <summary>
        /// Stores a query that narrows which task details qualify for container binding; read by
        /// the binding calls such as BingdingContainer and GetCanBindingTaskDetails.
        /// </summary>
        void SetFilterBingdingTaskDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);
        /// <summary>
        /// Applies permission filtering to the pick details. The query is optional and defaults to
        /// null, so a caller may apply the authority rule without extra conditions.
        /// </summary>
        void SetPickDetailsAuthority(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query = null);

        /// <summary>
        /// 设置扫描数量
        /// </summary>
        /// <param name="qty"></param>
        void SetPickQty(decimal qty);

        /// <summary>
        /// 设置过站类型
        /// </summary>
        /// <param name="IsScanPick"></param>
        void SetScanType(bool IsScanPick);

        /// <summary>
        /// 设置异步Pick
        /// </summary>
        /// <param name="IsAsyncPick"></param>
        void SetAsyncPick(bool IsAsyncPick);
        /// <summary>
        /// Stores whether the current user must be checked against the task before an operation
        /// acts on it.
        /// </summary>
        void SetCheckNowUser(bool IsCheckNowUser);

        /// <summary>
        /// 出库扫描拣货
        /// </summary>
        void Pick();
        /// <summary>
        /// Pick variant keyed by pallet (LPN). It takes no arguments, so it relies on task context
        /// set earlier, for example through SetPickTaskByQuery.
        /// </summary>
        void LpnPick();
        /// <summary>
        /// Returns the wave pick task tied to the current user, as a query DTO rather than the
        /// entity.
        /// </summary>
        WavePickTaskQueryDTO GetTaskByUser();

        /// <summary>
        /// Stores the pick type for the current task; the value is a free string whose allowed
        /// values are not fixed by this contract.
        /// </summary>
        void SetTaskPickType(string type);

        /// <summary>
        /// 设置输出新任务标识
        /// </summary>
        void SetNewTask(bool newbol = false);

        /// <summary>
        /// Stores the carton number that later pick and container calls use.
        /// </summary>
        void SetCartonNo(string cartonNo);

        /// <summary>
        /// Pick variant by piece. Like Pick, it works on the stored task, location and quantity
        /// state rather than on parameters.
        /// </summary>
        void PiecePick();

        /// <summary>
        /// 0库存执行拣
        /// </summary>
        void ZeroPick();
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 0库存缺货
        /// </summary>
        void ZeroShortage();
#endif
        /// <summary>
        /// Both arguments are optional and default to null. Passing neither updates the container
        /// with the stored state only; passing a new carton number or a SKU to move redirects the
        /// update.
        /// </summary>
        void UpdateShippingContainer(string newCartonNo = null, ShippingContainerMoveSkuDTO moveSku = null);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Selects the pick task from a pallet id and stores it as the current task context.
        /// </summary>
        void SetPickTaskByQuery(string lpnid);
#endif

        /// <summary>
        /// 搜索任务明细
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        List<v_wave_pick_task_detail_list> SearchTaskDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParam);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 扫描出货箱
        /// </summary>
        /// <param name="shippingContainerId"></param>
        void ScanShippingContainerToConverge(string shippingContainerId);
#endif


        /// <summary>
        /// Batch call that returns one SyncResult per entry, so a failure on one assignment is
        /// reported per item.
        /// </summary>
        List<SyncResult> AssignShippingContainerSorting(List<AssignSortingDto> assignList);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 上架取消，创建PA任务
        /// 先改上架明细状态为PA取消，然后创建PA任务
        /// </summary>
        /// <param name="putawayTaskDetail"></param>
        void CancelPutawayAndReputaway(PutawayTaskDetailEditDTO putawayTaskDetail);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 出库设备故障(一键缺货)
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        List<SyncResult> EquipmentFailureAndRecovery(List<EquipmentFailureAndRecoveryDTO> dto);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Batch confirmation of replenishment results reported back by the WCS, with per-item
        /// results returned.
        /// </summary>
        List<SyncResult> InterPalnoTaskC2W(List<DTO.Customization.WcsReplenishmentConfirmDTO> dto);
#endif

        /// <summary>
        /// Batch confirmation for full-case replenishment reported back by the WCS, with per-item
        /// results returned.
        /// </summary>
        List<SyncResult> InterTransfeTaskC2W(List<DTO.Customization.WcsFullCaseReplenishmentConfirmDTO> dto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns string triples alongside per-item results. The results come through the out
        /// parameter, so callers must read rsp as well as the return value.
        /// </summary>
        List<Tuple<string, string, string>> InterEndPalnoTaskC2W(List<DTO.Customization.WcsReplenishmentConfirmDTO> dto, out List<SyncResult> rsp);
#endif

        /// <summary>
        /// 自动合流
        /// </summary>
        /// <param name="iaAuto"></param>
        void SetAutoConverge(bool iaAuto);


        /// <summary>
        /// 按合流库位分组搜索出货箱
        /// </summary>
        /// <param name="locConvergeTaskId"></param>
        /// <param name="filter"></param>
        /// <returns></returns>
        List<ShippingContainerLocConvergeTaskGroupDTO> SearchShippingContainerLocConvergeTaskGroup(string locConvergeTaskId, SearchParameters filter);

        /// <summary>
        /// 根据托盘搜索任务头、明细信息
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        LpnUnderawayTaskDTO SearchLpnWaveTask(string lpn);

        /// <summary>
        /// 根据托盘搜索补货任务头、明细信息
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        LpnUnderawayTaskDTO SearchLpnReplenishmentTask(string lpn);

        /// <summary>
        /// 根据补货的箱号搜索任务信息
        /// </summary>
        /// <param name="replenishmentId"></param>
        /// <returns></returns>
        LpnPutawayReplenishmentDTO SearchLpnReplenishmentCaseTask(string replenishmentId);

        /// <summary>
        /// 根据补货的托码搜索任务信息
        /// </summary>
        /// <param name="lpn"></param>
        /// <returns></returns>
        LpnPutawayReplenishmentDTO SearchLpnReplenishmentLpnTask(string lpn);

        /// <summary>
        /// 合流口复核
        /// </summary>
        /// <param name="shippingContainerId"></param>
        void CheckShippingContainerReview(string shippingContainerId, string locConvergeTaskId);

        /// <summary>
        /// Completion callback for a whole pallet leaving the warehouse; it returns a single
        /// SyncResult for the one confirmation.
        /// </summary>
        SyncResult WholePalletOutBoundFinish(WcsReplenishmentConfirmDTO param);

        /// <summary>
        /// 移库取消分配并重新分配
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="locStatus"></param>
        /// <returns></returns>
        List<InvMovePickDetailQueryDTO> InvMoveCancelAllocateAndReAllocate(string moveId, string lpnId, string skuId, string loc, string locStatus);

        /// <summary>
        /// 越库创建出库订单
        /// </summary>
        /// <param name="receiptEditDTO"></param>
        /// <param name="shippingOrderDetailList"></param>
        void CrossDockingCreateOrder(ReceiptEditDTO receiptEditDTO, List<PriraTixShippingDetail> shippingOrderDetailList);

        /// <summary>
        /// 集货复核
        /// </summary>
        /// <param name="lOC_CONVERGE"></param>
        /// <param name="lPN_NO"></param>
        /// <param name="cONTAINERIDS"></param>
        void CollectionAndReview(string lOC_CONVERGE, string lPN_NO, List<string> cONTAINERIDS);

        /// <summary>
        /// Suggests locations for one SKU of one owner, returned as replenishment query rows.
        /// </summary>
        List<SkuReplenishmentQueryDTO> GetSuggestedLocation(string OWNER_ID, string SKU_ID);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates inventory moves from an API request and returns the ids of the moves it created.
        /// </summary>
        List<string> CreateInvMove(ApiInvDTO InvDTO);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询收货缺件未分配明细
        /// </summary>
        /// <returns></returns>
        List<ReceiptHistoryDistributeDTO> SearchReceiptHistoryDistributeDatas(string lpnId);
#endif

        /// <summary>
        /// 查询出库未分配缺件明细
        /// </summary>
        /// <param name="lpnIds"></param>
        /// <returns></returns>
        List<ShippingDistributeDTO> SearchShippingDistributeDatas(List<string> lpnIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="lpnIds"></param>
        void DistributeByLpn(List<string> lpnIds);
#endif

        /// <summary>
        ///  查找混码大件拣货所需的数据
        /// </summary>
        /// <returns></returns>
        List<ShippingDistributeDTO> SearchFCLDistributeDatas(List<string> lpnIds);

        /// <summary>
        ///  查找混码小件拣货所需的数据
        /// </summary>
        /// <param name="isPreCustomer">上一客户</param>
        /// <param name="isNextCustomer">下一客户</param>
        /// <param name="isNextSku">下一商品</param>
        /// <returns></returns>
        List<ShippingDistributeDTO> SearchBulkCaseDistributeDatas(List<string> lpnIds, string customerid, string skuid, bool isPreCustomer, bool isNextCustomer, bool isNextSku);

        /// <summary>
        /// 缺货
        /// </summary>
        /// <param name="lpnid"></param>
        /// <param name="ownerid"></param>
        /// <param name="skuid"></param>
        /// <param name="customerid"></param>
        void BulkShortage(string lpnid, string ownerid, string skuid, string customerid);

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="pickDto"></param>
        void BulkPick(BatchShippingPickBindingContainerDTO pickDto);

        /// <summary>
        /// Returns the shipping pick details produced by the current operation context.
        /// </summary>
        List<shipping_pick_detail> GetPickDetails();

        /// <summary>
        /// 整托 按客户 混件拣货
        /// </summary>
        /// <param name="pickDatas"></param>
        WebApiResult BatchCasePick(List<BatchShippingPickBindingContainerDTO> pickDatas);

        /// <summary>
        /// 查询混件收货明细
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="customerid"></param>
        /// <returns></returns>
        List<ReceiptDistributeDTO> SearchReceiptDistributeDatas(string receiptId, string customerid, string skuid);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 收货分拨拣货(缺件，复核)
        /// </summary>
        /// <returns></returns>
        WebApiResult ReceivingDistributePick(ReceivingDistributePickDTO dto);
#endif

        /// <summary>
        /// 打印绑定容器
        /// </summary>
        /// <returns></returns>
        bool PrintBindContainer();

        /// <summary>
        /// 绑定容器异步拣货（补打）
        /// </summary>
        /// <returns></returns>
        bool BindContainerAsyncPick();

        /// <summary>
        /// Inventory search grouped by pallet (LPN).
        /// </summary>
        List<InvGrpDataDTO> SearchInventoryDataGrpLpn(VInventoryQueryDTO SearchDto);
        /// <summary>
        /// Inventory search grouped by location; it takes the same query DTO as the LPN-grouped
        /// search.
        /// </summary>
        List<InvGrpDataDTO> SearchInventoryDataGrpLoc(VInventoryQueryDTO SearchDto);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Assigns stock-count tasks to the current user and returns the tasks that are now
        /// assigned.
        /// </summary>
        List<InvCountQueryDTOEX> AssignInvCountTaskByUser();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Reads the count tasks already held by the current user. The query is optional and
        /// narrows the result when given.
        /// </summary>
        List<InvCountQueryDTOEX> GetInvCountTaskByUser(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query = null);
#endif

        /// <summary>
        /// Searches count tasks with general search parameters. It is not limited to the current
        /// user.
        /// </summary>
        List<InvCountQueryDTOEX> SearchInvCountTask(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryParameters);

        /// <summary>
        /// loc picks a location. isNextLoc is a string flag, not a bool, and defaults to empty.
        /// isNextLocPrioryOpenDetail only matters when moving to another location.
        /// </summary>
        List<InvCountDetailQueryDTO> SearchInvCountDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters param
            , string loc = null
            , string isNextLoc = ""
            , bool isNextLocPrioryOpenDetail = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 盘点结束
        /// </summary>
        void InvCountDetailTaskFinished();
#endif

        /// <summary>
        /// 设置要执行的盘点参数
        /// </summary>
        /// <param name="invcountDetailType">HQ</param>
        /// <param name="invcountId"></param>
        /// <param name="loc"></param>
        /// <param name="scanInfo"></param>
        /// <param name="invCountTaskId"></param>
        void SetInvcountTaskParam(string invcountDetailType, string invcountId, string loc = null, InvCountScanPara scanInfo = null, string invCountTaskId = null, string ownerId = null, string skuId = null);

        /// <summary>
        /// 执行设置的盘点程序
        /// </summary>
        /// <param name="qty"></param>
        void ExecInvCount(decimal qty = 0);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 整箱拣货
        /// </summary>
        /// <param name="ShippingContainerIds"></param>
        void ShippingContainerPicked(List<string> ShippingContainerIds);
#endif

        /// <summary>
        /// 查询随机盘点明细头信息(RandomCount)
        /// </summary>
        /// <returns></returns>
        List<InventoryDTO> RandomInvCountSerachNoExecInv(bool isNextLoc = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 确认执行的盘点/随机盘点结束（容器没清空，改为清空标识为true）
        /// </summary>
        void ExecInvCountDetailTaskFinished();
#endif

        /// <summary>
        /// Looks up one shipping container by carton number. A null query means no extra filter.
        /// </summary>
        shipping_container GetShippingContainerByCartonNo(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query = null);

        /// <summary>
        /// Returns every container matching the carton query; an empty skuId applies no SKU filter.
        /// </summary>
        List<ShippingContainerQueryDTO> GetShippingContainersByCartonNo(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query = null, string skuId = "");

        /// <summary>
        /// Cancels the containers picked out by the carton-number context set earlier; it takes no
        /// arguments.
        /// </summary>
        void CancelShippingContainersByCartonNo();

        /// <summary>
        /// 设置转箱SKU
        /// </summary>
        /// <param name="Skus"></param>
        void SetSplitMergeSkus(List<ShippingContainerMoveSkuDTO> Skus);

        /// <summary>
        /// 获取转出容器
        /// </summary>
        /// <returns></returns>
        ShippingContainerQueryDTO GetFromShippingContainer();

        /// <summary>
        /// 获取转入容器
        /// </summary>
        /// <returns></returns>
        ShippingContainerQueryDTO GetToShippingContainer(string newCartonNo);

        /// <summary>
        /// 箱内转容器
        /// </summary>
        /// <param name="newCartonNo"></param>
        /// <returns></returns>
        void ShippingContainerSplitMerge(string newCartonNo);

        /// <summary>
        /// 锁定盘点任务
        /// </summary>
        void LockInvCountTask();

        /// <summary>
        /// Stores the list of count tasks used by later count calls such as LockInvCountTask.
        /// </summary>
        void SetInvCountTask(List<string> taskIdList);

        /// <summary>
        /// Stores the task assignment rule id used by later assignment calls.
        /// </summary>
        void SetTaskAssignRuleId(string taskAssignRuleId);

        /// <summary>
        /// Sets one status on every listed container. The returned list holds container ids; which
        /// ones the implementation reports is not fixed by this contract.
        /// </summary>
        List<string> UpdateShippingContainerStatus(List<string> shippingContainerIdList, int status);

        /// <summary>
        /// List overload of SetTask. It takes several task ids where the string overload takes one.
        /// </summary>
        void SetTask(List<string> taskIdList);

        /// <summary>
        /// Updates the replenishment task held in the current context; it has no parameters.
        /// </summary>
        void UpdateReplenishmentTask();

        /// <summary>
        /// Returns the task currently held in the service context as a query DTO.
        /// </summary>
        WavePickTaskQueryDTO GetNowTaskData();

        /// <summary>
        /// 获取出库基础数据未完成合流复核的合流库位
        /// </summary>
        /// <returns></returns>
        List<string> GetUnCompletedFlagLocConverges();

        /// <summary>
        /// 计算出货箱的客户容器合流完成标识
        /// </summary>
        /// <param name="locConverge"></param>
        /// <returns></returns>
        void CalcShippingContainerCustomerLocConvergeCompletedFlag(string locConverge);

        /// <summary>
        /// 检查出货箱的客户容器合流是否完成
        /// </summary>
        /// <param name="locConverge"></param>
        /// <returns></returns>
        void CheckShippingContainerCustomerLocConvergeCompleted(string locConverge);

        /// <summary>
        /// pickGroup and execCount narrow the stored filter for the given tasks; execCount is a
        /// count, so zero and negative values are callers' responsibility.
        /// </summary>
        void SetFilterPickDetails(List<WavePickTaskEditDTO> tasks, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query, string pickGroup, int execCount);

        /// <summary>
        /// 按需拣货
        /// </summary>
        /// <param name="taskDetails"></param>
        void OnlyDetailsPick(List<wave_pick_task_detail> taskDetails);

        /// <summary>
        /// 查询待拣货的明细
        /// </summary>
        /// <returns></returns>
        List<wave_pick_task_detail> GetToPickDetails();

        /// <summary>
        /// Returns wave pick tasks matching the query as edit DTOs.
        /// </summary>
        List<WavePickTaskEditDTO> SearchTaskDatas(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel query);
        /// <summary>
        /// Binds a container to the stored task details; it reads state set earlier instead of
        /// taking arguments.
        /// </summary>
        void BingdingContainer();
        /// <summary>
        /// LPN variant of container binding, working on the stored pallet context.
        /// </summary>
        void LpnBingdingContainer();
        /// <summary>
        /// Task details that can still be bound to a container under the current filter.
        /// </summary>
        List<WavePickTaskDetailQueryDTO> GetCanBindingTaskDetails();
        /// <summary>
        /// Recalculates wave status for each given wave id. Passing no ids yields an empty array;
        /// what happens then depends on the implementation.
        /// </summary>
        void UpdateWaveStatus(params string[] waveIds);

        /// <summary>
        /// 是否在更新波次
        /// </summary>
        bool IsUpdateWave { get; set; }

        /// <summary>
        /// Records the currently skipped detail and returns its id as a string.
        /// </summary>
        string RecordSkipDetailId();

        /// <summary>
        /// Marks the listed tasks for detail-only picking, as used by OnlyDetailsPick.
        /// </summary>
        void FlagOnlyPick(List<string> taskIds);

        /// <summary>
        /// 更新入库单状态为异步状态
        /// </summary>
        /// <param name="receiptid"></param>
        /// <param name="operationstatus"></param>
        /// <returns></returns>
        void UpdateReceiptStatusAsync(string receiptid, int operationstatus, RoleManage.DTO.WHConfigQueryDTO wh, bool IsForward = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Creates receipt-to-LPN detail rows in bulk for one receipt under the given warehouse
        /// configuration.
        /// </summary>
        void BatchCreateReceiptDetailLpn(string receiptid, List<receipt_detail_lpn> receiptDetailLpn, RoleManage.DTO.WHConfigQueryDTO wh);
#endif

        /// <summary>
        /// 通过CW_Flag标识对出库箱和运输容器进行增减操作（出库验证）
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        List<SyncResult> CheckContainerMethodDatas(List<string> shippingContainerIds);

        /// <summary>
        /// 创建入库交接明细
        /// </summary>
        void CreateOrUpdateReceiptDetailLpn(string receiptid, ReceiptDetailLpnEditDTO receiptDetailLpn, decimal oldPalletizedQty, bool isFirst, bool isLast, string FlowStatusStr, RoleManage.DTO.WHConfigQueryDTO wh, string produceDate, string expireDate);

        /// <summary>
        /// 入库交接上架结束
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="guid"></param>
        void PutawayConfirm(string receiptId, string guid, string lpnNo);

        /// <summary>
        /// Records a converge review for the listed containers at the converge location and task.
        /// </summary>
        void RecordConvergeReview(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge);
        /// <summary>
        /// Batch form of CheckShippingContainerReview: one converge task id covers all the listed
        /// containers.
        /// </summary>
        void BatchCheckShippingContainerReview(List<string> shippingContainerIds, string locConvergeTaskId);

        /// <summary>
        /// 检查容器是否可装箱
        /// </summary>
        /// <param name="waveid"></param>
        /// <param name="customerId"></param>
        void CheckContainerIsCanPacking(string waveid, string customerId);
        /// <summary>
        /// Location lookup with general search parameters, mapped to location query DTOs.
        /// </summary>
        List<LocationQueryDTO> GetLocationList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters);

        /// <summary>
        /// 异步释放合流库位
        /// </summary>
        /// <param name="shippingContainerIdList"></param>
        /// <param name="locConvergeTaskId"></param>
        /// <param name="locConverge"></param>
        void AsynFreeLocationConverge(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge);

        /// <summary>
        /// 检查托盘是否占用
        /// </summary>
        /// <param name="receiptId"></param>
        /// <param name="lpn"></param>
        /// <param name="wh"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        void CheckLpnUsing(string receiptId, string lpn, RoleManage.DTO.WHConfigQueryDTO wh, string groupId);

        /// <summary>
        /// 按托直接确认IQC
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="lpnId"></param>
        /// <param name="skuId"></param>
        /// <param name="locStatus"></param>
        List<SyncResult> MoveOrderConfirmByLpn(string moveId, string lpnId, string skuId, string locStatus);

        /// <summary>
        /// 入库复核关闭
        /// </summary>
        /// <param name="receiptId"></param>
        void InReviewClose(string receiptId, RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// 检查贴码补打标识
        /// </summary>
        /// <param name="udf2"></param>
        /// <returns></returns>
        string CheckLabelSupplementPrinting(string udf2);

        /// <summary>
        /// 注册容器码
        /// </summary>
        /// <param name="containerId"></param>
        void RegisterContainerId(string containerId);

        /// <summary>
        /// 获取接力任务
        /// </summary>
        /// <param name="cartonNo"></param>
        List<WavePickTaskDetailQueryDTO> GetRelayTaskList(string cartonNo, string pickingPort, string taskId);

        /// <summary>
        /// 换箱操作
        /// </summary>
        /// <param name="oldCartonNo"></param>
        /// <param name="newCartonNo"></param>
        /// <param name="moveSku"></param>
        void MoveOutContainer(string oldCartonNo, string newCartonNo, ShippingContainerMoveSkuDTO moveSku = null);

        /// <summary>
        /// 按注册获取任务
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="area"></param>
        /// <returns></returns>
        List<WavePickTaskQueryDTO> GetTaskByRegister(string customerId, string area);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取容器装箱复核信息
        /// </summary>
        /// <param name="containerCode"></param>
        /// <returns></returns>
        ContainerPackReviewDTO GetContainerPackReview(string containerCode);
#endif

        /// <summary>
        /// 一键复核
        /// </summary>
        /// <returns></returns>
        void ContainerPackOneKeyReview(string containerId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 返回装箱商品复核信息
        /// </summary>
        /// <param name="containerId"></param>
        /// <param name="skuId"></param>
        /// <returns></returns>
        List<ContainerPackReviewDetailDTO> ContainerPackSkuReview(string containerId, string skuId);
#endif

        /// <summary>
        /// 售后单取消异常处理
        /// </summary>
        /// <param name="id"></param>
        /// <param name="type"></param>
        /// <param name="udf9"></param>
        /// <param name="udf10"></param>
        void RecordCancelOrderInfo(string id, string type, string udf9, string udf10);

        /// <summary>
        /// Creates a sowing shipping container. Quantity (Backquant) arrives as a string, so the
        /// caller's format must parse in the implementation.
        /// </summary>
        void CreateSowingshippingContainer(List<string> ids, string sku, string Backquant, string Userid, string Boxcode, string CustomerId, string Palno);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 返回装载信息
        /// </summary>
        /// <param name="loadOrderId"></param>
        /// <returns></returns>
        object LoadOderShipped(string loadOrderId);
#endif

        /// <summary>
        /// 是否是查询语句
        /// </summary>
        /// <param name="isTaskQuery"></param>
        void SetIsTaskQuery(bool isTaskQuery);

        /// <summary>
        /// 查询条件Model
        /// </summary>
        void SetQueryModel(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel queryModel);

        /// <summary>
        /// 校验托位上是否存在上一个抵达口待拣数量大于0
        /// </summary>
        /// <param name="taskId"></param>
        /// <param name="pickingPort"></param>
        void CheckPreviousPortPicked(string taskId, string pickingPort);

        /// <summary>
        /// 称重回调修改托盘信息
        /// </summary>
        /// <param name="automaticWeighingDTOs"></param>
        List<SyncResult> ModifyWeighingContainer(List<AutomaticWeighingDTO> automaticWeighingDTOs);

        /// <summary>
        /// 建议空托盘上架库位
        /// </summary>
        /// <param name="putawayRuleId"></param>
        /// <returns></returns>
        string SuggestEmptyLpnPutawayLoc(string putawayRuleId);

        /// <summary>
        /// 获取客户合流口
        /// </summary>
        /// <param name="customerId"></param>
        /// <returns></returns>
        string SearchCustomerLocConverge(string customerId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取物流信息
        /// </summary>
        /// <param name="customerId"></param>
        /// <param name="whOrderEndTime"></param>
        /// <returns></returns>
        object GetTordenixInformation(string customerId, string whOrderEndTime);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 保存在库SKU数据
        /// </summary>
        /// <param name="skuPackDto"></param>
        /// <param name="isUpdateSkuVolumeWeight"></param>
        void CreateSkuPackData(GarbetroSkuPackData skuPackDto, bool isUpdateSkuVolumeWeight);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 一键合流复核(普通合流复核 + 客户容器复核)
        /// </summary>
        /// <param name="shippingContainerIds"></param>
        void CheckShippingContainerOneKeyReview(List<string> shippingContainerIds);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Checks whether a dynamic count detail has lots matching the given lot attributes. The
        /// count id and detail type together identify the target.
        /// </summary>
        void CheckDynamicCountSameLots(string invCountId, string invCountDetailType, LotAttributeDTO lot);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 一键缺货+拣货（含0库存）
        /// </summary>
        void ZeroPickAndPlusShortagePick();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Enforces a minimum interval between tasks of the given pick task types.
        /// </summary>
        void CheckTaskIntervalSeconds(List<string> pickTaskTypes);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 更新VAS发运波次明细中的配送员
        /// </summary>
        /// <param name="orders"></param>
        /// <returns></returns>
        List<ShippingOrderQueryDTO> UpdateDistributeUser(List<ShippingOrderQueryDTO> orders);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Returns sampling information for an owner's SKU and quantity across the given receipts.
        /// The result is untyped, so callers must know its shape.
        /// </summary>
        object GetSampingInfo(string ownerId, string skuId, decimal qty, List<string> receiptIds);
#endif
        /// <summary>
        /// Applies the UDF settings to the details of one SKU on each listed receipt.
        /// </summary>
        void UpdateReceiptDetailUdf(List<string> receiptIds, string skuId, UDFSettingDTO udfSetting);
    }
}
