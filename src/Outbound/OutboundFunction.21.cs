/*
 * Records what an outbound order has shipped as in-transit data. SaveShippingIntransit first looks
 * for the order's in-transit header that is still New. If it finds one, each shipping history row
 * is merged into a matching detail row or appended as a new one. If not, it creates a header, its
 * detail rows and one status row for each configured in-transit status code. Every processed
 * history row is then linked to the header, and any exception comes back as a failed SyncResult
 * instead of being thrown.
 */
using Autofac;
using FluentFTP.Helpers;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Infrastructure.Log;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Common.Helper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Exceptions;
using Quantum.FrameWorkCore.Lib;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Output;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.ConfigOwnerSku;
using SCM.WMS7.Service.ConfigWH;
using SCM.WMS7.Service.Equipment;
using SCM.WMS7.Service.Inventory;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Policy;
using System.Transactions;

namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// 包含出库工具
    /// </summary>
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        ///添加出库在途
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="order"></param>
        /// <param name="histories"></param>
        /// <returns></returns>
        public SyncResult SaveShippingIntransit(
            Quantum.Framework.IWmsWorkContext unity,
            UnitOfWork<scmwmsContext> _unitofWork,
            shipping_order order,
            List<shipping_detail_history> histories,
            string intrtansitId = null)
        {
            var skuOwnerSetting = CacheMethod.GetSetting("SYS-10012", order.OWNER_ID, unity);
            var userInfo = UserContext.GetLoginUser();
            var cc = CacheManager.GetCache();
            // whInfo may be null; the status rows built later then get an empty WH_ID instead of
            // failing.
            var whInfo = CommonHelper.GetWarehouseFromSession();
            // 返回值
            List<SyncResult> messageList = new List<SyncResult>();
            // 依赖资源
            var intransitRepo = unity.Resolve<CrudRepository<shipping_intransit>>();
            var intransitDetailRepo = unity.Resolve<CrudRepository<shipping_intransit_detail>>();
            var intransitStatusRepo = unity.Resolve<CrudRepository<shipping_intransit_status>>();
            var shipping_detail_historyRepo = unity.Resolve<CrudRepository<shipping_detail_history>>();
            //用于以往数据兼容，当ORDER_LINE_ID为空的情况，关联先后顺序，列表不知道为什么会乱。
            if (histories != null)
            {
                // Sorting before the loop fixes the order in which new detail rows receive their
                // sequential LINE_ID values in both branches below.
                histories = histories.OrderBy(n => n.ORDER_LINE_ID).ToList();
            }
            var nextNum = unity.Resolve<NextNumGenService>();
            try
            {
                // FullShippingHistoies gets the sorted list before any in-transit data is read, so
                // the matching below sees whatever it sets on the rows.
                FullShippingHistoies(order, histories, unity);
                //invtran
                var _shippingIntransit = intransitRepo.GetByQuery(q => q.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && q.INTRANSIT_STATUS.Equals(IntransitStatus.New)).FirstOrDefault();
                // Only a header whose status is New is reused. An order whose only headers have
                // moved past New falls to the else branch and gets a second header.
                if (_shippingIntransit != null)
                {
                    // These rows are the only match candidates in this branch. Rows created
                    // earlier in the same call sit in addDetailList and are not searched.
                    var mainDetailList = intransitDetailRepo.GetByQuery(q => q.INTRANSIT_ID == _shippingIntransit.INTRANSIT_ID);
                    //生成在途ID
                    decimal seqNo = 1M;
                    if (mainDetailList != null && mainDetailList.Count > 0)
                        seqNo = mainDetailList.Max(m => m.LINE_ID) + 1M;

                    List<shipping_intransit_detail> addDetailList = new List<shipping_intransit_detail>();
                    // When histories is empty the loop is skipped, and the call still reports
                    // success for the existing header.
                    if (!StringHelper.IsEmpty(histories))
                    {
                        foreach (var item in histories)
                        {
                            bool isNew = false;


                            //批属性单独推送


                            var lotProWhere = CommonMethod.GetLotProWhere(item);
                            // Each lot condition is a pair of attribute name and value. The two
                            // date pairs are moved out here because they are compared as parsed
                            // DateTime values, not through the generated predicate. The ToList
                            // copy lets Remove run safely while iterating.
                            var prodatewhere = new List<object[]>();
                            //排除生产日期和过期日期
                            foreach (var item1 in lotProWhere.Where(w => new string[] { "PRODUCE_DATE", "EXPIRE_DATE" }.Contains(w[0].ToString())).ToList())
                            {
                                prodatewhere.Add(item1);
                                lotProWhere.Remove(item1);
                            }
                            // The remaining lot conditions become an expression that is compiled
                            // and run in memory against the loaded detail rows.
                            var detailWhere = CommonMethod.ScreenListWhere<shipping_intransit_detail>(null, lotProWhere, true, false, true);
                            var detail = mainDetailList.Where(detailWhere.Compile()).ToList();
                            //过滤批次属性
                            var prodate = prodatewhere.FirstOrDefault(f => f[0].ToString() == "PRODUCE_DATE");

                            if (prodate != null)
                            {
                                // DateTime.Parse throws on an unparseable value, which sends the
                                // whole call to the catch block. Equality is exact, so the time
                                // part must match too.
                                detail = detail.Where(w => w.PRODUCE_DATE == DateTime.Parse(prodate[1].ToString())).ToList();
                            }

                            var expdate = prodatewhere.FirstOrDefault(f => f[0].ToString() == "EXPIRE_DATE");
                            if (expdate != null)
                            {
                                detail = detail.Where(w => w.EXPIRE_DATE == DateTime.Parse(expdate[1].ToString())).ToList();
                            }
                            //之前发货task意外生成多笔在途从表在库存task处理
                            var shipping_intransit_detail = detail.FirstOrDefault(n => n.ORDER_LINE_ID == item.ORDER_LINE_ID);
                            decimal? exterLineID = order.shipping_order_detail?.FirstOrDefault(d => d.LINE_ID == item.ORDER_LINE_ID)?.EXTERNAL_LINE_ID;
                            if (exterLineID != null)
                                shipping_intransit_detail = detail.FirstOrDefault(n => n.EXTERNAL_LINE_ID == exterLineID);

                            if (shipping_intransit_detail == null)
                            {
                                // MapData copies fields from the history row. The in-transit key,
                                // status, line numbers and quantity are then set explicitly, so
                                // they never depend on that mapping.
                                shipping_intransit_detail = CommonMethod.MapData<shipping_detail_history, shipping_intransit_detail>(item, new shipping_intransit_detail());
                                shipping_intransit_detail.INTRANSIT_ID = _shippingIntransit.INTRANSIT_ID;
                                shipping_intransit_detail.INTRANSIT_STATUS = IntransitStatus.New; ;
                                shipping_intransit_detail.LINE_ID = seqNo;
                                shipping_intransit_detail.ORDER_LINE_ID = item.ORDER_LINE_ID;
                                shipping_intransit_detail.EXTERNAL_LINE_ID = exterLineID;
                                isNew = true;
                                shipping_intransit_detail.INTRANSIT_QTY = item.SHIPPED_QTY;
                                // seqNo advances only when a row is created, so merged histories
                                // leave no gaps in this branch.
                                seqNo = seqNo + 1;
                                CommonMethod.ConvertNULL(shipping_intransit_detail);
                            }
                            else
                            {
                                //检视付货的
                                shipping_intransit_detail.INTRANSIT_QTY = CommonMethod.GetDecPlus(shipping_intransit_detail.INTRANSIT_QTY, item.SHIPPED_QTY);

                            }
                            // Called after the quantity is set, so both helpers see the final
                            // state of the row.
                            AutoFillModelData(shipping_intransit_detail);
                            IntransitDetailLot(shipping_intransit_detail);

                            if (isNew)
                            {
                                addDetailList.Add(shipping_intransit_detail);
                            }
                            else
                            {
                                // Existing rows are updated through the repository. New rows are
                                // collected and added as a batch after the loop.
                                intransitDetailRepo.Update(shipping_intransit_detail);
                            }

                            // Every history row is stamped with the header ID and flag, whether
                            // its quantity was merged or started a new row.
                            item.SHIPPING_INTRANSIT_ID = _shippingIntransit.INTRANSIT_ID;
                            item.IS_SHIPPING_INTRANSIT = "Y";
                            AutoFillModelData(item);
                            shipping_detail_historyRepo.Update(item);
                        }

                    }
                    // Nothing is added when every history merged into existing rows.
                    if (addDetailList.Count > 0)
                    {
                        _unitofWork.DataContext.shipping_intransit_detail.AddRange(addDetailList);
                    }

                }
                else
                {
                    _shippingIntransit = new shipping_intransit();
                    // A caller-supplied ID takes priority. Otherwise the next value of the
                    // SHIPPING_INTRANSIT number sequence is used.
                    _shippingIntransit.INTRANSIT_ID = string.IsNullOrEmpty(intrtansitId) ? nextNum.GenNextNumStr("SHIPPING_INTRANSIT") : intrtansitId;
                    _shippingIntransit.DEST_WHGID = order.DEST_WH_GID;
                    _shippingIntransit.DEST_WHID = order.DEST_WH_ID;
                    _shippingIntransit.EXTERNAL_ORDER_ID = order.EXTERNAL_ORDER_ID;
                    _shippingIntransit.INTRANSIT_DATE = DateTime.Now;
                    _shippingIntransit.INTRANSIT_STATUS = IntransitStatus.New;
                    _shippingIntransit.OWNER_ID = order.OWNER_ID;
                    _shippingIntransit.SKU_OWNER_ID = order.SKU_OWNER_ID;
                    _shippingIntransit.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                    _shippingIntransit.WH_ID = order.WH_ID;
                    AutoFillModelData(_shippingIntransit);
                    // The header is inserted before its detail and status rows, which all carry
                    // its INTRANSIT_ID.
                    intransitRepo.Insert(_shippingIntransit);

                    //生成在途ID
                    decimal seqNo = 1M;
                    List<shipping_intransit_detail> addDetailList = new List<shipping_intransit_detail>();
                    if (!StringHelper.IsEmpty(histories))
                    {
                        foreach (var item in histories)
                        {
                            bool isNew = false;
                            var lotProWhere = CommonMethod.GetLotProWhere(item);
                            var prodatewhere = new List<object[]>();

                            //批属性单独推送
                            foreach (var item1 in lotProWhere.Where(w => new string[] { "PRODUCE_DATE", "EXPIRE_DATE" }.Contains(w[0].ToString())).ToList())
                            {
                                prodatewhere.Add(item1);
                                lotProWhere.Remove(item1);
                            }

                            //排除生产日期和过期日期
                            var detailWhere = CommonMethod.ScreenListWhere<shipping_intransit_detail>(null, lotProWhere, true, false, true);
                            var detail = addDetailList.Where(detailWhere.Compile()).ToList();
                            //过滤批次属性
                            var prodate = prodatewhere.FirstOrDefault(f => f[0].ToString() == "PRODUCE_DATE");

                            if (prodate != null)
                            {
                                detail = detail.Where(w => w.PRODUCE_DATE == DateTime.Parse(prodate[1].ToString())).ToList();
                            }

                            var expdate = prodatewhere.FirstOrDefault(f => f[0].ToString() == "EXPIRE_DATE");
                            if (expdate != null)
                            {
                                detail = detail.Where(w => w.EXPIRE_DATE == DateTime.Parse(expdate[1].ToString())).ToList();
                            }

                            var shipping_intransit_detail = detail.FirstOrDefault(n => n.ORDER_LINE_ID == item.ORDER_LINE_ID);
                            decimal? exterLineID = order.shipping_order_detail?.FirstOrDefault(d => d.LINE_ID == item.ORDER_LINE_ID)?.EXTERNAL_LINE_ID;
                            // Same rule as the other branch: a known external line number
                            // overrides the match by order line.
                            if (exterLineID != null)
                                shipping_intransit_detail = detail.FirstOrDefault(n => n.EXTERNAL_LINE_ID == exterLineID);
                            if (shipping_intransit_detail == null)
                            {
                                shipping_intransit_detail = CommonMethod.MapData<shipping_detail_history, shipping_intransit_detail>(item, new shipping_intransit_detail());
                                shipping_intransit_detail.INTRANSIT_ID = _shippingIntransit.INTRANSIT_ID;
                                shipping_intransit_detail.INTRANSIT_STATUS = IntransitStatus.New; ;
                                shipping_intransit_detail.LINE_ID = seqNo;
                                shipping_intransit_detail.ORDER_LINE_ID = item.ORDER_LINE_ID;
                                shipping_intransit_detail.EXTERNAL_LINE_ID = exterLineID;
                                shipping_intransit_detail.INTRANSIT_QTY = item.SHIPPED_QTY;
                                isNew = true;
                                CommonMethod.ConvertNULL(shipping_intransit_detail);
                            }
                            else
                            {
                                shipping_intransit_detail.INTRANSIT_QTY = CommonMethod.GetDecPlus(shipping_intransit_detail.INTRANSIT_QTY, item.SHIPPED_QTY);
                            }
                            AutoFillModelData(shipping_intransit_detail);
                            IntransitDetailLot(shipping_intransit_detail);
                            // Rows that merged are already in addDetailList and tracked only
                            // there, so they need no separate update call.
                            if (isNew)
                            {
                                addDetailList.Add(shipping_intransit_detail);
                            }

                            item.SHIPPING_INTRANSIT_ID = _shippingIntransit.INTRANSIT_ID;
                            item.IS_SHIPPING_INTRANSIT = "Y";
                            AutoFillModelData(item);
                            shipping_detail_historyRepo.Update(item);
                            // Unlike the other branch, seqNo advances on every history, merged or
                            // not. Histories new, merged, new therefore get LINE_IDs 1 and 3.
                            seqNo++;
                        }
                    }
                    // The list is added even when empty. Like the status rows, these rows are only
                    // added to the context here, and saving them is left to the caller's unit of
                    // work.
                    _unitofWork.DataContext.shipping_intransit_detail.AddRange(addDetailList);
                    // One status row is built for each code of the IntransitStatus system code
                    // list, in SEQ_NO order, giving the header its full status track up front.
                    var statuswithDesc = CacheMethod.GetSysCodeDetail("IntransitStatus", unity);
                    //主档状态
                    List<shipping_intransit_status> shippingIntransitStatusList = new List<shipping_intransit_status>();
                    foreach (var sd in statuswithDesc.OrderBy(o => o.SEQ_NO).ToList())
                    {
                        shipping_intransit_status shipping_intransit_status = new shipping_intransit_status();
                        shipping_intransit_status.GUID = Guid.NewGuid().ToString("N");
                        shipping_intransit_status.WH_ID = whInfo != null ? whInfo.WH_GID : string.Empty;
                        shipping_intransit_status.INTRANSIT_ID = _shippingIntransit.INTRANSIT_ID;
                        // A null login user throws here. The catch block then reports the failure.
                        shipping_intransit_status.EXECUTE_BY = userInfo.UserID;
                        //默认为创建状态
                        if (sd.SYS_CODE == IntransitStatus.New)
                        {
                            shipping_intransit_status.EXECUTE_B_DATE = DateTime.Now;
                            shipping_intransit_status.EXECUTE_E_DATE = DateTime.Now;

                        }
                        shipping_intransit_status.SEQ_NO = sd.SEQ_NO;
                        // Status codes must be numeric. A non-numeric SYS_CODE throws
                        // FormatException and fails the call.
                        shipping_intransit_status.STATUS = int.Parse(sd.SYS_CODE);
                        shipping_intransit_status.STATUS_NAME = sd.SYS_CODE_DESCR_CH;
                        AutoFillModelData(shipping_intransit_status);
                        shippingIntransitStatusList.Add(shipping_intransit_status);
                    }
                    _unitofWork.DataContext.shipping_intransit_status.AddRange(shippingIntransitStatusList);
                }
                // On success, OTHER_INFO returns the in-transit ID, whether it was reused,
                // supplied or newly generated.
                messageList.Add(new SyncResult() { WH_ID = "", DATA_ID = order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "Y", ERROR_MSG = C.R("Outbound_000101"), OTHER_INFO = _shippingIntransit.INTRANSIT_ID });
            }
            catch (Exception ex)
            {
                // Rows already added to the DataContext or passed to the repositories before the
                // exception are not undone here.
                messageList.Add(new SyncResult() { WH_ID = "", DATA_ID = order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("Outbound_000250") + ":" + ex.Message });
            }
            // Exactly one result is ever added, either the success at the end of the try block or
            // the failure in the catch, so index 0 is always that result.
            return messageList[0];
        }

        /// <summary>
        /// Reads setting SYS-10250 on every call. Only the exact, case-sensitive value "Y" runs
        /// AutoMapper.Extend from the detail into a new LotAttributeDTO. Any other value, including
        /// null, leaves the detail untouched.
        /// </summary>
        private void IntransitDetailLot(shipping_intransit_detail detail)
        {
            //2021-12-17 绑定批属性
            var isStockReceiveLot = SCM.WMS7.Service.Common.Cache.CacheSysSetting.GetSettingValue(_unity, "SYS-10250", null);
            if (isStockReceiveLot == "Y")
            {
                var proData = new LotAttributeDTO();

                SCM.WMS7.DTO.AutoMapper.Extend(detail, proData, string.Empty, true, null);
            }

        }

    }
}
