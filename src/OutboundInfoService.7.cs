using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.Contract.Message.IService.Proxy;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CommonMessage;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Transactions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IService.IOutboundInfoService
    {
        public List<SyncResult> CancelEquipmentPicked(List<string> equGuids, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            var result = new List<SyncResult>();
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            var pickProcessor = new PickProcessor(unity);
            var crudService = unity.Resolve<CrudRepositoryBase>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var equDetails = crudService.GetByQuery<shipping_equipment_detail>(w => equGuids.Contains(w.GUID), true);
            // Orders are loaded once for all guids, and CheckCancelPicked checks each line against
            // this shared list.
            var orderIds = equDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray();
            var orders = crudService.GetByQuery<shipping_order>(s => orderIds.Contains(s.SHIPPING_ORDER_ID), true);
            foreach (var guid in equGuids)
            {
                try
                {
                    var shippingEquDetail = equDetails.FirstOrDefault(s => s.GUID == guid);
                    CheckCancelPicked(unity, orders, shippingEquDetail);
                    var pickUdf3 = shippingEquDetail.LINE_ID.ToString();
                    var pickUdf4 = shippingEquDetail.EQUIPMENT_NO;
                    // Only picks with a picked quantity are cancelled. They are matched to this
                    // loading line by PICK_UDF3 holding the equipment LINE_ID as text and
                    // PICK_UDF4 holding the equipment number.
                    var pickDetails = crudService.GetByQuery<shipping_pick_detail>(s => s.SHIPPING_ORDER_ID == shippingEquDetail.SHIPPING_ORDER_ID && s.PICK_UDF3 == pickUdf3 && s.PICK_UDF4 == pickUdf4 && s.PICKED_QTY > 0, true);
                    if (pickDetails.Count > 0)
                    {
                        // Picks without an order line are grouped under key 0, so they are
                        // cancelled together in a single SetProcessData/Cancel pass.
                        var groupPickDetails = pickDetails.GroupBy(s => s.ORDER_LINE_ID ?? 0);
                        // All cancels and the status change for one equipment line commit or roll
                        // back together. The rethrow reaches the outer catch, which records an "N"
                        // result for this guid.
                        using (var transaction = uow.DataContext.Database.BeginTransaction())
                        {
                            try
                            {
                                foreach (var pickDetail in groupPickDetails)
                                {
                                    pickProcessor.SetProcessData(shippingEquDetail.SHIPPING_ORDER_ID, pickDetail.Key, true, true);
                                    pickProcessor.Cancel(pickDetail.ToList());
                                }

                                // The status returns to Review only when picks were cancelled. A
                                // line with no picked quantity keeps its status but still reports
                                // "Y".
                                shippingEquDetail.EQIPMENT_STATUS = ShippingEquipmentStatus.Review;
                                uow.Commit(true);
                                transaction.Commit();
                            }
                            catch (Exception ex)
                            {
                                transaction.Rollback();
                                throw ex;
                            }
                        }
                    }

                    // This is added before the order is released. If the release throws, the outer
                    // catch adds a second result with "N" for the same guid.
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = guid, DATA_LINE_ID = shippingEquDetail.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = C.R("VAS_000002") });

                    //釋放出貨訂單
                    ShippingOrderOperationNew(shippingEquDetail.SHIPPING_ORDER_ID, "OutboundInfoService_000285", string.Empty, "OutboundInfoService_000301", "SHIPPING_ORDER");
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = guid, DATA_LINE_ID = "0", IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        public string Performcharge(string guid, string invoiceNo, List<CostInfoQueryDTO> extraCosts, ReceivableInfo receivableInfo, WHConfigQueryDTO wh = null)
        {
            string result = string.Empty;
            var userSessionid = UserContext.GetUserSessionID();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var crudShippingOrder = unity.Resolve<CrudRepository<shipping_order>>();
            var crudShippingEquDetail = unity.Resolve<CrudRepository<shipping_equipment_detail>>();
            var crudReceivable = unity.Resolve<CrudRepository<billing_receivable>>();
            var crudReceivableDetail = unity.Resolve<CrudRepository<billing_receivable_detail>>();
            var crudInvoiceStatus = unity.Resolve<CrudRepository<billing_invoice_status>>();
            var crudStockLocView = unity.Resolve<CrudRepository<vinv_lot_loc_lpn>>();
            var crudBase = unity.Resolve<CrudRepositoryBase>();
            var login = UserContext.GetLoginUser();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Errors never propagate. An empty return means success, and otherwise the text
            // carries the error message. Each step commits on its own, so a later failure leaves
            // earlier steps saved.
            try
            {
                var shippingEquDetail = crudShippingEquDetail.GetByQuery(s => s.GUID == guid, true).FirstOrDefault();
                if (shippingEquDetail != null)
                {
                    //保存账单
                    if (receivableInfo != null)
                    {
                        AutoFillModelData(receivableInfo.Receivable);
                        foreach (var item in receivableInfo.Details)
                        {
                            AutoFillModelData(item);
                        }
                        foreach (var item in receivableInfo.Status)
                        {
                            AutoFillModelData(item);
                        }
                        crudReceivable.Insert(receivableInfo.Receivable);
                        uow.DataContext.billing_receivable_detail.AddRange(receivableInfo.Details);
                        uow.DataContext.billing_invoice_status.AddRange(receivableInfo.Status);
                        // The loading line is marked billed and linked to the new receivable in
                        // the same commit that stores the bill, its lines and its invoice steps.
                        shippingEquDetail.IS_BILLING = "Y";
                        shippingEquDetail.SHIPPING_EQUIPMENT_UDF1 = receivableInfo.Receivable.RECEIVABLE_ID;
                        shippingEquDetail.UPDATED_DATE = DateTime.Now;
                        shippingEquDetail.UPDATED_BY = login.UserID;
                        crudShippingEquDetail.Update(shippingEquDetail);
                        uow.Commit(true);
                    }

                    //修改出貨訂單狀態
                    var shippingOrder = crudShippingOrder.GetByID(shippingEquDetail.SHIPPING_ORDER_ID);
                    if (shippingOrder != null)
                    {
                        shippingOrder.IS_BILLING = "Y";
                        crudShippingOrder.Update(shippingOrder);
                        uow.Commit(true);
                    }

                    // The receivable id is read back from SHIPPING_EQUIPMENT_UDF1, which is set
                    // above or by an earlier charge of the same line. Reload pulls the stored
                    // values, so the payment mode and totals come from the database.
                    var brreceivable = crudReceivable.GetByID(shippingEquDetail.SHIPPING_EQUIPMENT_UDF1);
                    crudReceivable.Reload(brreceivable);
                    if (!string.IsNullOrEmpty(brreceivable.PAYMENT_MODE))
                    {
                        // Only mode "S100" raises the payment event. If the event reports failure,
                        // the throw skips the later steps, but the bill and order flags committed
                        // above stay saved.
                        if (brreceivable.PAYMENT_MODE == "S100")
                        {
                            SCM.Message.Service.IService.IMsgService proxy = SCM.Contract.Message.IService.Proxy.MsgServiceProxy.GetInstance();
                            var resss = proxy.ExcuteEvent(
                                                   "",
                                                   C.R("OutboundInfoService_000305"),
                                                   login.TTID,
                                                   JsonConvert.JsonSerializer(new object[] { shippingOrder?.OUTBOUND_ID, C.R("OutboundInfoService_000306"), shippingOrder?.SHIPPING_ORDER_ID, brreceivable.TOTAL_CONTRACT_CHARGE.ToString(),
                                                       shippingOrder == null ? null : shippingOrder.WH_ID.Split('.').LastOrDefault(), brreceivable.CHARGE_OBJECT_ID, brreceivable.CHARGE_OBJECT_NAME, C.R("OutboundInfoService_000307"), login.UserID },
                                                   false));
                            if (resss != null && !resss.Flag)
                            {
                                throw new BusinessException(C.R(string.Format(C.R("OutboundInfoService_000308"), resss.Msg)));
                            }
                        }

                        // With PAYMENT_MODE "30" no steps are walked, and the receivable keeps the
                        // status it already has.
                        decimal status = brreceivable.STATUS;

                        //账单如果手动支付无需此处处理
                        if (brreceivable.PAYMENT_MODE != "30")
                        {
                            // Only invoice steps with STATUS up to 30 are walked, in SEQ_NO order.
                            // The receivable ends on the STATUS of the last step processed, or 10
                            // if there are none. For example, steps 10, 15 and 20 give 20, because
                            // 15 is skipped.
                            var invoiceStatusList = crudInvoiceStatus.GetByQuery(q => q.INVOICE_ID == brreceivable.RECEIVABLE_ID, true).OrderBy(o => o.SEQ_NO).Where(s => s.STATUS <= 30).ToList();
                            status = 10;
                            if (invoiceStatusList != null && invoiceStatusList.Count > 0)
                            {
                                foreach (var invoiceStatus in invoiceStatusList)
                                {
                                    if (invoiceStatus.STATUS.ToString() == "15") continue;

                                    if (brreceivable.PAYMENT_MODE == "30" && (invoiceStatus.STATUS == 30 || invoiceStatus.STATUS == 20)) continue;

                                    // Only steps not yet executed are stamped, so a repeated
                                    // charge does not overwrite an earlier execution time or user.
                                    if (invoiceStatus.EXECUTE_DATE == null || invoiceStatus.EXECUTE_DATE == default(DateTime))
                                    {
                                        invoiceStatus.EXECUTE_DATE = DateTime.Now;
                                        invoiceStatus.EXECUTE_BY = login.UserID;
                                        crudInvoiceStatus.Update(invoiceStatus);
                                    }
                                    status = (decimal)invoiceStatus.STATUS;
                                }
                            }
                        }

                        brreceivable.INVOICE_NO = invoiceNo;
                        brreceivable.STATUS = status;
                        brreceivable.UPDATED_DATE = DateTime.Now;
                        brreceivable.UPDATED_BY = login.UserID;

                        if (extraCosts != null && extraCosts.Count > 0)
                        {
                            int iCount = 0;
                            var lastDetails = crudReceivableDetail.GetByPage(n => n.RECEIVABLE_ID == brreceivable.RECEIVABLE_ID,
                                new PageInfo() { PageSize = 1, SortField = "LINE_ID", SortDirection = "DESC" }, out iCount).FirstOrDefault();
                            // New lines continue after the highest existing LINE_ID. For example,
                            // if the highest is 4, two extra costs get 5 and 6. If the receivable
                            // has no lines, numbering starts at 1.
                            decimal lineId = lastDetails == null ? 1 : lastDetails.LINE_ID + 1;

                            //插入临时费用
                            var extraCostDetails = SCM.WMS7.DTO.AutoMapper.Map<CostInfoQueryDTO, billing_receivable_detail>(extraCosts);
                            foreach (var detail in extraCostDetails)
                            {
                                detail.RECEIVABLE_STATUS_SC = ProcessStatus.New.ToString();
                                detail.IS_SYS = "N";
                                detail.LINE_ID = lineId++;
                                AutoFillModelData(detail);
                                crudReceivableDetail.Insert(detail);
                                // Each extra cost is added to the receivable total, and a null
                                // charge counts as 0.
                                brreceivable.TOTAL_RECEIVABLE_CHARGE = brreceivable.TOTAL_RECEIVABLE_CHARGE + (detail.RECEIVABLE_CHARGE ?? 0);
                            }
                        }

                        crudReceivable.Update(brreceivable);
                        uow.Commit(true);
                    }

                    //修改装车记录状态
                    shippingEquDetail.EQIPMENT_STATUS = OrderEquipmentStatus.CostCheck.ToString();
                    shippingEquDetail.UPDATED_DATE = DateTime.Now;
                    shippingEquDetail.UPDATED_BY = login.UserID;
                    crudShippingEquDetail.Update(shippingEquDetail);
                    uow.Commit(true);
                }
            }
            catch (Exception ex)
            {
                result = C.R("VAS_000274") + ":" + ex.Message;
            }
            return result;
        }

        public List<SyncResult> SplitShippingOrderDetail(OrderDetailActionRequest shippingOrder)
        {
            var result = new List<SyncResult>();
            // Each order is split on its own, and the results of all orders are collected in one
            // list.
            if (shippingOrder.Orders.Count > 0)
            {
                
                foreach (var item in shippingOrder.Orders)
                {
                    result.AddRange(SplitShippingOrderDetail(item.OrderId, item.LineIds));
                }

                //釋放出貨訂單
                ShippingOrderOperationNew(shippingOrder.Orders[0].OrderId, "OutboundInfoService_000032", string.Empty, "OutboundInfoService_000316", "SHIPPING_ORDER");
            }
            return result;
        }
    }
}
