/*
 * Entry points for outside systems: closing manufacture plans and requirements, one-key loading,
 * auto-creating and reviewing a shipping container from finished picks, and spreading decline
 * quantities across receipts. The batch methods give each id its own database transaction on the
 * shared unit of work. On failure they reset the unit of work, roll back, and record an IS_OK "N"
 * entry, so one bad id does not stop the rest. The container and decline methods instead return
 * early, log, or throw. The decline split walks receipts in the priority order built by the
 * private sorting helpers.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Configuration;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BusinessModule.Emptiness;
using Quantum.FrameWorkCore.BusinessModule.Mailbox;
using Quantum.FrameWorkCore.BusinessModule.Mailbox.External.Outlook;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.Common.I;
using Quantum.FrameWorkCore.Data;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Security.EncryptAndDecrypt;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.Web;
using Quantum.FrameWorkCore.Web.Authentication;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure.Context;
using SCM.Contract.Log.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Parameter.Outbound.Load.Search;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.General.Hangfire.Job;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 调度机调用-关闭计划单
        /// </summary>
        public List<SyncResult> CloseManufacturePlans(List<string> manufacturePlanIds)
        {
            // One SyncResult is added per input id, in input order; an empty id list gives an
            // empty result.
            var result = new List<SyncResult>();
            var manufactureRequiredService = unity.Resolve<IManufactureRequiredService>();
            var manufacturePlanService = unity.Resolve<IManufacturePlanService>();

            foreach (var planId in manufacturePlanIds)
            {
                // Each plan runs in its own transaction, so a failure rolls back only that plan's
                // changes.
                using (var srcStorageRepo = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // The next line reads Requirement from the same service instance after
                        // Close has run on it, so these two calls must stay in this order.
                        manufacturePlanService.Close(planId, true);
                        manufactureRequiredService.Close(manufacturePlanService.Requirement.MANUFACTURE_REQUIRED_ID, false);
                        srcStorageRepo.Commit();

                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = planId
                        });
                    }
                    catch (BusinessException ex)
                    {
                        // The shared unit of work is reset before rollback so the next plan in the
                        // loop starts without this plan's pending state.
                        _unitofWork.Reset();
                        srcStorageRepo.Rollback();

                        // Only this branch fills ERROR_MSG_CODE, taken from the BusinessException;
                        // other exceptions report just the message.
                        result.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = planId,
                            ERROR_MSG = ex.Message,
                            ERROR_MSG_CODE = ex.MesssageCode
                        });
                    }
                    catch (Exception ex)
                    {
                        _unitofWork.Reset();
                        srcStorageRepo.Rollback();

                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = planId,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 调度机调用-关闭需求单
        /// </summary>
        public List<SyncResult> CloseManufactureRequirements(List<string> manufactureRequireIds)
        {
            var result = new List<SyncResult>();
            var manufactureRequiredService = unity.Resolve<IManufactureRequiredService>();
            var manufacturePlanService = unity.Resolve<IManufacturePlanService>();

            // The view pairs each requirement id with its plan ids (MANUFACTURE_ID), so one query
            // gives every plan to close.
            var manufacturePlans = unity.Resolve<CrudRepositoryBase>().GetByQuery<v_manufacture_required_plan>(p => manufactureRequireIds.Contains(p.MANUFACTURE_REQUIRED_ID), true).ToList();
            // If no id matches, the whole call throws instead of returning per-id results; when
            // some ids match, ids with no rows get no result entry.
            if (manufacturePlans == null || !manufacturePlans.Any())
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000383"), string.Join(", ", manufactureRequireIds)));
            }

            // Distinct keeps a requirement with several plans from being closed more than once.
            foreach (var requireId in manufacturePlans.Select(p => p.MANUFACTURE_REQUIRED_ID).Distinct().ToList())
            {
                using (var srcStorageRepo = _unitofWork.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        // All plans of the requirement are closed with flag false before the
                        // requirement itself is closed with flag true. The plan method uses the
                        // flags the other way round.
                        foreach (var planId in manufacturePlans.Where(p => p.MANUFACTURE_REQUIRED_ID == requireId).Select(p => p.MANUFACTURE_ID).ToList())
                        {
                            manufacturePlanService.Close(planId,false);
                        }

                        manufactureRequiredService.Close(requireId, true);
                        srcStorageRepo.Commit();

                        result.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = requireId
                        });
                    }
                    catch (Exception ex)
                    {
                        // A single catch here, so ERROR_MSG_CODE is never set for requirement
                        // failures.
                        _unitofWork.Reset();
                        srcStorageRepo.Rollback();

                        result.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = requireId,
                            ERROR_MSG = ex.Message
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 对接装车系统 一键装车接口
        /// 允许多波次订单一起执行出库
        /// </summary>
        public List<SyncResult> OneKeyLoad(List<string> loadIds)
        {
            var result = new List<SyncResult>();
            var loadOrderService = unity.Resolve<LoadOrderService>();

            var repo = unity.Resolve<CrudRepositoryBase>();
            // A null or empty list skips all work and returns an empty result.
            if (loadIds != null && loadIds.Count > 0)
            {
                // Orders, statuses and details are each fetched once for all ids, then filtered in
                // memory per id inside the loop.
                var orders = repo.GetByQuery<load_order>(o => loadIds.Contains(o.LOAD_ID), true);
                var loadStatus = repo.GetByQuery<load_status>(s => loadIds.Contains(s.ORDER_ID), true);
                var details = repo.GetByQuery<load_order_detail>(d => loadIds.Contains(d.LOAD_ID), true);

                foreach (var loadId in loadIds)
                {
                    // If no order has this id, order is null, and at the latest order.LOAD_ID
                    // below throws inside the try, which records the id as failed.
                    var order = orders.FirstOrDefault(o => o.LOAD_ID == loadId);
                    var statuses = loadStatus.Where(s => s.ORDER_ID == loadId).ToList();
                    var detail = details.Where(o => o.LOAD_ID == loadId).ToList();

                    using (var srcStorageRepo = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // Loading and completing run in the same transaction, so a failure in
                            // CompleteLoad also undoes OneKeyLoad.
                            loadOrderService.OneKeyLoad(order, detail);
                            loadOrderService.CompleteLoad(order, statuses, detail);

                            // The operation log is written before Commit, so it is saved or rolled
                            // back together with the load.
                            OperationLog(new List<string> { order.LOAD_ID }, string.Empty, "WebApiService_000388", string.Empty, "OutboundInfoService_000404", "LOAD_ORDER", true);
                            srcStorageRepo.Commit();

                            result.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                DATA_ID = loadId
                            });
                        }
                        catch (Exception ex)
                        {
                            _unitofWork.Reset();
                            srcStorageRepo.Rollback();

                            result.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA_ID = loadId,
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 对接卡纸箱管理器  卡板拣货完成 自动创建复核并绑定快递单
        /// </summary>
        /// <param name="pickIds">拣货 集合</param>
        /// <param name="LpnId">唛头 ID</param>
        /// <param name="_unity">内部服务 wmsworkContext</param>
        public void AutoCreateAndReviewShippingContainer(List<string> pickIds, string LpnId, IWmsWorkContext _unity, UnitOfWork<scmwmsContext> unitOfWork, ref string newShippingContainerId)
        {
            // The context's auto-detect-changes setting is saved and switched on for this run,
            // then restored after the commit at the end.
            var originalValue = unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            if (!originalValue)
            {
                unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }
            var repo = _unity.Resolve<CrudRepositoryBase>();
            // The query runs through the caller-supplied resolver and unit of work, not this
            // service's own fields.
            var shippingPickDetails = repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));

            // With no matching pick details the method only logs and returns; nothing is created
            // and newShippingContainerId keeps its incoming value.
            if (shippingPickDetails.Count ==0 )
            {
                LogEx.LogInfo(string.Format(C.R("WebApiService_000389"), string.Join(", ", pickIds)));
                return;
            }

            // The shipping order is taken from the first pick detail only.
            var sId = shippingPickDetails.First().SHIPPING_ORDER_ID;

            var shippingOrder = repo.Get<v_shipping_list>(n => n.SHIPPING_ORDER_ID == sId);
            if (shippingOrder == null)
            {
                LogEx.LogInfo(string.Format(C.R("WebApiService_000390"), sId));
                return;
            }

            var shippingContainerService = _unity.Resolve<ShippingContainerService>();

            var dicOrderType = CommonMethod.GetSysCodeDictonary("ShippingOrderType", _unity);
            // UDF2 holds the container's sequence number within the order, UDF3 the LPN and UDF4
            // the order id. UDF5 holds the order type's display text from the system code
            // dictionary, or the raw code when that text is blank.
            var undefined = new UDFSettingDTO()
            {
                UDF1 = C.R("WebApiService_000175"),
                UDF2 = GetContainerNumByOrderId(sId, shippingContainerService).ToString(),
                UDF3 = LpnId,
                UDF4 = shippingOrder.SHIPPING_ORDER_ID,
                 UDF5= string.IsNullOrWhiteSpace( dicOrderType[shippingOrder.ORDER_TYPE_SC])? shippingOrder.ORDER_TYPE_SC : dicOrderType[shippingOrder.ORDER_TYPE_SC]
            };

            // One id is generated and passed back through the ref parameter before the container
            // data is built.
            var newId = shippingContainerService.GenerateIds(1).First();
            newShippingContainerId = newId;
            // Steps run in a fixed sequence on one service instance: set header data, set UDFs,
            // attach the pick details, run the review, then commit through the caller's unit of
            // work.
            shippingContainerService.SetData(newId, shippingOrder.CUSTOMER_ID, null, shippingOrder.CONTAINER_BINDING_TYPE, null, ShippingContainerPickMode.RFPick);
            shippingContainerService.SetShippingContainerUdf(undefined);
            shippingContainerService.Attached(shippingPickDetails, true);
            shippingContainerService.AllPcReview("N", "Y", "Y", true);
            unitOfWork.Commit(true);
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = originalValue;

        }

        /// <summary>
        /// Works out the next container number for an order, filling the lowest gap if one exists.
        /// For stored numbers 1,2,4, the count 3 differs from the max 4, so the sorted walk stops
        /// at i=3 and returns 3. For 1,2,3 it returns count+1 = 4.
        /// </summary>
        private int  GetContainerNumByOrderId(string shippingOrderId, IShippingContainerService shippingContainerService)
        {
            var condation = new List<ConditionItem>();
            condation.Add(new ConditionItem("SCONTAINER_UDF4", QueryMethod.EqualTo, shippingOrderId));
            // Finds containers whose UDF4 equals the order id, with search parameters built from
            // 999 and the condition; UDF2 on each holds its number.
            var list = shippingContainerService.Search(CommonMethod.BuildSearchParameters(999, condation.ToArray()));

            var containerNum = list.Count + 1;
            if (list.Count > 0)
            {
                // The gap scan runs only when the count differs from the highest number.
                // Convert.ToInt32 turns a null UDF2 into 0 and throws on non-numeric text.
                if (list.Count != list.Max(n => Convert.ToInt32(n.SCONTAINER_UDF2)))
                {
                    var existList = list.Select(n => Convert.ToInt32(n.SCONTAINER_UDF2)).OrderBy(n => n).ToList();
                    for (int i = 1; i <= existList.Count; i++)
                    {
                        if (i != existList[i - 1])
                        {
                            containerNum = i;
                            break;
                        }
                    }
                }
            }
           return containerNum;
        }

        /// <summary>
        /// 对接良品MES 质检管理 收货质检
        /// </summary>
        /// <param name="receiptIds">收货单 集合</param>
        /// <param name="skuId">SKU ID</param>
        /// <param name="declineList">不良明细</param>
        public void ReceiptDetailDeclines(List<string> receiptIds, string skuId, List<ReceiptDetailDeclineDTO> declineList)
        {
            var repo = unity.Resolve<CrudRepositoryBase>();
            // A local unit of work is resolved here and hides the class field for the rest of this
            // method.
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Receipts come back in the order the declines are assigned to them.
            var receiptList = SortReceipt(receiptIds, repo); //排序
            var receiptDetails = repo.GetByQuery<receipt_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.SKU_ID == skuId);
            if (receiptDetails.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000391"), skuId, string.Join(", ", receiptIds)));

            }
            // Example: declines of 3 and 4 sum to 7. If the SKU's lines have 5 units still to
            // receive (expected − received − rejected), 7 > 5 throws before any transaction
            // starts.
            var unUseQty=declineList.Sum(n=>n.Qty);

            var remainQty= receiptDetails.Sum(n=>n.EXPECTED_QTY-n.RECEIVED_QTY-n.REJECTED_QTY);

            if (unUseQty> remainQty)
            {
                throw new BusinessException(string.Format(C.R("WebApiService_000392"),unUseQty.GetValueOrDefault().ToString("F3"), remainQty.GetValueOrDefault().ToString("F3")));
            }

            // The transaction is opened only after validation, so rejected input leaves the
            // database untouched.
            var dbTransaction = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in receiptList)
                {
                    // Once every decline quantity has been assigned, later receipts are skipped.
                    if (declineList.Count == 0)
                    {
                        break;
                    }
                    var detailList = receiptDetails.Where(n => n.RECEIPT_ID == item.RECEIPT_ID && n.SKU_ID == skuId).ToList();
                    if (detailList.Count == 0)
                    {
                        continue;
                    }
                    // This receipt's capacity is what is still open on its lines for this SKU;
                    // receipts with zero left are skipped.
                    decimal? detailCanHandelQty = detailList.Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY - n.REJECTED_QTY);
                    if (detailCanHandelQty.GetValueOrDefault() == 0)
                    {
                        continue;
                    }
                    //定义要处理的跌价List
                    var handelDeclineList = new List<ReceiptDetailDeclineDTO>();
                    // Declines are taken from the end of the list, so removing the current item
                    // keeps earlier indexes valid. The caller's declineList is changed in place.
                    for (int i = declineList.Count; i > 0; i--)
                    {
                        var decline = declineList[i - 1];
                        if (detailCanHandelQty >= decline.Qty)
                        {
                            detailCanHandelQty -= decline.Qty;
                            handelDeclineList.Add(decline);
                            declineList.Remove(decline);
                            continue;
                        }
                        else 
                        {
                            //更新汇总的跌价单
                            handelDeclineList.Add(new ReceiptDetailDeclineDTO() { Qty= detailCanHandelQty.GetValueOrDefault(), DeclineType =decline.DeclineType ,Remark = decline.Remark });
                            // Example: capacity 5 with declines [A 2, B 4]: B fits (capacity 1
                            // left and B is removed); A is split into a copy of 1 for this
                            // receipt, and A stays in the list with 1 for the next receipt.
                            decline.Qty -= detailCanHandelQty.GetValueOrDefault();
                            break;
                        }
                    }

                    // Called once per receipt that has capacity, with that receipt's share of the
                    // declines.
                    ReceiptDetailDecline(item.RECEIPT_ID, skuId, handelDeclineList);
                }

                // Tracked changes are saved before the database transaction commits, so they
                // belong to that transaction.
                _unitofWork.Commit(true);
                dbTransaction.Commit();
            }
            catch (Exception ex)
            {
                // The transaction is rolled back and only the message is passed on, wrapped as a
                // BusinessException; the original exception type and stack are not kept.
                dbTransaction.Rollback();
                throw new BusinessException(ex.Message ?? "");
            }
            finally
            {
                dbTransaction.Dispose();
            }



        }

        //receipt 优先级排序
        private List<v_receipt_list> SortReceipt(List<string> receiptIds, CrudRepositoryBase crud)
        {
            // Sorts receipts by R_UDF1 against the priority dictionary; receipts with an unlisted
            // R_UDF1 come first.
            var receiptInfos = crud.GetByQuery<v_receipt_list>(n => receiptIds.Contains(n.RECEIPT_ID));
            var priority = priorityRule();
            var result = new List<v_receipt_list>();
            // Non-priority receipts come first, newest first, so they receive declines before any
            // priority receipt.
            result.AddRange(receiptInfos.Where(n => !priority.Values.Contains(n.R_UDF1)).OrderByDescending(n => n.CREATED_DATE).ToList());

            var priorityInfos = receiptInfos.Where(n => priority.Values.Contains(n.R_UDF1));
            // Priority groups are added from key 2 down to key 0, each group newest first, so
            // receipts matching key 0's value are used last. priority[i-1] reads by key, which
            // works because the keys run 0..Count-1.
            for (int i = priority.Count; i > 0; i--)
            {
                result.AddRange(priorityInfos.Where(n => n.R_UDF1 == priority[i - 1]).OrderByDescending(n => n.CREATED_DATE));
            }

            return result;
        }


        //优先级规则
        private Dictionary<int, string> priorityRule()
        { 
            // R_UDF1 is matched against localized resource text, so which receipts count as
            // priority depends on what C.R returns for these keys.
            return  new Dictionary<int, string>() { { 0, C.R("WebApiService_000393") }, { 1, C.R("WebApiService_000394") }, { 2, C.R("WebApiService_000264") } };
        
        }
    }
}
