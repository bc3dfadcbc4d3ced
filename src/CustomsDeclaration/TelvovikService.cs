/*
 * Lets a caller read and rewrite the shipment quantities of outbound order lines.
 * GetShippingPallertInfos reports each line's ORDER_QTY as its shipment quantity.
 * UpdateShippingPallertInfosDistributePick takes such lines back and handles each one in turn: it
 * deletes the line's stock-up rows, resets the line to the given quantity with New status,
 * recomputes the order header totals and commits. It then runs automatic allocation and automatic
 * picking for that line through OutboundInfoService. Every outcome is reported per line as a
 * SyncResult with IS_OK "Y" or "N".
 */
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WebWork.IService.WmsBasicService;
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Query;
using SCM.WebWork.IService;
using Quantum.FrameWorkCore.Help;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Customization.Telvovik;
using SCM.WMS7.Service.Logic;
using SCM.WMS7.DTO.Enum;
using System.Transactions;
using System.Security.Cryptography;
using Quantum.FrameWorkCore.BaseClass.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Logic.Inventory;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TelvovikService : BaseService, ITelvovikService
    {

        /// <summary>
        /// Outbound logic service used after each line's commit for automatic allocation and
        /// automatic picking.
        /// </summary>
        private OutboundInfoService _outboundInfoService;
        private InboundInfoService _inboundInfoService;

        protected UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> _unitOfWorkWrap;

        /// <summary>
        /// Resolves the repository, unit-of-work helpers and inbound/outbound services from the
        /// work context, so all of them come from the same container.
        /// </summary>
        public TelvovikService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext>>();
            _outboundInfoService = unity.Resolve<OutboundInfoService>();
            _inboundInfoService = unity.Resolve<InboundInfoService>();
        }

        /// <summary>
        /// 根据出货单获取发货托盘数量: each line of the orders with its shipment quantity (the
        /// line's ORDER_QTY, which UpdateShippingPallertInfosDistributePick sets).
        /// </summary>
        public List<ShippingPallertQueryDTO> GetShippingPallertInfos(string[] shippingIds)
        {
            // Only lines whose SHIPPING_ORDER_ID is in the array are returned, so an empty array
            // or unknown ids yield an empty list.
            return _repo.GetQueryableByQuery<shipping_order_detail>(s => shippingIds.Contains(s.SHIPPING_ORDER_ID), true)
                .Select(s => new ShippingPallertQueryDTO { SHIPPING_ORDER_ID = s.SHIPPING_ORDER_ID, LINE_ID = s.LINE_ID, SHIPMENT_QTY = s.ORDER_QTY })
                .ToList();
        }

        #region 出库单调拨件数修改

        /// <summary>
        /// 更新出库单调拨件数（自动出库计划）
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public List<SyncResult> UpdateShippingPallertInfosDistributePick(List<ShippingPallertQueryDTO> param)
        {
            // Each input item normally adds exactly one result: the catch block, the allocation
            // failure and the two picking branches each add one.
            List<SyncResult> result = new List<SyncResult>(param.Count);

            foreach (var item in param)
            {
                // The try covers only the database rewrite and its commit; an exception thrown
                // later by allocation, the pick query or picking is not caught here and ends the
                // whole call.
                try
                {
                    //1、先将之前的调拨数据，还原
                    _repo.BatchDelete<shipping_stockup_detail>(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.ORDER_LINE_ID == item.LINE_ID);

                    //2、修改出库明细
                    var shipping_order_detail = this._repo.Get<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.LINE_ID == item.LINE_ID);
                    // If no matching line exists, Get's result is dereferenced here, the exception
                    // is caught, and the item is reported as "N" with that message.
                    shipping_order_detail.ORDER_QTY = item.SHIPMENT_QTY;
                    shipping_order_detail.ORIGINAL_QTY = item.SHIPMENT_QTY;
                    shipping_order_detail.STOCKUP_QTY = 0;
                    shipping_order_detail.ORDER_STATUS_SC = OrderStatus.New;
                    shipping_order_detail.STOCKUP_STATUS_SC = OrderStatus.New;
                    _repo.Update(shipping_order_detail);

                    #region 修改明细行可能会影响头，因此主单见量也要同步
                    //出库单头件总数 = 出库单明细的订货件数 + 调拨件数总数
                    //出库单头调拨件数 = 调拨件数总和
                    var lstSum = _repo.GetQueryableByQuery<shipping_order_detail>(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && s.LINE_ID != item.LINE_ID)
                        .Select(x => new { x.ORDER_QTY, x.STOCKUP_QTY }).ToList();

                    // Header totals come from the other lines plus this line's new quantity, with
                    // null or zero treated as 0; this line adds nothing to stockup because its
                    // STOCKUP_QTY was just reset. Example: other lines with ORDER_QTY 10 and 5 and
                    // STOCKUP_QTY 3 and 0, plus a new quantity of 7, give TOTAL_ORDER_QTY 22 and
                    // TOTAL_STOCKUP_QTY 3.
                    decimal total = 0, stockup = 0;
                    if (lstSum.Count > 0)
                    {
                        total = lstSum.Sum(x => x.ORDER_QTY == 0 || x.ORDER_QTY == null ? 0 : x.ORDER_QTY.Value);
                        stockup = lstSum.Sum(x => x.STOCKUP_QTY == 0 || x.STOCKUP_QTY == null ? 0 : x.STOCKUP_QTY.Value);
                    }
                    // A null SHIPMENT_QTY makes .Value throw, and the item is reported as failed
                    // by the catch block.
                    total += shipping_order_detail.ORDER_QTY.Value;

                    var st_order = _repo.GetByID<shipping_order>(item.SHIPPING_ORDER_ID);
                    st_order.TOTAL_ORDER_QTY = total;
                    // The original header quantity is reset to match the recomputed total, as
                    // ORIGINAL_QTY was on the line.
                    st_order.TOTAL_ORIGINAL_QTY = st_order.TOTAL_ORDER_QTY;
                    //注意调拨是要累加到之前存在的调拨数上面去的
                    st_order.TOTAL_STOCKUP_QTY = stockup;
                    _repo.Update(st_order);
                    #endregion
                    // Committing per item means earlier items stay saved even when a later item
                    // fails, and allocation below sees the already rewritten line.
                    _unity.Resolve<UnitOfWork<scmwmsContext>>().Commit();
                }
                catch (Exception excp)
                {
                    result.Add(new SyncResult
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = excp.Message
                    });
                    continue;
                }

                #region 部分出库单调拨件数修改后，刷新分配信息

                //自动分配+自动下架：部分修改调拨件数后，需要重新分配、下架，这样才不会影响后面的出库准备大框获取

                //自动分配
                string msgInfo = _outboundInfoService.DetailAutoAllocate(item.SHIPPING_ORDER_ID, item.LINE_ID.ToString());
                // DetailAutoAllocate signals success with a null or empty message; any other text
                // is the failure reason, and picking is skipped.
                if (!string.IsNullOrEmpty(msgInfo))
                {
                    result.Add(new SyncResult
                    {
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = msgInfo
                    });
                }
                else
                {
                    //自动下架
                    var lstPickIds = _repo.GetQueryableByQuery<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && x.ORDER_LINE_ID == item.LINE_ID)
                        .AsNoTracking().Select(x => x.PICK_ID).ToList();
                    // The pick ids become one comma-separated string; it is empty if no pick rows
                    // exist for the line.
                    string pickIds = string.Join(",", lstPickIds);

                    // DetailAutoPick uses the same convention as allocation, where an empty
                    // message means success.
                    msgInfo = _outboundInfoService.DetailAutoPick(item.SHIPPING_ORDER_ID, pickIds);
                    if (!string.IsNullOrEmpty(msgInfo))
                    {
                        result.Add(new SyncResult
                        {
                            DATA_ID = item.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = msgInfo
                        });
                    }
                    else
                    {
                        // "Y" is reported only when the rewrite, allocation and picking all
                        // succeeded for the line.
                        result.Add(new SyncResult
                        {
                            DATA_ID = item.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = item.LINE_ID.ToString(),
                            IS_OK = "Y"
                        });
                    }
                }
                #endregion

            }

            // Results follow the input order, one per processed item.
            return result;
        }

        #endregion

    }
}
