/*
 * Moves received stock of one SKU straight onto a shipping order. Receipt history rows for the SKU
 * are drawn down, newest first, and each amount drawn is allocated and picked against the order's
 * open detail lines. ReceivingDZeroOutWarehouse runs the flow inside one database transaction and
 * checks the SYS-10010 over-ship factor first. It calls GetReceiptDetailHistory to learn which
 * history rows may feed a given detail line. Both methods read the same in-memory list of history
 * rows, so each row's RECEIVED_QTY shrinks as it is used and an emptied row is no longer offered.
 * After the transaction the LPN detail is tagged with the shipping order and a pick message is
 * sent for that order.
 */
using SCM.RoleManage.DTO;
using Quantum.Framework;
using Quantum.FrameWorkCore.ADO;
using Quantum.FrameWorkCore.Analysis;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels.Constants;
using Quantum.FrameWorkCore.CommonModels.Dto;
using Quantum.FrameWorkCore.CommonModels.GlobalConstant;
using Quantum.FrameWorkCore.Cryptography;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicExpression;
using Quantum.FrameWorkCore.EFEx.Enums;
using Quantum.FrameWorkCore.EFEx.SysDataBaseContext;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extenssion;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.TimerEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Utilities;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.SysSession;
using SCM.Contract.Log.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.RealTimePick;
using SCM.WMS7.DTO.RestApi.Request.InBoundOrder;
using SCM.WMS7.DTO.RestApi.Request.InBoundOrder.ReceiptDetail;
using SCM.WMS7.DTO.RestApi.Request.InBoundOrder.ReceiptDetail.Extend;
using SCM.WMS7.DTO.RestApi.Request.MasterData.Customer;
using SCM.WMS7.DTO.ReturnModel;
using SCM.WMS7.DTO.ReturnModel.FromSUA;
using SCM.WMS7.DTO.ReturnModel.SearchPage;
using SCM.WMS7.DTO.ReturnModel.ZXFX;
using SCM.WMS7.DTO.ReturnModel.ZXFX.PICK;
using SCM.WMS7.DTO.ReturnModel.ZXFX.PICK.Request;
using SCM.WMS7.DTO.ReturnModel.ZXFX.RECEIVE;
using SCM.WMS7.DTO.ReturnModel.ZXFX.ZXFXConfirmReceive;
using SCM.WMS7.DTO.SearchPage;
using SCM.WMS7.DTO.View;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base_Define;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.NoticeManagement;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 库存归0处理
        /// </summary>
        public void ReceivingDZeroOutWarehouse(List<string> receiptIds, string receiptId, string skuId,
            decimal qty, string shippOrderId, string caseId, bool IsPalletRecciving, WHConfigQueryDTO wh)
        {
            // Services come from the unity container; baseInfoService is the repository behind the
            // history and order queries, the ORDER_QTY update and the lookups in
            // GetReceiptDetailHistory.
            var baseInfoService = WorkContextCoreResloveExtensions.Resolve<CrudRepositoryBase>(unity);
            var lpnDetailService = WorkContextCoreResloveExtensions.Resolve<IInvLpnDetailService>(unity);

            // Udf3 is written into each pick line as PICK_UDF3 and later passed to
            // UpdateLpnDetailShippOrderId; it stays "N/A" when the case has no LPN detail,
            // otherwise it takes the TO_LPN_ID of the first row returned.
            string Udf3 = "N/A";
            var lpnDetails = lpnDetailService.GetLpnDetailListByCaseId(new List<string> { caseId });
            if (lpnDetails != null && lpnDetails.Count > 0)
            {
                Udf3 = lpnDetails.FirstOrDefault().TO_LPN_ID;
            }

            // All history rows of the SKU across the given receipts, newest CREATED_DATE first;
            // this order decides which rows are consumed first, both in the selection loop and in
            // the allocation loop.
            var hist = baseInfoService.GetQueryableByQuery<receipt_detail_history>(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId).OrderByDescending(b => b.CREATED_DATE);

            if (hist != null)
            {
                LogEx.LogInfo($"hist:{hist.Count()}");

                var InboundToOuntBoundProcessor = WorkContextCoreResloveExtensions.Resolve<InboundToOuntBoundProcessor2>(unity);
                var AllocationProcessor = WorkContextCoreResloveExtensions.Resolve<AllocationProcessor>(unity);
                var PickProcessor = WorkContextCoreResloveExtensions.Resolve<PickProcessor>(unity);
                var ShippingProcessor = WorkContextCoreResloveExtensions.Resolve<ShippingProcessor>(unity);

                // Change detection is switched on so that entity changes made in the loop are
                // picked up when the unit of work commits inside the transaction.
                _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // The order's lines for this SKU, limited to the owner of the newest
                        // history row.
                        var osds = baseInfoService.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippOrderId && n.OWNER_ID == hist.ToList().FirstOrDefault().OWNER_ID && n.SKU_ID == skuId);
                        // SYS-10010 is an over-ship factor: the allowed total is ORDER_QTY times
                        // (1 + factor), and the check fails when allocated, picked and shipped
                        // quantities plus qty exceed it. With ORDER_QTY 100 and factor 0.1 the
                        // limit is 110, so 100 already handled plus qty 10 passes while qty 15
                        // throws. Without the setting the check is skipped.
                        var sysSet = CacheMethod.GetSysSetting("SYS-10010", unity);
                        if (sysSet != null && !string.IsNullOrEmpty(sysSet.VALUE))
                        {
                            var ordQty = osds.Sum(p => p.ORDER_QTY);
                            var sysValue = Convert.ToDecimal(sysSet.VALUE);
                            var setQty = ordQty * sysValue;
                            var allocatedQty = osds.Sum(p => p.ORDER_QTY) + setQty;

                            //已经分配货品的实际数量
                            var orderQty = osds.Sum(n => n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                            var currentQty = qty;//需要转移的数量
                                                  //货品实际总数量大于 已经输入的数量 + 正在进行的数量
                            if (allocatedQty < (orderQty + currentQty))
                            {
                                // Thrown inside the try, so the catch below rolls back the
                                // transaction and wraps this message in a new one.
                                throw new BusinessException(C.R($"货品:{skuId}。发货失败，请提高超发系数SYS-10010比例"));
                            }
                        }

                        var receiptDetailHistoryInfo = new List<receipt_detail_history>();
                        var Hisqtys = hist.ToList();
                        decimal minValue = 0;
                        decimal? valLower = minValue;
                        // History rows with a positive RECEIVED_QTY are kept in order, and
                        // the loop stops once their sum reaches qty. For qty 10 and rows of 5, 12
                        // and 8, the 5 and the 12 are taken and the loop ends.
                        foreach (var item in Hisqtys)
                        {
                            if (item.RECEIVED_QTY > minValue)
                            {
                                receiptDetailHistoryInfo.Add(item);
                                valLower += item.RECEIVED_QTY;
                            }
                            if (qty - valLower <= minValue)
                            {
                                break;
                            }
                        }
                        // The steps below read and decrement the rows of dicrdhinvList, the mapped
                        // list, not receiptDetailHistoryInfo.
                        var dicrdhinvList = WmsAutoMapper.Mapper.Map<List<receipt_detail_history>, List<receipt_detail_history>>(receiptDetailHistoryInfo);

                        // needQty is what still has to be placed on the order; it drops by each
                        // allocated amount and ends both loops once it reaches zero or less.
                        decimal needQty = qty;
                        //当数量大于0不停同步到波次占用
                        foreach (var detail in osds.Where(n => (n.ORIGINAL_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY) > 0))
                        {
                            // Only rows of the receipt matched to this detail line that still hold
                            // RECEIVED_QTY above zero are offered, so rows emptied for an earlier
                            // line are skipped.
                            foreach (var rdhistory in GetReceiptDetailHistory(receiptId, shippOrderId, detail, dicrdhinvList, baseInfoService))
                            {
                                if ((detail.ORIGINAL_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY) <= decimal.Zero)
                                {
                                    break;
                                }

                                //根据排序计算取出来的库存个数
                                decimal surplusDecQty = CommonMethod.GetDecReduce(new decimal?[] { detail.ORIGINAL_QTY - detail.ALLOCATED_QTY - detail.PICKED_QTY - detail.SHIPPED_QTY });//当前订单还需要的货品的数量
                                decimal currentRecordInvDecQty = rdhistory.RECEIVED_QTY.GetDecValue();//货品的数量
                                // The amount for this step is the smallest of what the line still
                                // needs, what the row still holds and what is left of qty: a line
                                // needing 8, a row of 5 and needQty 10 give 5.
                                decimal currentDecQty = new decimal[] { surplusDecQty, currentRecordInvDecQty, needQty }.Min();

                                //当且仅当一个订单明细的时候追加订单明细的数量
                                if (osds.ToList().Where(n => (n.ORIGINAL_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY) > 0).ToList().Count() == 1)
                                {
                                    decimal? decordQty = needQty + detail.ALLOCATED_QTY + detail.PICKED_QTY + detail.SHIPPED_QTY;
                                    decimal? decordOringQty = detail.ORIGINAL_QTY;
                                    if (decordQty > decordOringQty)
                                    {
                                        detail.ORDER_QTY = needQty + detail.ALLOCATED_QTY + detail.PICKED_QTY + detail.SHIPPED_QTY;

                                        baseInfoService.Update(detail);
                                    }
                                }
                                needQty -= currentDecQty;

                                //计算本次占用的数量
                                rdhistory.RECEIVED_QTY -= currentDecQty;
                                //记录集合中剩余的过滤出来的库存记录需要把当前本次占用的数量同步掉
                                dicrdhinvList.ForEach(x =>
                                {
                                    // Matching by GUID carries the reduced quantity to every entry
                                    // for the same history row, so the next call to
                                    // GetReceiptDetailHistory sees only what is left and drops the
                                    // row once it reaches zero.
                                    if (x.GUID == rdhistory.GUID)
                                    {
                                        x.RECEIVED_QTY = rdhistory.RECEIVED_QTY;
                                    }
                                });

                                List<shipping_pick_detail> PickDetails = new List<shipping_pick_detail>();
                                // The pick line starts from the order detail and takes its
                                // quantity and stock position (location, lot, key lot, LPN, case)
                                // from the history row being consumed.
                                var pickDTO = GeneratePickDetailList(detail);
                                pickDTO.ALLOCATED_QTY = currentDecQty;
                                pickDTO.LOC = rdhistory.LOC;
                                pickDTO.LOT = rdhistory.LOT;
                                pickDTO.KEY_LOT = rdhistory.KEY_LOT;
                                pickDTO.LPN_ID = rdhistory.LPN_ID;
                                pickDTO.CASE_ID = rdhistory.CASE_ID;

                                pickDTO.PICK_UDF3 = Udf3;

                                // Allocation has to run before picking, because the PickDetails it
                                // produces are the input that PickProcessor executes for the same
                                // detail.
                                AllocationProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                                AllocationProcessor.SetProcessData(detail, true, true);
                                AllocationProcessor.ManualExceute(new List<ShippingPickDetailQueryDTO> { pickDTO });
                                PickDetails = AllocationProcessor.PickDetails;

                                PickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                                PickProcessor.SetProcessData(detail, true, true);
                                PickProcessor.ManualExceute(PickDetails);
                                // This commit happens while the outer transaction is still open,
                                // so the rollback in the catch also undoes steps already committed
                                // here.
                                _unitofWork.Commit(true);
                                if (needQty <= decimal.Zero)
                                {
                                    break;
                                }

                            }

                            if (needQty <= decimal.Zero)
                            {
                                break;
                            }
                        }

                        tran.Commit();
                    }
                    catch (Exception ex)
                    {
                        // Any failure, the over-ship check included, undoes the whole transfer and
                        // is reported with the original exception message inside the wrapped text.
                        tran.Rollback();
                        throw new BusinessException(string.Format(C.R("WebApi2ndService_000016"), ex.Message));
                    }

                }

                //更新LPN_DETAIL中SHIPPING_ORDER_ID 
                lpnDetailService.UpdateLpnDetailShippOrderId(Udf3, shippOrderId, qty, IsPalletRecciving, unity);
                //发送消息
                var outBoundInfoService = WorkContextCoreResloveExtensions.Resolve<OutboundInfoService>(unity);
                // These steps run only after the transaction has committed; a rollback throws
                // before they are reached.
                var m_UserInfo = UserContext.GetLoginUser();
                var sessionID = UserContext.GetUserSessionID();

                //发送消息 
                List<shipping_order> shippingOrdersList = null;
                // Shipping orders are loaded through a child container built for warehouse wh;
                // their distinct ids, the login user and the session are then passed with them to
                // ShippingPickSendMessage.
                using (var securityScope = UnityTool.GetCreateChildContainer(wh))
                {
                    var shipServcie = WorkContextExtensions.Resolve<IShippingService>(securityScope);
                    shippingOrdersList = shipServcie.GetAll(new List<string> { shippOrderId });
                }

                var shippingOrderIds = shippingOrdersList.Select((s) => s.SHIPPING_ORDER_ID).Distinct().ToList();
                outBoundInfoService.ShippingPickSendMessage(shippingOrdersList, shippingOrderIds, wh, m_UserInfo, sessionID);

            }
            else
            {
                throw new BusinessException(string.Format(C.R("WebApi2ndService_000024"), skuId));
            }
        }

        //同步时查找对应的收货明细记录
        private static List<receipt_detail_history> GetReceiptDetailHistory(string receiptId, string shippOrderId, shipping_order_detail detail, List<receipt_detail_history> dicrdhinvList, CrudRepositoryBase _crud)
        {
            // Chooses the receipt whose rows may feed this line: by BUYER_PO when it is set,
            // otherwise through the shipping order's EXTERNAL_ORDER_ID2, in both cases matched
            // against EXTERNAL_RECEIPT_ID. When no receipt matches, rows of receiptId are used
            // instead. rdlist stays null when BUYER_PO is empty and no shipping order matches
            // shippOrderId.
            List<receipt_detail_history> rdlist = null;
            if (string.IsNullOrEmpty(detail.BUYER_PO))
            {
                var order = _crud.GetQueryableByQuery<shipping_order>(p => p.SHIPPING_ORDER_ID == shippOrderId).FirstOrDefault();
                if (order != null)
                {
                    var receipt = _crud.GetQueryableByQuery<receipt>(p => p.EXTERNAL_RECEIPT_ID == order.EXTERNAL_ORDER_ID2).FirstOrDefault();
                    if (receipt != null)
                    {
                        // Rows are filtered from the caller's list rather than queried again, so
                        // they keep its newest-first order and any quantities already consumed in
                        // this run.
                        rdlist = dicrdhinvList.Where(p => p.RECEIVED_QTY > 0 && p.RECEIPT_ID == receipt.RECEIPT_ID).ToList();
                    }
                    else
                    {
                        rdlist = dicrdhinvList.Where(p => p.RECEIVED_QTY > 0 && p.RECEIPT_ID == receiptId).ToList();
                    }
                }
            }
            else
            {
                //收货单
                var receipt = _crud.GetQueryableByQuery<receipt>(p => p.EXTERNAL_RECEIPT_ID == detail.BUYER_PO).FirstOrDefault();
                if (receipt != null)
                {
                    //将同一货品修改为同一收货单下的记录
                    rdlist = dicrdhinvList.Where(p => p.RECEIVED_QTY > 0 && p.RECEIPT_ID == receipt.RECEIPT_ID).ToList();
                }
                else
                {
                    rdlist = dicrdhinvList.Where(p => p.RECEIVED_QTY > 0 && p.RECEIPT_ID == receiptId).ToList();
                }
            }
            return rdlist;
        }

    }
}
