using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出货通知服务接口
    /// </summary>
    public interface IShippingService
    {
        /// <summary>
        /// 根据用户输入的WHERE条件数据查询【SHIPPING_TRADE_PARTNER】出货通知订单列表
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ShippingTradePartnerQueryDto> GetShippingTradePartnerQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// VAS对接（DHL国际）-> 获取物流单号 ->push物流商 --> 物流商返回-> 保存物流信息
        /// </summary>
        /// <param name="shippingPackingDetailQueryDTO"></param>
        string UpdateShippingPackingDetailUDFByDHL(ShippingPackingDetailQueryDTO shippingPackingDetailQueryDTO); 
        /// <summary>
        /// 获取出库单列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingOrderQueryDTO> Search(SearchParameters searchParameters);

        /// <summary>
        /// 根据出库单号获取出库单数据
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        ShippingOrderEditDTO GetShippingOrderByIds(string orderId);

        /// <summary>
        /// 获取出库单视图列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<v_shipping_list> SearchVList(SearchParameters searchParameters);
        /// <summary>
        /// 获取出库单视图列表
        /// </summary>
        /// <param name="where"></param>
        /// <returns></returns>
        List<v_shipping_list> SearchVList(System.Linq.Expressions.Expression<System.Func<v_shipping_list, bool>> where);

        /// <summary>
        /// Loads the order entities for the given ids; unlike Search, this returns model rows
        /// rather than query DTOs.
        /// </summary>
        List<shipping_order> GetAll(List<string> shippingOrderIds);

        /// <summary>
        /// 获取出库单行列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingOrderDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        /// <summary>
        /// 查询出库反馈
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<ShippingProcessQueryDTO> SearchOrderProcess(SearchParameters searchParameters);

        /// <summary>
        /// 查询出库拣货明细
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<shipping_pick_detail> SearchPickDetails(SearchParameters searchParameters);

        /// <summary>
        /// 获取波次明细，仅用于查找出库单
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<WaveDetailQueryDTO> SearchWaveDetails(SearchParameters searchParameters);

        /// <summary>
        /// 关闭出库单行
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        List<SyncResult> CloseDetail(string shippingorderid, string lineids);

        /// <summary>
        /// 撤销关闭出库单行
        /// </summary>
        /// <param name="shippingorderid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        List<SyncResult> UndoCloseDetail(string shippingorderid, string lineids);

        /// <summary>
        /// 撤销出库申请
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void CancelToOpen(string shippingOrderId);

        /// <summary>
        /// 撤销出库单关闭
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void RevokerClosed(string shippingOrderId);

        /// <summary>
        /// 快速确认出库
        /// </summary>
        /// <param name="shippingOrderId"></param>
        void QuickShipped(string shippingOrderId);

        /// <summary>
        /// 波次出库单撤销关闭
        /// </summary>
        /// <param name="waveOrderIds"></param>
        List<SyncResult> WaveOrderRevokerClosed(List<string> waveOrderIds);

        /// <summary>
        /// 出货平台，出库单导入
        /// </summary>
        /// <param name="ImporData"></param>
        List<object> SaveImportShipping(List<ShippingOrderDetailImportDTO> ImporData);

        /// <summary>
        /// 出货平台，出库单导入
        /// </summary>
        /// <param name="ImporData"></param>
        List<object> SaveImportShipping(List<object> ImporData);

        /// <summary>
        /// 获取出库单关联的货主
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <returns></returns>
        List<string> GetCustomerIds(IEnumerable<string> shippingOrderIds);

        /// <summary>
        /// 出库单制造提报
        /// </summary>
        /// <param name="shippingOrder"></param>
        void SubmitManufactureRequirement(shipping_order shippingOrder);

        /// <summary>
        /// Overload that limits the manufacture submission to the ids passed as a string; the
        /// single-argument form takes no id filter.
        /// </summary>
        void SubmitManufactureRequirement(shipping_order shippingOrder,string ids);
        /// <summary>
        /// 分货提报
        /// </summary>
        void AllicationSubmitManufactureRequirement(shipping_order shippingOrder, string ids);

        /// <summary>
        /// 出库单修改产线仓/责任方
        /// </summary>
        /// <param name="dataList"></param>
        List<SyncResult> ModfiyShippingStockupResponsibleParty(List<ShippingStockupDetailQueryDTO2> dataList);

        /// <summary>
        /// 上传MES
        /// </summary>
        List<SyncResult> SendMes(List<string> sids);
        /// <summary>
        /// 撤销计费请求
        /// </summary>
        List<SyncResult> RevokerBillingInvoice(List<string> orderIds);

        /// <summary>
        /// Saves the equipment detail rows attached to a shipping order.
        /// </summary>
        void SaveShippingEquipmentDetail(ShippingEquipmentDetailEditDTO detailEditDTO);

        /// <summary>
        /// 拣货任务分配保存
        /// </summary>
        /// <param name="taskAssignmentDto"></param>
        /// <returns></returns>
        List<SyncResult> SavePickTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto);

        /// <summary>
        /// 取消拣货任务分配
        /// </summary>
        /// <param name="paramDto"></param>
        /// <returns></returns>
        List<SyncResult> CancelPickTaskAssignment(TaskAssignmentEditDTO paramDto);

        /// <summary>
        /// 备货任务分配保存
        /// </summary>
        /// <param name="taskAssignmentDto"></param>
        /// <returns></returns>
        List<SyncResult> SaveStockTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto);

        /// <summary>
        /// 取消备货任务分配
        /// </summary>
        /// <param name="paramDto"></param>
        /// <returns></returns>
        List<SyncResult> CancelStockTaskAssignment(TaskAssignmentEditDTO paramDto);

        /// <summary>
        /// 套件拆解
        /// </summary>
        /// <param name="id">出库单Id</param>
        /// <param name="lineIds">需要拆解的明细行Id</param>
        /// <returns></returns>
        List<SyncResult> DisassemblyBom(string id, List<decimal> lineIds);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 套件拆解(拆解成新出库单)
        /// </summary>
        /// <param name="id">出库单Id</param>
        /// <param name="lineIds">需要拆解的明细行Id</param>
        void DisassemblyBomToNewOrder(string id, List<decimal> lineIds);
#endif
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 一键出库(根据登录人默认仓库)
        /// </summary>
        /// <param name="shippingOrderIds">需要出库的出库单Id列表</param>
        /// <returns></returns>
        List<SyncResult> OneClickShipping(List<string> shippingOrderIds);
#endif

        /// <summary>
        /// Loads the order by id before the other calls that depend on an initialised order.
        /// </summary>
        void Init(string orderId);

        /// <summary>
        /// Initialises from an order entity already in hand, so the order need not be looked up
        /// again by id.
        /// </summary>
        void Init(shipping_order order);

        /// <summary>
        /// Sets the waybill number; the call names no order, so it relies on the order set by Init.
        /// </summary>
        void UpdateWaybillNo(string waybillNo);

        /// <summary>
        /// 出货序列号导入
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        List<object> ImportShippingSerial(List<object> data);

        /// <summary>
        /// Saves the user-defined fields of a shipping order.
        /// </summary>
        void UpdateShippingUdf(ShippingOrderUdfEditDTO udfDto);

        /// <summary>
        /// 回传Edi状态
        /// </summary>
        /// <param name="Id"></param>
        void UpdateShippingEdiFlg(List<string> Id);

        /// <summary>
        /// 出库确认
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        List<SyncResult> ShippingContainerShipped(List<string> ids, bool isUpdateLocation = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 指定出库单及Sku拣货至暂存区
        /// </summary>
        void OrderShipBySku(string shippingOrderId, string skuId, decimal? shipQty, DTO.Api.InvKey invOption);
#endif

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Ships the given wave onto the target LPN, using the passed warehouse configuration, and
        /// returns a single result instead of a list.
        /// </summary>
        SyncResult ShipByWaveAndLPN(string waveId, string toLpnId, RoleManage.DTO.WHConfigQueryDTO wh);
#endif

        /// <summary>
        /// 自定义api 一键出库
        /// </summary>
        SyncResult OneClickShipping(DTO.Customization.Telvimex.OneClickShippingDTO oneClickShippingDTO);
        /// <summary>
        /// 根据库位使用规则获取库位
        /// </summary>
        /// <param name="locUsages"></param>
        /// <param name="isNoTracking"></param>
        /// <returns></returns>
        List<LocationQueryDTO> GetLocations(List<string> locUsages, bool isNoTracking = false);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 根据容器类型获取容器
        /// </summary>
        /// <param name="lpnType"></param>
        /// <returns></returns>
        List<InvLpnQueryDTO> GetInvByLpnType(string lpnType);
#endif


        /// <summary>
        /// 空托复盘
        /// </summary>
        /// <param name="list"></param>
        /// <param name="lpnType"></param>
        /// <param name="outboundNum"></param>
        /// <returns></returns>
        string EmptyTrayOutbound(List<ShippingOrderDetailEditDTO> list, string lpnType, string outboundNum);


        /// <summary>
        /// 空托板扫描出库申请
        /// </summary>
        /// <param name="toLoc"></param>
        /// <returns></returns>
        string EmptyPalletOutApplication(string toLoc,string taskType,string ownerId);

        /// <summary>
        /// 获取SearchParameters出库单id
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchOrderIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search);
        /// <summary>
        /// 获取SearchParameters拣货单关联的出库单id
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchPickOrderIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search);

        /// <summary>
        /// Returns the ids of the shipping orders in the given wave.
        /// </summary>
        List<string> GetOrderIdsByWave(string waveId);

        /// <summary>
        /// True if picking has already taken place on the listed orders.
        /// </summary>
        bool IsOrderHasPicked(List<string> orderIds);

        /// <summary>
        /// 获取SearchParameters出库单明细
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<shipping_order_detail> SearchDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search);


        /// <summary>
        /// 创建出库在途单
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="noCheckSysSet"></param>
        void CreateShippingIntransit(List<string> orderIds, bool noCheckSysSet = false, bool isAutopSubmit = true);


        /// <summary>
        /// 获取出库单ids
        /// </summary>
        /// <param name="search"></param>
        List<string> GetShippingOrderIds(SearchParameters search);

    }
}
