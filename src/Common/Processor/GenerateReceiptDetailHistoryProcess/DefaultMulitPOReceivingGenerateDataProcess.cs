/*
 * Builds receipt detail history records for receiving one SKU against several inbound orders in
 * one operation, using only the per-order quantities in the request. Init stores the request data
 * and rejects repeated receipt ids; GetProcessData must run after it, once relatedData already
 * names the current order. GetProcessData checks that order is in the request list and takes that
 * order's request entry. It registers the SKU's open details, spreads the quantity across them,
 * and passes each detail and quantity pair to the shared ReceivingProcessor, joining all the
 * records it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.ControlHelper.Ext;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    /// <summary>
    /// 默认多入库收货事务数据操作过程
    /// 不接收预收单，只接收作业数据
    /// </summary>
    public class DefaultMulitPOReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        private readonly IWmsWorkContext unity;
        private readonly ReceivingProcessor processor;
        /// <summary>
        /// Holds the current order id and its cached details, and is handed to the processor before
        /// each detail is generated.
        /// </summary>
        protected CacheReceiptRelatedData relatedData;
        private ReceivingSkuDTO receivingSkuInfo;
        private InvKeyDTO receivingInvInfo;
        private List<ReceivingMulitPORequestDTO> mulitPOReceiptInfos;

        protected string skuId;

        public List<string> ReceiptIds { get; private set; }
        public Model.Models.receipt Order => relatedData?.GetOrder();

        private ReceivingMulitPORequestDTO ReceiptInfo { get; set; }

        public DefaultMulitPOReceivingGenerateDataProcess(IWmsWorkContext unity
            , ReceivingProcessor processor
            , CacheReceiptRelatedData relatedData)
        {
            this.unity = unity;
            this.processor = processor;
            this.relatedData = relatedData;
        }

        public void Init(List<ReceivingMulitPORequestDTO> mulitPOReceiptInfos, string skuId, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null)
        {
            this.mulitPOReceiptInfos = mulitPOReceiptInfos;
            this.receivingSkuInfo = receivingSkuInfo;
            this.receivingInvInfo = receivingInvInfo;
            this.skuId = skuId;

            // Ids keep the request order; rejecting duplicates here lets the later lookup by order
            // id match a single entry.
            ReceiptIds = mulitPOReceiptInfos.Select(n => n.ReceiptId).ToList();
            CheckReceiptDuplicate();
        }

        public List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            CheckRegisterReceipt();
            CheckReceiptIdCorrect();

            // First cannot fail here, because CheckReceiptIdCorrect has already confirmed the
            // order id is in ReceiptIds.
            ReceiptInfo = mulitPOReceiptInfos.First(n => n.ReceiptId == relatedData.OrderId);

            // The SKU filter is registered before any details are read, so the empty check and the
            // allocation see only this SKU's usable lines.
            SetDetailFilter();
            CheckHasReceiptDetails();
            return CalcReceivedQty()
                .SelectMany(n =>
                {
                    // The processor is reset for each detail and given the same relatedData, so
                    // every allocated line is generated with its own state.
                    processor.Init(n.Key);
                    processor.SetRelatedData(relatedData);
                    // LPN, location and case id are null when no inventory key was given.
                    return processor.GenerateRDH(
                        n.Value,
                        receivingInvInfo?.LPN_ID,
                        receivingInvInfo?.LOC,
                        receivingSkuInfo,
                        receivingInvInfo?.CASE_ID,
                        null);
                })
                .ToList();
        }
        /// <summary>
        /// 设置明细获取数据库
        /// 完成此过程会将当前语义下所有的订单明细缓存
        /// </summary>
        protected virtual void SetDetailFilter()
        {
            var invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };

            // Lines with a cancelled or closed status are excluded from the cached details.
            relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));
        }
        /// <summary>
        /// 检查本次预收货单据在本次传入的订单集合里有没有重复
        /// </summary>
        private void CheckReceiptDuplicate()
        {
            // Example: ids A, B, A form two groups against three ids, so the exception names A.
            var groups = ReceiptIds.GroupBy(n => n).ToArray();
            if (groups.Length != ReceiptIds.Count)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]重复"),
                    C.R("RECEIPT_ID"),
                    groups.Where(n => n.Count() > 1).Select(n => n.Key).ToList().Plain(null, ",")));
            }
        }
        /// <summary>
        /// 检查是否已经登记预收单
        /// </summary>
        private void CheckRegisterReceipt()
        {
            if (string.IsNullOrEmpty(relatedData.OrderId))
            {
                throw new BusinessException(string.Format(C.R("当前入库单为空")));
            };
        }
        /// <summary>
        /// 检查是否包含正确的收货单
        /// </summary>
        private void CheckReceiptIdCorrect()
        {
            if (!ReceiptIds.Contains(relatedData.OrderId))
                throw new BusinessException(string.Format(C.R("{0}[{1}]不在收货列表中"), C.R("RECEIPT_ID"), relatedData.OrderId));
        }
        /// <summary>
        /// 检查此SKU下存在入库单明细（语义检查确保已包含SKU明细可使用）
        /// </summary>
        private void CheckHasReceiptDetails()
        {
            if (relatedData.GetDetails().Count == 0)
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有可收货出库明细"), C.R("RECEIPT_ID"), relatedData.OrderId, C.R("SKU_ID"), skuId));
        }
        /// <summary>
        /// 计算此次操作的所有订单收货明细的收货数量
        /// 并返回一个订单明细和此次操作在上面的作业数据
        /// 优先分配给收货单上已存在的该SKU订单明细
        /// 如果已收完则分配到最后一条订单明细
        /// 如果订单上本身没有该SKU的订单明细则直接分配到最后一条订单明细
        /// </summary>
        private Dictionary<Model.Models.receipt_detail, decimal> CalcReceivedQty()
        {
            var receiveds = new Dictionary<Model.Models.receipt_detail, decimal>();
            var allDetails = relatedData.GetDetails();
            // Only lines still short of their expected quantity can take quantity; a null expected
            // or received quantity makes the comparison false, so that line is left out.
            var details = allDetails
                .Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY)
                .ToList();

            // An explicit ReceivedQty wins; otherwise the order is filled up to its total
            // outstanding quantity.
            var remainingReceiptQty = default(decimal);
            if (ReceiptInfo.ReceivedQty != null)
            {
                remainingReceiptQty = ReceiptInfo.ReceivedQty.Value;
            }
            else
            {
                remainingReceiptQty = details
                    .Sum(n => n.EXPECTED_QTY - n.RECEIVED_QTY)
                    .GetValueOrDefault();
            }

            if (remainingReceiptQty > decimal.Zero)
            {

                foreach (var detail in details)
                {
                    // Each line takes the smaller of its outstanding quantity and what is left.
                    // For example, open lines of 5 and 3 with 6 to receive become 5 and 1.
                    var currantReceiptQty = Math.Min(detail.EXPECTED_QTY.GetValueOrDefault() - detail.RECEIVED_QTY.GetValueOrDefault(),remainingReceiptQty);
                    if (currantReceiptQty <= decimal.Zero) continue;
                    receiveds.Add(detail, currantReceiptQty);
                    remainingReceiptQty -= currantReceiptQty;
                    if (remainingReceiptQty == decimal.Zero) break;
                }
            }

            // Quantity beyond all open lines is over-receipt. With 10 to receive over open lines
            // of 5 and 3, the last line ends with 3 + 2 = 5. If no line is open, it goes to the
            // last of all details, which CheckHasReceiptDetails ensures exists.
            if (remainingReceiptQty > decimal.Zero)
            {
                var lastDetail = details.Count > 0
                    ? details.Last()
                    : allDetails.Last();
                // The last line may already hold a share from the loop, so the excess is added to
                // that share rather than replacing it.
                if (!receiveds.ContainsKey(lastDetail))
                    receiveds.Add(lastDetail, 0);
                receiveds[lastDetail] += remainingReceiptQty;
            }

            return receiveds;
        }
    }
}
