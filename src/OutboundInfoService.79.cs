/*
 * These methods bill a shipping equipment line, review it or undo the review, recommend carton
 * types for shipping orders, and split shipping order detail lines. Each method gets its
 * repositories and unit of work from a container, built from the warehouse config when the caller
 * passes none, and saves through that unit of work's Commit. Failures are caught and returned as
 * an error string or as SyncResult entries with IS_OK "N", so callers check the results rather
 * than catching exceptions. Performcharge ends by moving the equipment to a cost-check status, and
 * EquipmentReview only accepts equipment in CostCheck, so billing comes before review;
 * CancelEquipmentReview only accepts equipment already in Review.
 */
using Quantum.Applications.Common.Extensions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Message.IService.Proxy;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// Returns an empty string on success, or a localized prefix plus the exception message; no
        /// exception leaves this method. If no equipment row matches guid, nothing changes and the
        /// empty string is returned. Several commits run one after another, so a failure partway
        /// leaves the earlier commits saved.
        /// </summary>
        public string Performcharge(string guid, string invoiceNo, List<CostInfoQueryDTO> extraCosts, ReceivableInfo receivableInfo, WHConfigQueryDTO wh = null)
        {
            var errorMsg = string.Empty;
            var userSessionId = UserContext.GetUserSessionID();
            // wh is passed by reference; every repository and the unit of work below come from the
            // container returned here.
            var u = UnityTool.GetUnityContainer(ref wh);
            var crudShippingOrder = u.Resolve<CrudRepository<shipping_order>>();
            var crudShippingEquipmentDetail = u.Resolve<CrudRepository<shipping_equipment_detail>>();
            var crudBillReceivable = u.Resolve<CrudRepository<billing_receivable>>();
            var crudBillReceivableDetail = u.Resolve<CrudRepository<billing_receivable_detail>>();
            var crudBillInvoiceStatus = u.Resolve<CrudRepository<billing_invoice_status>>();
            var crudInvLLL = u.Resolve<CrudRepository<vinv_lot_loc_lpn>>();
            var crudChargeTollgate = u.Resolve<CrudRepositoryBase>();
            var loginUser = UserContext.GetLoginUser();
            var rep = u.Resolve<UnitOfWork<scmwmsContext>>();

            try
            {
                var equmentInfo = crudShippingEquipmentDetail.GetByQuery(s => s.GUID == guid).FirstOrDefault();
                if (equmentInfo != null)
                {
                    // A supplied receivableInfo has its header, detail and status rows stamped,
                    // then stored, and the equipment is marked billed with UDF1 set to the new
                    // RECEIVABLE_ID. Without it, the equipment's existing UDF1 is used to find an
                    // earlier receivable.
                    if (receivableInfo != null)
                    {
                        AutoFillModelData(receivableInfo.Receivable);
                        foreach (var v in receivableInfo.Details)
                        {
                            AutoFillModelData(v);
                        }
                        foreach (var s in receivableInfo.Status)
                        {
                            AutoFillModelData(s);
                        }
                        crudBillReceivable.Insert(receivableInfo.Receivable);
                        // Details and statuses are added straight to rep's DataContext, so they
                        // are saved only by the Commit below.
                        rep.DataContext.billing_receivable_detail.AddRange(receivableInfo.Details);
                        rep.DataContext.billing_invoice_status.AddRange(receivableInfo.Status);
                        equmentInfo.IS_BILLING = "Y";
                        equmentInfo.SHIPPING_EQUIPMENT_UDF1 = receivableInfo.Receivable.RECEIVABLE_ID;
                        equmentInfo.UPDATED_DATE = DateTime.Now;
                        equmentInfo.UPDATED_BY = loginUser.UserID;
                        crudShippingEquipmentDetail.Update(equmentInfo);
                        rep.Commit();
                    }
                    // The shipping order is marked billed whether or not receivableInfo was
                    // supplied.
                    var shippingOrderInfo = crudShippingOrder.GetByID(equmentInfo.SHIPPING_ORDER_ID);
                    if (shippingOrderInfo != null)
                    {
                        shippingOrderInfo.IS_BILLING = "Y";
                        crudShippingOrder.Update(shippingOrderInfo);
                        rep.Commit();
                    }
                    //进行数据状态的验证
                    var brreceivable = crudBillReceivable.GetByID(equmentInfo.SHIPPING_EQUIPMENT_UDF1);
                    if (brreceivable != null)
                    {
                        crudBillReceivable.Reload(brreceivable);
                    }
                    // Status, invoice number and extra-cost handling run only when the receivable
                    // exists and has a payment mode; otherwise control goes straight to the
                    // equipment status update.
                    if (brreceivable != null && !String.IsNullOrEmpty(brreceivable.PAYMENT_MODE))
                    {
                        decimal status = brreceivable.STATUS;
                        // Mode "S100" sends an event carrying the outbound id, order id, total
                        // contract charge, the last dot-separated part of WH_ID (for example
                        // "A.B.WH1" gives "WH1"), the charge object and the user. A result with
                        // Flag false throws, which ends in the catch below with earlier commits
                        // kept; a null result is not treated as failure.
                        if (brreceivable.PAYMENT_MODE == "S100")
                        {
                            //通知支付系统
                            var result = MsgServiceProxy.GetInstance().ExcuteEvent("", C.R("OutboundInfoService_000305"), loginUser.TTID,
                                JsonConvert.JsonSerializer(new[] { shippingOrderInfo?.OUTBOUND_ID, C.R("OutboundInfoService_000306"), shippingOrderInfo?.SHIPPING_ORDER_ID,
                                brreceivable.TOTAL_CONTRACT_CHARGE.ToString(),shippingOrderInfo !=null?shippingOrderInfo.WH_ID.Split(".").LastOrDefault():null,
                                brreceivable.CHARGE_OBJECT_ID, brreceivable.CHARGE_OBJECT_NAME, C.R("OutboundInfoService_000307"),loginUser.UserID}));
                            if (result != null && !result.Flag)
                            {
                                throw new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000308"), result.Msg)));
                            }
                        }
                        // For modes other than "30", the status is rebuilt from invoice status
                        // rows with STATUS up to 30, taken in SEQ_NO order. It starts at 10 and
                        // ends as the STATUS of the last row used. Example: rows 10, 15, 20 give
                        // 20. With no rows it stays 10. Mode "30" keeps the receivable's stored
                        // STATUS.
                        if (brreceivable.PAYMENT_MODE != "30")
                        {
                            var statusList = crudBillInvoiceStatus.GetByQuery(q => q.INVOICE_ID == brreceivable.RECEIVABLE_ID)
                                .OrderBy(o => o.SEQ_NO).Where(s => s.STATUS <= 30).ToList();
                            status = 10;
                            if (statusList != null && statusList.Count > 0)
                            {
                                foreach (var item in statusList)
                                {
                                    // Rows with status 15 are neither stamped with an execute date
                                    // nor counted toward the final status.
                                    if (item.STATUS.ToString() == "15") continue;
                                    if ((brreceivable.PAYMENT_MODE == "30") && (item.STATUS == 20 || item.STATUS == 30)) continue;
                                    //更新为执行中
                                    if ((item.EXECUTE_DATE == null || item.EXECUTE_DATE == DateTime.MinValue))
                                    {
                                        item.EXECUTE_DATE = DateTime.Now;
                                        item.EXECUTE_BY = loginUser.UserID;
                                        crudBillInvoiceStatus.Update(item);
                                    }
                                    status = (decimal)item.STATUS;
                                }
                            }
                        }

                        // These values are set on the loaded receivable but saved only by the
                        // Update and Commit at the end of this block.
                        brreceivable.INVOICE_NO = invoiceNo;
                        brreceivable.STATUS = status;
                        brreceivable.UPDATED_DATE = DateTime.Now;
                        brreceivable.UPDATED_BY = loginUser.UserID;
                        //添加临时加收项目
                        if (extraCosts != null && extraCosts.Count > 0)
                        {
                            var number = 0;
                            var lastDetail = crudBillReceivableDetail.GetByPage(n => n.RECEIVABLE_ID == brreceivable.RECEIVABLE_ID, new Quantum.FrameWorkCore.EFEx.DynamicSearch.PageInfo()
                            {
                                PageSize = 1,
                                SortField = "LINE_ID",
                                SortDirection = "DESC"
                            }, out number).FirstOrDefault();
                            var lines = lastDetail == null ? 1 : lastDetail.LINE_ID + 1;
                            var lArray = AutoMapper.Map<CostInfoQueryDTO, billing_receivable_detail>(extraCosts);
                            foreach (var item in lArray)
                            {
                                // Extra cost lines are marked New and IS_SYS "N", setting them
                                // apart from rows marked otherwise.
                                item.RECEIVABLE_STATUS_SC = ProcessStatus.New.ToString();
                                item.IS_SYS = "N";
                                item.LINE_ID = lines++;
                                AutoFillModelData(item);
                                crudBillReceivableDetail.Insert(item);
                                // Each extra line's RECEIVABLE_CHARGE is added to the receivable
                                // total, with null counting as 0; TOTAL_CONTRACT_CHARGE is left as
                                // it is.
                                brreceivable.TOTAL_RECEIVABLE_CHARGE = brreceivable.TOTAL_RECEIVABLE_CHARGE + (item.RECEIVABLE_CHARGE ?? 0M);
                            }
                        }

                        crudBillReceivable.Update(brreceivable);
                        rep.Commit();
                    }

                    // Runs for every found equipment row, with or without a receivable, once the
                    // steps above succeed.
                    equmentInfo.EQIPMENT_STATUS = OrderEquipmentStatus.CostCheck.ToString();
                    equmentInfo.UPDATED_DATE = DateTime.Now;
                    equmentInfo.UPDATED_BY = loginUser.UserID;
                    crudShippingEquipmentDetail.Update(equmentInfo);
                    rep.Commit();
                }

            }
            catch (Exception ex)
            {
                // The localized prefix and the exception message are joined with a colon.
                errorMsg = C.R("VAS_000274") + ":" + ex.Message;
            }
            return errorMsg;
        }

        /// <summary>
        /// 设备复核
        /// </summary>
        public List<SyncResult> EquipmentReview(List<string> equGuids, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            // A caller can pass its own work context so this runs within it; otherwise one is
            // built from wh.
            if (unity==null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var rep = unity.Resolve<CrudRepositoryBase>();
            var repHelper = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // GUIDs with no matching row get no result entry, so the result list can be shorter
            // than equGuids.
            var shippingEquipmentDetailLst = rep.GetByQuery<shipping_equipment_detail>(n => equGuids.Contains(n.GUID));
            var torbezaService = unity.Resolve<TorbezaService>();

            foreach (var item in shippingEquipmentDetailLst)
            {
                var oldStatus = item.EQIPMENT_STATUS;
                var oldReviewBy = item.EQUIPMENT_REVIEW_BY;
                var oldReviewDate = item.EQUIPMENT_REVIEW_DATE;
                try
                {
                    // Rows not in CostCheck get an "N" result carrying the line and equipment
                    // number but no DATA_ID, and are left unchanged.
                    if (item.EQIPMENT_STATUS != ShippingEquipmentStatus.CostCheck)
                    {
                        syncResult.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("OutboundInfoService_000309"), item.LINE_ID, item.EQUIPMENT_NO)
                        });
                        continue;
                    }
                    item.EQIPMENT_STATUS = ShippingEquipmentStatus.Review;
                    item.EQUIPMENT_REVIEW_BY = UserContext.GetLoginUser().UserID;
                    item.EQUIPMENT_REVIEW_DATE = DateTime.Now;
                    // The operation record is written before Commit; an exception from either goes
                    // to the catch, which restores the item's previous values.
                    ShippingOrderOperationNew(item.SHIPPING_ORDER_ID, "OutboundInfoService_000285", "", "OutboundInfoService_000310");
                    // Each item is committed on its own, so items before a failure stay reviewed.
                    repHelper.Commit();
                    syncResult.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = item.GUID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = C.R("VAS_000002"),
                    });
                }
                catch (Exception ex)
                {
                    // The status, reviewer and review date are put back on the loaded entity so
                    // the failed item no longer shows Review in memory.
                    item.EQIPMENT_STATUS = oldStatus;
                    item.EQUIPMENT_REVIEW_BY = oldReviewBy;
                    item.EQUIPMENT_REVIEW_DATE = oldReviewDate;
                    syncResult.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = item.GUID,
                        DATA_LINE_ID = "0",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                }
            }

            try
            {
                // The whole loaded list is passed, including skipped and failed items; an
                // exception here is only logged and does not change the results.
                torbezaService.SendReviewMessage(shippingEquipmentDetailLst);
            }
            catch (Exception ex)
            {
                LogEx.LogDebug(ex.Message);
            }

            return syncResult;
        }

        /// <summary>
        /// 取消设备复核
        /// </summary>
        public List<SyncResult> CancelEquipmentReview(List<string> equGuids, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            // Mirrors EquipmentReview: only rows in Review return to CostCheck, reviewer and date
            // are cleared, each item is committed separately, and no review message is sent.
            List<SyncResult> syncResult = new List<SyncResult>();
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var rep = unity.Resolve<CrudRepositoryBase>();
            var repHelper = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var shippingEquipmentDetailLst = rep.GetByQuery<shipping_equipment_detail>(n => equGuids.Contains(n.GUID));

            foreach (var item in shippingEquipmentDetailLst)
            {
                var oldStatus = item.EQIPMENT_STATUS;
                var oldReviewBy = item.EQUIPMENT_REVIEW_BY;
                var oldReviewDate = item.EQUIPMENT_REVIEW_DATE;
                try
                {
                    if (item.EQIPMENT_STATUS != ShippingEquipmentStatus.Review)
                    {
                        syncResult.Add(new SyncResult
                        {
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("OutboundInfoService_000311"), item.LINE_ID, item.EQUIPMENT_NO)
                        });
                        continue;
                    }
                    // Clearing the reviewer and date leaves the row as a CostCheck row with no
                    // review data.
                    item.EQIPMENT_STATUS = ShippingEquipmentStatus.CostCheck;
                    item.EQUIPMENT_REVIEW_BY = null;
                    item.EQUIPMENT_REVIEW_DATE = null;
                    ShippingOrderOperationNew(item.SHIPPING_ORDER_ID, "OutboundInfoService_000285", "", "OutboundInfoService_000312");
                    repHelper.Commit();
                    syncResult.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = item.GUID,
                        DATA_LINE_ID = item.LINE_ID.ToString(),
                        IS_OK = "Y",
                        ERROR_MSG = C.R("VAS_000002"),
                    });
                }
                catch (Exception ex)
                {
                    // Restores the in-memory values so a failed cancel still shows the row as
                    // reviewed.
                    item.EQIPMENT_STATUS = oldStatus;
                    item.EQUIPMENT_REVIEW_BY = oldReviewBy;
                    item.EQUIPMENT_REVIEW_DATE = oldReviewDate;
                    syncResult.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = item.GUID,
                        DATA_LINE_ID = "0",
                        IS_OK = "N",
                        ERROR_MSG = ex.Message,
                    });
                }
            }
            return syncResult;
        }


        #region 物联网系统
        /// <summary>
        /// 智能推荐箱型
        /// </summary>
        public List<SyncResult> RecommendCartonType(string shippingorderids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> list = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            // Ids are comma-separated with empty entries dropped, so "A,,B" yields A and B; ids
            // with no matching order are silently ignored.
            var ids = shippingorderids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var crudShippingOrder = unity.Resolve<CrudRepository<shipping_order>>();
            var crudShippingTradePartner = unity.Resolve<CrudRepository<shipping_trade_partner>>();
            var op = unity.Resolve<OutboundFunction>();
            var comMethod = unity.Resolve<OutboundCommonMethod>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            try
            {
                var shippingOrders = crudShippingOrder.GetByQuery(s => ids.Contains(s.SHIPPING_ORDER_ID));
                if (shippingOrders != null && shippingOrders.Count > 0)
                {
                    foreach (var item in shippingOrders)
                    {
                        var shippingTradePartner = crudShippingTradePartner.GetByQuery(s => s.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID).FirstOrDefault();
                        // "N/A" is passed when the order has no trade partner row.
                        var carrierId = "N/A";
                        if (shippingTradePartner != null)
                        {
                            carrierId = shippingTradePartner.CARRIER_ID;
                        }
                        // The owner's SYS-10019 setting value is used when present and non-empty;
                        // otherwise "N/A" is passed.
                        var setting = CacheMethod.GetSetting("SYS-10019", item.OWNER_ID, unity);//获取货主APP板规则
                        var steelVolume = "N/A";
                        if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
                        {
                            steelVolume = setting.VALUE;
                        }
                        var boxTypeId = op.AutoRecommendedCarton(item.SHIPPING_ORDER_ID, carrierId, steelVolume, unity);
                        // Only orders that get a non-empty carton id log the operation and add a
                        // success entry. Orders with no recommendation add nothing, so an empty
                        // list can simply mean nothing was recommended.
                        if (!string.IsNullOrEmpty(boxTypeId))
                        {
                            ShippingOrderOperationNew(item.SHIPPING_ORDER_ID, "OutboundInfoService_000143", "", "OutboundInfoService_000313"); //更新推荐箱型
                            // DATA_ID holds the whole input string, not the single order id, so
                            // several success entries can look the same.
                            list.Add(new SyncResult
                            {
                                WH_ID = "",
                                DATA_ID = shippingorderids,
                                DATA_LINE_ID = "",
                                IS_OK = "Y",
                                ERROR_MSG = C.R("OutboundInfoService_000314")
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // One exception stops the remaining orders and adds a single "N" entry; success
                // entries added earlier stay in the list.
                list.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = shippingorderids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("OutboundInfoService_000315") + ex.Message
                });
            }
            return list;
        }
        #endregion 物联网系统

        /// <summary>
        /// Looks up the detail by order id and line id; a missing line returns "N" with the line id
        /// and makes no change.
        /// </summary>
        public SyncResult SplitShippingOrderDetail(string shippingOrderId, decimal lineId, int step)
        {
            SyncResult result = new SyncResult();

            // Uses the class-level Unity container rather than one built from a warehouse config.
            var rep = Unity.Resolve<CrudRepositoryBase>();

            var orderDetail = rep.GetByID<shipping_order_detail>(shippingOrderId, lineId);

            if (orderDetail != null)
            {
                try
                {
                    // Delegates to the four-argument overload with a one-line list and false; only
                    // an exception from it marks the result "N".
                    SplitShippingOrderDetail(shippingOrderId, new List<decimal>() { orderDetail.LINE_ID }, step, false);
                    try
                    {
                        // A failure while writing the operation record is only debug-logged, so a
                        // successful split is still reported as "Y".
                        ShippingOrderOperationNew(shippingOrderId, "OutboundInfoService_000032", "", "OutboundInfoService_000316");
                    }
                    catch (Exception exLog)
                    {
                        LogEx.LogDebug(exLog.Message);
                    }
                    result = new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = shippingOrderId
                    };
                }
                catch (Exception ex)
                {
                    result = new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = shippingOrderId,
                        ERROR_MSG = ex.Message
                    };
                }
            }
            else
            {
                result = new SyncResult
                {
                    IS_OK = "N",
                    DATA_ID = shippingOrderId,
                    DATA_LINE_ID = lineId.ToString(),
                    ERROR_MSG = C.R("OutboundInfoService_000317")
                };
            }
            return result;
        }

        /// <summary>
        /// Expects a non-null list; an empty list returns an empty result without querying.
        /// </summary>
        public List<SyncResult> SplitShippingOrderDetail(List<string> shippingOrderIds, int step)
        {
            var lstRes = new List<SyncResult>();
            if (shippingOrderIds.Count > 0)
            {
                var rep = Unity.Resolve<CrudRepositoryBase>();

                // Details for all requested orders are loaded in one query, then filtered per
                // order below.
                List<shipping_order_detail> orderDetails = rep.GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));

                // Each order is split and reported on its own, so one failure does not stop the
                // rest. A repeated id is processed again, and an id with no details is still
                // passed on with an empty line list.
                foreach (var orderId in shippingOrderIds)
                {
                    try
                    {
                        SplitShippingOrderDetail
                            (orderId,
                            orderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).Select(n => n.LINE_ID).ToList(), step, false);

                        try
                        {
                            // As in the single-line overload, an operation-log failure is logged
                            // and does not affect the result.
                            ShippingOrderOperationNew(orderId, "OutboundInfoService_000032", "", "OutboundInfoService_000316");
                        }
                        catch (Exception exLog)
                        {
                            LogEx.LogDebug(exLog.Message);
                        }

                        lstRes.Add(new SyncResult
                        {
                            IS_OK = "Y",
                            DATA_ID = orderId
                        });
                    }
                    catch (Exception ex)
                    {
                        lstRes.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = orderId,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }
            return lstRes;
        }
    }
}
