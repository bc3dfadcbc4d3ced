/*
 * Palletizes receipt lines onto LPNs (receipt_detail_lpn rows) and reverses that, wrapping
 * PalletizedProcessor in distributed locks, a shared CacheReceiptRelatedData cache and one commit
 * per call. The two batch methods hand ReceiptProcessAsPossible four delegates: one picks the line
 * ids, one groups the rows by SKU, one pre-caches SKU info, and one locks a single SKU group, runs
 * the processor without auto-commit and returns that group's palletized quantity. The manual
 * methods prohibit intermediate commits, prepare the processor with order updates on, build
 * process data and commit once through AppServiceCommon.Commit. CreateDetailAndOneClickPalletized
 * first creates or loads the receipt and its details, then palletizes them. The setters must run
 * before the methods that read their fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailLpnProcess;
using SCM.WMS7.Service.Common.Processor.GenerateReceiptDetailProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class ReceiptPalletizedAppService : AppServiceBase
    {
        /// <summary>
        /// Cached on first access through Processor and shared by both ManualPalletized overloads;
        /// the batch methods and CreateDetailAndOneClickPalletized resolve their own
        /// PalletizedProcessor instead.
        /// </summary>
        private PalletizedProcessor processor;
        /// <summary>
        /// Optional; run on processor.Data only by the single-receipt ManualPalletized, and skipped
        /// when null.
        /// </summary>
        private IDataProcessor<receipt_detail_lpn> additionalProcess;
        /// <summary>
        /// When null, the multi-receipt ManualPalletized builds default process data, but the
        /// single-receipt overload calls it directly, so SetGenerateProcess must come first there.
        /// </summary>
        private IGenerateReceiptDetailLpnProcess generate;

        /// <summary>
        /// Read unchecked by CreateDetailAndOneClickPalletized, so SetGenerateReceiptProcess must
        /// be called before it.
        /// </summary>
        private IGenerateReceiptProcess generateReceiptProcess;

        public PalletizedProcessor Processor
        {
            get
            {
                if (this.processor == null)
                {
                    this.processor = Unity.Resolve<PalletizedProcessor>();
                }

                return this.processor;
            }
        }

        public void SetAdditionalProcess(IDataProcessor<receipt_detail_lpn> additionalProcess) => this.additionalProcess = additionalProcess;


        public ReceiptPalletizedAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }


        public void SetGenerateProcess(IGenerateReceiptDetailLpnProcess generate) => this.generate = generate;


        /// <summary>
        /// A null lineIds means every line of the receipt that still has quantity left to
        /// palletize; that null test is also passed as the last argument of
        /// ReceiptProcessAsPossible.
        /// </summary>
        public List<SyncResult> AutoPalletizedAsPossible(string receiptId, List<decimal> lineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<PalletizedProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            // The filter limits the cached details to the requested lines; with null lineIds every
            // detail is kept.
            relatedData.Register(receiptId, d => lineIds == null || lineIds.Contains(d.LINE_ID));
            var receipt = relatedData.GetOrder();
            // A line is a candidate only while EXPECTED_QTY exceeds PALLETIZED_QTY, e.g. expected
            // 10 with 4 palletized qualifies, while 10 with 10 does not.
            return service.ReceiptProcessAsPossible<receipt_detail, decimal>(receiptId, "批量码盘",
                () => service.GetProcessLineIds<receipt_detail, decimal, decimal>(n => n.RECEIPT_ID == receiptId && n.EXPECTED_QTY > n.PALLETIZED_QTY, q => q.LINE_ID, lineIds), lineIds =>
                {
                    // Grouping by SKU_ID lets each group below run under a lock on its own SKU.
                    return relatedData.GetDetails(lineIds).GroupBy(n => n.SKU_ID);
                }, details =>
                {
                    if (!details.Any()) return;
                    var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray();
                    // Uses the receipt's SKU owner, falling back to OWNER_ID when that is null.
                    Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(receipt.SKU_OWNER_ID ?? receipt.OWNER_ID, skuIds);
                }, data =>
                {
                    // Every row in the group shares one SKU_ID from the grouping, so the first row
                    // supplies the owner and SKU for the lock.
                    var first = data.First();
                    using (var qklm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized", first.SKU_OWNER_ID,
                               skuId: first.SKU_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        qklm.SetExpireTime(3000);
                        qklm.SetWhId(CommonMethod.GetWhGid(Unity));
                        qklm.Lock();
                        // Auto-commit and order updates are off here, so each group changes only
                        // its lines and LPN rows.
                        processor.SetIsAutoCommit(false);
                        processor.SetRelatedData(relatedData);
                        processor.SetProcessDetailData(data);
                        processor.SetIsUpdateOrder(false);
                        processor.Exceute(relatedData.OrderId);
                        // Pushes the generated LPN rows back into the shared cache that the later
                        // SKU groups also read.
                        relatedData.SetLpnDetail(processor.Data);
                        // Null PALLETIZED_QTY counts as zero in the returned group total.
                        return processor.Data.Sum(s => s.PALLETIZED_QTY.GetValueOrDefault());
                    }
                }, processor, lineIds == null);
        }

        /// <summary>
        /// Reverses palletizing for LPN rows not yet received; lineIds selects by receipt line,
        /// plineIds by LPN row id.
        /// </summary>
        public List<SyncResult> AutoCancelPalletizedAsPossible(string receiptId, List<decimal> lineIds = null, List<string> plineIds = null)
        {
            var service = Unity.Resolve<ReceiptAppService>();
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<PalletizedProcessor>();
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            // The detail filter is null and the third argument filters the cached LPN rows
            // instead.
            relatedData.Register(receiptId, null, d => lineIds == null || lineIds.Contains(d.RECEIPT_LINE_ID) || plineIds == null || plineIds.Contains(d.LINE_ID));
            var receipt = relatedData.GetOrder();
            return service.ReceiptProcessAsPossible<receipt_detail_lpn, string>(receiptId, "取消码盘",
                () =>
                {
                    QueryModel qm = new QueryModel();
                    // lineIds takes precedence over plineIds; with both null no extra condition is
                    // added and every unreceived row of the receipt is a candidate.
                    if (lineIds != null)
                    {
                        qm.Items.Add(new ConditionItem
                        {
                            Field = nameof(receipt_detail_lpn.RECEIPT_LINE_ID),
                            Method = QueryMethod.IN,
                            Value = lineIds.ToArray()
                        });
                    }
                    else if (plineIds != null)
                    {
                        qm.Items.Add(new ConditionItem
                        {
                            Field = nameof(receipt_detail_lpn.LINE_ID),
                            Method = QueryMethod.IN,
                            Value = plineIds.ToArray()
                        });
                    }

                    // Only rows with IS_RECEIVED equal to "N" can be cancelled.
                    return service.GetProcessLineIds<receipt_detail_lpn, string, string>(n => n.RECEIPT_ID == receiptId && n.IS_RECEIVED == "N", q => q.LINE_ID, null, qm);
                },
                f => { return relatedData.GetRDLs(f).GroupBy(n => n.SKU_ID); }, (List<receipt_detail_lpn> details) =>
                {
                    if (!details.Any()) return;
                    var skuIds = details.Select(n => n.SKU_ID).Distinct().ToArray();
                    Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(receipt.SKU_OWNER_ID ?? receipt.OWNER_ID, skuIds);
                },
                (List<receipt_detail_lpn> data) =>
                {
                    var first = data.First();
                    using (var qklm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized", first.SKU_OWNER_ID,
                               skuId: first.SKU_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        qklm.SetExpireTime(3000);
                        qklm.SetWhId(CommonMethod.GetWhGid(Unity));
                        qklm.Lock();
                        processor.SetIsAutoCommit(false);
                        processor.SetRelatedData(relatedData);
                        processor.SetIsUpdateOrder(false);
                        processor.SetCancelProcessData(data);

                        processor.Cancel(relatedData.OrderId);
                        // Returns the summed PALLETIZED_QTY of processor.Data after Cancel, with
                        // nulls counted as zero.
                        return processor.Data.Sum(s => s.PALLETIZED_QTY.GetValueOrDefault());
                    }
                }, processor, lineIds == null && plineIds == null);
        }

        /// <summary>
        /// Palletizes one SKU from several receipts onto one LPN, after checking that all the
        /// receipts belong to one owner.
        /// </summary>
        public void ManualPalletized(List<string> receiptIds, string skuId, string lpnId, LotAttributeInfo lotAttributeInfo = null)
        {
            var processor = Processor;
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            // The lock is first keyed on the LPN and taken only when lpnId is a real string; the
            // loop then re-keys the same manager to each receipt and SKU and locks again.
            using var qklm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized", lpnId);
            qklm.SetWhId(CommonMethod.GetWhGid(Unity));
            if (!string.IsNullOrEmpty(CommonMethod.GetRealString(lpnId)))
                qklm.Lock();
            foreach (var s in receiptIds)
            {
                qklm.Init(s, skuId: skuId);
                qklm.Lock();
            }

            List<receipt> receipts = new();
            relatedData.Fill(receiptIds, receipts);
            // Throws a BusinessException when the loaded receipts have more than one OWNER_ID.
            CheckOwnerUnqiue(receipts);

            // Blocks commits during the steps below, so every receipt is saved together by the
            // final Commit.
            UnitOfWorkWrap.ProhibitCommit();
            var option =processor.InitOption();
            processor.Prepare(option);
            // Each receipt's header and palletizing step follow its lines.
            processor.SetIsUpdateOrder(true);

            // Without a generate process set by the caller, each receipt's open quantity of the SKU goes
            // onto the pallet (DefaultGenerateReceiptDetailLpnProcess, one receipt at a time).
            var processData = generate?.GetProcessData() ?? receiptIds.SelectMany(r =>
            {
                var receiptLpns = Unity.Resolve<DefaultGenerateReceiptDetailLpnProcess>();
                relatedData.Register(r);
                var openQty = relatedData.GetDetails().Where(n => n.SKU_ID == skuId && n.RECEIPT_STATUS_SC != CommonStatus.Cancelled && n.RECEIPT_STATUS_SC != CommonStatus.Closed)
                    .Sum(n => n.EXPECTED_QTY.GetValueOrDefault() - n.PALLETIZED_QTY.GetValueOrDefault());
                receiptLpns.Init(r, skuId, openQty, new InvKeyDTO { LPN_ID = lpnId });
                receiptLpns.SetOrderProcessor(processor);
                return receiptLpns.GetProcessData();
            }).ToList();
            // Throws a BusinessException when no LPN rows were produced.
            CheckHasRdls(processData);
            processor.SetLotAttributeInfo(lotAttributeInfo);
            // Each receipt's rows run separately, and the cache is re-registered to that receipt
            // first so the processor reads its data.
            foreach (var group in processData.GroupBy(n => n.RECEIPT_ID))
            {
                var r = group.Key;
                relatedData.Register(r);
                processor.SetProcessData(group.ToList());
                processor.Exceute(r);
            }

            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// Palletizes one receipt under a lock keyed on its id, with rows taken from the generate
        /// process set through SetGenerateProcess.
        /// </summary>
        public void ManualPalletized(string receiptId, LotAttributeInfo lotAttributeInfo = null)
        {
            var processor = Processor;
            var relatedData = Unity.Resolve<CacheReceiptRelatedData>();
            using (var qklm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized", receiptId))
            {
                qklm.SetWhId(CommonMethod.GetWhGid(Unity));
                qklm.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var option = processor.InitOption();
                processor.Prepare(option);
                // The receipt's header and palletizing step follow its lines.
                processor.SetIsUpdateOrder(true);

                relatedData.Register(receiptId);

                var processData = generate.GetProcessData();
                CheckHasRdls(processData);
                processor.SetLotAttributeInfo(lotAttributeInfo);
                processor.SetProcessData(processData);
                processor.Exceute(receiptId);
                // Runs after Exceute and before the commit, so its changes are saved in the same
                // commit.
                additionalProcess?.Exceute(processor.Data);

                AppServiceCommon.Commit(this);
            }
        }

        /// <summary>
        /// An empty list passes, since it has no distinct owners.
        /// </summary>
        void CheckOwnerUnqiue(List<receipt> receips)
        {
            if (receips.Select(n => n.OWNER_ID).Distinct().ToList().Count > 1)
                throw new BusinessException(string.Format(C.R("入库单存在多个货主")));
        }

        /// <summary>
        /// Used by all three palletizing paths, so none of them runs the processor on an empty
        /// list.
        /// </summary>
        void CheckHasRdls(List<ReceiptDetailLpnEditDTO> rdls)
        {
            if (!rdls.Any())
                throw new BusinessException(string.Format(C.R("没有可码盘明细数据")));
        }


        public void SetGenerateReceiptProcess(IGenerateReceiptProcess generateReceiptProcess)
        {
            this.generateReceiptProcess = generateReceiptProcess;
        }

        /// <summary>
        /// Builds a receipt and its details from keyId through generateReceiptProcess, then
        /// palletizes them under a lock keyed on keyId, all in one commit.
        /// </summary>
        public void CreateDetailAndOneClickPalletized(string keyId, CacheReceiptRelatedData relatedData, ReceiptOptions options = null, LotAttributeInfo lotAttributeInfo = null)
        {
            using var qklm = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Palletized");
            qklm.SetWhId(CommonMethod.GetWhGid(Unity));
            qklm.Init(keyId);
            qklm.Lock();
            UnitOfWorkWrap.ProhibitCommit();
            // When no options are given, those from Processor.InitOption are used for both the
            // receipt service and the palletizing processor.
            if (options == null)
                options = Processor.InitOption();
            var result = Unity.Resolve<IReceiptProcessService>();
            result.SetReceiptOptions(options);
            result.SetRelatedData(relatedData);
            var proc = Unity.Resolve<PalletizedProcessor>();
            proc.SetIsAutoCommit(false);
            proc.Prepare(options);
            proc.SetRelatedData(relatedData);


            generateReceiptProcess.Init(keyId);
            var insertData = generateReceiptProcess.GetReceiptProcessData();
            // An empty RECEIPT_ID creates a new receipt; otherwise the existing one is loaded.
            if (insertData.RECEIPT_ID.IsNullOrEmpty()) result.Create(insertData);
            else result.Init(insertData.RECEIPT_ID);
            // Runs after Create or Init, which received this cache through SetRelatedData, and
            // registers the cache under its OrderId.
            relatedData.Register(relatedData.OrderId);

            var detailListAsync = generateReceiptProcess.GetReceiptDetailProcessData();
            result.CreateDetail(detailListAsync);

            // Puts the new details, lots and UDFs into the cache so the palletizing step below
            // sees them.
            relatedData.SetDetail(result.Details, result.DetailLots, result.DetailUdfs);

            var rdlList = generateReceiptProcess.GetReceiptDetailLpnProcessData();
            CheckHasRdls(rdlList);
            proc.SetLotAttributeInfo(lotAttributeInfo);
            proc.SetProcessData(rdlList);
            proc.Exceute(relatedData.OrderId);

            // SendMessageAfterCommit is passed as the callback for after the commit.
            AppServiceCommon.Commit(this, SendMessageAfterCommit);
        }

        void SendMessageAfterCommit()
        {
            AppServiceCommon.SendMessage(Unity);
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        private void SendMessage()
        {
            AppServiceCommon.SendMessage(Unity);
        }
    }
}
