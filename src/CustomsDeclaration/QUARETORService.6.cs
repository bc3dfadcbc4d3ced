/*
 * Holds the checks that block order review, a grouped summary of putaway details, and the cleanup
 * of shipping containers after an order's pick is cancelled. CheckOrderAllBindingContainer first
 * runs CheckOrderAbnormalWorkOrder, then inspects pick rows through the shared repo and throws
 * BusinessException to stop the review. GetPutawayDetailGroupPOAndSku reads one page of putaway
 * details and folds it into anonymous rows. AdditinalProcessAfterCancelPick works under a
 * per-order lock and narrows the container ids in two steps before handing them to the container
 * app service.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.CustomsDeclaration.QUARETOR;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using FunctionStatusProxyService;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class QUARETORService : AppServiceBase
    {
        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;

        public void CheckOrderAllBindingContainer(string shippingContainerId, string shippingOrderId)
        {
            // Runs before the container lookup, so an open abnormal work order stops the review
            // even when the container has no detail rows.
            this.CheckOrderAbnormalWorkOrder(shippingOrderId);

            // Only the first detail row is read, so only that row's order and pick are checked.
            var containerDetail = this.repo.GetQueryableByQuery<shipping_container_detail>(n => n.SHIPPING_CONTAINER_ID == shippingContainerId).Select(n => new { n.SHIPPING_ORDER_ID, n.PICK_ID }).FirstOrDefault();

            if (containerDetail == null)
            {
                return;
            }

            var type = "小件";

            // The check applies only when this pick has at least one row whose PICK_UDF1 equals
            // the type literal; otherwise the review may go on.
            if (!(this.repo.GetQueryableByQuery<shipping_pick_detail>(n => n.PICK_ID == containerDetail.PICK_ID && n.PICK_UDF1 == type).Any()))
            {
                return;
            }

            // This query spans the whole shipping order, not just this pick. A row counts as
            // unbound while it is New, or while it is Picked with more picked than sown.
            var skuCodes = (this.repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == containerDetail.SHIPPING_ORDER_ID && ((n.ORDER_STATUS_SC == OrderStatus.New) || (n.ORDER_STATUS_SC == OrderStatus.Picked && n.PICKED_QTY > (decimal?)n.SOWING_QTY)) && n.PICK_UDF1 == type))
                                               .Select(n => n.SKU_ID)
                                               .Distinct()
                                               .ToList();

            if (skuCodes.Count > 0)
            {
                var skuCodeMax = 3;
                // Lists at most three SKUs. For example, five SKUs A to E give "A,B,C" followed by
                // the suffix literal.
                var skuCodeString = skuCodes.Take(skuCodeMax).Plain(",");
                if (skuCodes.Count > skuCodeMax)
                {
                    skuCodeString += "等";
                }
                throw new BusinessException(string.Format("{0}[{1}]有小件任务{2}[{3}]未绑定容器不允许复核".R(), "SHIPPING_ORDER_ID".R(), containerDetail.SHIPPING_ORDER_ID, "SKU_ID".R(), skuCodeString));
            }
        }

        public void CheckOrderAbnormalWorkOrder(string shippingOrderId)
        {
            // A null or empty order id skips the search entirely.
            if (string.IsNullOrEmpty(shippingOrderId))
            {
                return;
            }

            var abnormalWorkOrderService = unity.Resolve<IAbnormalWorkOrderService>();
            var sp = new SearchParameters();
            sp.QueryModel.Items.Add(new ConditionItem() { Field = "SOURCE_ORDER_ID", Method = QueryMethod.Equal, Value = shippingOrderId });

            sp.QueryModel.Items.Add(new ConditionItem() { Field = "BUSINESS_MODULE", Method = QueryMethod.Equal, Value = BusinessModule.Exwarehouse });

            sp.QueryModel.Items.Add(new ConditionItem() { Field = "ABNORMAL_STATUS_SC", Method = QueryMethod.Equal, Value = AbnormalStatus.New });

            var abnormalWorkOrders = abnormalWorkOrderService.Search(sp);

            // Any New exwarehouse work order whose source is this order blocks the review.
            if (abnormalWorkOrders.FirstOrDefault() != null)
            {
                throw new BusinessException(string.Format("该SO[{0}]对应的异常未处理完毕，不允许复核".R(), shippingOrderId));
            }
        }

        public List<object> GetPutawayDetailGroupPOAndSku(SearchParameters search)
        {
            var result = new List<object>();
            // Grouping covers only this page, so a PO whose details span several pages comes back
            // as a separate row on each page.
            var details = repo.GetByPage<putaway_detail>(search).ToList();
            if (details.Count > 0)
            {
                var receiptIds = details.Select(n => n.RECEIPT_ID).ToList();
                // Receipts are grouped by EXTERNAL_RECEIPT_ID, so several receipts under one PO
                // merge into one group. A detail whose receipt is not found yields no row.
                var oriReceipts = repo.GetQueryableByQuery<receipt>(n => receiptIds.Contains(n.RECEIPT_ID))
                                      .Select(n => new { n.RECEIPT_ID, n.EXTERNAL_RECEIPT_ID }).ToList()
                                      .GroupBy(n => n.EXTERNAL_RECEIPT_ID);

                foreach (var receipts in oriReceipts)
                {
                    receiptIds = receipts.Select(n => n.RECEIPT_ID).ToList();

                    // Example: receipts R1 and R2 share PO P. A detail on R1 for SKU S with
                    // quantity 2 and one on R2 for S with quantity 3 give one row with PO P and
                    // PUTAWAY_QTY 5.
                    foreach (var item in details.Where(n => receiptIds.Contains(n.RECEIPT_ID)).GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
                    {
                        result.Add(new { item.Key.OWNER_ID, item.Key.SKU_ID, SKU_NAME = item.First().SKU_NAME, PO = receipts.Key, RECEIPT_IDS = receiptIds, PUTAWAY_QTY = item.Sum(n => n.PUTAWAY_QTY), REVICED_QTY = item.Sum(n => n.RECEIVED_QTY) });
                    }
                }
            }

            return result;
        }

        public void AdditinalProcessAfterCancelPick(string shippingOrderId, DateTime? createdDate)
        {
            // The lock is keyed by this method name and the order id. It is disposed when the
            // using block ends, including on the early returns.
            using (var sphinxLock = QuantumLockManagerProxy.GetQuantumLockManager("AdditinalProcessAfterCancelPick", shippingOrderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
            {
                sphinxLock.SetWhId(CommonMethod.GetWhGid(Unity));
                sphinxLock.Lock();
                var shippingContainerIds = unity.Resolve<IShippingContainerServiceNew>().GetIds(shippingOrderId, createdDate);
                if (shippingContainerIds.Count == 0)
                {
                    return;
                }

                var processor = unity.Resolve<ShippingContainerFilterAfterOrderCancelPickProcess>();
                processor.Init(shippingOrderId);
                // The filter is initialised with the order id before it runs; if nothing survives,
                // nothing is reopened.
                shippingContainerIds = processor.Filter(shippingContainerIds);
                if (shippingContainerIds.Count == 0)
                {
                    return;
                }

                var preProcessor = unity.Resolve<ReOpenContainerPreProcessor>();
                var appService = unity.Resolve<ShippingContainerAppService>();
                preProcessor.Init(shippingOrderId, shippingContainerIds);
                // The pre-processor must be set on the app service before OneKeyDelete, which
                // receives the filtered ids and the Review status.
                appService.SetPreProcess(preProcessor);
                appService.OneKeyDelete(shippingContainerIds, ShippingContainerStatus.Review);
            }
        }
    }
}
