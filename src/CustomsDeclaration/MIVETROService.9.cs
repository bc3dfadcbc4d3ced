/*
 * Brings a shipping order's lines and process steps in line with an edit. SaveShippingDetails
 * matches each edit line to a stored line by external order and line number (in BOM mode also by
 * SKU and a SOD_UDF11 marker). It closes stored lines missing from the edit, updates matched lines
 * still in New status along with their lot and UDF rows, and inserts unmatched lines under fresh
 * line numbers. UpdateShippingProcess derives each tracked step's status and dates from the order
 * and line statuses, then recomputes the order's operation-flow summary. CheckShippingDetailStatus
 * rejects closing a line that is already closed.
 */
using Quantum.Applications;
using Quantum.Framework.Core.StandardLib;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.TransForms;
using SCM.WMS7.Service.WMSData;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        /// <summary>
        /// 更新流程
        /// </summary>
        /// <param name="order"></param>
        /// <param name="details"></param>
        private void UpdateShippingProcess(shipping_order order, List<shipping_order_detail> details)
        {

            // Loads the order's process header, whose operation-flow field is recomputed at the
            // end, and its per-step rows, which the two branches below change.
            var process = _repo.Get<shipping_process>(q => q.ORDER_ID == order.SHIPPING_ORDER_ID);
            var processList = _repo.GetByQuery<shipping_process_list>(q => q.ORDER_ID == order.SHIPPING_ORDER_ID);
            if (order.ORDER_STATUS_SC == CommonStatus.New)
            {
                // A New order resets every step except New, Cancelled and Closed back to New with
                // no begin or end date, as if no work had started.
                processList.Where(w => !new int[] { OrderOptionStep.New, CommonStatus.Cancelled, CommonStatus.Closed }
                    .Contains(w.EXECUTE_OPSTEP_SC)).ToList().ForEach(f =>
                    {
                        f.PROCESS_STATUS = ProcessStatus.New;
                        f.EXECUTE_B_DATE = null;
                        f.EXECUTE_E_DATE = null;
                    });
            }
            else
            {

                #region 以下操作状态代表了一个汇总
                // Steps are walked in SEQ_NO order; New, Cancelled and Closed steps keep whatever
                // they hold.
                foreach (var item in processList.Where(w => !new int[] { OrderOptionStep.New, CommonStatus.Cancelled, CommonStatus.Closed }
                .Contains(w.EXECUTE_OPSTEP_SC)).OrderBy(o => o.SEQ_NO).ToList())
                {

                    bool isProcesssing = false;
                    bool isNewStatus = false;
                    // Distinct statuses of the passed lines; with no lines the set is empty, so a
                    // step past its order threshold counts as Complete rather than Processing.
                    var statusGroup = details.Select(s => s.ORDER_STATUS_SC).Distinct().ToList();
                    if (item.EXECUTE_OPSTEP_SC == OrderOptionStep.Allocate)
                    {
                        // Each step has two thresholds: an order status below the Part value means
                        // the step has not begun (New); otherwise any line still below the full
                        // value keeps it Processing, else it is Complete. For example, an order at
                        // PartPicked with one line not yet Picked marks Pick as Processing.
                        if (order.ORDER_STATUS_SC < OrderStatus.PartAllocated)
                            isNewStatus = true;
                        else if (statusGroup.Count > 0)
                            if (statusGroup.Any(a => a < OrderStatus.Allocated))
                                isProcesssing = true;
                    }
                    else if (item.EXECUTE_OPSTEP_SC == OrderOptionStep.Pick)
                    {
                        if (order.ORDER_STATUS_SC < OrderStatus.PartPicked)
                            isNewStatus = true;
                        else if (statusGroup.Count > 0)
                            if (statusGroup.Any(a => a < OrderStatus.Picked))
                                isProcesssing = true;
                    }
                    // Shipping follows the same two-threshold rule; a step matching none of the
                    // three sets neither flag and ends as Complete.
                    if (item.EXECUTE_OPSTEP_SC == OrderOptionStep.Shipping)
                    {
                        if (order.ORDER_STATUS_SC < OrderStatus.PartShipped)
                            isNewStatus = true;
                        else if (statusGroup.Count > 0)
                            if (statusGroup.Any(a => a < OrderStatus.Shipped))
                                isProcesssing = true;
                    }
                    //以下可以继续判断其它的单据状态
                    if (isNewStatus)
                    {
                        item.PROCESS_STATUS = ProcessStatus.New;
                        item.EXECUTE_B_DATE = null;
                        item.EXECUTE_E_DATE = null;
                    }
                    else
                    {
                        item.PROCESS_STATUS = isProcesssing ? ProcessStatus.Processing : ProcessStatus.Complete;
                        // An existing begin date is kept; only a missing or MinValue date is
                        // stamped with now, so repeated runs do not move the start.
                        item.EXECUTE_B_DATE = item.EXECUTE_B_DATE == null || item.EXECUTE_B_DATE.Value == DateTime.MinValue ? DateTime.Now : item.EXECUTE_B_DATE;
                        // A Processing step has no end date; a Complete one keeps its existing end
                        // date or gets now.
                        item.EXECUTE_E_DATE = isProcesssing ? null : item.EXECUTE_E_DATE == null || item.EXECUTE_E_DATE.Value == DateTime.MinValue ? DateTime.Now : item.EXECUTE_E_DATE;
                    }

                    _repo.Update(item);
                }
                #endregion
            }
            // Recomputed from the step list in both branches, including the New-status reset, so
            // the header summary follows the step rows as changed above.
            process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(order.SHIPPING_ORDER_ID, process.ORDER_OPERATION_FLOW, processList, "OT", true);
        }

        /// <summary>
        /// Merges the edit lines into the stored lines in place: absent lines are closed, matched
        /// lines get status changes and, while New, field changes, and unmatched lines become new
        /// detail, lot and UDF rows.
        /// </summary>
        private void SaveShippingDetails(List<ShippingOrderDetailEditDTO> datas, List<shipping_order_detail> sysDetails, List<shipping_detail_lot> sysDetailLots, List<shipping_detail_udf> sysDetailUdfs)
        {
            #region 删除的数据 关闭
            // Closing runs whenever existing lines are present, so a line missing from the edit is
            // closed even when the counts match.
            if (sysDetails.Any())
            {
                //新ordermatch系统中的交易key
                var keys = datas.Select(s => new { s.EXTERNAL_ORDER_ID, s.EXTERNAL_LINE_ID }).Distinct().ToList();
                //删除的明细关闭
                sysDetails.Where(w => !keys.Contains(new { w.EXTERNAL_ORDER_ID, w.EXTERNAL_LINE_ID }))
                    .ToList().ForEach(f =>
                    {
                        // The key is an anonymous type compared by value, so a stored line stays
                        // open only when some edit line carries the same external order and line
                        // pair.
                        f.ORDER_STATUS_SC = CommonStatus.Closed;
                    });
            }
            #endregion
            // New rows are collected here and inserted in batches after the loop.
            List<shipping_order_detail> newDetails;
            List<shipping_detail_lot> newLots;
            List<shipping_detail_udf> newUdfs;
            newDetails = new List<shipping_order_detail>();
            newLots = new List<shipping_detail_lot>();
            newUdfs = new List<shipping_detail_udf>();
            //最大行号
            var max = sysDetails.Max(m => m.LINE_ID) + 1;
            foreach (var item in datas)
            {
                shipping_order_detail detail = null;
                // In BOM mode one external line can map to several stored lines; an edit line with
                // an empty SOD_UDF11 matches on external order and line alone, taking the first
                // hit.
                if (_isBom)
                {
                    if (string.IsNullOrEmpty(item.SOD_UDF11))
                    {
                        detail = sysDetails.FirstOrDefault(f => f.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID && f.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID);
                    }

                    else
                    {
                        detail = null;
                        // With SOD_UDF11 set the SKU must match too; if several lines still match,
                        // the one whose UDF row has a non-empty SOD_UDF11 is chosen, and none
                        // having it is a business error.
                        var orderDetails = sysDetails.FindAll(f => f.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID && f.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID && f.SKU_ID == item.SKU_ID);

                        if (orderDetails.Count > 1)
                        {
                            var lineIds = orderDetails.Select(o => o.LINE_ID).Distinct().ToList();
                            string orderId = orderDetails.FirstOrDefault().SHIPPING_ORDER_ID;
                            var orderUdf = sysDetailUdfs.FirstOrDefault(f => lineIds.Contains(f.LINE_ID) && orderId == f.SHIPPING_ORDER_ID && !string.IsNullOrEmpty(f.SOD_UDF11));
                            if (orderUdf == null)
                            {

                                throw new BusinessException(string.Format(C.R("订单：{0}，行号:{1}在当前系统中不存在对应的可组合的bon信息"), orderId, string.Join(",", lineIds)));
                            }
                            else
                            {
                                detail = orderDetails.FirstOrDefault(o => o.LINE_ID == orderUdf.LINE_ID);
                            }
                        }
                        else
                        {
                            // With zero candidates detail stays null, so the edit line is added as
                            // a new line.
                            detail = orderDetails.FirstOrDefault();
                        }
                    }
                }
                else
                {
                    detail = sysDetails.FirstOrDefault(f => f.EXTERNAL_ORDER_ID == item.EXTERNAL_ORDER_ID && f.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID);
                }

                if (detail != null)
                {
                    // A line already closed that the edit also closes is left untouched; any other
                    // match is reconciled.
                    if (detail.ORDER_STATUS_SC != CommonStatus.Closed || !(item.ORDER_STATUS_SC == CommonStatus.Closed.ToString()))
                    {
                        // Lot and UDF rows are found by the detail's order ID and line ID.
                        var lot = sysDetailLots.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && f.LINE_ID == detail.LINE_ID);
                        var udf = sysDetailUdfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && f.LINE_ID == detail.LINE_ID);
                        // The DTO carries status as text, so it is compared with the constant's
                        // string form.
                        if (item.ORDER_STATUS_SC == CommonStatus.Closed.ToString())
                        {
                            detail.ORDER_STATUS_SC = CommonStatus.Closed;
                        }
                        //已经关闭，如果是新单提交编辑默认为新单
                        if (detail.ORDER_STATUS_SC == CommonStatus.Closed && item.ORDER_STATUS_SC != CommonStatus.Closed.ToString())
                        {
                            // Reopening a closed line does not force New; its status is
                            // recomputed, so only a line that comes back as New accepts the field
                            // edits below.
                            detail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(detail.SHIPPING_ORDER_ID, detail.LINE_ID, _unity, detail);
                        }
                        // Only New lines take the edited values; lines past New keep their fields
                        // and only had their status handled above.
                        if (detail.ORDER_STATUS_SC == CommonStatus.New)
                        {
                            //这个必要的初始值为了能让前面的最大行号赋值上
                            item.SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID;
                            item.LINE_ID = detail.LINE_ID;
                            item.ORDER_STATUS_SC = null;//防止状态被覆盖
                                                        //必要的业务清除
                            SCM.WMS7.DTO.AutoMapper.Extend(detail, item);
                            // The lot and UDF rows receive the same edit and are saved explicitly.
                            SCM.WMS7.DTO.AutoMapper.Extend(lot, item);
                            _repo.Update(lot);
                            SCM.WMS7.DTO.AutoMapper.Extend(udf, item);
                            _repo.Update(udf);
                        }
                        // Runs for every reconciled line, whether or not its fields changed.
                        AutoFillModelData(detail);
                    }
                }
                else
                {
                    //这个必要的初始值为了能让前面的最大行号赋值上
                    item.SHIPPING_ORDER_ID = sysDetails.First().SHIPPING_ORDER_ID;
                    // Unmatched lines are numbered from one past the highest stored LINE_ID: with
                    // stored lines up to 5, two new lines get 6 and 7 through the increment at the
                    // end of this branch.
                    item.LINE_ID = max;
                    item.ORDER_STATUS_SC = CommonStatus.New.ToString();
                    //明细必要的业务字段
                    var sku = _cacheOwnerInfo.GetSku(item.OWNER_ID, item.SKU_ID);
                    // The SKU must exist in the owner's cached data; the line's name and pack come
                    // from it.
                    if (sku == null)
                    {
                        throw new BusinessException(string.Format(C.R("货品:{0}，在当前系统不存在"), item.SKU_ID));
                    }
                    item.SKU_NAME = sku.SKU_NAME;
                    item.PACK_ID = sku.PACK_ID;
                    // The pack service is initialised for this pack before the UOM lookup, which
                    // supplies the pack quantity of the edited unit.
                    _skuPackService.Init(item.PACK_ID);
                    var pack = _skuPackService.GetPackByUom(item.UOM_ID);
                    item.PACK_QTY = pack.PACK_QTY;
                    item.EA_UOM_ID = _skuPackService.GetPack("1", true).UOM_ID;

                    //原始明细数据
                    var mDetail = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_order_detail>(item);
                    // One edit line is mapped into rows of all three tables, which share its order
                    // ID and line ID.
                    var mLot = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_lot>(item);
                    var mUdf = WmsAutoMapper.Mapper.Map<ShippingOrderDetailEditDTO, shipping_detail_udf>(item);

                    // Fills the common model fields on each new row before insert.
                    mDetail.AutoFillModelData(_unity);
                    mLot.AutoFillModelData(_unity);
                    mUdf.AutoFillModelData(_unity);

                    newDetails.Add(mDetail);
                    newLots.Add(mLot);
                    newUdfs.Add(mUdf);
                    max++;
                }
            }
            if (newDetails.Any())
            {
                // Details are inserted before their lot and UDF rows and also appended to
                // sysDetails, so callers holding that list see the new lines.
                _unitofWorkWarp.Insert(newDetails.ToArray());
                //放入监控的数据源
                sysDetails.AddRange(newDetails);
            }
            if (newLots.Any())
            {
                _unitofWorkWarp.Insert(newLots.ToArray());
            }
            if (newUdfs.Any())
            {
                _unitofWorkWarp.Insert(newUdfs.ToArray());
            }
        }

        /// <summary>
        /// 检查单据状态
        /// </summary>
        /// <param name="sysData"></param>
        /// <param name="data"></param>
        private void CheckShippingDetailStatus(shipping_order_detail sysData, ShippingOrderDetailEditDTO data)
        {
            // Closing a line that is already closed is rejected; the message names the external
            // order, the line and the current status.
            if (data.ORDER_STATUS_SC == CommonStatus.Closed.ToString() && sysData.ORDER_STATUS_SC == CommonStatus.Closed)
            {
                throw new BusinessException(
                    string.Format(C.R("CustomsDeclaration_000179"), sysData.EXTERNAL_ORDER_ID, sysData.EXTERNAL_LINE_ID, _shippingStatusCode.GetDetailName(sysData.ORDER_STATUS_SC.ToString())));
            }
        }
    }
}
