/*
 * Picks a requested quantity from one location across a list of pick tasks, optionally rounded
 * down to whole packs of a given unit, by calling PickAndShip for each task in list order until
 * the quantity is used up. Shipping orders and order/SKU pairs whose picks succeed are collected,
 * then wave, order-line and pick detail rows for those orders are read back to build per-line
 * picked totals and per-SKU remaining quantities. When the orders belong to a wave, that wave's
 * still-allocated pick tasks decide the next location and the total left to pick. Errors inside
 * the main try block come back as a JSON WavePickResult with EXEC_RESULT "N" instead of being
 * thrown.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 软波拣货按箱并集货
        /// 2022年2月18日
        /// 不用显示拣货单发货单信息：接口返回值仅包括货位的信息：如果货位还有 还需要拣货；如果已经拣完，返回NEXT_LOC；没有，就返回null。
        /// </summary>
        /// <param name="pickId">拣货单号集</param>
        /// <param name="fromloc">拣货货位</param>
        /// <param name="qty">拣货数量</param>
        /// <param name="pickpackuom">拣货包装单位</param>
        /// <param name="wh">中心Code</param>
        /// <returns></returns>
        public string WavePickCaseByLoc(List<string> pickId, string fromloc, string qty,string pickpackuom, WHConfigQueryDTO wh)
        {
            // The unit of work and the repositories for the picking phase are all resolved from
            // this container.
            IWmsWorkContext globalContext = UnityTool.GetUnityContainer(ref wh);
            string result = string.Empty;
            UnitOfWork<scmwmsContext> unit = globalContext.Resolve<UnitOfWork<scmwmsContext>>();
            CrudRepository<v_shipping_pick_list> repo = globalContext.Resolve<CrudRepository<v_shipping_pick_list>>();
            CrudRepository<shipping_order> shresp = globalContext.Resolve<CrudRepository<shipping_order>>();
            // With automatic change detection off, EF does not scan tracked entities before
            // saving, so changes made through this context must be flagged explicitly.
            unit.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;//禁止检查上下文中是否存在修改操作

            if (!string.IsNullOrEmpty(fromloc))
            {
                // The location is converted to its stored form first, so the LOC filter in the
                // task query below matches database values.
                fromloc = CommonMethod.CoventLoc2DbValue(fromloc, globalContext);
            }

            List<string> slist = new List<string>();
            List<List<object>> skuList = new List<List<object>>();

            // This parse is outside the try block, so a non-numeric qty throws out of the method
            // instead of returning an "N" result.
            decimal _qty = decimal.Parse(qty);
            try
            {
                // Only tasks that belong to the given pick ids and sit at this one location take
                // part.
                List<v_shipping_pick_list> picks = repo.GetByQuery(s => pickId.Contains(s.PICK_ID) && s.LOC == fromloc).ToList();
                UserLisenceMethod.UserLisenceExec("PK", picks, wh);
                // Rejects over-picking: with allocations of 4 and 6 at this location, a request of
                // 11 fails here. An empty task list sums to 0, so any positive request fails.
                if (_qty > picks.Sum(s => s.ALLOCATED_QTY))
                {
                    result = JsonConvert.JsonSerializer(new WavePickResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000167") });
                    return result;
                }

                string _pickId;
                v_shipping_pick_list pick;
                List<v_shipping_pick_list> curpick;
                pack_detail cpks;
                string shippingOrderId, lpnid, caseid, skuid, tolpn, tocase, toloc;
                decimal alqty;
                // Tasks are consumed in the order of pickId, so earlier ids are filled first; the
                // loop stops once nothing remains to pick.
                for (int i = 0; i < pickId.Count; i++)
                {
                    if (_qty <= 0) { break; }
                    _pickId = pickId[i];
                    pick = new v_shipping_pick_list();
                    // Only the first row for this pick id at this location is used; any further
                    // rows for the same id are ignored.
                    curpick = picks.Where(w => w.PICK_ID == _pickId).ToList();
                    if (curpick != null && curpick.Count > 0)
                    {
                        pick = curpick[0];
                        cpks = null;
                        if (!string.IsNullOrEmpty(pickpackuom))
                        {
                            // When a pack unit is given and its pack detail has a positive
                            // PACK_QTY, each task's quantity below is rounded down to whole packs.
                            cpks = CacheMethod.GetPackDetailByUom(pick.PACK_ID, pickpackuom, globalContext);//转成指定UOM
                        }

                        shippingOrderId = pick.SHIPPING_ORDER_ID;
                        lpnid = pick.LPN_ID;
                        caseid = pick.CASE_ID;
                        skuid = pick.SKU_ID;
                        alqty = pick.ALLOCATED_QTY;
                        tolpn = pick.TO_LPN_ID;
                        tocase = pick.TO_CASE_ID;
                        toloc = pick.TO_LOC;

                        // This task's allocation can cover everything still requested.
                        if (alqty >= _qty)
                        {
                            if (cpks != null && cpks.PACK_QTY > 0)
                            {
                                // Rounds the remaining request down to whole packs: 25 wanted with
                                // PACK_QTY 12 gives alqty 24, and GetDecReduce takes that from the
                                // amount still wanted.
                                alqty = Math.Floor(_qty / cpks.PACK_QTY.Value) * cpks.PACK_QTY.Value;
                                // Less than one full pack remains, so this task is skipped and the
                                // outstanding amount carries on to later tasks.
                                if (alqty == 0) { continue; }
                                _qty = CommonMethod.GetDecReduce(_qty, alqty);
                            }
                            else
                            {
                                // Without a pack size the task takes exactly what is left, which
                                // ends the loop.
                                alqty = _qty;
                                _qty = 0;
                            }
                        }
                        else //当前分配量 小于 拣货需求，如果有件规转为件规量
                        {
                            if (cpks != null && cpks.PACK_QTY > 0)
                            {
                                // The task cannot cover the request, so its whole allocation is
                                // taken, floored to whole packs: an allocation of 30 with PACK_QTY
                                // 12 yields 24.
                                alqty = Math.Floor(alqty / cpks.PACK_QTY.Value) * cpks.PACK_QTY.Value;
                                if (alqty == 0) { continue; }
                            }
                            _qty = CommonMethod.GetDecReduce(_qty, alqty);
                        }

                        //拣货和发货
                        result = PickAndShip(true, shippingOrderId, fromloc, lpnid, caseid, skuid, null, alqty.ToString(), tolpn, tocase, toloc, wh, "", pick.PICK_ID);
                        // Only successful picks are recorded; the amount already deducted for a
                        // failed task is not restored, and its response stays in result.
                        if (JsonConvert.DeserializeObject<WebApiResult>(result).EXEC_RESULT == "Y")
                        {
                            // skuList holds unique pairs, index 0 the shipping order id and index
                            // 1 the SKU id, for the per-line totals below.
                            if (skuList.FirstOrDefault(f => f[0].ToString() == shippingOrderId && f[1].ToString() == skuid) == null)
                            {
                                skuList.Add(new List<object>() { shippingOrderId, skuid });
                            }
                            // slist holds each touched shipping order once and becomes the IN
                            // filter for the follow-up queries.
                            if (slist.FirstOrDefault(f => f == shippingOrderId) == null)
                            {
                                slist.Add(shippingOrderId);
                            }
                        }
                    }
                }
                // The container is resolved again, and the repositories for the reporting phase
                // come from it.
                globalContext = UnityTool.GetUnityContainer(ref wh);
                CrudRepository<shipping_order_detail> sorder = globalContext.Resolve<CrudRepository<shipping_order_detail>>();
                CrudRepository<wave_detail> wresp = globalContext.Resolve<CrudRepository<wave_detail>>();
                CrudRepository<shipping_pick_detail> pres = globalContext.Resolve<CrudRepository<shipping_pick_detail>>();

                UnitOfWork<scmwmsContext> uw = globalContext.Resolve<UnitOfWork<scmwmsContext>>();
                uw.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;//禁止检查上下文中是否存在修改操作

                SearchParameters searchPara = new SearchParameters();
                // A page size of 99999 lets one page return all matching rows.
                searchPara.PageInfo.PageSize = 99999;
                // The same search parameters are reused for wave, order-detail and pick-detail
                // tables, each filtered by SHIPPING_ORDER_ID.
                searchPara.QueryModel.Items.Add(new ConditionItem() { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.IN, Value = slist.ToArray() });
                List<wave_detail> waves = wresp.GetByPage(searchPara).ToList();
                List<shipping_order_detail> sords = sorder.GetByPage(searchPara).ToList();
                List<shipping_pick_detail> spicks = pres.GetByPage(searchPara).ToList();
                List<WaveOrderLineResult> infos = new List<WaveOrderLineResult>();

                foreach (List<object> item in skuList)
                {
                    // The order's first wave detail supplies the line number shown as Num.
                    wave_detail wd = waves.FirstOrDefault(s => s.SHIPPING_ORDER_ID == item[0].ToString());
                    // PICKED_QTY is summed over all pick detail rows for the order and SKU, so the
                    // total includes picks made before this call.
                    List<shipping_pick_detail> ca = spicks.Where(w => w.SHIPPING_ORDER_ID == item[0].ToString() && w.SKU_ID == item[1].ToString()).ToList();
                    if (ca.Count > 0)
                    {
                        infos.Add(new WaveOrderLineResult()
                        {
                            ShippingOrderID = item[0].ToString(),
                            Num = wd.LINE_ID.ToString(),
                            QTY = ca.Sum(s => s.PICKED_QTY).ToString(),
                        });
                    }
                }

                // SKU totals are summed across every touched order, not per order.
                List<string> skuIdList = sords.Select(s => s.SKU_ID).Distinct().ToList();
                List<WaveSkusResult> skuinfos = new List<WaveSkusResult>();
                foreach (string item in skuIdList)
                {
                    IEnumerable<shipping_order_detail> skudetails = sords.Where(w => w.SKU_ID == item);
                    decimal? oqty = skudetails.Sum(s => s.ORDER_QTY);
                    decimal? pickqty = skudetails.Sum(s => s.PICKED_QTY);
                    decimal? shipqty = skudetails.Sum(s => s.SHIPPED_QTY);
                    // SURPLUS_PICK_QTY is derived by GetDecReduce from the summed ordered, shipped
                    // and picked quantities; SKU_NAME comes from the first matching detail row.
                    skuinfos.Add(new WaveSkusResult()
                    {
                        SKU_ID = item,
                        SKU_NAME = skudetails.FirstOrDefault().SKU_NAME,
                        TOTAL_QTY = oqty.ToString(),
                        SURPLUS_PICK_QTY = CommonMethod.GetDecReduce(oqty, shipqty, pickqty).ToString(),
                    });
                }
                // When no wave detail is found, the method returns the last PickAndShip response,
                // or an empty string if none ran.
                if (waves.Count > 0)
                {
                    //标记波次中有，拣货未完成的订单
                    var tempwaveid = waves.FirstOrDefault().WAVE_ID;
                    // All details of the wave of the first matching wave row are loaded, widening
                    // the scope to every order in that wave.
                    List<wave_detail> allwavedetails = wresp.GetByQuery(q => q.WAVE_ID == tempwaveid).ToList();
                    var orderidlist = allwavedetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Orders with a positive TOTAL_ALLOCATED_QTY still have picking outstanding.
                    List<shipping_order> shiporders = shresp.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID) && q.TOTAL_ALLOCATED_QTY > 0).ToList();
                    if (shiporders.Count > 0)
                    {
                        var pickorderidlist = shiporders.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                        // Sorting by LOC makes NEXT_LOC the lowest-sorting location that still has
                        // allocated quantity.
                        List<v_shipping_pick_list> pickList = repo.GetByQuery(q => pickorderidlist.Contains(q.SHIPPING_ORDER_ID) && q.ALLOCATED_QTY > 0).OrderBy(o => o.LOC).ToList();
                        //筛选波次下未勾选的任务
                        if (CacheSysSetting.IsSettingSwitchOn(globalContext, "SYS-SLHK-10001"))
                        {
                            // With this setting on, tasks carrying any PICK_UDF1 value are left
                            // out of the next location and the remaining total.
                            pickList = pickList.Where(w => w.PICK_UDF1 == "" || w.PICK_UDF1 == null).ToList();
                        }
                        // Status "N" marks the wave as unfinished; NEXT_LOC is empty when the
                        // filter leaves no tasks.
                        result = JsonConvert.JsonSerializer(new WavePickResult()
                        {
                            EXEC_RESULT = "Y",
                            WaveId = "N",
                            Status = "N",
                            NEXT_LOC = pickList.Count > 0 ? pickList.FirstOrDefault().LOC : "",
                            TotalPickQty = pickList.Sum(s => s.ALLOCATED_QTY).ToString(),
                            waveOrderLine = infos.OrderBy(o => o.Num).ToList(),
                            waveSkuList = skuinfos
                        });
                    }
                    else
                    {
                        // No order in the wave has allocation left, so Status "Y" is returned
                        // without a next location.
                        result = JsonConvert.JsonSerializer(new WavePickResult() { EXEC_RESULT = "Y", WaveId = "N", Status = "Y", TotalPickQty = "", waveOrderLine = infos, waveSkuList = skuinfos });
                    }
                }
            }
            catch (Exception e)
            {
                // The exception message is appended to the localized error text.
                result = JsonConvert.JsonSerializer(new WavePickResult() { EXEC_RESULT = "N", ERROR_MSG = C.R("WebApiService_000168：") + e.Message.ToString() });
            }
            return result;
        }
    }
}
