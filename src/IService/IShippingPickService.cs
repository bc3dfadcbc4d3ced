using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Handlers;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Outbound;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using System;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 出库下架作业。
    /// 
    /// 下架商品数目，包括需要下架的数量，
    /// 已下架的数量（所有状态的下架作业已下架的数量总和减去已确认下架的数量）
    /// 已下架已经确认的数量（已完成下架作业已下架的数量）
    /// </summary>
    public interface IShippingPickService : IHasRelatedData, IHasOwnerData
    {
        #region 查询
        /// <summary>
        /// Query methods: pick details, pick orders grouped by SKU, and the views used by the list
        /// screens.
        /// </summary>
        List<ShippingPickDetailQueryDTO> SearchDetails(SearchParameters searchParameters);
        /// <summary>
        /// filter is optional and narrows the grouped rows further.
        /// </summary>
        List<v_shipping_pick_order> SearchGroupSku(SearchParameters searchParameters, Expression<Func<v_shipping_pick_order, bool>> filter = null);
        #region 法向计算拣货跳转库位

        /// <summary>
        /// Grouped SKU rows together with the location to jump to next.
        /// </summary>
        VShippingPickOrderWithSkipDTO GetGroupSku(SearchParameters searchParameters, GoSkipSetting skipSetting);
        #endregion
        /// <summary>
        /// Rows from the v_shipping_list view.
        /// </summary>
        List<v_shipping_pick_list> SearchVDetails(SearchParameters searchParameters);
        /// <summary>
        /// Rows from the pick list view used by the menu screens.
        /// </summary>
        List<v_shipping_pick_list_by_menu> SearchDetailLists(SearchParameters searchParameters);
        /// <summary>
        /// Shipping order ids matched by the search.
        /// </summary>
        List<string> GetShippingPickOrderIds(SearchParameters search);
        #endregion

        #region 业务
        /// <summary>
        /// 获取下架信息
        /// </summary>
        /// <param name="pickId">下架ID</param>
        /// <returns>下架作业</returns>
        shipping_pick_detail Get(string pickId);
        /// <summary>
        /// 获取下架信息
        /// </summary>
        /// <param name="pickId">下架ID</param>
        /// <returns>下架作业</returns>
        List<shipping_pick_detail> Get(List<string> pickId);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Pick details together with their lot data.
        /// </summary>
        List<ShippingPickDetailWithLotQueryDTO> SearchDetailWithLot(SearchParameters searchParameters);
#endif

        /// <summary>
        /// Works out how much of sowingQty each pick record takes for the order and SKU, limited to
        /// the given target LPNs.
        /// </summary>
        Dictionary<shipping_pick_detail, decimal> CalcSowingQty(string shippingOrderId, string skuId, List<string> toLpnIds, decimal sowingQty);

#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Pick details with lot data.
        /// </summary>
        List<ShippingPickDetailWithLotQueryDTO> SearchPickDetailWithLot(SearchParameters searchParameters);
#endif
        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="pickIds">拣货作业ID集合</param>
        List<SyncResult> CancelAllocate(List<string> pickIds);
        /// <summary>
        /// 拣货确认
        /// </summary>
        /// <param name="pickIds">拣货作业ID集合</param>
        List<SyncResult> ConfirmPick(List<string> pickIds);
        /// <summary>
        ///  AD拣货
        /// </summary>
        /// <param name="picks"></param>
        /// <returns></returns>
        List<SyncResult> ConfirmADPick(List<string> picks);
        /// <summary>
        /// 拣货确认及出库
        /// </summary>
        /// <remarks>
        /// 复核，拣货确认后生成拣货箱，取消拣货，出库。
        /// </remarks>
        /// <param name="pickIds">拣货作业ID集合</param>
        void ConfirmAccordingWithOrder(List<string> pickIds);
        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="pickIds">拣货作业ID集合</param>
        List<SyncResult> CancelPick(List<string> pickIds);
        /// <summary>
        /// Overload that takes pick entities already loaded rather than ids.
        /// </summary>
        List<SyncResult> CancelPick(List<shipping_pick_detail> PickDetailList);
        /// <summary>
        /// 集货，生成出库和上架数据
        /// </summary>
        /// <param name="pickIds">拣货作业ID集合</param>
        List<SyncResult> Shipping(List<string> pickIds);
        /// <summary>
        /// 出库确认
        /// </summary>
        /// <remarks>拣货确认及拣货箱复核后，点击该出库确认按钮，调用该方法</remarks>
        /// <param name="orderId">出库订单的ID</param>
        void ShippingAccordingWithOrder(string orderId);
        /// <summary>
        /// 取消出库
        /// </summary>
        /// <param name="pickIds">拣货作业ID集合</param>
        List<SyncResult> CancelShipping(List<string> pickIds);
        /// <summary>
        /// Cancels shipping from history rows rather than pick ids.
        /// </summary>
        List<SyncResult> CancelShipping(List<shipping_detail_history> pickDetailList);
        /// <summary>
        /// Shared collection that collects order inventory ids across threads.
        /// </summary>
        void SetOrderInvIds(IProducerConsumerCollection<string> orderInvIds);
        /// <summary>
        /// 集跨单快速分配取消分配
        /// </summary>
        /// <param name="orderid">订单号</param>
        /// <param name="datas">.</param>
        void  CancelPickByIds(string orderid, List<CancelPickDetailsDTO> datas);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// Cancels picks by id for the given shipping order.
        /// </summary>
        void ShippOrderCancelPickByIds(string orderid, List<CancelPickDetailsDTO> datas);
#endif
        /// <summary>
        /// 多库位定制化使用
        /// </summary>
        /// <param name="search"></param>
        /// <param name="where"></param>
        /// <returns></returns>
        List<string> GetShippingOrderIds(QueryModel search,string where);
#if CANNOT_COMPILE // nobody implements or calls it
        /// <summary>
        /// 集跨单快速分配取消分配
        /// </summary>
        /// <param name="pickId">当前出库单的拣货Id</param>
        /// <param name="qty">取消的数量</param>
        /// <returns></returns>
        void CancelAllocate(string pickId, decimal qty);
#endif

        /// <summary>
        /// 集跨单快速分配根据拣货箱获取订单绑定分拣口的SKU相关信息
        /// </summary>
        /// <param name="toLpnIds">拣货箱ID+分拣口：作为过滤拣货箱下的拣货详情条件</param>
        /// <param name="skuId">SKU Id：作为过滤拣货箱下出库单（已绑定分拣口）SKU条件</param>
        /// <returns></returns>
        ShippingPickSowOrderInfo GetOrderSowInfoByToLpn(List<string> toLpnIds, string skuId);
        /// <summary>
        /// Pick details for one order, found by location, with the next location to jump to.
        /// </summary>
        ShippingPickDetailEditSkipDTO SearchOrderPickDetailByLoc(string shippingOrderId, QueryModel search, GoSkipSetting skipSetting);

#if CANNOT_COMPILE // nobody calls it; its only implementation cannot compile (see ShippingPickService.3.cs)
        /// <summary>
        /// Completes picking of the shipping order in the wave and moves stock as described by
        /// invMove.
        /// </summary>
        void OrderPickComplete(string waveId,string shipOrderId,InvMoveEditDTO invMove);
#endif
        #endregion
    }
}
