/*
 * Builds receipt-detail history (GRN) rows for one receiving action on a receipt and SKU. The
 * constructor resolves the receiving processor, the receipt cache and the pack service from the
 * container. Callers may call SetLineIds, IncludeRejectedQty or SetDetailFilter, then call Init to
 * register the receipt and SKU in the cache, and then call GetProcessData. GetProcessData first
 * checks that open lines exist and may generate an LPN. It then splits the received quantity
 * across open lines in chunks no larger than the pack quantity. Finally it asks the processor for
 * history rows for each chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria
{
    /// <summary>
    /// 收货明细历史记录生成数据处理
    /// </summary>
    public partial class solviriaReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {

        /// <summary>
        /// Used to resolve the number generator and the current warehouse when an LPN is generated
        /// automatically.
        /// </summary>
        private IWmsWorkContext unity;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public solviriaReceivingGenerateDataProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.processor = unity.Resolve<ReceivingProcessor>();
            this.relatedData = unity.Resolve<CacheReceiptRelatedData>();
            this.skuPackService = unity.Resolve<ISkuPackService>();
        }
        private ReceivingProcessor processor;
        /// <summary>
        /// 收货单缓存数据
        /// <para>包括关联的：收货明细，收货单，收货单LPN，收货单序列号</para>
        /// </summary>
        private CacheReceiptRelatedData relatedData;
        /// <summary>
        /// 是否包含了次品数量
        /// </summary>
        private bool isIncludeRejectedQty;
        /// <summary>
        /// 通过条码读到的sku条码
        /// </summary>
        private ReceivingSkuDTO receivingSkuInfo;
        /// <summary>
        /// 预收货的目的库存信息，如果是拆零合托且不是收整箱，则默认条码必然是一个Lpn
        /// </summary>
        private InvKeyDTO receivingInvInfo;
        /// <summary>
        /// 已合格入库数量
        /// </summary>
        private decimal receivedQty;
        /// <summary>
        /// 收货明细行ID
        /// </summary>
        private List<decimal> lineIds;
        /// <summary>
        /// 生成数据
        /// </summary>
        private List<ReceiptDetailHistoryEditDTO> data;
        /// <summary>
        /// Gives CalcReceivedQty the pack quantity of each line's pack.
        /// </summary>
        private ISkuPackService skuPackService;
        /// <summary>
        /// 收货单
        /// </summary>
        public receipt Order => relatedData?.GetOrder();

        /// <summary>
        /// 收货单工作流
        /// </summary>
        public receipt_process OrderProcess => relatedData?.GetOrderProcess();

        public void SetDetailFilter(QueryModel detailFilter)
        {
            relatedData.SetVDetailFilter(detailFilter);
        }

        /// <summary>
        /// 包括收货明细的次品数量，默认不包括
        /// </summary>
        public void IncludeRejectedQty()
        {
            // Once set, the flag stays set for this instance, because nothing clears it.
            isIncludeRejectedQty = true;
        }

        /// <summary>
        /// 初始化必须参数
        /// </summary>
        /// <param name="receiptId">ASN单号</param>
        /// <param name="skuId">物料Id</param>
        /// <param name="receivedQty">本次收货数量</param>
        /// <param name="receivingSkuInfo">指定的sku信息，主要用于转换包装后的收货</param>
        /// <param name="receivingInvInfo">预收货的库存信息</param>
        public virtual void Init(string receiptId, string skuId, decimal receivedQty, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null)
        {
            // Each call replaces the values from an earlier one. receivedQty is the total to
            // spread over the lines.
            this.receivingSkuInfo = receivingSkuInfo;
            this.receivingInvInfo = receivingInvInfo;
            this.receivedQty = receivedQty;
            // Cancelled and closed lines are left out when the SKU's lines are registered.
            int[] invaildStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            relatedData.Register(receiptId);
            // SetLineIds must be called before Init for the line filter to be used here. With no
            // IDs, every line of the SKU with a valid status is registered.
            if (lineIds == null || !lineIds.Any())
            {
                relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));
            }
            else
            {
                relatedData.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC) && lineIds.Contains(d.LINE_ID));
            }
        }

        /// <summary>
        /// 指定收货明细行
        /// </summary>
        /// <param name="lineIdList">list,收货数量小于开货数量的明细行</param>
        public void SetLineIds(List<decimal> lineIdList)
        {
            // The list is stored as given. Both Init and CalcReceivedQty read it.
            lineIds = lineIdList;
        }

        /// <summary>
        /// 自动生成LPN (as DefaultReceivingGenerateDataProcess): with AutoGenLpn set and no LPN given,
        /// one LPN_ID number is generated and becomes the pallet the quantity is received onto.
        /// </summary>
        private void AutoGenLpnId()
        {
            // Without a SKU DTO, or with AutoGenLpn off, any LPN already in receivingInvInfo is
            // used unchanged.
            if (receivingSkuInfo == null || !receivingSkuInfo.AutoGenLpn)
            {
                return;
            }
            // An LPN already on the SKU DTO is reused. Only a blank one causes a number to be
            // generated for the current warehouse.
            if (string.IsNullOrEmpty(receivingSkuInfo.LpnId))
            {
                var lpnIds = unity.Resolve<SCM.WMS7.Service.NextNumGenService>().GenNextNumStr("LPN_ID", 1, unity, CommonMethod.GetWh(unity));
                if (lpnIds.Count != 1)
                {
                    throw new BusinessException(C.R("InboundInfoService_000234"));
                }
                receivingSkuInfo.LpnId = lpnIds[0];
            }
            if (receivingInvInfo == null)
            {
                // A missing inventory key is created only to carry the LPN to GenerateRDH. Its LOC
                // and CASE_ID stay unset.
                receivingInvInfo = new InvKeyDTO();
            }
            receivingInvInfo.LPN_ID = receivingSkuInfo.LpnId;
        }

        /// <summary>
        /// 生成GRN数据
        /// </summary>
        public virtual List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            //如果一个明细都没有，则报错
            CheckHasReceivingDetails();
            // Runs after the check, so no LPN number is used up when nothing can be received.
            AutoGenLpnId();
            var retList = CalcReceivedQty()
                .SelectMany(n =>
                {
                    // The one processor instance is pointed at the cache again and re-initialised
                    // with each chunk's detail before its rows are generated.
                    processor.SetRelatedData(relatedData);
                    processor.Init(n.Key);
                    // LPN, location and case all come from receivingInvInfo, and they are null
                    // when it was not given and no LPN was generated.
                    return processor.GenerateRDH(n.Value, receivingInvInfo?.LPN_ID,
                        receivingInvInfo?.LOC, receivingSkuInfo, receivingInvInfo?.CASE_ID);
                })
                .ToList();
            // The result is stored in the data field as well as returned.
            data = retList;
            return retList;
        }

        /// <summary>
        /// 获取每个收货明细的收货数量
        /// <para>收货按PickingUnit/行号排序</para>
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // Keys are detail objects. Split chunks use mapped copies, so one receipt line can
            // appear as several distinct keys.
            var received = new Dictionary<receipt_detail, decimal>();
            // A line is open when its expected quantity is greater than its received quantity,
            // plus its rejected quantity after IncludeRejectedQty. Null quantities count as zero.
            var detail = GetDetails()
                .Where(n => n.EXPECTED_QTY > ((n.RECEIVED_QTY ?? 0) + (isIncludeRejectedQty ? n.REJECTED_QTY ?? 0 : default(decimal))))
                .ToList();
            // The line-ID filter is applied again here, on top of the filtering done at
            // registration.
            if (lineIds != null && lineIds.Any())
            {
                detail = detail.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            }

            // A received quantity of zero or less skips allocation, so an empty dictionary is
            // returned and GetProcessData produces no rows.
            var surplusQty = receivedQty;
            //处理没有按包装收货的情况：
            //当收货数量按包装数 * 包装规格 < 收货数量时，需要重新拆分收货明细
            // eg:收货包装10 数量一个奖品 尾数7
            // 10 -> 7,3
            if (surplusQty > 0)
            {
                var packs = detail.Select(s => s.PACK_ID).Distinct().ToList();
                // All pack IDs are registered in one call before the loop, which then switches
                // between them with Init.
                skuPackService.Register2(packs);

                foreach (var n in detail)
                {
                    skuPackService.Init(n.PACK_ID);
                    // A missing pack detail for level "4", or a quantity that is not positive,
                    // stops the whole allocation with an error.
                    var packQty = skuPackService.GetPackDetail("4")?.PACK_QTY ?? 0;
                    if (packQty <= 0)
                    {
                        throw new BusinessException("包裝：" + n.PACK_ID + ",未维护托级信息");
                    }
                    // 计算收明细剩余可收数量
                    var detailSurplusQty = CommonMethod.GetDecReduce(n.EXPECTED_QTY, n.RECEIVED_QTY ?? 0, isIncludeRejectedQty ? n.REJECTED_QTY ?? 0 : 0);
                    // Each chunk is the smallest of three values: the line's open quantity, what
                    // is left to receive, and the pack quantity. For example, with open 25, left
                    // 30 and pack 10, this takes 10. The split then adds copies for 10 and 5,
                    // leaving 5 for the next line.
                    var min = Min(detailSurplusQty, surplusQty, packQty);
                    // A line whose remaining open quantity is zero or below adds nothing.
                    if (min <= 0)
                    {
                        continue;
                    }
                    surplusQty -= min;
                    detailSurplusQty -= min;
                    received.Add(n, min);
                    // 理论上可以一直分下去，但是明细过多，反而不好理解
                    SplitDetailsByPackQty(received, WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(n), ref packQty, ref detailSurplusQty, ref surplusQty);
                    // The loop stops as soon as the whole quantity is allocated, so later lines
                    // get no entry.
                    if (surplusQty == 0)
                    {
                        break;
                    }
                }
                // 剩余的数量放到最后收的明细上，避免默认的最大可收数量不够。
                // eg: 箱单件数 1，箱单量 5 拣货单 件数 1，量6
                if (surplusQty > 0)
                {
                    // Any quantity still left after all lines goes onto the last chunk. For
                    // example, receiving 6 against open 5 with pack 10 gives one chunk of 5 plus
                    // 1, which is 6. That chunk can then exceed both the line's open quantity and
                    // the pack quantity.
                    received[received.Last().Key] += surplusQty;
                }

            }
            return received;

        }

        /// <summary>
        /// 根据包装数量拆分明细
        /// </summary>
        /// <param name="received"></param>
        /// <param name="data"></param>
        /// <param name="packQty"></param>
        /// <param name="detailSurplusQty"></param>
        /// <param name="surplusQty"></param>
        private void SplitDetailsByPackQty(Dictionary<receipt_detail, decimal> received, receipt_detail data, ref decimal packQty, ref decimal detailSurplusQty, ref decimal surplusQty)
        {
            // Every step takes a positive amount because packQty was checked above zero, so the
            // recursion ends. packQty itself is never changed.
            if (detailSurplusQty == 0 || surplusQty == 0)
            {
                return;
            }
            var toQty = Min(detailSurplusQty, surplusQty, packQty);
            received.Add(data, toQty);
            detailSurplusQty -= toQty;
            surplusQty -= toQty;
            // Each further chunk adds one recursion level and one copied detail.
            SplitDetailsByPackQty(received, WmsAutoMapper.Mapper.Map<receipt_detail, receipt_detail>(data), ref packQty, ref detailSurplusQty, ref surplusQty);
        }

        /// <summary>
        /// 取最小的数值
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        private decimal Min(params decimal[] param)
        {
            // Empty input returns 0.
            if (param.Length == 0)
            {
                return 0;
            }
            if (param.Length == 1)
            {
                return param.First();
            }
            // Combines the first two values into one and recurses on the shorter array. For
            // example, (25, 30, 10) becomes (25, 10) and then 10.
            var result = Math.Min(param[0], param[1]);
            var list = param.Skip(2).ToList();
            list.Insert(0, result);
            if (list.Count > 1)
            {
                return Min(list.ToArray());
            }
            return result;
        }

        /// <summary>
        /// 获取收货单明细
        /// </summary>
        /// <returns></returns>
        protected virtual List<receipt_detail> GetDetails()
        {
            // Override point. CalcReceivedQty and CheckHasReceivingDetails both read the lines
            // through this method.
            return relatedData.GetDetails();
        }

        /// <summary>
        /// 检查数据是否都更新到了
        /// </summary>
        /// <returns></returns>
        protected void CheckHasReceivingDetails()
        {
            // Uses the same open-quantity rule as CalcReceivedQty; a null received or rejected
            // quantity counts as zero.
            if (GetDetails().Where(n => n.EXPECTED_QTY > ((n.RECEIVED_QTY ?? 0) + (isIncludeRejectedQty ? n.REJECTED_QTY ?? 0 : default(decimal)))).ToList().Count == 0)
            {
                throw new BusinessException(C.R("没有可收货明细"));
            }
        }


    }
}
