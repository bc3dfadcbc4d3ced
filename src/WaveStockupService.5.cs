/*
 * Recalculates how much of each shipping order line has been stocked up and rolls the totals up to
 * wave level. UpdateShippOrderStatus sums stockup detail quantities into each order line, sets the
 * line's stockup status, commits, and then hands the orders to the shared order-status update.
 * UpdateWaveStatusById compares the orders' stockup totals with the wave's ordered quantity to set
 * full or partial wave status, and stamps the wave's Picked status record with execution times and
 * user. The wave update is only staged, as that path has no commit of its own.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Consts;
using Quantum.FrameWorkCore.CoolQueue;
using Quantum.FrameWorkCore.CoolQueue.Models;
using Quantum.FrameWorkCore.DataDBAccess;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionExpand;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Common.EF;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace SCM.WMS7.Service
{
    public partial class WaveStockupService : BaseService, IWaveStockupService
    {



        public void UpdateShippOrderStatus(string Waveid, List<string> orderids, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            //因为定义了SC_STATUS的不同流程，因此在此处将状态改回来
            var ShipingStockupDetail = _repo.GetByQuery<shipping_stockup_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true);
            var ShipingOutBound = _repo.GetByQuery<shipping_order_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true);

            if (ShipingOutBound != null && ShipingOutBound.Count > 0)
            {
                foreach (var stockup in ShipingOutBound)
                {
                    // Every detail row matching both order and line counts, so details of 3 and 2
                    // give 5. With ORDER_QTY 5 that gives Stockup, and 4 gives PartStockup. A line
                    // with no details sums to 0 and is marked PartStockup unless its ORDER_QTY is
                    // 0 or less.
                    var stockuptotal = ShipingStockupDetail.Where(s => (s.SHIPPING_ORDER_ID == stockup.SHIPPING_ORDER_ID) && (s.ORDER_LINE_ID == stockup.LINE_ID)).Sum(q => q.STOCKUP_QTY);
                    stockup.STOCKUP_QTY = stockuptotal;
                    stockup.STOCKUP_STATUS_SC = (stockup.STOCKUP_QTY >= stockup.ORDER_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup);
                    _repo.Update<shipping_order_detail>(stockup);
                }

                // The commit runs only when order lines were found. The status update below runs
                // even when none were, and with an empty list it gets an empty id string.
                _unitofWork.Commit(true);
            }

            //备货后自动过订单
            {
                // Each order id is reported as a successful result, with the ids also passed as
                // one comma-joined string.
                _function.UpdateOrderStatus(string.Join(",", orderids), OrderOptionStep.Stockup, false, orderids.Select(s => new SyncResult { DATA_ID = s, IS_OK = "Y" }).ToList(), wh);
            }
        }

        public void UpdateWaveStatusById(wave wave, List<string> ordeIds)
        {
            // A null wave is ignored, so nothing is staged or stamped.
            if (wave == null)
            {
                return;
            }
            var loginUser = UserContext.GetLoginUser();
            UpdateWaveStatusById(wave.WAVE_ID, loginUser, ordeIds, wave);
        }


        private void UpdateWaveStatusById(string Waveid, DTO_LOGIN_USER_INFO loginUser, List<string> orderids, wave _wave)
        {
            //因为定义了SC_STATUS的不同流程，因此在此处将状态改回来
            //分拣任务完成
            var Waves = _repo.GetByQuery<wave_status>(s => s.WAVE_ID == Waveid && s.STATUS == WaveStatus.Picked, true).FirstOrDefault();
            // The total comes from each order's TOTAL_STOCKUP_QTY, not from the detail lines.
            // Orders of 6 and 4 give 10, which against a wave quantity of 10 means Stockup, while
            // a wave quantity of 12 means PartStockup.
            var ordertotalqty = _repo.GetByQuery<shipping_order>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true).Sum(q => q.TOTAL_STOCKUP_QTY);
            if (ordertotalqty >= _wave.TOTAL_ORDER_QTY)
            {
                _wave.WAVE_STATUS_SC = WaveStatus.Stockup.ToString();
                _wave.TOTAL_STOCKUP_QTY = ordertotalqty;

                if (Waves != null)
                {
                    // An unset begin date means this is the first stamp, so begin and end are both
                    // set to now.
                    if (string.IsNullOrEmpty(Waves.EXECUTE_B_DATE.ToString()) || Waves.EXECUTE_B_DATE == null || Waves.EXECUTE_B_DATE == default(DateTime))
                    {
                        Waves.EXECUTE_B_DATE = DateTime.Now;
                        Waves.EXECUTE_E_DATE = DateTime.Now;
                        Waves.EXECUTE_BY = loginUser.UserID;
                        Waves.UPDATED_DATE = DateTime.Now;
                        Waves.UPDATED_BY = loginUser.UserID;
                        _repo.Update<wave_status>(Waves);
                    }
                    else
                    {
                        // Once a begin date exists, only the end time and the user move forward.
                        Waves.EXECUTE_E_DATE = DateTime.Now;
                        Waves.EXECUTE_BY = loginUser.UserID;
                        Waves.UPDATED_DATE = DateTime.Now;
                        Waves.UPDATED_BY = loginUser.UserID;
                        _repo.Update<wave_status>(Waves);
                    }
                }
            }
            else
            {
                // A total of zero leaves the wave status and stockup quantity as they were.
                if (ordertotalqty > 0)
                {
                    _wave.WAVE_STATUS_SC = WaveStatus.PartStockup.ToString();
                    _wave.TOTAL_STOCKUP_QTY = ordertotalqty;
                    if (Waves != null)
                    {
                        // The partial path sets the begin date only if it is unset and never
                        // touches the end date.
                        if (string.IsNullOrEmpty(Waves.EXECUTE_B_DATE.ToString()) || Waves.EXECUTE_B_DATE == null || Waves.EXECUTE_B_DATE == default(DateTime))
                        {
                            Waves.EXECUTE_B_DATE = DateTime.Now;
                            Waves.EXECUTE_BY = loginUser.UserID;
                            Waves.UPDATED_DATE = DateTime.Now;
                            Waves.UPDATED_BY = loginUser.UserID;
                            _repo.Update<wave_status>(Waves);
                        }
                    }
                }
            }

            // The wave is staged for update on every path, so the caller must commit it.
            _repo.Update<wave>(_wave);
        }

    }
}
