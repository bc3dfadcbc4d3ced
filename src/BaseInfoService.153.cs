/*
 * Receives and picks open shipping order lines by case ID inside one database transaction.
 * InvDistributeOnlyByCaseId loads unshipped shipping details with remaining quantity for the given
 * cases. It can first run receiving on their open receipt lines. It then has InvDistributeService
 * distribute each case's inventory per SKU into pick details, and can attach those picks to a
 * shipping container. The first owner record supplies the owner ID used to warm the caches and the
 * distribution rule ID. Any exception rolls back the transaction and is rethrown.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Query;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extend;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using System.Data;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query.Publish;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Model.Models.Publish;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Cache;
using Dapper;
using MySqlConnector;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public void InvDistributeOnlyByCaseId(List<string> caseIds, string shippingContainerId, bool needRecevived = true)
        {
            // A null or empty list returns before any service is resolved or any query runs.
            if (caseIds == null || caseIds.Count == 0)
                return;
            var shippingService = unity.Resolve<IShippingService>();
            var invDistributeService = unity.Resolve<InvDistributeService>();
            var receivingProcessor = unity.Resolve<ReceivingProcessor>();
            var shippingContainerService = unity.Resolve<ShippingContainerService>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var cache = unity.Resolve<CacheOwnerInfo>();
            var owner = repo.First<owner>();
            // Restricts the search to the given case IDs and to order statuses below Shipped.
            var searchParameters = CommonMethod.BuildSearchParameters(9999, new ConditionItem() { Field = "CASE_ID", Method = QueryMethod.In, Value = caseIds },
                new ConditionItem() { Field = "ORDER_STATUS_SC", Method = QueryMethod.LessThan, Value = OrderStatus.Shipped });
            // Remaining quantity is ORDER_QTY minus ALLOCATED_QTY, PICKED_QTY and SHIPPED_QTY, and
            // only lines above zero are kept; for example 10-3-2-0=5 stays, while 10-5-5-0=0 is
            // dropped.
            var details = shippingService.SearchDetail(searchParameters)
                .Where(n => n.ORDER_QTY - n.ALLOCATED_QTY - n.PICKED_QTY - n.SHIPPED_QTY > 0).ToList();
            //检查是否存在这些箱
            var caseDetails = details.GroupBy(n => n.CASE_ID);
            // Every requested case needs at least one open detail, or the missing IDs are thrown
            // in a BusinessException; duplicate IDs in the input also make the counts differ, so
            // callers should pass distinct IDs.
            if (caseDetails.Count() != caseIds.Count)
            {
                var exceptCaseIds = caseIds.Except(caseDetails.Select(n => n.Key).ToArray());
                throw new BusinessException(string.Join(",", exceptCaseIds) + "," + C.R("WebApiService_000357"));
            }
            List<receipt_detail> receivedDetails = null;
            if (needRecevived)
            {
                // Only receipt lines in New, Arrival or PartReceived status count as receivable;
                // they are read without tracking and before the transaction starts.
                int[] receivedStatus = new int[] { ReceiptStatus.New, ReceiptStatus.Arrival, ReceiptStatus.PartReceived };
                receivedDetails = _unitofWork.DataContext.receipt_detail.AsNoTracking().Where(n => caseIds.Contains(n.CASE_ID)
                && receivedStatus.Contains(n.RECEIPT_STATUS_SC)).ToList();
            }
            // A non-empty SKU_OWNER_ID takes precedence over OWNER_ID for the cache keys.
            var ownerId = string.IsNullOrEmpty(owner.SKU_OWNER_ID) ? owner.OWNER_ID : owner.SKU_OWNER_ID;
            var skus = details.Select(n => n.SKU_ID).Distinct().ToArray();
            // Loads SKU and SKU rule data into the cache for every SKU in the details.
            cache.AddSkus(ownerId, skus);
            cache.AddSkuRules(ownerId, skus);
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                if (receivedDetails != null)
                {
                    // Each case must also have an open receipt line, checked the same way as the
                    // shipping details.
                    if (receivedDetails.GroupBy(n => n.CASE_ID).Count() != caseIds.Count)
                    {
                        var exceptCaseIds = caseIds.Except(receivedDetails.Select(n => n.CASE_ID).ToArray());
                        throw new BusinessException(string.Join(",", exceptCaseIds)+"," + C.R("WebApiService_000358"));
                    }
                    var receiptIds = receivedDetails.Select(n => n.RECEIPT_ID).ToArray();
                    var lots = repo.GetByQuery<receipt_detail_lot>(n => receiptIds.Contains(n.RECEIPT_ID));
                    var groupedDetails = receivedDetails.GroupBy(n => n.RECEIPT_ID);
                    //先收
                    var conditions = new ReceiptOptions()
                    {
                        TrackDetail = true,
                        ReloadAllDetails = (r) => receivedDetails.ToList(),
                    };
                    var para = new ReceivingParameter() { ConvertPackQuantity = false };
                    foreach (var details2 in groupedDetails)
                    {
                        // SyncUpdateOrder is turned on only for the last line of each receipt, so
                        // the order-level update runs once per receipt after all its lines are
                        // received.
                        conditions.SyncUpdateOrder = false;
                        var lastDetail = details2.Last();
                        foreach (var receiptDetail in details2)
                        {
                            if (receiptDetail == lastDetail)
                                conditions.SyncUpdateOrder = true;
                            // The lot is matched on both RECEIPT_ID and LINE_ID and may be null
                            // when no lot row exists.
                            var lot = lots.FirstOrDefault(n => n.RECEIPT_ID == receiptDetail.RECEIPT_ID && n.LINE_ID == receiptDetail.LINE_ID);
                            receivingProcessor.SetPara(false, para, "手工收货");
                            receivingProcessor.SetProcessData(receiptDetail, lot, null, true);
                            receivingProcessor.SetOptions(conditions);
                            receivingProcessor.Exceute();
                        }
                    }
                }
                //拣货出库
                var vInvs = repo.GetByQuery<vinventory>(n => caseIds.Contains(n.CASE_ID) && n.AVAILABLE_QTY > 0);
                var shippingOptions = new ShippingOrderOptions();
                var shippingPickDetails = new List<shipping_pick_detail>();
                // The distribute service is told to take lines to the Picked step before it is
                // initialized for any SKU.
                invDistributeService.SetShippingStep(OrderStatus.Picked);
                foreach (var caseDetails2 in caseDetails)
                {
                    var caseId = caseDetails2.Key;
                    var inv = vInvs.Where(n => n.CASE_ID == caseId).ToList();
                    foreach (var details2 in caseDetails2.GroupBy(n => n.SKU_ID))
                    {
                        var skuId = details2.Key;
                        var skuDetails = details2.ToList();
                        // The service is reinitialized for each SKU group of a case and confirmed
                        // only against that case's inventory of that SKU, so stock from other
                        // cases is never offered.
                        invDistributeService.Initialize(skuDetails, owner.DISTRIBUTE_RULE_ID, shippingOptions);
                        shippingPickDetails.AddRange(invDistributeService.Confirm(inv.Where(n => n.SKU_ID == skuId).ToList()));
                    }
                }
                if(!string.IsNullOrEmpty(shippingContainerId))
                {
                    var shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToArray();
                    var customerIds = shippingService.GetCustomerIds(shippingOrderIds);
                    // Every affected shipping order must resolve to exactly one customer before
                    // the picks can go into a container.
                    if (customerIds.Count != 1)
                        throw new BusinessException(C.R("WebApiService_000359"));
                    shippingContainerService.SetData(shippingContainerId, customerIds.First());
                    // All pick IDs produced above are attached to the container set up for that
                    // customer.
                    shippingContainerService.Attached(shippingPickDetails.Select(n => n.PICK_ID).ToList());
                }
                tran.Commit();
            }
            catch (Exception e)
            {
                // Rolling back undoes the receiving, picking and container work together.
                tran.Rollback();
                throw e;
            }
            finally
            {
                tran.Dispose();
            }

        }
    }
}
