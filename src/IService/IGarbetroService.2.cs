using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Garbetro;
using SCM.WMS7.DTO.Customization;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;
using System;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Garbetro功能实现
    /// </summary>
    public interface IGarbetroService
    {
        /// <summary>
        /// 用户许可配置
        /// </summary>
        UserLisenseOption UserLisenseOption { get; set; }

        /// <summary>
        /// 拣选信息
        /// </summary>
        Dictionary<string, decimal> PickInfo { get; }

        /// <summary>
        /// 是否使用用户权限
        /// </summary>
        bool IsUseUserAuth { get; set; }

        /// <summary>
        /// 保存商品尺寸重量信息
        /// </summary>
        /// <param name="skuPackDto">商品信息</param>
        /// <param name="isUpdateSkuVolumeWeight">是否更新商品主档</param>
        SyncResult SaveSkuPackData(GarbetroSkuPackData skuPackDto,bool isUpdateSkuVolumeWeight);
        /// <summary>
        /// 添加拣选任务
        /// </summary>
        /// <param name="taskid">任务id</param>
        void SetTask(string taskid);

        /// <summary>
        /// 设置指定的任务集合(必须存在)
        /// </summary>
        /// <param name="taskIds">任务集合</param>
        void SetCurrentTaskIds(List<string> taskIds);
        /// <summary>
        /// 设置指定的任务集合(必须存在)
        /// </summary>
        /// <param name="tasks">任务集合</param>
        void SetCurrentTasks(List<wave_pick_task> tasks);

        /// <summary>
        /// 设置计划拣选任务
        /// </summary>
        /// <param name="data">任务</param>
        void SetTaskData(wave_pick_task data);

        /// <summary>
        /// 设置指定的库位
        /// </summary>
        /// <param name="loc">库位号</param>
        void SetNowLoc(string loc);

        /// <summary>
        /// 设置指定的库位为最近的 下一个或上一个库位
        /// </summary>
        /// <param name="next">下一个库位设置为true</param>
        /// <param name="pre">上一个库位设置为true</param>
        void SetNextOrPreLoc(bool next = false, bool pre = false);

        /// <summary>
        /// 通过播种墙配送完成数据进行自动生成拣选任务绑定关系，并绑定了箱号LPN等数据
        /// </summary>
        /// <param name="cartonNos">播种墙配送完成后的订单集合</param>
        void AssignTasksByCartons(List<string> cartonNos);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取当前刚拣选的任务明细（已经按 出库口 库位 排序后的结果）
        /// </summary>
        List<PickGroupLocDataDTO<List<WavePickTaskDetailQueryDTO>>> GetCurrentTaskDetails();
#endif
        /// <summary>
        /// 获取任务对应明细
        /// </summary>
        /// <returns>任务明细</returns>
        List<WavePickTaskDetailQueryDTO> GetTaskDetails();
        /// <summary>
        /// 获取0拣任务明细
        /// </summary>
        /// <returns>任务明细</returns>
        List<WavePickTaskDetailQueryDTO> GetZeroTaskDetails();

        /// <summary>
        /// 设置任务明细的过滤条件
        /// </summary>
        /// <param name="query">过滤条件</param>
        void SetFilterTaskDetails(QueryModel query);
        /// <summary>
        /// 设置要拣选的任务明细的过滤条件
        /// </summary>
        /// <param name="query">过滤条件</param>
        void SetFilterBingdingTaskDetails(QueryModel query);
        /// <summary>
        /// 设置要拣选的任务明细的权限过滤条件
        /// </summary>
        /// <param name="query">过滤条件</param>
        void SetPickDetailsAuthority(QueryModel query = null);

        /// <summary>
        /// 设置要拣选的数量
        /// </summary>
        /// <param name="qty">拣选数量</param>
        void SetPickQty(decimal qty);
        /// <summary>
        /// 设置是否扫描拣选（扫描要拣选数量时必须的）
        /// </summary>
        /// <param name="IsScanPick">true: 扫描拣选（扫描要拣选数量时必须的）</param>
        void SetScanType(bool IsScanPick);
        /// <summary>
        /// 设置是否异步拣选（单人需要设置，大批量任务应关闭）
        /// </summary>
        /// <param name="IsAsyncPick">true: 异步拣选</param>
        void SetAsyncPick(bool IsAsyncPick);

        /// <summary>
        /// 设置是否校验是否是当前用户
        /// </summary>
        /// <param name="IsCheckNowUser">是否校验是否是当前用户</param>
        void SetCheckNowUser(bool IsCheckNowUser);
        /// <summary>
        /// 拣选任务
        /// </summary>
        void Pick();

        /// <summary>
        /// LPN拣选任务
        /// </summary>
        void LpnPick();

        /// <summary>
        /// 查询该用户是否存在任何任务并返回
        /// </summary>
        /// <returns>任务</returns>
        WavePickTaskQueryDTO GetTaskByUser();

        /// <summary>
        /// 设置拣选任务的类型
        /// </summary>
        /// <param name="type">任务类型</param>
        void SetTaskPickType(string type);
        /// <summary>
        /// 设置新任务(加载新任务)
        /// </summary>
        /// <param name="newbol">true: 加载新任务</param>
        void SetNewTask(bool newbol = false);
        /// <summary>
        /// 设置箱号
        /// </summary>
        /// <param name="cartonNo">箱号</param>
        void SetCartonNo(string cartonNo);

        /// <summary>
        /// Piece拣选
        /// </summary>
        void PiecePick();
        /// <summary>
        /// 0拣
        /// </summary>
        void ZeroPick();
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 短拣
        /// </summary>
        void ZeroShortage();
#endif

        /// <summary>
        /// 设置拣选箱
        /// </summary>
        void UpdateShippingContainer(string newCartonNo = null, ShippingContainerMoveSkuDTO moveSku = null);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 通过拣选注册，如果不是自己的任务，强制拣商品
        /// </summary>
        void SetPickTaskByQuery(string lpnid);
#endif
        /// <summary>
        /// 根据任务ID查找符合条件的记录（前两个动态查询默认就为任务ID）
        /// </summary>
        /// <param name="searchParam">参数</param>
        List<v_wave_pick_task_detail_list> SearchTaskDetail(SearchParameters searchParam);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣选箱扫描-集货
        /// </summary>
        /// <param name="shippingContainerId">拣选箱Id</param>
        void ScanShippingContainerToConverge(string shippingContainerId);
#endif


        /// <summary>
        /// 拣选箱集货
        /// </summary>
        /// <param name="assignList">集货数据</param>
        /// <returns>返回操作结果</returns>
        List<SyncResult> AssignShippingContainerSorting(List<AssignSortingDto> assignList);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 取消上架和重上架
        /// </summary>
        /// <param name="putawayTaskDetail">上架任务明细</param>
        void CancelPutawayAndReputaway(PutawayTaskDetailEditDTO putawayTaskDetail);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 设备故障推动恢复逻辑
        /// </summary>
        /// <param name="dto">设备故障推送集货逻辑参数</param>
        /// <returns>推动结果</returns>
        List<SyncResult> EquipmentFailureAndRecovery(List<EquipmentFailureAndRecoveryDTO> dto);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 接收计划
        /// </summary>
        /// <param name="dto">计划参数</param>
        List<SyncResult> InterPalnoTaskC2W(List<WcsReplenishmentConfirmDTO> dto);
#endif
        /// <summary>
        /// 托盘货物一起出库，执行接口
        /// </summary>
        /// <param name="param">托盘条码</param>
        SyncResult WholePalletOutBoundFinish(WcsReplenishmentConfirmDTO param);
        /// <summary>
        /// 移运取消全部并 重新分配
        /// </summary>
        /// <param name="moveId">移库ID</param>
        /// <param name="lpnId">拣选Lpn</param>
        /// <param name="skuId">货品</param>
        /// <param name="loc">库位号</param>
        /// <param name="locStatus">移出库位失败类型</param>
        List<InvMovePickDetailQueryDTO> InvMoveCancelAllocateAndReAllocate(string moveId, string lpnId, string skuId, string loc, string locStatus);
        /// <summary>
        /// Wcs补货完成（整托盘补货）
        /// </summary>
        /// <param name="dto">Wcs补货完成匹配参数</param>
        /// <returns>结果</returns>
        List<SyncResult> InterTransfeTaskC2W(List<WcsFullCaseReplenishmentConfirmDTO> dto);
        /// <summary>
        /// 交叉出库生成单据
        /// </summary>
        void CrossDockingCreateOrder(ReceiptEditDTO receiptEditDTO, List<PriraTixShippingDetail> shippingOrderDetailList);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 整包出库完成
        /// </summary>
        /// <returns>整包生成</returns>
        List<Tuple<string, string, string>> InterEndPalnoTaskC2W(List<WcsReplenishmentConfirmDTO> dto, out List<SyncResult> rsp);
#endif

        /// <summary>
        /// 设置是否自动集货
        /// </summary>
        /// <param name="iaAuto">true: 自动集货</param>
        void SetAutoConverge(bool iaAuto);

        /// <summary>
        /// 查询拣选箱集货任务分组数据
        /// </summary>
        /// <param name="locConvergeTaskId">集货任务ID</param>
        /// <param name="filter">查询条件</param>
        /// <returns>分组数据</returns>
        List<ShippingContainerLocConvergeTaskGroupDTO> SearchShippingContainerLocConvergeTaskGroup(string locConvergeTaskId, SearchParameters filter);

        /// <summary>
        /// 查询LPN的波次任务
        /// </summary>
        /// <param name="lpn">LPN</param>
        LpnUnderawayTaskDTO SearchLpnWaveTask(string lpn);

        /// <summary>
        /// 查询LPN的补货任务
        /// </summary>
        /// <param name="lpn">LPN</param>
        LpnUnderawayTaskDTO SearchLpnReplenishmentTask(string lpn);

        /// <summary>
        /// 按补货单查询整箱补货任务
        /// </summary>
        /// <param name="replenishmentId">补货单Id</param>
        LpnPutawayReplenishmentDTO SearchLpnReplenishmentCaseTask(string replenishmentId);

        /// <summary>
        /// 按LPN查询整托补货任务
        /// </summary>
        /// <param name="lpn">LPN</param>
        LpnPutawayReplenishmentDTO SearchLpnReplenishmentLpnTask(string lpn);

        /// <summary>
        /// 拣选箱复核
        /// </summary>
        /// <param name="shippingContainerId">拣选箱Id</param>
        /// <param name="locConvergeTaskId">集货任务ID</param>
        void CheckShippingContainerReview(string shippingContainerId, string locConvergeTaskId);

        /// <summary>
        /// 如果集货完了，包括复核，直接自动返回集货位
        /// </summary>
        /// <param name="lOC_CONVERGE">集货位</param>
        void CollectionAndReview(string lOC_CONVERGE, string lPN_NO, List<string> cONTAINERIDS);

        /// <summary>
        /// 获取建议库位
        /// </summary>
        List<SkuReplenishmentQueryDTO> GetSuggestedLocation(string OWNER_ID, string SKU_ID);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 创建移库单
        /// </summary>
        /// <param name="InvDTO">库位库存对象</param>
        List<string> CreateInvMove(ApiInvDTO InvDTO);
#endif

        #region 手持分拨

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询收货分拨已经完成的记录
        /// </summary>
        /// <param name="lpnId">外部容器号</param>
        /// <returns>已完成的分拨结果</returns>
        List<ReceiptHistoryDistributeDTO> SearchReceiptHistoryDistributeDatas(string lpnId);
#endif
        /// <summary>
        /// 查询出库分拨数据
        /// </summary>
        /// <param name="lpnIds">托盘集合</param>
        /// <returns>分拨数据</returns>
        List<ShippingDistributeDTO> SearchShippingDistributeDatas(List<string> lpnIds);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 通过LPN开始分拨
        /// </summary>
        /// <param name="lpnIds">托盘集合</param>
        void DistributeByLpn(List<string> lpnIds);
#endif
        /// <summary>
        /// 查询出库FCL分拨数据
        /// </summary>
        /// <param name="lpnIds">托盘集合</param>
        /// <returns>分拨数据</returns>
        List<ShippingDistributeDTO> SearchFCLDistributeDatas(List<string> lpnIds);
        /// <summary>
        /// 查询出库BulkCase分拨数据
        /// </summary>
        /// <param name="lpnIds">托盘集合</param>
        /// <param name="customerid">客户</param>
        /// <param name="skuid">货品</param>
        /// <param name="isPreCustomer">是否跳过商品找客户找客户</param>
        /// <param name="isNextCustomer">是否跳过客户找库位</param>
        /// <param name="isNextSku">是否跳过商品找商品</param>
        /// <returns>分拨数据</returns>
        List<ShippingDistributeDTO> SearchBulkCaseDistributeDatas(List<string> lpnIds, string customerid, string skuid, bool isPreCustomer, bool isNextCustomer, bool isNextSku);
        /// <summary>
        /// 分拨缺货登记
        /// </summary>
        /// <param name="lpnid">外部容器号(托盘号)</param>
        /// <param name="ownerid">货主</param>
        /// <param name="skuid">货品</param>
        /// <param name="customerid">客户</param>
        void BulkShortage(string lpnid, string ownerid, string skuid, string customerid);
        /// <summary>
        /// Bulk拣货
        /// </summary>
        /// <param name="pickDto">拣选数据、容器号信息</param>
        void BulkPick(BatchShippingPickBindingContainerDTO pickDto);
        /// <summary>
        /// 分拨拣货获取拣选数据
        /// </summary>
        /// <returns>拣选数据</returns>
        List<shipping_pick_detail> GetPickDetails();
        /// <summary>
        /// 批量按箱拣选
        /// </summary>
        /// <param name="pickDatas">批量箱拣选数据</param>
        /// <returns>返回订单是否复核完成</returns>
        WebApiResult BatchCasePick(List<BatchShippingPickBindingContainerDTO> pickDatas);
        /// <summary>
        /// 查询收货分拨数据
        /// </summary>
        /// <param name="receiptId">收货号</param>
        /// <param name="customerid">客户</param>
        /// <param name="skuid">商品</param>
        /// <returns>分拨数据</returns>
        List<ReceiptDistributeDTO> SearchReceiptDistributeDatas(string receiptId, string customerid, string skuid);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 查询预约拣选单中是否有需要操作的单据
        /// </summary>
        /// <param name="dto">分拨拣选参数</param>
        /// <returns>分拨拣选结果</returns>
        WebApiResult ReceivingDistributePick(ReceivingDistributePickDTO dto);
#endif

        /// <summary>
        /// Bulk使用出库单生成波次绑定拣选箱打印
        /// </summary>
        bool PrintBindContainer();
        /// <summary>
        /// Bulk扫描拣选企图
        /// </summary>
        bool BindContainerAsyncPick();
        #endregion

        /// <summary>
        /// 按LPN查询库存分组数据
        /// </summary>
        /// <param name="SearchDto">查询条件</param>
        /// <returns>库存分组数据</returns>
        List<InvGrpDataDTO> SearchInventoryDataGrpLpn(VInventoryQueryDTO SearchDto);
        /// <summary>
        /// 按Loc查询库存分组数据
        /// </summary>
        /// <param name="SearchDto">查询条件</param>
        /// <returns>库存分组数据</returns>
        List<InvGrpDataDTO> SearchInventoryDataGrpLoc(VInventoryQueryDTO SearchDto);

        #region 手持盘点

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 手持抢单:抢用户未关闭的任务，无任务则创建任务
        /// NGCODE:NOWAITERROR_ALREADYASSIGNINVCOUNTTASK: 有未关闭盘点任务
        /// NGCODE:NOWAITERROR_ISEXISTNOASSIGNINVCOUNTTASK: 有未关闭盘点任务
        /// </summary>
        /// <returns>任务数据</returns>
        List<InvCountQueryDTOEX> AssignInvCountTaskByUser();
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取盘点任务
        /// </summary>
        /// <returns>任务数据</returns>
        List<InvCountQueryDTOEX> GetInvCountTaskByUser(QueryModel query = null);
#endif
        /// <summary>
        /// 查询盘点任务
        /// </summary>
        /// <param name="queryParameters">过滤参数</param>
        /// <returns>盘点任务</returns>
        List<InvCountQueryDTOEX> SearchInvCountTask(SearchParameters queryParameters);

        /// <summary>
        /// 获取盘点任务的明细
        /// NGCODE:INVCOUNTDETAILTASK_SKUNOTENOUGHAVAILABLEQTY: 商品数量输入不正确：你输入的数量超过盘点件数！
        /// NGCODE:INVCOUNTDETAILTASK_LOCNOTENOUGHAVAILABLEQTY: 商品数量输入不正确：{0}部分商品可用库存{1}小于需要拣选的数量{2}
        /// </summary>
        /// <returns>盘点任务的明细</returns>
        List<InvCountDetailQueryDTO> SearchInvCountDetails(SearchParameters param, string loc= null, string isNextLoc = "", bool isNextLocPrioryOpenDetail = false);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 动碰盘点
        /// 任务完成
        /// </summary>
        void InvCountDetailTaskFinished();
#endif
        /// <summary>
        /// 设置盘点的数据
        /// </summary>
        void SetInvcountTaskParam(string invcountDetailType, string invcountId, string loc = null, InvCountScanPara scanInfo = null, string invCountTaskId = null, string ownerId = null, string skuId = null);

        /// <summary>
        /// 指定量盘点
        /// 拣选库存
        /// </summary>
        void ExecInvCount(decimal qty = 0);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拣选箱拣选完成
        /// 先过账
        /// 再拣选扣C为C类型
        /// 发货
        /// 最后拣选完成
        /// </summary>
        void ShippingContainerPicked(List<string> ShippingContainerIds);
#endif
        /// <summary>
        /// 盘点查询
        /// NGCODE:INVCOUNTTASK_NOLOCORLOTINV: 没有合适的库存或已无需要盘点的库存;
        /// NGCODE:INVCOUNTTASK_NOLOCINV: 没有合适的库存;
        /// NGCODE:INVCOUNTTASK_NOLOTINV: 没有合适的批次库存;
        /// NGCODE:INVCOUNTTASK_LOCNOTENOUGHAVAILABLEQTY: {0}可用库存{1}小于需要拣选的数量{2}
        /// </summary>
        /// <param name="isNextLoc">是否搜索下一个库位</param>
        /// <returns>库存数据</returns>
        List<InventoryDTO> RandomInvCountSerachNoExecInv(bool isNextLoc = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 执行盘点详情任务完成：更新盘点任务状态；推动抢单逻辑
        /// NGCODE:INVCOUNTDETAILTASK_NEXTTASKALREADYEXIST: 指定盘点任务已存在，请重新Get Task！
        /// </summary>
        void ExecInvCountDetailTaskFinished();
#endif

        #endregion

        #region 手持合箱拣选
        /// <summary>
        /// 通过箱型信息获得未拣选箱信息
        /// </summary>
        /// <param name="query">过滤条件</param>
        /// <returns>箱型信息</returns>
        shipping_container GetShippingContainerByCartonNo(QueryModel query = null);

        /// <summary>
        /// 通过箱型信息获得已关联的未拣集拣选箱信息
        /// </summary>
        /// <param name="query">过滤条件</param>
        /// <param name="skuId">skuId</param>
        /// <returns>箱型信息</returns>
        List<ShippingContainerQueryDTO> GetShippingContainersByCartonNo(QueryModel query = null, string skuId = "");
        /// <summary>
        /// 拣选箱取消
        /// </summary>
        void CancelShippingContainersByCartonNo();


        /// <summary>
        /// 需要拆合单的SKU
        /// </summary>
        /// <param name="Skus">SKU集合</param>
        void SetSplitMergeSkus(List<ShippingContainerMoveSkuDTO> Skus);

        /// <summary>
        /// 获得FromShippingContainer
        /// </summary>
        /// <returns>箱型信息</returns>
        ShippingContainerQueryDTO GetFromShippingContainer();

        /// <summary>
        /// 获得ToShippingContainer
        /// </summary>
        /// <returns>箱型信息</returns>
        ShippingContainerQueryDTO GetToShippingContainer(string newCartonNo);

        /// <summary>
        /// 拣选箱拆合
        /// </summary>
        /// <param name="newCartonNo">新箱号</param>
        void ShippingContainerSplitMerge(string newCartonNo);
        #endregion
        /// <summary>
        /// 锁定盘点任务
        /// </summary>
        void LockInvCountTask();
        /// <summary>
        /// 设置盘点任务
        /// </summary>
        /// <param name="taskIdList">taskIdList</param>
        void SetInvCountTask(List<string> taskIdList);
        /// <summary>
        /// 设置任务来源对应规则
        /// </summary>
        /// <param name="taskAssignRuleId">任务ID</param>
        void SetTaskAssignRuleId(string taskAssignRuleId);

        /// <summary>
        /// 更新拣选箱状态
        /// </summary>
        /// <param name="shippingContainerIdList">shippingContainerId集合</param>
        /// <return>返回成功更新的集合</return>
        List<string> UpdateShippingContainerStatus(List<string> shippingContainerIdList, int status);

        /// <summary>
        /// 按任务ID获得任务通知
        /// 把task加载到本job中
        /// </summary>
        /// <param name="taskIdList">taskIdList</param>
        void SetTask(List<string> taskIdList);

        /// <summary>
        /// 更新补货任务
        /// </summary>
        void UpdateReplenishmentTask();

        /// <summary>
        /// 获取一个任务信息
        /// </summary>
        /// <returns>已拣选任务的数据</returns>
        WavePickTaskQueryDTO GetNowTaskData();

        /// <summary>
        /// 过滤出集货位是否是7级集货完成集货位
        /// </summary>
        /// <returns>集货未完成的</returns>
        List<string> GetUnCompletedFlagLocConverges();

        /// <summary>
        /// 计算拣选箱的客户集货位完成标识
        /// </summary>
        /// <param name="locConverge">集货位</param>
        void CalcShippingContainerCustomerLocConvergeCompletedFlag(string locConverge);

        /// <summary>
        /// 校验拣选箱客户集货位是否完成集货，并更新相关数据
        /// </summary>
        /// <param name="locConverge">集货位</param>
        void CheckShippingContainerCustomerLocConvergeCompleted(string locConverge);

        /// <summary>
        /// 设置拣选专用属性的任务数据
        /// </summary>
        /// <param name="tasks">已经用于查询的任务</param>
        /// <param name="query">过滤条件</param>
        /// <param name="pickGroup">拣选组 RF拣选没有分组或暂无分组需求赋值为空</param>
        /// <param name="execCount">第几拣</param>
        void SetFilterPickDetails(List<WavePickTaskEditDTO> tasks, QueryModel query, string pickGroup, int execCount);
        /// <summary>
        /// 分拨拣货扫描箱码拣货
        /// </summary>
        /// <param name="taskDetails">拣选明细</param>
        void OnlyDetailsPick(List<wave_pick_task_detail> taskDetails);

        /// <summary>
        /// 获取扫描后需要拣选的数据
        /// </summary>
        /// <returns>拣选数据</returns>
        List<wave_pick_task_detail> GetToPickDetails();
        /// <summary>
        /// 查询拣选任务
        /// </summary>
        List<WavePickTaskEditDTO> SearchTaskDatas(QueryModel query);

        /// <summary>
        /// Bulk拣选容器条码绑定
        /// </summary>
        void BingdingContainer();
        /// <summary>
        /// Bulk拣选容器条码lpn绑定
        /// </summary>
        void LpnBingdingContainer();

        /// <summary>
        /// 获取bulk可绑定的拣选任务明细
        /// </summary>
        /// <returns>可绑定数据</returns>
        List<WavePickTaskDetailQueryDTO> GetCanBindingTaskDetails();

        /// <summary>
        /// 波次状态修改
        /// </summary>
        /// <param name="waveIds">波次Id</param>
        void UpdateWaveStatus(params string[] waveIds);

        /// <summary>
        /// 是否更新波次的状态
        /// </summary>
        bool IsUpdateWave { get; set; }



        /// <summary>
        /// 跳过当前拣选明细，重新获取之后需要拣选的数据
        /// </summary>
        /// <returns>本次跳过的详情ID</returns>
        string RecordSkipDetailId();
        /// <summary>
        /// 只拣选拣选明细
        /// </summary>
        /// <param name="taskIds">任务Id</param>
        void FlagOnlyPick(List<string> taskIds);

        /// <summary>
        /// 更改收货单的状态
        ///1. 如果当前【操作状态】属于【WH-上架完成】，则不再进行状态更改
        ///2. 当【操作状态】为【WH-收完待验】时，【流程状态】更改为【验收中】，【操作状态】更改为【WH-收货中】
        ///3. 当【操作状态】为【WH-验收完成】时，【流程状态】更改为【验收完成】，【操作状态】更改为【WH-验收完成】
        ///4. 当【操作状态】为【WH-已分配上架】时，【流程状态】更改为【验收中】，【操作状态】更改为【WH-收货中】
        ///5. 当【操作状态】为【WH-上架中】时，【流程状态】更改为【上架中】，【操作状态】更改为【WH-上架中】
        ///6. 当【操作状态】为【WH-上架完成】时，【流程状态】更改为【上架完成】，【操作状态】更改为【WH-已分配上架】
        ///flowstatus
        ///status
        ///NGCODE:UPDATERECEIPTSTATUS_ISEXISTASSIGNCOUNT: 收货单【NO1】已被其他人员进入，请重新获取数据！；{NO1: NOASSIGN_REC_1}
        ///NGCODE:UPDATERECEIPTSTATUS_ISEXISTASSIGNPUTAWAY: 收货单【NO1】已被其他人员进入，请重新获取数据！；{NO1: NOASSIGN_REC_2}
        /// </summary>
        /// <param name="receiptid">receiptid</param>
        void UpdateReceiptStatusAsync(string receiptid, int operationstatus, RoleManage.DTO.WHConfigQueryDTO wh, bool IsForward = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 批量增加收货明细容器信息
        ///NGCODE:BATCHCREATERECEIPTDETAILLPN_ISEXIST:一单一物料：容器号【{0}】在收货单【{1}】已经存在，请修改容器号后再操作！！;{0}:LPN编码
        /// </summary>
        /// <param name="receiptid">receiptid</param>
        /// <param name="receiptDetailLpn">明细</param>
        void BatchCreateReceiptDetailLpn(string receiptid, List<receipt_detail_lpn> receiptDetailLpn, RoleManage.DTO.WHConfigQueryDTO wh);
#endif
        /// <summary>
        /// 拆箱/配材/配码完成方法
        ///NGCODE:SENDINVMOVEERROR_ISEXISTBATCH:批量拆箱/配材/配码/配字 原库位：【{0}】异常，请联系管理员进行库存调整!
        /// </summary>
        List<SyncResult> CheckContainerMethodDatas(List<string> shippingContainerIds);


        /// <summary>
        /// 维护收货容器
        /// NGCODE: LOCISEXIST:库位信息【{0}】不存在！
        /// </summary>
        void CreateOrUpdateReceiptDetailLpn(string receiptid, ReceiptDetailLpnEditDTO receiptDetailLpn, decimal oldPalletizedQty, bool isFirst, bool isLast, string FlowStatusStr, RoleManage.DTO.WHConfigQueryDTO wh, string produceDate, string expireDate);

        /// <summary>
        /// 上架确认
        /// </summary>
        void PutawayConfirm(string receiptId, string guid, string lpnNo);

       /// <summary>
         ///记录出库集货复核信息
         ///NGCODE:CHECKSHIPPINGCONTAINERREVIEW_CHECKBARCODE:客户【{0}】的【{1}】箱，该箱号已经扫描
         /// </summary>
        void RecordConvergeReview(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge);

        /// <summary>
        /// 拣选箱批量复核
        /// </summary>
        void BatchCheckShippingContainerReview(List<string> shippingContainerIds, string locConvergeTaskId);
        /// <summary>
        /// 是否可以集合、复核
        /// </summary>
        /// <param name="waveid">波次</param>
        /// <param name="customerId">客户</param>
        void CheckContainerIsCanPacking(string waveid, string customerId);

        /// <summary>
        /// 获取库位信息
        /// </summary>
        /// <param name="queryparameters">查询条件</param>
        List<LocationQueryDTO> GetLocationList(SearchParameters queryparameters);
        /// <summary>
        /// 异步释放集货位
        /// </summary>
        /// <param name="shippingContainerIdList">拣选箱集合</param>
        /// <param name="locConvergeTaskId">集货任务ID</param>
        /// <param name="locConverge">集货位</param>
        void AsynFreeLocationConverge(List<string> shippingContainerIdList, string locConvergeTaskId, string locConverge);

        /// <summary>
        /// LPN分配收货
        /// </summary>
        /// <param name="receiptId">收货单</param>
        /// <param name="lpn">lpn</param>
        /// <param name="wh">仓库信息</param>
        /// <param name="groupId">主机构Id</param>
        void CheckLpnUsing(string receiptId, string lpn, RoleManage.DTO.WHConfigQueryDTO wh, string groupId);
        /// <summary>
        /// 根据LPN移运确认
        /// </summary>
        /// <param name="moveId">移库Id</param>
        /// <param name="lpnId">拣选Lpn</param>
        /// <param name="skuId">货品</param>
        /// <param name="locStatus">移出库位失败类型</param>
        List<SyncResult> MoveOrderConfirmByLpn(string moveId, string lpnId, string skuId, string locStatus);

        /// <summary>
        /// 收货完成提交关单
        /// </summary>
        /// <param name="receiptId">收货单Id</param>
        /// <param name="wh">仓库信息</param>
        void InReviewClose(string receiptId, RoleManage.DTO.WHConfigQueryDTO wh);

        /// <summary>
        /// 检查是否需要补打标签
        /// </summary>
        /// <param name="udf2">串口数据</param>
        /// <returns>打印机名称</returns>
        string CheckLabelSupplementPrinting(string udf2);

        /// <summary>
        /// 扫描容器条码处理（自动化对接）
        /// <param name="containerId">容器条码</param>
        /// </summary>
        void RegisterContainerId(string containerId);

        /// <summary>
        /// 获取当前播种位的接力拣选任务列表
        /// </summary>
        /// <param name="cartonNo">播种箱号</param>
        /// <param name="pickingPort">播种位端口号</param>
        /// <param name="taskId">任务ID(当前在播任务ID）</param>
        /// <returns>任务列表</returns>
        List<WavePickTaskDetailQueryDTO> GetRelayTaskList(string cartonNo, string pickingPort, string taskId);

        /// <summary>
        /// 更换播种箱
        /// </summary>
        /// <param name="oldCartonNo">旧箱号</param>
        /// <param name="newCartonNo">新箱号</param>
        /// <param name="moveSku">执行SKU</param>
        void MoveOutContainer(string oldCartonNo, string newCartonNo, ShippingContainerMoveSkuDTO moveSku = null);

        /// <summary>
        /// 获取登记未完成的任务列表
        /// </summary>
        /// <param name="customerId">货主</param>
        /// <param name="area">区域</param>
        /// <returns>任务列表</returns>
        List<WavePickTaskQueryDTO> GetTaskByRegister(string customerId, string area);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取集合位复核信息
        /// </summary>
        /// <param name="containerCode">容器编码</param>
        /// <return>复核信息</return>
        ContainerPackReviewDTO GetContainerPackReview(string containerCode);
#endif
        /// <summary>
        /// 集货位一键复核
        /// </summary>
        /// <param name="containerId">容器编码</param>
        void ContainerPackOneKeyReview(string containerId);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Sku复核
        /// </summary>
        /// <param name="containerId">集货位容器编码</param>
        /// <param name="skuId">商品Id</param>
        /// <return>复核后实体Id</return>
        List<ContainerPackReviewDetailDTO> ContainerPackSkuReview(string containerId, string skuId);
#endif
        /// <summary>
        /// 记录取消单据信息存储
        /// </summary>
        /// <param name="id">id</param>
        /// <param name="type">Type收货/出库</param>
        /// <param name="udf9">取消信息11</param>
        /// <param name="udf10">取消信息12</param>
        void RecordCancelOrderInfo(string id, string type, string udf9, string udf10);

        /// <summary>
        /// 播种集货位创建播种箱
        /// </summary>
        /// <param name="ids">拣选箱Ids</param>
        /// <param name="sku">集货播种商品Sku</param>
        /// <param name="Backquant">集货播种数量</param>
        /// <param name="Userid">集货播种用户</param>
        /// <param name="Boxcode">集货播种容器</param>
        /// <param name="CustomerId">集货播种货主客户ID</param>
        /// <param name="Palno">集货播种波次ID</param>
        void CreateSowingshippingContainer(List<string> ids, string sku, string Backquant, string Userid, string Boxcode, string CustomerId, string Palno);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 装车交接单获取订单列表
        /// </summary>
        /// <param name="loadOrderId">交接单编码</param>
        /// <return>订单列表信息</return>
        object LoadOderShipped(string loadOrderId);
#endif
        /// <summary>
        /// 设置任务查询判断，每一条任务生成不同的拣选数据
        /// </summary>
        /// <param name="isTaskQuery">是否按任务查询</param>
        void SetIsTaskQuery(bool isTaskQuery);

        /// <summary>
        /// 设置任务查询条件，使查询更精确
        /// </summary>
        /// <param name="queryModel">查询条件</param>
        void SetQueryModel(QueryModel queryModel);
        /// <summary>
        /// 检查前拣选端是否全部拣选完成
        /// </summary>
        /// <param name="taskId">任务ID</param>
        /// <param name="pickingPort">端口ID</param>
        void CheckPreviousPortPicked(string taskId, string pickingPort);
        /// <summary>
        /// 称重容器数据修改
        /// </summary>
        /// <param name="automaticWeighingDTOs">称重自动化数据</param>
        List<SyncResult> ModifyWeighingContainer(List<AutomaticWeighingDTO> automaticWeighingDTOs);

        /// <summary>
        /// 告诉用户空托盘的上架库位
        /// </summary>
        string SuggestEmptyLpnPutawayLoc(string putawayRuleId);

        /// <summary>
        /// 根据客户信息获取集货位
        /// </summary>
        /// <param name="customerId">客户Id</param>
        /// <returns>集货位</returns>
        string SearchCustomerLocConverge(string customerId);


#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 批次补充信息页面取值
        /// </summary>
        /// <param name="customerId">客户Id</param>
        /// <param name="whOrderEndTime">截单时间</param>
        /// <returns>返回结果</returns>
        object GetTordenixInformation(string customerId, string whOrderEndTime);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 创建sku包装
        /// </summary>
        /// <param name="skuPackDto">sku包装数量</param>
        void CreateSkuPackData(GarbetroSkuPackData skuPackDto,bool isUpdateSkuVolumeWeight);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 一键复核
        /// </summary>
        /// <param name="shippingContainerIds">一键复核的id</param>
        void CheckShippingContainerOneKeyReview(List<string> shippingContainerIds);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 动态盘点批次校验
        /// </summary>
        /// <param name="invCountId">盘点任务</param>
        /// <param name="invCountDetailType">盘点任务Type</param>
        /// <param name="lot">批次信息</param>
        void CheckDynamicCountSameLots(string invCountId,string invCountDetailType, LotAttributeDTO lot);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 拥塞拣选详情一键复核（拣选端）
        /// 尽量清空拣选端出口下任务明细
        /// </summary>
        void ZeroPickAndPlusShortagePick();
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 校验任务间隔秒数
        /// NGCODE:CHECKTASKINTERVALSECONDS_ERROR:[WhInfo:WHID]中【用户:userid】上次拣货时间【PickDate】在配置的时间间隔【TaskIntervalSeconds】之外。请稍后再试!!
        /// </summary>
        void CheckTaskIntervalSeconds(List<string> pickTaskTypes);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        ///最短路径规则规划路线
        /// </summary>
        /// <param name="orders">出库单</param>
        List<ShippingOrderQueryDTO> UpdateDistributeUser(List<ShippingOrderQueryDTO> orders);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 获取商品接收记录存储信息
        /// </summary>
        /// <param name="ownerId">货主</param>
        /// <param name="skuId">商品信息</param>
        /// <param name="qty">数量</param>
        /// <param name="receiptIds">收货单</param>
        /// <returns>SamplingFlag 抽检标识</returns>
        /// <returns>BaleCase      捆扎标识</returns>
        /// <returns>StockingFlag  备货标识</returns>
        object GetSampingInfo(string ownerId, string skuId, decimal qty, List<string> receiptIds);
#endif

        /// <summary>
        /// 更新收货明细自定义栏位信息
        /// </summary>
        /// <param name="receiptIds">收货单</param>
        /// <param name="skuId">商品信息</param>
        /// <param name="udfSetting">抽检、捆扎、备货标识</param>
        void UpdateReceiptDetailUdf(List<string> receiptIds, string skuId,UDFSettingDTO udfSetting);
    }
}
