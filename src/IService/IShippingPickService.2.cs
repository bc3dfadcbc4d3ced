/*
 * Declares the pick detail service, which also carries the members of IHasRelatedData and
 * IHasOwnerData. It covers searches over several pick views, lookups by pick id, and the pick life
 * cycle: cancel allocation, confirm, cancel pick, ship and cancel ship. Batch operations take pick
 * id lists or entity lists and return a SyncResult list. ConfirmAccordingWithOrder and
 * ShippingAccordingWithOrder return nothing.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 拣配明细服务
    /// </summary>
    public interface IShippingPickService: IHasRelatedData, IHasOwnerData
    {
        List<ShippingPickDetailQueryDTO> SearchDetails(SearchParameters searchParameters);

        /// <summary>
        /// Besides SearchParameters, takes an optional filter expression over v_shipping_pick_order
        /// that defaults to null.
        /// </summary>
        List<v_shipping_pick_order> SearchGroupSku(SearchParameters searchParameters, Expression<Func<v_shipping_pick_order, bool>> filter = null);

        /// <summary>
        /// Takes a GoSkipSetting and returns a VShippingPickOrderWithSkipDTO rather than a list.
        /// </summary>
        VShippingPickOrderWithSkipDTO GetGroupSku(SearchParameters searchParameters, GoSkipSetting skipSetting);

        List<v_shipping_pick_list> SearchVDetails(SearchParameters searchParameters);

        List<v_shipping_pick_list_by_menu> SearchDetailLists(SearchParameters searchParameters);

        /// <summary>
        /// 按条件获取拣配头
        /// </summary>
        List<string> GetShippingPickOrderIds(SearchParameters search);

        shipping_pick_detail Get(string pickId);
        /// <summary>
        /// List overload of Get, returning one entity list.
        /// </summary>
        List<shipping_pick_detail> Get(List<string> pickId);

        List<ShippingPickDetailWithLotQueryDTO> SearchDetailWithLot(SearchParameters searchParameters);

        /// <summary>
        /// 计算补货量数据
        /// </summary>
        /// <param name="sowingQty">播种墙总补货量</param>
        Dictionary<shipping_pick_detail, decimal> CalcSowingQty(string shippingOrderId, string skuId, List<string> toLpnIds, decimal sowingQty);

        List<ShippingPickDetailWithLotQueryDTO> SearchPickDetailWithLot(SearchParameters searchParameters);

        /// <summary>
        /// 取消分配，一般用于isautoallocate的时候直接分配拣配之后，拣配还没有提交才能用
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> CancelAllocate(List<string> pickIds);
        /// <summary>
        /// 确认拣配
        /// </summary>
        /// <param name="pickIds">出库拣配ID</param>
        List<SCM.WMS7.DTO.Other.SyncResult> ConfirmPick(List<string> pickIds);

        /// <summary>
        ///  业主自定义确认拣选
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> ConfirmADPick(List<string> picks);

        /// <summary>
        /// Same input as ConfirmPick but returns nothing.
        /// </summary>
        void ConfirmAccordingWithOrder(List<string> pickIds);
        /// <summary>
        /// 取消拣配
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> CancelPick(List<string> pickIds);
        /// <summary>
        /// 取消拣配
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> CancelPick(List<shipping_pick_detail> PickDetailList);
        /// <summary>
        /// 发货确认
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> Shipping(List<string> pickIds);
        /// <summary>
        /// Takes one order id rather than pick ids and returns nothing.
        /// </summary>
        void ShippingAccordingWithOrder(string orderId);

        /// <summary>
        /// 取消发货
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> CancelShipping(List<string> pickIds);

        /// <summary>
        /// 取消发货
        /// </summary>
        List<SCM.WMS7.DTO.Other.SyncResult> CancelShipping(List<shipping_detail_history> pickDetailList);



        /// <summary>
        /// 缓存库存ID
        /// </summary>
        void SetOrderInvIds(IProducerConsumerCollection<string> orderInvIds);

        /// <summary>
        /// Both this method and ShippOrderCancelPickByIds take an order id with a list of
        /// CancelPickDetailsDTO.
        /// </summary>
        void CancelPickByIds(string orderid, List<CancelPickDetailsDTO> datas);

        void ShippOrderCancelPickByIds(string orderid, List<CancelPickDetailsDTO> datas);


        /// <summary>
        /// Combines a raw QueryModel with a where string and returns order ids.
        /// </summary>
        List<string> GetShippingOrderIds(Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search, string where);


        /// <summary>
        /// Overload of CancelAllocate for one pick with a decimal quantity; it returns nothing,
        /// unlike the list form.
        /// </summary>
        void CancelAllocate(string pickId, decimal qty);

        /// <summary>
        /// 根据托盘号获取客户账号
        /// </summary>
        ShippingPickSowOrderInfo GetOrderSowInfoByToLpn(List<string> toLpnIds, string skuId);

        /// <summary>
        /// 根据指定库位查询拣配详情
        /// </summary>
        ShippingPickDetailEditSkipDTO SearchOrderPickDetailByLoc(string shippingOrderId, Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel search, GoSkipSetting skipSetting);
        /// <summary>
        /// Takes a wave id, an order id and an InvMoveEditDTO.
        /// </summary>
        void OrderPickComplete(string waveId, string shipOrderId, InvMoveEditDTO invMove);
    }
}
