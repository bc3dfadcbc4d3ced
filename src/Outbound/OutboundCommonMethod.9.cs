/*
 * Recomputes a wave's summary fields from its orders and their detail lines, sets the
 * roll-container binding status of shipped waves, and frees a convergence location once none of
 * its waves is still open. ExecUpdateWaveOrder resolves all its repositories and the unit of work
 * from the passed context and commits only when asked. UpdateContarner and UpdateLocConverge work
 * through a repository the caller passes in and only stage updates, so committing them is left to
 * the caller. The three methods share no state and can be called in any order.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using Dapper;
using SCM.Contract.Log.DataModel;
using SCM.WMS7.Model.Models;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExceptionExtensions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Util;
using System;
using System.Collections.Generic;
using AutoMapper;
using SCM.WMS7.Contract.IService.Quant;
using System.Linq;
using SCM.RoleManage.DTO;
using System.Data;
using MySqlConnector;
using Microsoft.AspNetCore.Http;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod : BaseService
    {
        /// <summary>
        /// 刷新波次各相关数据
        /// </summary>
        /// <param name="shippingorderid">订单ID | 波次ID 二选一</param>
        /// <param name="waveid"></param>
        /// <param name="wh"></param>
        /// <param name="unity"></param>
        /// <param name="isCommit"></param>
        private void ExecUpdateWaveOrder(string shippingorderid, string waveid = "", WHConfigQueryDTO wh = null, IWmsWorkContext unity = null, bool isCommit = true)
        {
            // Every repository and the unit of work come from unity, so the caller must supply it
            // even though it defaults to null.
            var _repoWave = unity.Resolve<CrudRepository<wave>>();
            var _repoWaveDetail = unity.Resolve<CrudRepository<wave_detail>>();
            var _repoWaveStatus = unity.Resolve<CrudRepository<wave_status>>();
            var _repoShippingOrder = unity.Resolve<CrudRepository<shipping_order>>();
            var _repoShippingUDF = unity.Resolve<CrudRepository<shipping_udf>>();
            var _repoShippingOrderDetail = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var _repoShippingProcessList = unity.Resolve<CrudRepository<shipping_process_list>>();
            var _repoBase = unity.Resolve<CrudRepositoryBase>();
            var tran = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var userData = UserContext.GetLoginUser();
            // 波次ID
            wave waveModel = null;
            // A wave ID takes precedence over an order ID. If both are empty, or no wave is found,
            // the method changes nothing and commits nothing.
            if (!string.IsNullOrEmpty(waveid))
            {
                waveModel = _repoWave.GetByID(waveid);
            }
            else if (!string.IsNullOrEmpty(shippingorderid))
            {
                // 通过订单ID查询并取出第一条波次数据
                var waveDetail = _repoWaveDetail.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingorderid).FirstOrDefault();
                if (waveDetail != null)
                {
                    // An order listed in several waves resolves to whichever wave_detail row the
                    // query returns first, since FirstOrDefault is used without any ordering.
                    waveModel = _repoWave.GetByID(waveDetail.WAVE_ID);
                }
            }
            if (waveModel != null)
            {
                // 同一订单取出流程数据
                // 取出单据关联数据
                var waveOrderList = _repoWaveDetail.GetByQuery(q => q.WAVE_ID == waveModel.WAVE_ID).ToList();
                // Distinct is needed because one order can appear on several wave_detail rows, and
                // ORDER_COUNT below must count each order once.
                var orderidlist = waveOrderList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var shippingList = _repoShippingOrder.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID)).ToList();

                var udflist = _repoShippingUDF.GetByQuery(q => orderidlist.Contains(q.SHIPPING_ORDER_ID)).ToList();
                var processlist = _repoShippingProcessList.GetByQuery(q => orderidlist.Contains(q.ORDER_ID)).ToList();
                if (waveModel != null)
                {
                    // Detail lines of every order in the wave are read together and cut down to
                    // the columns the totals below use.
                    var itemlist = _repoShippingOrderDetail.GetQueryableByQuery(n => orderidlist.Contains(n.SHIPPING_ORDER_ID), false).Select(n => new
                    {
                        n.SKU_ID,
                        n.LPN_ID,
                        n.CASE_ID,
                        n.ORDER_QTY,
                        n.PICKED_QTY,
                        n.ALLOCATED_QTY,
                        n.SHIPPED_QTY,
                        n.REVIEWED_QTY,
                        n.STOCKUP_QTY
                    }).ToList();

                    if (waveModel != null)
                    {
                        // The wave status is derived from the process records of every order in
                        // the wave and stored as the enum's string name.
                        waveModel.WAVE_STATUS_SC = (GetWaveStatus(processlist)).ToString(); // 刷新后回写波次状态
                        waveModel.ORDER_COUNT = orderidlist.Count;
                        // The total order quantity comes from the order headers, while the
                        // allocated, picked, reviewed, shipped and stockup totals below are summed
                        // over the detail lines.
                        waveModel.TOTAL_ORDER_QTY = shippingList.Sum(s => s.TOTAL_ORDER_QTY);
                        // For example, detail lines with SKUs A, A and B give a SKU_COUNT of 2.
                        waveModel.SKU_COUNT = itemlist.Select(n => n.SKU_ID).Distinct().Count();
                        // Case and LPN totals count the distinct CASE_ID and LPN_ID values of the
                        // detail rows other than empty and N/A, as the wave's creation does.
                        waveModel.TOTAL_CASE_COUNT = itemlist.Where(n => !string.IsNullOrEmpty(n.CASE_ID) && n.CASE_ID != "N/A").Select(n => n.CASE_ID).Distinct().Count();
                        waveModel.TOTAL_LPN_COUNT = itemlist.Where(n => !string.IsNullOrEmpty(n.LPN_ID) && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().Count();
                        waveModel.TOTAL_ALLOCATED_QTY = itemlist.Sum(s => s.ALLOCATED_QTY);
                        waveModel.TOTAL_PICKED_QTY = itemlist.Sum(s => s.PICKED_QTY);
                        waveModel.TOTAL_REVIEWED_QTY = itemlist.Sum(s => s.REVIEWED_QTY);
                        waveModel.TOTAL_SHIPPED_QTY = itemlist.Sum(s => s.SHIPPED_QTY);
                        waveModel.TOTAL_STOCKUP_QTY = itemlist.Sum(s => s.STOCKUP_QTY);

                        _repoWave.Update(waveModel);
                    }
                }

                // With isCommit false the wave update stays pending in the unit of work, and the
                // caller has to commit it.
                if (isCommit)
                {
                    tran.Commit();
                }
            }
        }

        /// <summary>
        /// 滚筒外箱绑定状态
        /// </summary>
        /// <param name="waveModel">波次模型</param>
        /// <param name="_repo">仓储</param>
        public void UpdateContarner(wave waveModel, CrudRepositoryBase _repo)
        {
            // Only waves that have roll containers and are PartShipped or Shipped are handled. In
            // every other case nothing is updated.
            if (!string.IsNullOrEmpty(waveModel.ROLL_CONTAINER_CODE))
            {
                if (waveModel.WAVE_STATUS_SC == WaveStatus.PartShipped.ToString() || waveModel.WAVE_STATUS_SC == WaveStatus.Shipped.ToString())
                {
                    // ROLL_CONTAINER_CODE holds comma-separated container IDs, and empty entries
                    // are dropped. For example, "C1,,C2" gives C1 and C2.
                    List<string> rollcontainerids = waveModel.ROLL_CONTAINER_CODE.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                    List<container> rollcontainerlist = _repo.GetByQuery<container>(q => rollcontainerids.Contains(q.CONTAINER_ID));

                    // Orders are found here by shipping_order.WAVE_ID, but the count compared
                    // against below comes from the wave_detail rows.
                    List<shipping_order> orderlist = _repo.GetByQuery<shipping_order>(q => waveModel.WAVE_ID == q.WAVE_ID);
                    IEnumerable<string> idsList = orderlist.Select(n => n.SHIPPING_ORDER_ID);

                    List<shipping_udf> udflist = _repo.GetByQuery<shipping_udf>(q => idsList.Contains(q.SHIPPING_ORDER_ID));

                    List<wave_detail> wavedetaillist = _repo.GetByQuery<wave_detail>(q => q.WAVE_ID == waveModel.WAVE_ID).ToList();

                    // An order counts as bound when both SO_UDF20 and SO_UDF18 are set. SO_UDF18
                    // is compared with a container ID further down.
                    List<shipping_udf> notNullUDFlist = udflist.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && !string.IsNullOrEmpty(w.SO_UDF18)).ToList();

                    if (notNullUDFlist.Any())
                    {
                        // The status is 30 when the number of bound UDF rows equals the number of
                        // wave_detail rows, 20 when only some are bound, and 10 when none are. For
                        // example, 3 detail rows with 2 bound give 20.
                        if (notNullUDFlist.Count == wavedetaillist.Count)
                        {
                            waveModel.ROLL_CONTAINER_BINDING_STATUS = 30;
                        }
                        else
                        {
                            waveModel.ROLL_CONTAINER_BINDING_STATUS = 20;
                        }
                    }
                    else
                    {
                        waveModel.ROLL_CONTAINER_BINDING_STATUS = 10;
                    }

                    // The wave update is staged on every path through this branch, and no commit
                    // happens here.
                    _repo.Update(waveModel);

                    // 回写滚筒外箱装载状态
                    foreach (var item in rollcontainerlist)
                    {
                        // These are the orders whose UDF rows bind them to this container, with
                        // SO_UDF20 set and SO_UDF18 equal to the container ID.
                        List<string> rollorderids = udflist.Where(w => !string.IsNullOrEmpty(w.SO_UDF20) && item.CONTAINER_ID == w.SO_UDF18).Select(s => s.SHIPPING_ORDER_ID).ToList();
                        if (rollorderids.Any())
                        {
                            List<shipping_order> newOrderList = orderlist.Where(w => rollorderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
                            if (newOrderList.Any())
                            {
                                List<int> orderstatuslist = newOrderList.Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
                                // A container is reset from "20" to "10" only when every order
                                // bound to it is Shipped. A mix of statuses leaves the container
                                // unchanged.
                                if (orderstatuslist.Count == 1 && orderstatuslist.First() == OrderStatus.Shipped && item.CONTAINER_LOAD_STATUS_SC == "20")
                                {
                                    item.CONTAINER_LOAD_STATUS_SC = "10";
                                    _repo.Update(item);
                                }
                            }
                        }
                    }
                }
            }
        }

        public void UpdateLocConverge(string locConverge, CrudRepositoryBase _repo)
        {
            // An empty location code returns at once without a lookup or an error.
            if (string.IsNullOrEmpty(locConverge))
            {
                return;
            }
            var waves = _repo.GetByQuery<wave>(n => n.LOC_CONVERGE == locConverge);
            // The location is freed when no wave uses it, or when no wave on it is still open. An
            // open wave has shipped nothing and is neither Cancelled nor Closed. For example, a
            // single wave with zero shipped quantity in any other status keeps the location
            // occupied.
            if (waves == null || waves.Count == 0 || !waves.Any(n => (n.TOTAL_SHIPPED_QTY <= 0 && OrderOptionStep.Cancelled.ToString() != n.WAVE_STATUS_SC && OrderOptionStep.Closed.ToString() != n.WAVE_STATUS_SC)))
            {
                // The location is looked up only when it is about to be freed. A code with no
                // matching record raises a BusinessException, and none of this method's changes
                // are staged.
                var locConvergeData = _repo.GetByID<location_converge>(locConverge);
                if (locConvergeData == null)
                {
                    throw new BusinessException($"集货位：{locConverge} 在当前系统不存在");
                }
                // Only the status is set to Free here, and the change is staged through _repo for
                // the caller to commit.
                locConvergeData.LOC_CONVERGE_STATUS = LocConvergeStatus.Free;
                this.AutoFillModelData(locConvergeData);
                _repo.Update(locConvergeData);
            }
        }
    }

}
