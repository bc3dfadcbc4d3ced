/*
 * Picks a requested quantity from one location across a set of pick lines and returns the
 * remaining picking state as JSON. The order ids behind the matching lines are locked first. The
 * pick lines are then reloaded, and the quantity is spread over them order by order and recorded
 * in _processPickDic, which ExecPick consumes. The reply is then built from repositories in a
 * child container. It lists the lines just processed, one version per order, and, for the wave of
 * the first matching wave line, the next location and total still allocated.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log.Utils;
using Quantum.FrameWorkCore.SystemMessage;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Request.Seedings;
using SCM.WMS7.DTO.Request.Shipping;
using SCM.WMS7.DTO.Request.Shipping.Pick;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.DTO.Shipping;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Real;
using SCM.WMS7.Service.ReportModel;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 定制波次
    /// </summary>
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// qty must parse as a decimal. The result is an empty string when none of the picked
        /// orders has a wave_detail row.
        /// </summary>
        public string WavePickCaseByLocNew(List<string> pickIds, string fromloc, string qty, string pickpackuom)
        {
            string result = string.Empty;
            //2021-6-16 第一次拣货，先转换储位编码
            if (!string.IsNullOrEmpty(fromloc))
            {
                // The location is converted before it is compared with LOC, both in the id query
                // below and in the picklist query. An empty fromloc is compared exactly as given.
                fromloc = CommonMethod.CoventLoc2DbValue(fromloc, _unity);
            }

            #region 查询波次的集合
            //波次集合
            List<string> waveIdlist = _repo.GetQueryableByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && n.LOC == fromloc && n.ALLOCATED_QTY > 0).Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            #endregion

            // The ids collected above are shipping order ids, even though the list is named for
            // waves. Each one is initialised and locked on this proxy under "Pick" for the current
            // warehouse before any pick line is reloaded. Everything below runs inside this using
            // block.
            using (FunctionStatusProxyService.QuantumLockManagerProxy qa = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", null))
            {
                qa.SetWhId(_whModel.WH_GID);

                #region 遍历波次加锁
                foreach (string item in waveIdlist)
                {
                    qa.Init(item, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    qa.Lock();
                }
                #endregion

                #region 为选择狗找到的波次创建临时波次
                // SetWave gets the same pick ids and runs before the pick lines are read again.
                SetWave(pickIds);
                #endregion

                //2021-11-30 条件增加ALLOCATED_QTY大于0锁定需要处理的15
                List<shipping_pick_detail> picklist = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID) && n.LOC == fromloc && n.ALLOCATED_QTY > 0, true);
                // The lines are read again after locking, with the same filter. If no line with
                // allocated quantity remains at this location, the call stops with a business
                // error.
                if (!picklist.Any())
                {
                    throw new BusinessException(C.R("没有需要处理的数据"));
                }

                // decimal.Parse throws for a non-numeric qty, before anything is picked.
                var processQty = decimal.Parse(qty);

                List<string> orderIds = (from item in picklist select item.SHIPPING_ORDER_ID).Distinct().ToList();
                var orderList = _repo.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, orderIds);
                //V7 相关订单行也加锁
                var orderlines = _repo.GetByQuery<shipping_order_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true);
                var allPickQty = processQty;
                // Example: lines allocated 6 and 8 give a limit of 14, so qty 15 is rejected here,
                // while qty 10 passes.
                if (allPickQty > picklist.Sum(n => n.ALLOCATED_QTY))
                {
                    throw new BusinessException(C.R("WebApiService_000167"));
                }


                #region 按照下单时间先后处理的问题
                // Rebuilt on every call, because ExecPick reads this field. Add throws on a
                // repeated key, so each pick line must appear only once across the groups.
                _processPickDic = new Dictionary<shipping_pick_detail, decimal>();

                // Orders are visited in the sequence GetByIDs returns them. Within an order, lines
                // are grouped by SKU and pack unit, and each line takes the smaller of the
                // remaining quantity and its ALLOCATED_QTY. Example: qty 10 over lines allocated 6
                // and 8 records 6, then 4, leaving 0, so every later line and order is skipped.
                foreach (var order in orderList)
                {
                    if (processQty <= 0) break;
                    var detailList = picklist
                        .Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID)
                        .ToList()
                        .GroupBy(n => new { n.SKU_ID, n.PACK_UOM });
                    foreach (var item in detailList)
                    {
                        foreach (var pick in item)
                        {
                            if (processQty <= 0) break;

                            var tmpProQty = processQty >= pick.ALLOCATED_QTY ? pick.ALLOCATED_QTY : processQty;
                            // The recorded amount is what ExecPick will pick from that line. A
                            // null result is stored as 0.
                            _processPickDic.Add(pick, tmpProQty ?? 0);
                            processQty = CommonMethod.GetDecReduce(processQty, tmpProQty);
                        }
                    }
                }
                #endregion


                // ExecPick works from _processPickDic, so it must run after the distribution loop
                // has filled it.
                ExecPick();

                #region 一些q返回信息
                // The reply is read through repositories resolved from a child container of the
                // warehouse context, not through _repo.
                using var childWmsWorkContextScope = UnityTool.GetCreateChildContainer(ref _whModel);

                var crudRepository = childWmsWorkContextScope.Resolve<CrudRepository<shipping_order_detail>>();
                var crudRepositoryw = childWmsWorkContextScope.Resolve<CrudRepository<wave_detail>>();
                var crudRepositorypick = childWmsWorkContextScope.Resolve<CrudRepository<shipping_pick_detail>>();
                var crudRepositoryd = childWmsWorkContextScope.Resolve<CrudRepository<shipping_order>>();
                var TransCrud = childWmsWorkContextScope.Resolve<UnitOfWork<scmwmsContext>>();
                TransCrud.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

                SearchParameters waveOrderReq = new SearchParameters();
                // Requests one page of up to 99999 rows whose SHIPPING_ORDER_ID is among the
                // picked orders. The same parameters serve the wave_detail, order line and pick
                // line queries.
                waveOrderReq.PageInfo.PageSize = 99999;
                waveOrderReq.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.In, Value = orderIds.ToArray() });

                //wave_detail
                var waveOrderLineList = crudRepositoryw.GetByPage(waveOrderReq).ToList();
                //shipping_order_detail
                var orderSkuLineList = crudRepository.GetByPage(waveOrderReq).ToList();
                var pickList = crudRepositorypick.GetByPage(waveOrderReq).ToList();

                // Groups the lines recorded in _processPickDic by order id and version. Each group
                // lists every line's pick detail id, pack unit, SKU and SKU version. A line whose
                // recorded amount is 0 is still listed.
                var waveOrderLine = _processPickDic.Keys.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.SHIPPING_ORDER_VER })
                    .Select(n => new WaveOrderLineResult()
                    {
                        orderid = n.Key.SHIPPING_ORDER_ID,
                        orderver = n.Key.SHIPPING_ORDER_VER,
                        waveSkus = _processPickDic.Where(t =>
                        t.Key.SHIPPING_ORDER_ID == n.Key.SHIPPING_ORDER_ID
                        && t.Key.SHIPPING_ORDER_VER == n.Key.SHIPPING_ORDER_VER)
                        .Select(x => new WaveSkusResult
                        {
                            pickDetailId = x.Key.PICK_DETAIL_ID,
                            pickPackUom = x.Key.PACK_UOM,
                            skuId = x.Key.SKU_ID,
                            skuVer = x.Key.SKU_VER
                        }).ToList()
                    }).ToList();

                // Builds one entry per order found among the order lines, carrying the version of
                // that order's first line.
                var waveSkuList = orderSkuLineList.GroupBy(n => n.SHIPPING_ORDER_ID)
                    .Select(n => new WaveSkusResult
                    {
                        orderid = n.Key,
                        orderver = n.FirstOrDefault().SHIPPING_ORDER_VER
                    }).ToList();

                // With no wave_detail row for these orders, result keeps its empty string.
                if (waveOrderLineList.Count > 0)
                {
                    // Only the wave of the first returned wave line is examined. Every order in
                    // that wave, not just the picked ones, counts toward the remaining work.
                    var tempwaveid = waveOrderLineList.FirstOrDefault().WAVE_ID;

                    var waveOrderLineh = crudRepositoryw.GetByQuery(q => q.WAVE_ID == tempwaveid, true).ToList();

                    var orderidlist = waveOrderLineh.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

                    //检查订单明细表是否分配完成
                    var orderList2 = crudRepositoryd.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID) && q.TOTAL_ALLOCATED_QTY > 0, true).ToList();

                    // Orders of that wave whose TOTAL_ALLOCATED_QTY is above zero still have
                    // picking left.
                    if (orderList2.Count > 0)
                    {
                        //拣货明细表，只有有一条表明没有拣货完成
                        var pickorderlist = orderList2.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                        // The remaining pick lines are sorted by LOC, so the first one gives the
                        // next location to visit.
                        var pickList2 = crudRepositorypick.GetByQuery(
                            q => pickorderlist.Contains(q.SHIPPING_ORDER_ID) &&
                            q.ALLOCATED_QTY > 0, true)
                            .OrderBy(n => n.LOC).ToList();

                        // Every line in pickList2 has ALLOCATED_QTY above zero, so Status is "Y"
                        // only when the list is empty. In that case NEXT_LOC is blank and the
                        // total is 0.
                        var wavePickResult = new WavePickResult
                        {
                            EXEC_RESULT = "Y",
                            WaveId = "N",
                            Status = pickList2.Sum(n => n.ALLOCATED_QTY) == 0 ? "Y" : "N",
                            NEXT_LOC = pickList2.Count > 0 ? pickList2.FirstOrDefault().LOC : "",
                            TotalPickQty = pickList2.Sum(n => n.ALLOCATED_QTY).ToString(),
                            waveOrderLine = waveOrderLine.OrderBy(n => n.orderid).ToList(),
                            waveSkuList = waveSkuList
                        };

                        result = JsonConvert.JsonSerializer(wavePickResult, false);
                    }
                    else
                    {

                        // No order in the wave is still allocated, so picking is reported
                        // complete. The total is empty, no next location is set, and waveOrderLine
                        // keeps its grouping order instead of being sorted by order id.
                        result = JsonConvert.JsonSerializer(new WavePickResult
                        {
                            EXEC_RESULT = "Y",
                            WaveId = "N",
                            Status = "Y",
                            TotalPickQty = "",
                            waveOrderLine = waveOrderLine,
                            waveSkuList = waveSkuList
                        }, false);
                    }
                }
                #endregion
            }
            return result;
        }
    }
}
