/*
 * Ships serial-numbered goods for one shipping order. It loads the order's New serial records and
 * its active picked lines, checks that scanned serial counts match picked quantities, then, inside
 * one database transaction, has a ShippingProcessor ship each order line and marks the matching
 * serials Shipped, linking them to the shipping history rows the processor returned. The steps
 * share state through instance fields: SetSerialHistory fills _shippedSerials, SetPickDetail fills
 * _pickDetails, and _skuSerialProperty is read after SetSkuSerialProperty runs, so SerialShipped
 * must call these loaders before anything else. _orderId, _skuId and _skuProperty narrow what is
 * loaded, and IsAllowWithoutScan lets picked quantities stand in for scanned serials.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.Common;
using SCM.Common.LDAP;
using SCM.Contract.WMS7.IService;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.Shipping;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using static SCM.WMS7.Service.Common.Processor.Serial.ShippingSerialService;

namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public partial class ShippingSerialService
    {
        #region Public Methods
        
        /// <summary>
        /// 扫描出库
        /// </summary>
        /// <param name="serialList"></param>
        public void SerialShipped(List<string> serialList = null)
        {
            //1 设置出货历史信息
            SetSerialHistory(serialList);

            //2 设置拣货详情信息
            SetPickDetail();

            //3 设置数据库数据
            _invSerialService.SetProcessData(_ownerId, _pickDetails.Select(n => n.SKU_ID).Distinct().ToList());

            //4 设定货主SKU自定义信息
            SetSkuSerialProperty();

            // 单据语序序列化出货
            var serialSkuIds = _shippedSerials.Select(n => n.SKU_ID).Distinct();
            // Keeps only pick lines whose SKU has at least one loaded New serial record, so SKUs
            // without serials are neither checked nor shipped here.
            _pickDetails = _pickDetails.Where(n => serialSkuIds.Contains(n.SKU_ID)).ToList();

            // A non-empty message means the scanned and picked quantities differ, and the throw
            // happens before any transaction is opened.
            string checkMsg = CheckScanSkuByShip();
            if (!string.IsNullOrEmpty(checkMsg))
            {
                throw new BusinessException(checkMsg);
            }

            var processor = _unity.Resolve<ShippingProcessor>();

            // Each order line is shipped separately, and a null ORDER_LINE_ID is passed to the
            // processor as 0.
            var pickGroup = _pickDetails.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID })
               .ToDictionary(n => n.Key, n => n.ToList());
            Dictionary<shipping_pick_detail, decimal> probablePickQty = null;
            using (var db = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var pickitem in pickGroup)
                    {
                        var pickskuid = pickitem.Value.First().SKU_ID;
                        processor.SetProcessData(pickitem.Key.SHIPPING_ORDER_ID, pickitem.Key.ORDER_LINE_ID.GetValueOrDefault(), true, true, null);
                        //序列化管理单品标签管理的单据，需要按照实际出库数量匹配序列号出库
                        if (_skuSerialProperty.Find(n => pickskuid == n.SkuId) != null)
                        {
                            // Serials sharing a SERIAL_NO_GROUP form one group, and by default
                            // each group counts as one unit to ship.
                            var serials = _shippedSerials.Where(n => n.SKU_ID.Equals(pickskuid) && n.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)
                                .GroupBy(n => n.SERIAL_NO_GROUP).ToList();
                            int serialCount = serials.Count;
                            if (IsAllowWithoutScan)
                            {
                                // With scanning not required, the picked quantity replaces the
                                // group count; the decimal sum is cast to int, so any fraction is
                                // truncated.
                                serialCount = (int)pickitem.Value.Sum(n => n.PICKED_QTY.GetValueOrDefault());
                            }
                            probablePickQty = new Dictionary<shipping_pick_detail, decimal>();
                            // Spreads the count over the line's pick details in order. For
                            // example, a count of 5 with PICKED_QTY 3 and 4 gives 3 to the first
                            // and 2 to the second, then stops. A count equal to a detail's
                            // quantity takes the else branch and stops there.
                            foreach (var item in pickitem.Value)
                            {
                                if (serialCount > item.PICKED_QTY)
                                {
                                    probablePickQty.Add(item, item.PICKED_QTY.GetValueOrDefault());
                                    serialCount = serialCount - Convert.ToInt32(item.PICKED_QTY.GetValueOrDefault());
                                }
                                else
                                {
                                    probablePickQty.Add(item, serialCount);
                                    serialCount = 0;
                                    break;
                                }
                            }
                            // The processor ships only the allocated quantities, and its Histoies
                            // are then used to attach the serial groups.
                            processor.SetPickDetails(probablePickQty);

                            processor.Exceute(probablePickQty.Keys.ToList());
                            SaveShippingSerialDetail(processor.Histoies, serials); //此方法仅更新Serials    
                        }
                    }

                    // The unit of work is committed before the database transaction, so pending
                    // changes are written inside it. On any exception both are undone and the
                    // exception is rethrown.
                    _unitofWork.Commit();
                    db.Commit();
                }
                catch (Exception )
                {
                    _unitofWork.Reset();
                    db.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// 检查全扫描SKU出库数量
        /// </summary>
        /// <returns></returns>
        private string CheckScanSkuByShip()
        {
            // Returns the first mismatching SKU's message, or an empty string when every serial
            // SKU matches or scanning is not required.
            string resultMsg = string.Empty;
            if (IsAllowWithoutScan == true)
            {
                return resultMsg;
            }
            else
            {
                var dicGroupBySku = _pickDetails.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
                foreach (var kv in dicGroupBySku)
                {
                    string skuId = kv.Key;
                    decimal? pickedQty = kv.Value.Sum(n => n.PICKED_QTY);

                    // Only SKUs whose serial property has IsSerial "Y" are compared; other SKUs
                    // pass without a check.
                    if ("Y" == _skuSerialProperty.Find(n => skuId == n.SkuId).IsSerial)
                    {
                        // Convert.ToInt32 rounds the decimal sum to the nearest integer, so a
                        // fractional pick quantity is compared after rounding.
                        int pickQty = Convert.ToInt32(pickedQty);
                        decimal scanQty = GetSerialRelatedShipedQty(_shippedSerials.Where(n => n.SKU_ID == skuId).ToList());
                        if (pickQty != scanQty)
                        {
                            return string.Format(C.R("Processor_Serial_000053"), _orderId, skuId, scanQty, pickQty);
                        }
                    }
                }
            }

            return resultMsg;
        }
        #endregion

        /// <summary>
        /// 序列化出库记录查询
        /// </summary>
        /// <param name="searchParam"></param>
        /// <returns></returns>
        public List<shipping_serial_detail_history> Search(SearchParameters searchParam)
        {
            // Returns one page as defined by the PageInfo in searchParam; callers page through
            // results by advancing CurrentPage.
            return _crud.GetByPage<shipping_serial_detail_history>(searchParam).ToList();
        }

        #region 私有方法
        //1 设置出货历史信息
        private void SetSerialHistory(List<string> serialList = null)
        {
            // Reloads from scratch and collects only New serials for the order, optionally
            // narrowed to _skuId and to the given serial numbers.
            _shippedSerials = new List<shipping_serial_detail_history>();
            SearchParameters searchParam = new SearchParameters();
            searchParam.QueryModel.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.Equal, _orderId));
            if (!string.IsNullOrWhiteSpace(_skuId)) searchParam.QueryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Equal, _skuId));
            if (serialList != null && serialList.Count > 0)
            {
                searchParam.QueryModel.Items.Add(new ConditionItem("SERIAL_NO", QueryMethod.In, serialList.ToArray()));
            }
            searchParam.QueryModel.Items.Add(new ConditionItem("SHIPPING_SERIAL_STATUS", QueryMethod.Equal, ShippingOrderSerialStatus.New));
            searchParam.PageInfo.SortField = "SHIPPING_ORDER_ID";
            searchParam.PageInfo.PageSize = 1000;
            // Reads pages of 1000 until a page comes back short. For example, 2500 rows give pages
            // of 1000, 1000 and 500. With exactly 2000 rows, a third page comes back empty and
            // ends the loop.
            while (true)//分页
            {
                var tempList = Search(searchParam);
                _shippedSerials.AddRange(tempList);
                if (tempList.Count < searchParam.PageInfo.PageSize)
                {
                    break;
                }
                else
                {
                    searchParam.PageInfo.CurrentPage += 1;
                }
            }
        }
        //2 设置拣货详情信息
        private void SetPickDetail()
        {
            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed }; ;
            // Excludes cancelled and closed lines and lines with nothing picked.
            this._pickDetails = _crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID.Equals(_orderId)
            && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.PICKED_QTY > 0, true);
            if (!string.IsNullOrWhiteSpace(_skuId))
            {
                _pickDetails = _pickDetails.Where(n => n.SKU_ID.Equals(_skuId)).ToList();
            }
            // When a SKU property is set, keeps only pick lines whose LOT has a lot_attribute with
            // that property. The filter is applied only when some lots failed to match.
            if (!string.IsNullOrEmpty(_skuProperty))
            {
                List<string> exsitLots = _pickDetails.Select(n => n.LOT).Distinct().ToList();
                var qur = new DefaultLambdaExpression<lot_attribute>(n => n.SKU_PROPERTY == _skuProperty);
                qur.Contains("LOT", exsitLots);
                if (!string.IsNullOrWhiteSpace(_skuId))
                {
                    qur.Append(n => n.SKU_ID == _skuId);
                }
                List<string> validLotIds = _crud.GetQueryableByQuery(qur.GetExpression()).Select(n => n.LOT).ToList();
                if (validLotIds.Count != exsitLots.Count)
                {
                    _pickDetails = _pickDetails.Where(n => validLotIds.Contains(n.LOT)).ToList();
                }
            }
        }

        /// <summary>
        /// 保存序列号发货历史
        /// </summary>
        /// <param name="detailHistory"></param>
        /// <param name="serialDetailHistory"></param>
        public void SaveShippingSerialDetail(List<shipping_detail_history> detailHistory, List<shipping_serial_detail_history> serialDetailHistory)
        {
            // Groups the flat serial list by SERIAL_NO_GROUP and delegates to the grouped
            // overload.
            SaveShippingSerialDetail(detailHistory, serialDetailHistory.GroupBy(n => n.SERIAL_NO_GROUP).ToList());
        }

        /// <summary>
        /// 保存发货历史与保存序列号状态
        /// </summary>
        /// <param name="detailHistory">发货历史</param>
        /// <param name="serialDetailHistory"></param>
        public void SaveShippingSerialDetail(List<shipping_detail_history> detailHistory, List<IGrouping<string, shipping_serial_detail_history>> serialDetailHistory)
        {
            // Quantity subtracted for a serial whose PACK_QTY is 0.
            int packQty = 1;
            if (IsAllowWithoutScan && serialDetailHistory.Count == 0)
            {
                return;
            }
            if (_isCheckScanQty == true)
            {
                CheckScanQty(detailHistory, serialDetailHistory);
            }
            List<string> soSerialNos = new List<string>();
            foreach (var item in detailHistory)
            {
                decimal? tShippedQty = item.SHIPPED_QTY;
                // Only groups that still hold a New serial are offered. Serials marked Shipped for
                // an earlier history row drop out here, and when none remain the outer loop stops.
                var serialHistories = serialDetailHistory.Where(n => n.Any(a => a.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)).ToList();
                if (serialHistories.Count == 0)
                {
                    break;
                }

                foreach (var serialGroup in serialHistories)
                {
                    decimal qualifiedScanQty = GetSerialRelatedShipedQty(new List<IGrouping<string, shipping_serial_detail_history>>() { serialGroup });
                    // A group is used whole or not at all: it is skipped when its shipped quantity
                    // exceeds what this history row still needs.
                    if (tShippedQty < qualifiedScanQty) continue;
                    foreach (var thistory in serialGroup)
                    {
                        if (thistory.SHIPPING_SERIAL_STATUS == ShippingOrderSerialStatus.New)
                        {
                            if (string.IsNullOrEmpty(thistory.SKU_NAME))
                            {
                                // Fills the serial record from the history row when its SKU_NAME
                                // is empty.
                                item.NonMap(thistory);
                            }
                            thistory.SDH_GUID = item.SHIPPING_HISTORY_ID;
                            thistory.ORDER_LINE_ID = item.ORDER_LINE_ID.Value;
                            thistory.SHIPPING_SERIAL_STATUS = ShippingOrderSerialStatus.Shipped;
                            soSerialNos.Add(thistory.SERIAL_NO);
                            // Reduces the row's remaining quantity by the serial's PACK_QTY, or by
                            // 1 when that is 0. For example, 3 with PACK_QTY 0 then 2 goes 3→2→0
                            // and stops.
                            tShippedQty = tShippedQty - (CommonMethod.GetDecValue(thistory.PACK_QTY) == 0 ? packQty : thistory.PACK_QTY);
                            if (tShippedQty == 0)
                            {
                                break;
                            }
                        }
                    }
                    if (tShippedQty == 0)
                    {
                        break;
                    }
                }
                // soSerialNos is never cleared, so each call receives every serial number
                // collected so far across the history rows.
                _invSerialService.Delete(soSerialNos, item.SKU_OWNER_ID, item.SKU_ID);
            }
            // Marked serials and the inventory serial deletions are committed together after all
            // history rows are processed.
            _unitofWork.Commit();
        }

        private void CheckSerialHistoryExist()
        {
            //判断是否重复出库
            _shippedSerials = _crud.GetByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == _orderId);
            // Loads every serial record of the order, whatever its status, and fails with the list
            // of any serials being analysed that already appear there. It also replaces
            // _shippedSerials with this full set.
            var exsitSerials = _shippedSerials.Where(n => _analyzeSerials.Contains(n.SERIAL_NO)).Select(n => n.SERIAL_NO).ToList();
            if (exsitSerials.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("Processor_Serial_000048"), _orderId, _skuId, string.Join(",", exsitSerials)));
            }
        }
        
        #endregion
    }
}
