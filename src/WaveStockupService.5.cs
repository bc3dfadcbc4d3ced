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
        /// <summary>
        /// Returns the single candidate whose QTY is closest to argsum without going below it, or
        /// an empty list when no candidate can cover argsum alone. For example, with argsum 5 and
        /// quantities 4, 9 and 6, the 4 is dropped and 6 is returned.
        /// </summary>
        private static List<T> MatchingSortStockUp<T>(List<MatchingEntity<T>> args, decimal argsum)
        {
            // Only candidates that can cover the whole requested sum on their own are kept, so
            // stock is never split across candidates here.
            args = args.Where(w => w.QTY >= argsum).ToList();

            List<MatchingEntity<T>> dictSort = new List<MatchingEntity<T>>();
            if (args != null && args.Count() > 0)
            {
                dictSort.Add(args[0]);
                foreach (var item in args)
                {
                    // The seed candidate is skipped by GUID so it is not compared against itself.
                    if (dictSort[0].GUID != item.GUID)
                    {
                        // Because the comparison is >=, a later candidate with the same distance
                        // replaces the earlier one, so the last of several equally close
                        // candidates wins.
                        if (item.QTY >= argsum && Math.Abs(dictSort[0].QTY - argsum) >= Math.Abs(item.QTY - argsum))
                        {
                            dictSort.Clear();
                            dictSort.Add(item);
                        }
                    }
                }
            }

            if (dictSort.Count() == 0)
            {
                return new List<T>();
            }
            return dictSort.Select(s => s.DATA).ToList();

        }

        /// <summary>
        /// Spreads one inventory group's quantity over the order lines, one stock-up line per order
        /// line, and returns what is left of _invkeyQty. For example, with 10 available and order
        /// lines needing 4 and 8, it creates lines of 4 and 6 and returns 0.
        /// </summary>
        private decimal CreatStockDetail(wave_template wavetemp,
            System.Reflection.PropertyInfo[] shippingStockuppros,
            List<shipping_stockup_detail> StockupLineId,
            List<shipping_stockup_detail> shippingStockupLists,
            WaveOrderStockupDetail item,
            IEnumerable<System.Reflection.PropertyInfo> vinvproItems,
            KeyValuePair<string, Dictionary<vinventory, decimal>> stockupdic,
            decimal _invkeyQty,
            List<v_shipping_detail_list> ddoDetail)
        {
            foreach (var orderitem in ddoDetail)
            {

                // Stop as soon as the inventory group is used up.
                if (_invkeyQty <= 0)
                {
                    break;
                }

                //2020-8-20 修复周期波次，备货不生成库存问题
                if (item.DISTRIBUTE_QTY == null || item.DISTRIBUTE_QTY <= 0)
                {
                    break;
                }

                // The group's representative row carries both the remaining quantity and the
                // attribute values that are copied onto each new line.
                vinventory vinvitem = stockupdic.Value.FirstOrDefault().Key;
                decimal stockupinedQty = 0;
                // Still needed = ordered minus allocated, picked, shipped and already stocked-up
                // quantities.
                decimal stockuptoGetQty = CommonMethod.GetDecReduce(
                    orderitem.ORDER_QTY, //订单数量
                    orderitem.ALLOCATED_QTY, //分配数量
                    orderitem.PICKED_QTY,  //拣货数量
                    orderitem.SHIPPED_QTY, //发运数量
                    orderitem.STOCKUP_QTY); //备货数量
                if (!(stockuptoGetQty <= 0))
                {
                    // The amount needed is capped by what the wave line may still distribute.
                    if (item.DISTRIBUTE_QTY < stockuptoGetQty)
                    {
                        stockuptoGetQty = CommonMethod.GetDecValue(item.DISTRIBUTE_QTY);
                    }


                    decimal stockupLineId = GetStockuoLineId(StockupLineId, orderitem);
                    var ShippingStockUoDetail = SetShippingStockUoDetail(orderitem);

                    if ((_invkeyQty - stockupinedQty) >= stockuptoGetQty)
                    {
                        ShippingStockUoDetail.STOCKUP_QTY = stockuptoGetQty;
                        stockupdic.Value[vinvitem] = stockupdic.Value[vinvitem] - stockuptoGetQty;
                        _invkeyQty = _invkeyQty - stockuptoGetQty;

                    }
                    else
                    {
                        // Not enough stock remains, so the rest of the group is used and the group
                        // is marked empty.
                        ShippingStockUoDetail.STOCKUP_QTY = _invkeyQty - stockupinedQty;
                        stockupdic.Value[vinvitem] = 0;
                        _invkeyQty = 0; //2020-8-18 修复一个循环一次可能只使用一笔库存的问题
                    }

                    if (ShippingStockUoDetail.STOCKUP_QTY > 0)
                    {
                        ShippingStockUoDetail.PICKED_QTY = 0;
                        // Line ids continue from the highest existing line for the order. Adding
                        // the new line to StockupLineId lets later calls number past it.
                        ShippingStockUoDetail.LINE_ID = stockupLineId + 1;
                        foreach (var fielditem in vinvproItems)
                        {
                            PropertyInfo itemFind = shippingStockuppros.FirstOrDefault(f => f.Name == fielditem.Name);
                            if (itemFind != null)
                            {
                                // Tracked attributes are copied by matching property name from the
                                // inventory row onto the stock-up line.
                                itemFind.SetValue(ShippingStockUoDetail, fielditem.GetValue(vinvitem, null));
                            }
                        }
                        AutoFillModelData(ShippingStockUoDetail);

                        //20-08-17 备货明细有库存编码栏位缺失，原因wave_template缺少该栏位。
                        ShippingStockUoDetail.CARTON_ID = wavetemp.CARTON_ID;

                        ShippingStockUoDetail.RELEASE_STATUS = "10"; // Release

                        shippingStockupLists.Add(ShippingStockUoDetail);
                        StockupLineId.Add(ShippingStockUoDetail);

                        stockupLineId++;
                        // The wave line's distributable quantity and the order line's stocked-up
                        // quantity move by the same amount, so both stay consistent for the next
                        // order line.
                        stockuptoGetQty = CommonMethod.GetDecReduce(stockuptoGetQty, ShippingStockUoDetail.STOCKUP_QTY);
                        item.DISTRIBUTE_QTY = CommonMethod.GetDecReduce(item.DISTRIBUTE_QTY, ShippingStockUoDetail.STOCKUP_QTY);
                        orderitem.STOCKUP_QTY = CommonMethod.GetDecPlus(orderitem.STOCKUP_QTY, ShippingStockUoDetail.STOCKUP_QTY);
                        if (!(stockuptoGetQty <= 0) && _invkeyQty <= 0)
                        {
                            break;
                        }
                    }
                }
            }

            return _invkeyQty;
        }

        /// <summary>
        /// Groups available inventory by the tracked stock-up fields and nets out quantities
        /// already reserved by other stock-up lines that are not yet picked.
        /// </summary>
        private static void PickThenSowStockupInv(
            List<stockup_rule_detail> stockupDetail,
            List<vinventory> inventList,
            List<shipping_stockup_detail> otherStockupInfo,
            out IEnumerable<PropertyInfo> vinvproItems,
            out Dictionary<string, Dictionary<vinventory, decimal>> stockupSumdata)
        {
            List<string> stockupfieldList = new List<string>();
            List<stockup_rule_detail> stockupTracking = stockupDetail.Where(w => w.IS_STOCKUP_TRACKING.Equals("Y")).ToList();
            stockupfieldList = stockupTracking.Select(s => s.FIELD_ID).ToList();

            PropertyInfo[] vinvprops = typeof(vinventory).GetProperties();
            vinvproItems = (from w in vinvprops where stockupfieldList.Contains(w.Name) select w).OrderBy(q => q.Name);

            stockupSumdata = new Dictionary<string, Dictionary<vinventory, decimal>>();

            foreach (var item in inventList)
            {
                // The group key joins the tracked field values in property-name order. Null fields
                // add nothing, and dates are cut to the day, so lots that differ only in time of
                // day share one group.
                string strSumdic = string.Empty;
                foreach (var fielditem in vinvproItems)
                {
                    if (fielditem.GetValue(item, null) != null)
                    {
                        if (fielditem.PropertyType == typeof(DateTime?) ||
                        fielditem.PropertyType == typeof(DateTime))
                        {
                            strSumdic += Convert.ToDateTime(fielditem.GetValue(item, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            strSumdic += fielditem.GetValue(item, null)?.ToString();
                        }
                    }
                }

                if (!stockupSumdata.ContainsKey(strSumdic))
                {
                    // The first inventory row seen for a key stands for the whole group, and the
                    // group's available quantity is summed onto that row.
                    stockupSumdata.Add(strSumdic, new Dictionary<vinventory, decimal>() { { item, (decimal)item.AVAILABLE_QTY } });
                }
                else
                {
                    var qtyItem = stockupSumdata[strSumdic];
                    var vinvItem = stockupSumdata[strSumdic].FirstOrDefault().Key;
                    stockupSumdata[strSumdic][vinvItem] = qtyItem[vinvItem] + (decimal)item.AVAILABLE_QTY;

                }
            }

            //清除已经备货量
            var shippingStockupproItems = (from w in typeof(shipping_stockup_detail).GetProperties() where stockupfieldList.Contains(w.Name) select w).OrderBy(q => q.Name);
            foreach (var item in otherStockupInfo)
            {
                string strSumdic = string.Empty;
                foreach (var fielditem in shippingStockupproItems)
                {
                    if (fielditem.GetValue(item, null) != null)
                    {
                        if (fielditem.PropertyType == typeof(DateTime?) ||
                        fielditem.PropertyType == typeof(DateTime))
                        {
                            strSumdic += Convert.ToDateTime(fielditem.GetValue(item, null)).ToString("yyyy-MM-dd");
                        }
                        else
                        {
                            strSumdic += fielditem.GetValue(item, null)?.ToString();
                        }
                    }
                }



                foreach (var items in stockupSumdata)
                {
                    // The match is by substring of the key, so one stock-up line can reduce every
                    // group whose key contains its own key.
                    if (items.Key.Contains(strSumdic))
                    {
                        // Only the reserved but not yet picked part (STOCKUP_QTY minus PICKED_QTY)
                        // is taken off the available quantity.
                        decimal qtyval = CommonMethod.GetDecReduce(item.STOCKUP_QTY, item.PICKED_QTY);
                        var qtyItem = stockupSumdata[items.Key];
                        var vinvItem = stockupSumdata[items.Key].FirstOrDefault().Key;
                        stockupSumdata[items.Key][vinvItem] = qtyItem[vinvItem] - qtyval;
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes each order line's stock-up quantity from its stock-up lines before the order
        /// status is advanced, so the totals always match the stored lines.
        /// </summary>
        public void UpdateShippOrderStatus(string Waveid, List<string> orderids, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            //因为定义了SC_STATUS的不同流程，因此在此处将状态改回来
            var ShipingStockupDetail = _repo.GetByQuery<shipping_stockup_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true);
            var ShipingOutBound = _repo.GetByQuery<shipping_order_detail>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true);

            if (ShipingOutBound != null && ShipingOutBound.Count > 0)
            {
                foreach (var stockup in ShipingOutBound)
                {
                    var stockuptotal = ShipingStockupDetail.Where(s => (s.SHIPPING_ORDER_ID == stockup.SHIPPING_ORDER_ID) && (s.ORDER_LINE_ID == stockup.LINE_ID)).Sum(q => q.STOCKUP_QTY);
                    stockup.STOCKUP_QTY = stockuptotal;
                    // A line counts as fully stocked up only when its stock-up quantity reaches
                    // the ordered quantity, otherwise it is partial.
                    stockup.STOCKUP_STATUS_SC = (stockup.STOCKUP_QTY >= stockup.ORDER_QTY ? (int)OrderStockupStatus.Stockup : (int)OrderStockupStatus.PartStockup);
                    _repo.Update<shipping_order_detail>(stockup);
                }

                // The line updates are committed before UpdateOrderStatus runs, so it works on the
                // new quantities.
                _unitofWork.Commit(true);
            }

            //备货后自动过订单
            {
                // Every order id is reported as successful, whether or not any of its lines
                // changed.
                _function.UpdateOrderStatus(string.Join(",", orderids), OrderOptionStep.Stockup, false, orderids.Select(s => new SyncResult { DATA_ID = s, IS_OK = "Y" }).ToList(), wh);
            }
        }

        public void UpdateWaveStatusById(wave wave, List<string> ordeIds)
        {
            if (wave == null)
            {
                return;
            }
            var loginUser = UserContext.GetLoginUser();
            UpdateWaveStatusById(wave.WAVE_ID, loginUser, ordeIds, wave);
        }


        /// <summary>
        /// Sets the wave to Stockup when the orders' stocked-up total reaches the wave's order
        /// total, to PartStockup when the total is above zero, and leaves the status unchanged when
        /// it is zero.
        /// </summary>
        private void UpdateWaveStatusById(string Waveid, DTO_LOGIN_USER_INFO loginUser, List<string> orderids, wave _wave)
        {
            //因为定义了SC_STATUS的不同流程，因此在此处将状态改回来
            //分拣任务完成
            var Waves = _repo.GetByQuery<wave_status>(s => s.WAVE_ID == Waveid && s.STATUS == (int)WaveStatus.Picked, true).FirstOrDefault();
            var ordertotalqty = _repo.GetByQuery<shipping_order>(s => orderids.Contains(s.SHIPPING_ORDER_ID), true).Sum(q => q.TOTAL_STOCKUP_QTY);
            if (ordertotalqty >= _wave.TOTAL_ORDER_QTY)
            {
                _wave.WAVE_STATUS_SC = WaveStatus.Stockup.ToString();
                _wave.TOTAL_STOCKUP_QTY = ordertotalqty;

                if (Waves != null)
                {
                    // The start time is written only once. Later calls only move the end time
                    // forward.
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
                if (ordertotalqty > 0)
                {
                    _wave.WAVE_STATUS_SC = WaveStatus.PartStockup.ToString();
                    _wave.TOTAL_STOCKUP_QTY = ordertotalqty;
                    if (Waves != null)
                    {
                        if (string.IsNullOrEmpty(Waves.EXECUTE_B_DATE.ToString()) || Waves.EXECUTE_B_DATE == null || Waves.EXECUTE_B_DATE == default(DateTime))
                        {
                            // A partial stock-up records a start but no end time.
                            Waves.EXECUTE_B_DATE = DateTime.Now;
                            Waves.EXECUTE_BY = loginUser.UserID;
                            Waves.UPDATED_DATE = DateTime.Now;
                            Waves.UPDATED_BY = loginUser.UserID;
                            _repo.Update<wave_status>(Waves);
                        }
                    }
                }
            }

            // The wave row is updated but not committed here.
            _repo.Update<wave>(_wave);
        }

    }
}
