/*
 * Splits partially allocated shipping orders into an original that keeps the reduced lines and a
 * new order that carries the moved lines. SplitPartAllocateOrder resolves its repositories from a
 * work context and loads the orders and their process rows. It then handles each order in its own
 * read-committed transaction: it reconciles the wave flag with CheckWaveDetail, derives the next
 * suffixed order number, reduces and re-totals the original, saves the new order through
 * SaveShippingOrder and, for waved orders, appends a row built by CreateWaveDetail.
 * GenerateNewOrder builds a similar new-order DTO from the shippingRelatedData field instead of a
 * repository read.
 */
using FluentFTP.Helpers;
using Quantum.Framework;
using Quantum.FrameWorkCore.AutoMapperEx;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Dto.ConvertDto;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.ExpressionEx;
using Quantum.FrameWorkCore.Expressions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Page;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SyncData;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.BusinessCommon.Inbound;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Query;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Panda.DynamicWebApi;
using SCM.WMS7.Service.BusinessCommon;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using System.Data;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.APIResult;
using SCM.WMS7.Service.Common;
using Result = SCM.WMS7.DTO.Result;
using Microsoft.AspNetCore.Http;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IService.IOutboundInfoService
    {

        #region 部分分配拆单

        /// <summary>
        /// Takes a comma-separated id list and returns an empty string when every order was handled
        /// or skipped, or else the message of the first exception. Each order has its own
        /// transaction, so orders committed before a failure stay committed, and the orders after
        /// it are not processed.
        /// </summary>
        public string SplitPartAllocateOrder(string orderIDs)
        {
            IWmsWorkContext unity = UnityTool.GetUnityContainer();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _crudShipping = unity.Resolve<CrudRepository<shipping_order>>();
            var _baseDataService = unity.Resolve<BaseDataServiceEx>();
            var _shippingOrderDerailCrud = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _shippingDetailLotCrud = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var _shippingDetailUdfCrud = unity.Resolve<CrudRepository<shipping_detail_udf>>();
            var _shippingProcessCrud = unity.Resolve<CrudRepository<shipping_process>>();
            var _shippingProcessListCrud = unity.Resolve<CrudRepository<shipping_process_list>>();

            // Empty entries are dropped and spaces trimmed, so "A, B,," yields A and B.
            List<string> idList = orderIDs.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
            // This throw comes before the loop's try, so it reaches the caller instead of becoming
            // the returned message; it fires only when none of the ids match.
            List<shipping_order> lstShippingOrders = _crudShipping.GetByQuery(d => idList.Contains(d.SHIPPING_ORDER_ID));
            if (lstShippingOrders == null || !(lstShippingOrders.Any()))
            {
                throw new Exception("IDS为:" + orderIDs + "的订单信息不存在,请检查");
            }



            // Process rows are loaded once for all ids and later matched to each order by
            // ORDER_ID.
            List<shipping_process> lstProcess = _shippingProcessCrud.GetByQuery(d => idList.Contains(d.ORDER_ID));
            List<shipping_process_list> lstProcessList = _shippingProcessListCrud.GetByQuery(d => idList.Contains(d.ORDER_ID));


            LogEx.LogInfo(("部分分配拆单:订单" + orderIDs + "开始拆分").R());
            foreach (var order in lstShippingOrders)
            {
                // The transaction is disposed at the end of each iteration, so an order left by
                // continue is never committed.
                using var re = unitOfWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                try
                {
                    // Orders not in PartAllocated status are skipped rather than failing the
                    // batch.
                    if (order.ORDER_STATUS_SC != OrderStatus.PartAllocated)
                    {
                        continue;
                    }
                    // An order flagged as not waved but still holding a wave id is reconciled
                    // against wave_detail before its data are copied.
                    if (order.IS_WAVE == "N" && !string.IsNullOrWhiteSpace(order.WAVE_ID))
                    {
                        CheckWaveDetail(order);
                    }
                    var newOrder = _baseDataService.GetEditModel<shipping_order, ShippingOrderEditDTO>(order.SHIPPING_ORDER_ID);
                    //判断是否拆过单
                    string noIndex = "-01";
                    var ordernum = newOrder.SHIPPING_ORDER_ID;
                    // The base number is the text before the first '-', so SO100-02 gives SO100.
                    if (newOrder.SHIPPING_ORDER_ID.Contains("-"))
                    {
                        ordernum = newOrder.SHIPPING_ORDER_ID.Split('-')[0];
                    }
                    // Matching takes the base number itself and every id starting with the base
                    // number and '-', so every earlier split of this order (base-01, base-02, …)
                    // is found. The descending sort then puts the highest suffix first.
                    var calcNewOrder = _crudShipping.GetByQuery(x => x.SHIPPING_ORDER_ID == ordernum || x.SHIPPING_ORDER_ID.StartsWith(ordernum + "-"));
                    var newfind = calcNewOrder?.OrderByDescending(d => d.SHIPPING_ORDER_ID)?.FirstOrDefault();
                    // Example: highest match SO100-03 has suffix 3, so noIndex becomes -04;
                    // SO100-09 gives -10, because the zero pad applies only below 9. If only the
                    // base number exists, noIndex stays -01. A non-numeric suffix makes
                    // Convert.ToInt32 throw, and the catch returns that message.
                    if (newfind != null && newfind.SHIPPING_ORDER_ID.Contains("-"))
                    {
                        var checkCount = newfind.SHIPPING_ORDER_ID.Split('-')[1];
                        ordernum = newfind.SHIPPING_ORDER_ID.Split('-')[0];
                        noIndex = $"-{Convert.ToInt32(checkCount) + 1}";
                        if (Convert.ToInt32(checkCount) < 9)
                        {
                            noIndex = $"-0{Convert.ToInt32(checkCount) + 1}";
                        }
                    }
                    // The original's detail rows are mapped into the DTO's list before the status
                    // filter below picks which of them move.
                    WmsAutoMapper.Mapper.Map(order.shipping_order_detail, newOrder.ShippingOrderDetailList);
                    newOrder.SHIPPING_ORDER_ID = ordernum + noIndex;
                    newOrder.ORDER_STATUS_SC = OrderStatus.New.ToString();
                    LogEx.LogInfo(("部分分配拆单:生成新订单号" + newOrder.SHIPPING_ORDER_ID).R());
                    //更新旧单-删明细
                    var orderDetails = order.shipping_order_detail.ToList();
                    // Only DTO lines in PartAllocated or New status go to the new order, and the
                    // list is replaced so the save sees just these lines.
                    var addOrderDetail = newOrder.ShippingOrderDetailList.FindAll(d => d.ORDER_STATUS_SC == OrderStatus.PartAllocated.ToString() || d.ORDER_STATUS_SC == OrderStatus.New.ToString());
                    newOrder.ShippingOrderDetailList = addOrderDetail;
                    var shipping_order_details = new List<shipping_order_detail>();
                    addOrderDetail.ForEach(d =>
                    {
                        //更新旧单
                        foreach (var item in orderDetails)
                        {
                            if (d.LINE_ID == item.LINE_ID)
                            {
                                // Each moved line's quantities are subtracted from the original
                                // line with the same LINE_ID.
                                item.ORDER_QTY = item.ORDER_QTY - d.ORDER_QTY;
                                item.ALLOCATED_QTY = item.ALLOCATED_QTY - d.ALLOCATED_QTY;
                                item.NORMAL_ALLOC_QTY = item.NORMAL_ALLOC_QTY - d.NORMAL_ALLOC_QTY;
                                item.ORIGINAL_ORDER_QTY = item.ORIGINAL_ORDER_QTY - d.ORIGINAL_ORDER_QTY;
                                item.CONSIGN_QTY = item.CONSIGN_QTY - d.CONSIGN_QTY;
                                // Arithmetic binds before == and ?:, so a zero difference stores 1
                                // instead of 0: 5 minus 5 gives 1, while 8 minus 5 gives 3.
                                item.ORIGINAL_QTY = item.ORIGINAL_QTY - d.ORIGINAL_QTY == 0 ? 1 : item.ORIGINAL_QTY - d.ORIGINAL_QTY;
                                shipping_order_details.Add(item);
                            }
                        }
                    });


                    // The moved lines keep their reduced quantities and the lines that did not
                    // move stay as they are; both stay on the original order below.
                    shipping_order_details.AddRange(orderDetails.Where(d => !shipping_order_details.Contains(d)));



                    //更新作业流程
                    var order_process = lstProcess.Find(d => d.ORDER_ID == order.SHIPPING_ORDER_ID);
                    // The operation flow string has the one token swapped for the other; if no
                    // process row matched, this line throws and the catch returns that message.
                    order_process.ORDER_OPERATION_FLOW = order_process.ORDER_OPERATION_FLOW.Replace("EEC900", "47961A");
                    _shippingProcessCrud.Update(order_process);

                    var order_processList = lstProcessList.Find(d => d.ORDER_ID == order.SHIPPING_ORDER_ID);
                    order_processList.PROCESS_STATUS = 30;
                    order_processList.EXECUTE_E_DATE = DateTime.Now;
                    _shippingProcessListCrud.Update(order_processList);


                    // The original is set to Allocated, while the new order was set to New above.
                    order.ORDER_STATUS_SC = OrderStatus.Allocated;
                    order.SKU_COUNT = shipping_order_details.Select(d => d.SKU_ID).Distinct().Count();
                    // From here the original's details are the reduced lines plus the lines that
                    // did not move. The SKU count and totals below are computed over this list.
                    order.shipping_order_detail = shipping_order_details;

                    order.TOTAL_ORIGINAL_QTY = shipping_order_details.Sum(d => d.ORIGINAL_QTY);
                    order.TOTAL_ALLOCATED_QTY = shipping_order_details.Sum(d => d.ALLOCATED_QTY);
                    order.TOTAL_ORDER_QTY = shipping_order_details.Sum(d => d.ORDER_QTY);
                    order.TOTAL_PICKED_QTY = shipping_order_details.Sum(d => d.PICKED_QTY);
                    // Volume and net weight are summed as quantity times unit value, for example 2
                    // × 0.5 plus 3 × 1 gives 4; .Value throws when a line has no volume or weight.
                    order.TOTAL_VOLUME = shipping_order_details.Sum(d => d.ORDER_QTY * d.VOLUME.Value);
                    order.TOTAL_NET_WGT = shipping_order_details.Sum(d => d.ORDER_QTY * d.NET_WGT.Value);
                    _crudShipping.Update(order);
                    LogEx.LogInfo(("部分分配拆单:旧订单" + order.SHIPPING_ORDER_ID + "更新完成").R());

                    List<object> param = new List<object>();
                    // The new order's totals are zeroed rather than kept from the original's edit
                    // model.
                    newOrder.TOTAL_ORIGINAL_QTY = 0;
                    newOrder.TOTAL_ORDER_QTY = 0;
                    newOrder.TOTAL_PICKED_QTY = 0;
                    newOrder.TOTAL_ALLOCATED_QTY = 0;
                    newOrder.TOTAL_REVIEWED_QTY = 0;
                    newOrder.TOTAL_SHIPPED_QTY = 0;
                    newOrder.TOTAL_STOCKUP_QTY = 0;

                    // Partner, transport and user-defined fields are copied from the original's
                    // related rows onto the flat DTO.
                    WmsAutoMapper.Mapper.Map(order.shipping_trade_partner, newOrder);
                    WmsAutoMapper.Mapper.Map(order.shipping_transport, newOrder);
                    WmsAutoMapper.Mapper.Map(order.shipping_udf, newOrder);
                    newOrder.CREATED_DATE = DateTime.Now;
                    newOrder.UPDATED_DATE = DateTime.Now;
                    // The id is set again after the three maps, so any id they copy onto the DTO
                    // is replaced by the new suffixed number.
                    newOrder.SHIPPING_ORDER_ID = ordernum + noIndex;
                    param.Add(newOrder);

                    LogEx.LogInfo(string.Format("部分分配拆单:新订单{0}开始新增-明细共{1}条", newOrder.SHIPPING_ORDER_ID, addOrderDetail.Count).R());
                    var result = SaveShippingOrder("", param, unity, null, false, false);
                    LogEx.LogInfo(("部分分配拆单:新订单" + newOrder.SHIPPING_ORDER_ID + "新增结束结果【" + result.JsonSerializer() + "】").R());
                    // Each entry the save returns is treated as an error whose message is the last
                    // element of its inner list; an empty result means success, and any entry
                    // throws, which rolls back this order.
                    var excepMsg = result.Select(s => (s as List<object>).Last().ToString()).ToList();
                    if (excepMsg.Any())
                    {
                        throw new Exception(string.Join(",", excepMsg));
                    }
                    // For a waved new order the wave_detail row is added to the context so the
                    // commit below saves it together with the other changes.
                    if (newOrder.IS_WAVE == "Y")
                    {
                        unitOfWork.DataContext.wave_detail.Add(CreateWaveDetail(newOrder));
                    }
                    // The unit of work is committed before the transaction, so its writes land
                    // inside the transaction opened for this order.
                    unitOfWork.Commit(true);
                    re.Commit();
                    // The wave status is refreshed only after the commit, so it runs against the
                    // saved new order.
                    if (newOrder.IS_WAVE == "Y")
                    {
                        _unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus(null, newOrder.WAVE_ID, CommonMethod.GetWh(_unity), null, true);
                    }
                }
                catch (Exception ex)
                {
                    // Rollback undoes only this order's changes, and returning here ends the loop.
                    re.Rollback();
                    return ex.Message;
                }
            }
            return "";
        }

        /// <summary>
        /// Sets IS_WAVE to Y when a wave_detail row still links this order to its wave, and
        /// otherwise clears IS_WAVE, the wave action id and the wave id. The entity is changed in
        /// place and saved later with the order update.
        /// </summary>
        private void CheckWaveDetail(shipping_order order)
        {
            if (_repo.GetQueryableByQuery<wave_detail>(q => q.WAVE_ID == order.WAVE_ID && q.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).Any())
            {
                order.IS_WAVE = "Y";
            }
            else
            {
                order.IS_WAVE = "N";
                order.WAVE_ACTION_ID = null;
                order.WAVE_ID = null;
            }
        }

        /// <summary>
        /// Builds the wave row for a new order using the next line number in its wave: if the
        /// wave's highest LINE_ID is 4, the new row gets 5.
        /// </summary>
        private wave_detail CreateWaveDetail(ShippingOrderEditDTO order)
        {
            int lineId = 1;
            var count = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == order.WAVE_ID);
            var result = new wave_detail
            {
                WAVE_ID = order.WAVE_ID
                ,
                SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID
                ,
                LINE_ID = count.Max(m => m.LINE_ID) + lineId
            };
            return result;
        }

        private void CheckStatus(shipping_order order)
        {
            // Throws a BusinessException for any order not in PartAllocated status, the status
            // that SplitPartAllocateOrder skips on instead of throwing.
            if (order.ORDER_STATUS_SC != OrderStatus.PartAllocated)
            {
                throw new BusinessException("订单非部分分配状态,请检查!".R());
            }
        }

        /// <summary>
        /// 基于原订单生成新订单
        /// </summary>
        /// <param name="orderId">订单Id</param>
        ShippingOrderEditDTO GenerateNewOrder(string orderId)
        {
            // The original order and its partner, transport and udf rows come from the
            // shippingRelatedData field. The new id comes from CalcNewOrderId, and WAVE_ID is
            // cleared so the copy belongs to no wave.
            var originOrder = shippingRelatedData.GetOrder();
            var newOrder = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(originOrder);
            newOrder.ORDER_STATUS_SC = OrderStatus.New.ToString();
            newOrder.TOTAL_ORIGINAL_QTY = 0;
            newOrder.TOTAL_ORDER_QTY = 0;
            newOrder.TOTAL_PICKED_QTY = 0;
            newOrder.TOTAL_ALLOCATED_QTY = 0;
            newOrder.TOTAL_REVIEWED_QTY = 0;
            newOrder.TOTAL_SHIPPED_QTY = 0;
            newOrder.TOTAL_STOCKUP_QTY = 0;
            WmsAutoMapper.Mapper.Map(shippingRelatedData.GetParter(), newOrder);
            WmsAutoMapper.Mapper.Map(shippingRelatedData.GetTransport(), newOrder);
            WmsAutoMapper.Mapper.Map(shippingRelatedData.GetUdf(), newOrder);
            newOrder.CREATED_DATE = DateTime.Now;
            newOrder.UPDATED_DATE = DateTime.Now;
            newOrder.SHIPPING_ORDER_ID = CalcNewOrderId(newOrder.SHIPPING_ORDER_ID);
            newOrder.WAVE_ID = string.Empty;
            return newOrder;
        }
        #endregion

    }
}
