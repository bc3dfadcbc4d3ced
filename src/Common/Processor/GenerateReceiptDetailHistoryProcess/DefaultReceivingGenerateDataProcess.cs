/*
 * Turns one receiving request (a receipt, a SKU, a quantity and an optional LPN and location) into
 * receipt detail history records. It splits the quantity across the receipt's open lines or, for
 * palletized receipts, across its preset pallets. Init, or the receipt-only Init for receive-all,
 * registers the receipt and a line filter in the shared CacheReceiptRelatedData. SetLineIds and
 * IncludeRejectedQty must be called before Init, and the explicit quantity maps must be set before
 * GetProcessData. GetProcessData checks that something is receivable, may generate an LPN, and
 * then chooses pallet-based or line-based allocation from the receipt process's
 * IS_RECEIPT_PALLETIZED flag. It passes each allocated line or pallet, with its quantity, through
 * the shared ReceivingProcessor, which produces the records.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Paging.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common.SearchQuery;
using SCM.WMS7.CodeQuery.NamingQuery;
using SCM.WMS7.Common.DataQuery;
using SCM.WMS7.Common.DTORound;
using SCM.WMS7.Common.ExpressionCommon;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QuickSearch;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.IDataAccess.BaseRep;
using SCM.WMS7.IDataAccess.IRepository;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.HardwareInterface.Model;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Lux;
using SCM.WMS7.Service.Common.Processor.DetailProcessor;
using SCM.WMS7.Service.Common.Query;
using SCM.WMS7.Service.Common.RuleProvide;
using SCM.WMS7.Service.Common.SPI;
using SCM.WMS7.Service.Common.Trace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailHistoryProcess
{
    using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.DetailProcessor.ReceivingProcessor;

    /// <summary>
    /// 从一个 Asn 收货的处理
    /// </summary>
    public partial class DefaultReceivingGenerateDataProcess : IGenerateReceiptDetailHistoryProcess
    {
        /// <summary>
        /// 上下文
        /// </summary>
        protected IWmsWorkContext unity;

        /// <summary>
        /// 明细处理工厂
        /// </summary>
        protected ReceivingProcessor detailProcessor;

        /// <summary>
        /// 收货缓存
        /// </summary>
        protected CacheReceiptRelatedData receiptCache;

        /// <summary>
        /// 收货Sku信息
        /// </summary>
        protected ReceivingSkuDTO receivingSkuInfo;

        /// <summary>
        /// 收货容器和储位
        /// </summary>
        protected InvKeyDTO receivingInvInfo;

        /// <summary>
        /// 收货数量
        /// </summary>
        protected decimal totalReceivedQty;

        /// <summary>
        /// The quantity being received (totalReceivedQty).
        /// </summary>
        protected decimal aitv { get => totalReceivedQty; set => totalReceivedQty = value; }

        /// <summary>The quantity being received (totalReceivedQty), under the name subclasses use.</summary>
        protected decimal receivingQty { get => totalReceivedQty; set => totalReceivedQty = value; }

        /// <summary>The same quantity under the other name subclasses use.</summary>
        protected decimal receivedQty { get => totalReceivedQty; set => totalReceivedQty = value; }

        /// <summary>The receiving detail processor (detailProcessor), under the name subclasses use.</summary>
        protected ReceivingProcessor receivingProcessor => detailProcessor;

        /// <summary>The receipt's related data (the same as receiptCache).</summary>
        protected CacheReceiptRelatedData aitu => receiptCache;

        /// <summary>
        /// Settable view of receiptCache; assigning it swaps the cache that Order, OrderProcess,
        /// Init and the allocation methods all read.
        /// </summary>
        protected CacheReceiptRelatedData relatedData { get => receiptCache; set => receiptCache = value; }

        /// <summary>
        /// 指定的收货的行
        /// </summary>
        protected List<decimal> lineIds;

        /// <summary>
        /// 是否包含拒收数量
        /// </summary>
        protected bool isIncludeRejectedQty;

        /// <summary>
        /// 禁止多收
        /// </summary>
        private bool isProhibitExecced;
        
        /// <summary>
        /// 是否是收货全量
        /// </summary>
        private bool isReceivingAll;

        /// <summary>
        /// 收货处理过程生出的记录
        /// </summary>
        protected List<ReceiptDetailHistoryEditDTO> data;

        /// <summary>
        /// 指定的收货量Map
        /// </summary>
        private Dictionary<receipt_detail, decimal> detailReceivedQtyMap;

        /// <summary>
        /// 指定的Lpn上收货量
        /// </summary>
        private Dictionary<receipt_detail_lpn, decimal> detailLpnReceivedQtyMap;

        /// <summary>
        /// 获取当前处理相关的单据
        /// </summary>
        public receipt Order => receiptCache?.GetOrder();

        /// <summary>
        /// 多少入库流程处理对象
        /// </summary>
        public receipt_process OrderProcess => receiptCache?.GetOrderProcess();

        /// <summary>
        /// 获取相关数据的缓存
        /// </summary>
        /// <returns></returns>
        public CacheReceiptRelatedData GetReceiptRelateData()
        {
            // Returns the cache instance given to the constructor or later assigned through
            // relatedData, including the receipt and SKU registrations made by Init.
            return receiptCache;
        }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="processor"></param>
        /// <param name="relatedData"></param>
        public DefaultReceivingGenerateDataProcess(
            IWmsWorkContext unity,
            ReceivingProcessor processor,
            CacheReceiptRelatedData relatedData)
        {
            this.unity = unity;
            detailProcessor = processor;
            // This cache is also handed to detailProcessor by GetProcessData before each entry is
            // processed, so both work on the same loaded data.
            receiptCache = relatedData;
        }

        /// <summary>
        /// 设置详细查询条件
        /// </summary>
        /// <param name="detailFilter"></param>
        public void SetDetailFilter(QueryModel detailFilter)
        {
            // The filter is stored on the shared cache, not on this object.
            receiptCache.SetVDetailFilter(detailFilter);
        }

        /// <summary>
        /// 拒收量参与计算
        /// </summary>
        public void IncludeRejectedQty()
        {
            // Once set, REJECTED_QTY is added to RECEIVED_QTY wherever a remaining amount is
            // computed. For example, expected 10, received 6 and rejected 2 leave 2 instead of 4.
            // Nothing here turns it off again.
            isIncludeRejectedQty = true;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId">预期单Id</param>
        /// <param name="skuId">skuId</param>
        /// <param name="receivedQty">收货量</param>
        /// <param name="receivingSkuInfo">收货Sku上附加的信息</param>
        /// <param name="receivingInvInfo">收货 需要放入容器的容器和储位信息</param>
        public virtual void Init(string receiptId, string skuId, decimal receivedQty, ReceivingSkuDTO receivingSkuInfo = null, InvKeyDTO receivingInvInfo = null)
        {
            this.receivingSkuInfo = receivingSkuInfo;
            this.receivingInvInfo = receivingInvInfo;
            // The single total that CalcReceivedQty or CalcLpnReceivedQty later splits across
            // lines or pallets.
            totalReceivedQty = receivedQty;
            // Lines in these statuses are left out of the SKU registration below; unlike the
            // receipt-only Init, Received is not excluded here.
            var invaildStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            // With an empty receiptId no receipt is registered, and only the SKU registration
            // selects lines.
            if (!string.IsNullOrEmpty(receiptId))
            {
                receiptCache.Register(receiptId, null, null, null);
            }
            // lineIds is read here, so SetLineIds must come before Init for the line restriction
            // to reach the cache; an empty list means no restriction.
            if (lineIds == null || !lineIds.Any())
            {
                receiptCache.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC));
            }
            else
            {
                receiptCache.RegisterSku(skuId, d => !invaildStatus.Contains(d.RECEIPT_STATUS_SC) && lineIds.Contains(d.LINE_ID));
            }
        }

        /// <summary>
        /// 设置收货明细Line
        /// </summary>
        /// <param name="lineIdList"></param>
        public void SetLineIds(List<decimal> lineIdList)
        {
            // Also restricts the open lines in CalcReceivedQty to these LINE_ID values.
            lineIds = lineIdList;
        }

        /// <summary>
        /// 设置预期收货Sku的收货量
        /// </summary>
        /// <param name="data"></param>
        public void SetDetailReceivedQtyMap(Dictionary<receipt_detail, decimal> data)
        {
            // A non-empty map replaces the split in CalcReceivedQty. Any non-null map, even an
            // empty one, also skips the check in CheckHasReceivingDetails.
            detailReceivedQtyMap = data;
        }

        /// <summary>
        /// 设置预期收货LPN的收货量
        /// </summary>
        /// <param name="data"></param>
        public void SetDetailReceivedQtyMap(Dictionary<receipt_detail_lpn, decimal> data)
        {
            // When non-empty, this map is used instead of the pallet split in CalcLpnReceivedQty,
            // and all of its pallets are then flagged received.
            detailLpnReceivedQtyMap = data;
        }


        /// <summary>
        /// 获取处理后产生的收货记录
        /// </summary>
        public virtual List<ReceiptDetailHistoryEditDTO> GetProcessData()
        {
            // The check runs before LPN generation, so no LPN number is drawn when nothing is
            // receivable.
            CheckHasReceivingDetails();
            AutoGenLpnId();
            List<ReceiptDetailHistoryEditDTO> processData = null;
            // The receipt process flag chooses pallet-based allocation, where each preset pallet
            // is received whole, over line-based allocation.
            if (OrderProcess?.IS_RECEIPT_PALLETIZED == "Y")
            {
                processData = CalcLpnReceivedQty().SelectMany(n =>
                {
                    // The processor is shared across entries, so it is re-pointed at the cache and
                    // re-initialised for each one before GenerateRDH. Each entry may yield several
                    // records, which SelectMany flattens.
                    detailProcessor.SetRelatedData(receiptCache);
                    // Each pallet is resolved to its receipt line through RECEIPT_LINE_ID, and the
                    // pallet itself is passed as the last argument of GenerateRDH.
                    detailProcessor.Init(receiptCache.GetDetail(n.Key.RECEIPT_LINE_ID));
                    return detailProcessor.GenerateRDH(n.Value, receivingInvInfo?.LPN_ID, receivingInvInfo?.LOC, receivingSkuInfo, receivingInvInfo?.CASE_ID, n.Key);
                }).ToList();
            }
            else
            {
                processData = CalcReceivedQty().SelectMany(n =>
                {
                    detailProcessor.SetRelatedData(receiptCache);
                    detailProcessor.Init(n.Key);
                    // No pallet exists in this branch, so the last argument is null.
                    return detailProcessor.GenerateRDH(n.Value, receivingInvInfo?.LPN_ID, receivingInvInfo?.LOC, receivingSkuInfo, receivingInvInfo?.CASE_ID, null);
                }).ToList();
            }
            // Kept in data as well as returned.
            data = processData;
            return processData;
        }

        /// <summary>
        /// 禁止多收
        /// </summary>
        protected void ProhibitExecced()
        {
            // Only subclasses set this; it stops CalcReceivedQty from putting quantity beyond the
            // remaining amounts onto a line.
            isProhibitExecced = true;
        }

        /// <summary>
        /// 计算预期收货明细和其收货数量的Map
        /// </summary>
        /// <returns></returns>
        protected virtual Dictionary<receipt_detail, decimal> CalcReceivedQty()
        {
            // In receive-all mode the map is filled with each open line's full remaining amount,
            // so totalReceivedQty plays no part.
            if (isReceivingAll)
            {
                BuildReceivingQty();
            }

            // A caller-supplied or receive-all map is returned as is, without being compared to
            // totalReceivedQty.
            if (detailReceivedQtyMap != null && detailReceivedQtyMap.Any())
            {
                return detailReceivedQtyMap;
            }
            var resultMap = new Dictionary<receipt_detail, decimal>();
            var details = GetDetails();
            // A line is open while expected exceeds received, plus rejected when included. With
            // lifted nullable comparison, a null quantity on either side makes the line count as
            // not open.
            var notCompleteDetails = details.Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY + (isIncludeRejectedQty ? n.REJECTED_QTY : 0M))
                .ToList();

            if (lineIds != null && lineIds.Any())
            {
                notCompleteDetails = notCompleteDetails.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
            }

            var surplusQty = totalReceivedQty;
            if (surplusQty > 0)
            {
                foreach (var detail in notCompleteDetails)
                {
                    // Each open line takes the smaller of its remaining amount and what is left,
                    // in list order. For example, with A expected 10 received 4, B expected 5
                    // received 0 and a total of 8, A takes 6, B takes 2 and the loop stops at
                    // zero.
                    var currentQty = Math.Min(detail.EXPECTED_QTY.GetValueOrDefault() - detail.RECEIVED_QTY.GetValueOrDefault() - (isIncludeRejectedQty ? detail.REJECTED_QTY.GetValueOrDefault() : 0M), surplusQty);
                    // A line whose remaining amount is zero or less is left out of the map.
                    if (currentQty <= 0)
                    {
                        continue;
                    }
                    resultMap.Add(detail, currentQty);
                    surplusQty -= currentQty;
                    if (surplusQty == 0)
                    {
                        break;
                    }
                }
            } 

            // Excess goes onto the last open line, or onto the last line overall when none is
            // open. In the example with a total of 14, A takes 6, B takes 5, and the remaining 3
            // is added to B, giving B 8.
            if (!isProhibitExecced && surplusQty > 0)
            {
                var lastDetail = notCompleteDetails.Count > 0 ? notCompleteDetails.Last() : details.Last();
                if(!resultMap.ContainsKey(lastDetail))
                {
                    resultMap.Add(lastDetail, 0M);
                }
                resultMap[lastDetail] += surplusQty;
            } 

            return resultMap;
        }

        /// <summary>
        /// Fills detailReceivedQtyMap only when no map is set yet, so an explicit
        /// SetDetailReceivedQtyMap call takes precedence over receive-all.
        /// </summary>
        private void BuildReceivingQty()
        {
            if (detailReceivedQtyMap != null)
            {
                return;
            }
            // Each line maps to expected minus received, minus rejected when included; for
            // example, expected 10 and received 7 give 3.
            detailReceivedQtyMap = GetDetails().ToDictionary(n => n, n => n.EXPECTED_QTY.GetValueOrDefault() - (n.RECEIVED_QTY.GetValueOrDefault() + (isIncludeRejectedQty ? n.REJECTED_QTY.GetValueOrDefault() : 0M)));
            // Lines with nothing left are dropped, so fully received lines get no records.
            foreach (var noReceivedItem in detailReceivedQtyMap.Where(n => n.Value <= 0).Select(n => n.Key).ToList())
            {
                detailReceivedQtyMap.Remove(noReceivedItem);
            }
        }

        /// <summary>
        /// 获取预期收货Lpn清单
        /// </summary>
        /// <returns></returns>
        private List<receipt_detail_lpn> GetDetailLpns()
        {
            // Preset pallets come from the cache.
            var details = receiptCache.GetRDLs();
            // Without SKU info (a batch receiving of the preset pallets) no LPN narrows the list.
            if (!string.IsNullOrEmpty(receivingSkuInfo?.LpnId))
            {
                // With an LPN on the SKU info, only that pallet stays in the list.
                details = details?.Where(n => n.LPN_ID == receivingSkuInfo.LpnId)?.ToList();
            }

            // A null list from the cache becomes an empty one, so callers never see null.
            return details ?? new List<receipt_detail_lpn>();
        }

        /// <summary>
        /// 计算预期收货Lpn和其收货数量的Map
        /// </summary>
        /// <returns></returns>
        private Dictionary<receipt_detail_lpn, decimal> CalcLpnReceivedQty()
        {
            if (detailLpnReceivedQtyMap != null && detailLpnReceivedQtyMap.Any())
            {
                GetDetails();
                // Every pallet in the explicit map is flagged IS_RECEIVED before the map is
                // returned.
                detailLpnReceivedQtyMap.Keys.ToList().ForEach(f => f.IS_RECEIVED = "Y");
                return detailLpnReceivedQtyMap;
            }
            var resultMap = new Dictionary<receipt_detail_lpn, decimal>();
            // Only pallets not already flagged received take part.
            var detailLpns = GetDetailLpns().Where(n => n.IS_RECEIVED != "Y").ToList();
            // The receive-all Init takes every pallet not yet received, whole.
            var surplusQty = isReceivingAll ? detailLpns.Sum(n => n.PALLETIZED_QTY.GetValueOrDefault()) : totalReceivedQty;
            if (surplusQty > 0)
            {
                foreach (var d in detailLpns)
                {
                    // A pallet is taken only whole. Once the remaining amount is smaller than the
                    // next pallet, the pass in order stops at the break below.
                    var currentQty = Math.Min(d.PALLETIZED_QTY.GetValueOrDefault(), surplusQty);
                    if (currentQty <= 0)
                    {
                        continue;
                    }
                    //码盘数量与收货数量完全匹配开始扣减。否则失败
                    if (currentQty < d.PALLETIZED_QTY)
                    {
                        // Example with pallets P1 of 10 and P2 of 6: a total of 16 takes both. A
                        // total of 6 stops at P1, and the search below finds P2. A total of 12
                        // takes P1, stops at P2 with 2 left, finds no pallet of 2 and throws.
                        break;
                    }
                    resultMap.Add(d, currentQty);
                    // Flagged at once, so the exact-match search below and later calls skip this
                    // pallet.
                    d.IS_RECEIVED = "Y";
                    surplusQty -= currentQty;
                    if (surplusQty == 0)
                    {
                        break;
                    }
                }
                if (surplusQty > 0)
                {
                    // Leftover quantity is accepted only if one unreceived pallet matches it
                    // exactly. This pallet is marked IS_RECEIVED here.
                    var lpn = detailLpns.FirstOrDefault(w => w.IS_RECEIVED != "Y" && w.PALLETIZED_QTY == surplusQty);
                    if (lpn != null)
                    {
                        resultMap.Add(lpn, surplusQty);
                        lpn.IS_RECEIVED = "Y";
                        surplusQty = 0;
                    }
                }
                if (surplusQty > 0)
                {
                    // Any unmatched remainder fails the request; the message says the received
                    // quantity does not match the palletized quantity.
                    throw new BusinessException("收货数量与码盘数量不一致");
                }
            }

            // With a total of zero or less, the map stays empty.
            return resultMap;
        }

        /// <summary>
        /// 获取预期收货明细
        /// </summary>
        protected virtual List<receipt_detail> GetDetails()
        {
            // Virtual so that a subclass can supply lines gathered from several receipts.
            return receiptCache.GetDetails();
        }

        /// <summary>
        /// 自动生成 count 个 LPN 号(LPN_ID 流水号), 生成的个数不对时报错
        /// </summary>
        protected List<string> AutoGenLpnId(int count)
        {
            // Requests count numbers of the LPN_ID sequence for the current warehouse in a single
            // call.
            var lpnIds = unity.Resolve<SCM.WMS7.Service.NextNumGenService>().GenNextNumStr("LPN_ID", count, unity, CommonMethod.GetWh(unity));
            // Receiving any other number of values than requested is treated as a failure.
            if (lpnIds.Count != count)
            {
                throw new BusinessException(C.R("InboundInfoService_000234"));
            }
            return lpnIds;
        }

        /// <summary>
        /// 自动生成LPN: with AutoGenLpn set and no LPN given, one LPN_ID number is generated (as the
        /// receiving of InboundInfoService does) and becomes the pallet the quantity is received onto.
        /// </summary>
        protected void AutoGenLpnId()
        {
            if (receivingSkuInfo == null || !receivingSkuInfo.AutoGenLpn)
            {
                return;
            }
            // An LPN already given on the SKU info is kept, and no number is drawn.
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
                receivingInvInfo = new InvKeyDTO();
            }
            // The LPN, given or generated, replaces any LPN_ID in the inventory info, which is
            // created when absent, so GenerateRDH receives it.
            receivingInvInfo.LPN_ID = receivingSkuInfo.LpnId;
        }

        /// <summary>
        /// 检查是否存在可收货明细
        /// </summary>
        protected void CheckHasReceivingDetails()
        {
            // Any explicit line map, even an empty one, skips this check.
            if (detailReceivedQtyMap != null)
            {
                return;
            }
            if (OrderProcess?.IS_RECEIPT_PALLETIZED == "Y")
            {
                // Palletized receipts need at least one pallet not yet flagged received, after the
                // LPN filter in GetDetailLpns.
                if (GetDetailLpns().Where(n => n.IS_RECEIVED != "Y").ToList().Count == 0)
                {
                    throw new BusinessException(C.R("没有可收货明细"));
                }
            }
            else
            {
                var details = GetDetails().Where(n => n.EXPECTED_QTY > n.RECEIVED_QTY + (isIncludeRejectedQty ? n.REJECTED_QTY : 0M))
                    .ToList();
                // When setting SYS-10030 is on for the owner, fully received lines still count as
                // receivable, which allows receiving beyond the expected quantity. An unknown
                // receipt (no Order) has no lines and is refused below.
                if (!details.Any() && CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10030", Order?.OWNER_ID))
                {
                    details = GetDetails();
                }
                // Without the setting, or with it on but no lines at all, the request is refused.
                if (details.Count == 0)
                {
                    throw new BusinessException(C.R("没有可收货明细"));
                }
            }
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="receiptId">预期单Id</param>
        /// <param name="receivingInvInfo">收货 需要放入容器的容器和储位信息</param>
        public void Init(string receiptId, InvKeyDTO receivingInvInfo = null)
        {
            this.receivingInvInfo = receivingInvInfo;
            // The filter passed to Register excludes Received as well as Cancelled and Closed, and
            // no SKU registration is made.
            var invaildStatus = new[] { ReceiptStatus.Received, CommonStatus.Cancelled, CommonStatus.Closed };
            receiptCache.Register(receiptId, 
                            n => !invaildStatus.Contains(n.RECEIPT_STATUS_SC),
                            null,
                            null);
            // Switches CalcReceivedQty to each line's full remaining amount and CalcLpnReceivedQty
            // to every unreceived pallet; totalReceivedQty is not set here.
            isReceivingAll = true;            
        }
    }
}
