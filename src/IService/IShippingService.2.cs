/*
 * Declares the shipping-order service contract. It covers queries over orders, order details, pick
 * details, wave details and the v_shipping_list view, plus state changes on orders and lines,
 * imports, task assignment, BOM disassembly and shipment actions. Most batch operations take id
 * lists and return a List<SyncResult>, while most single-order actions take one order id and
 * return void. Several members are overloaded so callers can pass either an id or an already
 * loaded entity, or either SearchParameters or a LINQ predicate.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService.CrossDomain;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.Telvimex;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.Service;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Log;
using SCM.WMS7.Service.RulesManage;
using SCM.WMS7.Service.SkuManage;
using SCM.WMS7.Service.Stock;
using SCM.WMS7.Service.WMSCross;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SCM.Cloud.IService;

namespace SCM.WMS7.Service.IService
{

    /// <summary>
    /// Callers reach the shipping logic only through these members, so any signature change here
    /// must be matched in every class that implements the interface.
    /// </summary>
    public interface IShippingService
    {
        /// <summary>
        /// 查询运单跟踪
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<ShippingTradePartnerQueryDto> GetShippingTradePartnerQueryByParam(SearchParameters seachParameters);

        /// <summary>
        /// 更新装箱明细自定义字段
        /// </summary>
        /// <param name="shippingPackingDetailQueryDTO"></param>
        /// <returns></returns>
        string UpdateShippingPackingDetailUDFByDHL(ShippingPackingDetailQueryDTO shippingPackingDetailQueryDTO);

        /// <summary>
        /// Search, SearchVList and SearchDetail all take the same SearchParameters type but return
        /// different row shapes: the query DTO, the v_shipping_list view entity and the detail DTO.
        /// </summary>
        List<ShippingOrderQueryDTO> Search(SearchParameters searchParameters);

        /// <summary>
        /// Takes one order id string and returns the edit DTO for that order.
        /// </summary>
        ShippingOrderEditDTO GetShippingOrderByIds(string orderId);
        List<v_shipping_list> SearchVList(SearchParameters searchParameters);
        /// <summary>
        /// Because the predicate is an Expression&lt;Func&lt;...&gt;&gt; rather than a plain
        /// delegate, a query provider can translate it instead of running it in memory.
        /// </summary>
        List<v_shipping_list> SearchVList(Expression<Func<v_shipping_list, bool>> where);
        /// <summary>
        /// Returns model entities (shipping_order), not DTOs, for the given ids.
        /// </summary>
        List<shipping_order> GetAll(List<string> shippingOrderIds);
        List<ShippingOrderDetailQueryDTO> SearchDetail(SearchParameters searchParameters);

        List<ShippingProcessQueryDTO> SearchOrderProcess(SearchParameters searchParameters);
        List<shipping_pick_detail> SearchPickDetails(SearchParameters searchParameters);
        List<WaveDetailQueryDTO> SearchWaveDetails(SearchParameters searchParameters);

        /// <summary>
        /// The line ids arrive as a single string rather than a list, and UndoCloseDetail below
        /// takes the same pair of arguments.
        /// </summary>
        List<SyncResult> CloseDetail(string shippingorderid, string lineids);

        List<SyncResult> UndoCloseDetail(string shippingorderid, string lineids);

        /// <summary>
        /// These single-order actions return void, so any failure must surface through an exception
        /// or other state, not through a return value.
        /// </summary>
        void CancelToOpen(string shippingOrderId);

        void RevokerClosed(string shippingOrderId);

        void QuickShipped(string shippingOrderId);

        /// <summary>
        /// Works on wave ids instead of order ids and reports its results as a SyncResult list.
        /// </summary>
        List<SyncResult> WaveOrderRevokerClosed(List<string> waveOrderIds);

        /// <summary>
        /// This overload takes typed import rows, and the next one takes untyped objects; both
        /// return List&lt;object&gt;.
        /// </summary>
        List<object> SaveImportShipping(List<ShippingOrderDetailImportDTO> ImporData);

        List<object> SaveImportShipping(List<object> ImporData);

        List<string> GetCustomerIds(IEnumerable<string> shippingOrderIds);

        void SubmitManufactureRequirement(shipping_order shippingOrder);

        /// <summary>
        /// The same operation as the overload above, with an extra ids string.
        /// </summary>
        void SubmitManufactureRequirement(shipping_order shippingOrder, string ids);
        void AllicationSubmitManufactureRequirement(shipping_order shippingOrder, string ids);

        List<SyncResult> ModfiyShippingStockupResponsibleParty(List<ShippingStockupDetailQueryDTO2> dataList);

        List<SyncResult> SendMes(List<string> sids);

        List<SyncResult> RevokerBillingInvoice(List<string> orderIds);

        void SaveShippingEquipmentDetail(ShippingEquipmentDetailEditDTO detailEditDTO);

        List<SyncResult> SavePickTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto);

        List<SyncResult> CancelPickTaskAssignment(TaskAssignmentEditDTO paramDto);

        List<SyncResult> SaveStockTaskAssignment(TaskAssignmentEditDTO taskAssignmentDto);

        List<SyncResult> CancelStockTaskAssignment(TaskAssignmentEditDTO paramDto);

        /// <summary>
        /// Line ids are decimals here. This variant returns SyncResult entries, while
        /// DisassemblyBomToNewOrder below takes the same arguments and returns nothing.
        /// </summary>
        List<SyncResult> DisassemblyBom(string id, List<decimal> lineIds);

        void DisassemblyBomToNewOrder(string id, List<decimal> lineIds);

        /// <summary>
        /// Overloaded by the customer-region OneClickShipping further down, which takes a DTO and
        /// returns a single SyncResult instead of a list.
        /// </summary>
        List<SyncResult> OneClickShipping(List<string> shippingOrderIds);

        /// <summary>
        /// Init accepts either an order id or an already loaded shipping_order.
        /// </summary>
        void Init(string orderId);

        void Init(shipping_order order);

        void UpdateWaybillNo(string waybillNo);

        List<object> ImportShippingSerial(List<object> data);

        void UpdateShippingUdf(ShippingOrderUdfEditDTO udfDto);

        void UpdateShippingEdiFlg(List<string> Id);

        /// <summary>
        /// Omitting isUpdateLocation passes false.
        /// </summary>
        List<SyncResult> ShippingContainerShipped(List<string> ids, bool isUpdateLocation = false);

        /// <summary>
        /// 按单发
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId">不指定则整单出库</param>
        /// <param name="shipQty">不指定则为订单总数量</param>
        /// <param name="invOption"></param>
        void OrderShipBySku(string shippingOrderId, string skuId, decimal? shipQty, InvKey invOption);

        /// <summary>
        /// 波次一键到箱发货
        /// </summary>
        /// <param name="waveId">波次Id</param>
        /// <param name="toLpnId">目标箱</param>
        /// <param name="wh">仓库信息</param>
        /// <returns></returns>
        SyncResult ShipByWaveAndLPN(string waveId, string toLpnId, WHConfigQueryDTO wh);

        #region 客户定制
        SyncResult OneClickShipping(OneClickShippingDTO oneClickShippingDTO);
        #endregion

        /// <summary>
        /// Omitting isNoTracking passes false.
        /// </summary>
        List<LocationQueryDTO> GetLocations(List<string> locUsages, bool isNoTracking = false);

        List<InvLpnQueryDTO> GetInvByLpnType(string lpnType);

        /// <summary>
        /// 空托出库
        /// </summary>
        /// <param name="outboundNum">出库数量</param>
        /// <returns></returns>
        string EmptyTrayOutbound(List<ShippingOrderDetailEditDTO> list, string lpnType, string outboundNum);

        /// <summary>
        /// 空托盘出库申请
        /// </summary>
        /// <param name="toLoc"></param>
        /// <param name="taskType"></param>
        /// <param name="ownerId"></param>
        /// <returns></returns>
        string EmptyPalletOutApplication(string toLoc, string taskType, string ownerId);

        /// <summary>
        /// 默认是非常情况才需要获取所有的订单
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchOrderIds(QueryModel search);

        /// <summary>
        /// 与WaveOrderService.SearchPickOrderIds方法一样
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> SearchPickOrderIds(QueryModel search);

        /// <summary>
        /// 根据波次获取
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        List<string> GetOrderIdsByWave(string waveId);

        /// <summary>
        /// Returns one bool for the whole list of order ids, not one value per order.
        /// </summary>
        bool IsOrderHasPicked(List<string> orderIds);

        List<shipping_order_detail> SearchDetails(QueryModel search);

        /// <summary>
        /// A call that passes only the order ids gets noCheckSysSet = false and isAutopSubmit =
        /// true.
        /// </summary>
        void CreateShippingIntransit(List<string> orderIds, bool noCheckSysSet = false, bool isAutopSubmit = true);

        /// <summary>
        /// 根据出库单查询列表
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<string> GetShippingOrderIds(SearchParameters search);
    }
}
