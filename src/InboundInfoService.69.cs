/*
 * Receives inbound receipt lines in a batch and moves palletized label rows to a new location,
 * reporting each outcome as SyncResult entries. BatchReceiving loads receipt details, lot rows and
 * label (LPN) rows for the requested receipts, then builds receipt-history records. Inputs that
 * carry an LPN copy existing label rows, and inputs without one use the detail's expected
 * quantity. It then sends a pre-event message, warms the owner/SKU cache and receives each receipt
 * group inside one database transaction, so one failing group rolls back them all.
 * UpdatePalletizedLoc rewrites label locations and saves only when no line reported a failure.
 */
using AutoMapper;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Application.Interface;
using Quantum.Framework;
using Quantum.Framework.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Other;
using Quantum.FrameWorkCore.UnifyTransaction;
using Quantum.FrameWorkCore.WebUI;
using SCM.Configration.DTO.PaperInfo;
using SCM.Contract.Common.IService;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message.IService;
using SCM.Contract.RoleManage.Interface;
using SCM.Contract.WebWork.IService;
using SCM.Contract.WMS7.IService;
using SCM.Mobile.DTO.MobileConfig;
using SCM.Mobile.DTO.TaskConfig;
using SCM.Mobile.DTO.TaskExecConfig;
using SCM.Mobile.Service;
using SCM.Mobile.Service.MobileConfig;
using SCM.Mobile.Service.Utility;
using SCM.RoleManage.DTO;
using SCM.Tools.Enum;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MobileCommand;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.PrintCommon;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.Collect;
using SCM.WMS7.DTO.VDto;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VirtualClass;
using SCM.WMS7.Service.WMSAction;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static SCM.WMS7.Service.Tools.MessageTool;
using StandardPreEventCode = SCM.WMS7.Service.Tools.StandardPreEventCode;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 入库信息（asn订单头、asn收货头、操作记录、日志）
    /// </summary>
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {

        /// <summary>
        /// Options for quality-check feedback; a new instance asks for detail-level feedback unless
        /// the caller turns it off.
        /// </summary>
        public class QcOptions
        {
            /// <summary>
            /// 生成明细质检反馈
            /// </summary>
            public bool IsGenerateDetail { set; get; }

            public QcOptions()
            {
                this.IsGenerateDetail = true;
            }
        }

        /// <summary>
        /// 生成上架任务等配置参数
        /// </summary>
        public class PtOptions
        {
            /// <summary>
            /// 是否开启事务，默认
            /// </summary>
            public bool IsUnitOfWorkWrap { set; get; }

            /// <summary>
            /// 2:明细中存在快流，1:明细中存在快流和一般上架通道,0:所有流
            /// </summary>
            public int PriorityPassage { set; get; }

            /// <summary>
            /// 记录上架异常
            /// </summary>
            public bool IsPutawayException { set; get; }
        }

        /// <summary>
        /// 收货明细选项
        /// </summary>
        private class ReceiptDetailOption
        {
            /// <summary>
            /// Every flag starts as true, so callers only switch off what they do not want;
            /// ImportSetting stays null until assigned.
            /// </summary>
            public ReceiptDetailOption()
            {
                this.AllowExpectedQtyZero = true;
                this.IsIncludeRpSetting = true;
                this.IsSetDefaultVal = true;
                this.IsSetDefaultLotAttr = true;
            }

            /// <summary>
            /// 允许预计到货量为0
            /// </summary>
            public bool AllowExpectedQtyZero { set; get; }

            /// <summary>
            /// 包含上架策略
            /// </summary>
            public bool IsIncludeRpSetting { get; set; }

            /// <summary>
            /// 设置默认值
            /// </summary>
            public bool IsSetDefaultVal { get; set; }

            /// <summary>
            /// 赋值默认批次属性
            /// </summary>
            public bool IsSetDefaultLotAttr { get; set; }

            /// <summary>
            /// 存储明细配置
            /// </summary>
            public import_setting ImportSetting { get; set; }
        }

        public class MergeTable
        {
            public string RECEIPT_LINE_ID { get; set; }

            public string EXPECTED_QTY { get; set; }

            public string PALLETIZED_QTY { get; set; }

            public string Merge_QTY { get; set; }
        }

        /// <summary>
        /// Returns one "Y" result per receipt on full success, or a single "N" result carrying the
        /// error once anything fails, because all groups share one transaction.
        /// </summary>
        public List<SyncResult> BatchReceiving(List<MulBatchReceivingQueryDTO> datas, ReceiptDetailHistoryUDFEditDTO strdata)
        {
            // Reassigns the shared unity field to the container for the current warehouse, so
            // every Resolve below and the Receiving call use that warehouse's services.
            unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(SCM.WMS7.Service.Common.CommonMethod.GetWh(unity));
            List<SyncResult> release = new List<SyncResult>();
            #region 必要资源注册

            var cacheReceiptInfo = unity.Resolve<CacheReceiptInfo>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var mqTool = unity.Resolve<MessageTool>();

            #endregion

            var receiptIds = datas.Select(x => x.RECEIPT_ID).ToList();
            var owenrIds = datas.Select(x => x.OWNER_ID).ToList();
            var skuId = datas.Select(x => x.SKU_ID).ToList();
            var lineids = datas.Select(x => x.LINE_ID).Distinct().ToList();
            // Receipt/line pairs for every input; replaced further down by the pairs of inputs
            // without an LPN.
            var detailkeys = datas.Select(x => new Fr<string, decimal>(x.RECEIPT_ID, x.LINE_ID)).ToList();
            var whset = unity.Resolve<WHConfigQueryDTO>();


            #region 加载实体
            // Receipt IDs and line IDs are filtered independently, so cross pairs also load;
            // inputs (R1,1) and (R2,2) also bring in detail (R1,2) if it exists, and it joins its
            // receipt group below.
            var details = crudRepository.GetByQuery<receipt_detail>(q => receiptIds.Contains(q.RECEIPT_ID) && lineids.Contains(q.LINE_ID));
            details = details.Where(x => lineids.Contains(x.LINE_ID)).ToList();
            // Nothing matched: returns a single "N" result whose DATA_ID joins all requested
            // receipt IDs, before any message, cache work or transaction.
            if (details.Count == 0)
            {
                release.Add(new SyncResult()
                {
                    DATA_ID = string.Join(",", receiptIds.ToArray()),
                    IS_OK = "N",
                    ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InboundInfoService_000213")
                });
                return release;
            }

            #endregion
            var trackVendor = crudRepository.GetByQuery<sku_rule>(s => owenrIds.Contains(s.OWNER_ID) && skuId.Contains(s.SKU_ID));
            #region 加载扩展实体集合

            // Lot and label rows use the same independent receipt/line filter; label rows are
            // keyed by RECEIPT_LINE_ID rather than LINE_ID.
            var detailLots = crudRepository.GetByQuery<receipt_detail_lot>(q => receiptIds.Contains(q.RECEIPT_ID) && lineids.Contains(q.LINE_ID));
            var detailLpns = crudRepository.GetByQuery<receipt_detail_lpn>(q => receiptIds.Contains(q.RECEIPT_ID) && lineids.Contains(q.RECEIPT_LINE_ID));
            var srKeys = new List<ReceiptDetailHistoryEditDTO>();

            #endregion

            #region 先寻找存在拆托盘产生的锁托
            var inboundfunction = unity.Resolve<InboundFunction>();

            // Inputs with an LPN take their history rows from existing label rows, keeping each
            // label's own quantity, residual quantity, enable flag and offline receiving number.
            if (detailLpns.Any())
            {
                var detailkeystemp = datas.Where(x => !string.IsNullOrEmpty(x.LPN)).ToList();
                var keys = detailkeystemp.Select(x => new Fr<string, decimal>(x.RECEIPT_ID, x.LINE_ID)).ToList();

                foreach (var group in detailLpns.Where(x => keys.Contains(new Fr<string, decimal>(x.RECEIPT_ID, x.RECEIPT_LINE_ID))).ToList().GroupBy(x => new Fr<string, decimal>(x.RECEIPT_ID, x.RECEIPT_LINE_ID)))
                {
                    //将detailLpns转为收货头详细
                    var curLpns = group.Select(x => new ReceiptDetailHistoryEditDTO()
                    {
                        RECEIPT_ID = x.RECEIPT_ID,
                        LINE_ID = x.RECEIPT_LINE_ID,
                        LOC = x.LOC,
                        TO_LOC = x.TO_LOC,
                        SKU_ID = x.SKU_ID,
                        OWNER_ID = x.OWNER_ID,
                        QTY = x.QTY,
                        ID = x.ID,
                        LPN = x.ID,
                        RESIDUAL_QTY = x.RESIDUAL_QTY,
                        ENABLE = x.ENABLE,
                        OFFLINE_RECEIVING_NUMBER = x.OFFLINE_RECEIVING_NUMBER
                    }).ToList();
                    // LPN already holds the label's ID, so replacing ID with a fresh GUID gives
                    // each history row its own key while it still points at the label.
                    curLpns.ForEach(s => { s.ID = GuidTool.Next(); });
                    srKeys.AddRange(curLpns);
                }
            }

            // From here the key list holds only inputs without an LPN; those lines are received
            // using the detail's expected quantity.
            detailkeys = datas.Where(x => string.IsNullOrEmpty(x.LPN)).Select(x => new Fr<string, decimal>(x.RECEIPT_ID, x.LINE_ID)).ToList();
            #endregion

            var curDetails = details.Where(x => detailkeys.Contains(new Fr<string, decimal>(x.RECEIPT_ID, x.LINE_ID))).ToList();

            #region 生成收货头详细

            if (curDetails.Any())
            {
                // One history row per detail: LPN is the detail's ID, and QTY and RESIDUAL_QTY
                // both equal EXPECTED_QTY, so a line expecting 12 is received as 12 with 12
                // remaining. strdata must be non-null whenever this branch runs.
                var matches = curDetails.Select(x => new ReceiptDetailHistoryEditDTO()
                {
                    RECEIPT_ID = x.RECEIPT_ID,
                    LINE_ID = x.LINE_ID,
                    LOC = x.LOC,
                    TO_LOC = x.TO_LOC,
                    SKU_ID = x.SKU_ID,
                    OWNER_ID = x.OWNER_ID,
                    LPN = x.ID,
                    QTY = (decimal)x.EXPECTED_QTY,
                    RESIDUAL_QTY = (decimal)x.EXPECTED_QTY,
                    ENABLE = "Y",
                    OFFLINE_RECEIVING_NUMBER = strdata.OFFLINE_RECEIVING_NUMBER
                }).ToList();


                matches.ForEach(s => { s.ID = GuidTool.Next(); });
                srKeys.AddRange(matches);
            }

            #endregion

            #region 推送收货确认信息

            // Sent before the transaction starts, so the message goes out even when receiving
            // later fails. LOCS is the distinct source LOC values joined by commas, and WH_ID is
            // null when no warehouse setting resolves.
            SendPreStandardBeginEventLog(mqTool, new  SCM.Message.DTO.WMSDTO.BatchReceivingMessageDTO()
            {
                WH_ID = whset?.WH_GID,
                LOCS = string.Join(",", srKeys.Select(x => x.LOC).Distinct().ToList()),
            }, StandardPreEventCode.IN_PRE_BATCH_RECEIVING_TO_LOC);

            #endregion


            var grouped = details.GroupBy(x => x.RECEIPT_ID);

            #region 事先加载需要用到信息
            var ownerCache = unity.Resolve<CacheOwnerInfo>();
            // Sized from the group count so each receipt key lands in its own slot through i.
            var groupsKeys = new string[grouped.Count()];
            var groupsItemKeys = new List<string>();
            int i = 0;
            // For every receipt group, the group key and its distinct SKUs are pushed into the
            // owner cache, and the item IDs of the cached SKUs are collected for a single
            // lot-template load after the loop.
            foreach (var group in grouped)
            {
                //生成到缓存
                var skuKeys = group.Select(x => x.SKU_ID).Distinct().ToArray();
                ownerCache.AddSkus(group.Key, skuKeys);
                ownerCache.AddSkuLocs(group.Key, skuKeys);
                ownerCache.AddSkuRules(group.Key, skuKeys);
                ownerCache.AddSkuUdfs(group.Key, skuKeys);
                ownerCache.AddSkuBarcodes(group.Key, skuKeys);
                ownerCache.AddSkuAlias(group.Key, skuKeys);
                groupsKeys[i++] = group.Key;
                groupsItemKeys.AddRange(ownerCache.GetSkus(group.Key).Select(x => x.ITEM_ID).Distinct());
            }
            ownerCache.AddLotTemplateDetails(groupsItemKeys.Distinct().ToArray());
            ownerCache.AddOwners(groupsKeys);
            ownerCache.AddOwnerAltSettings(groupsKeys);

            #endregion
            var sourcesGroup = details.GroupBy(x => x.RECEIPT_ID);
            // One transaction wraps every receipt group, so a later failure also undoes groups
            // that already succeeded.
            var tranWrap = unitOfWork.DataContext.Database.BeginTransaction();

            try
            {
                // Each receipt is set in the receipt cache and then received with its
                // detail-to-lot-attribute map, its history rows and its lot rows. An empty result
                // means success; any message is thrown, which stops the loop and leads to
                // rollback.
                foreach (var group in sourcesGroup)
                {

                    //更新收货头信息总量
                    cacheReceiptInfo.Set(group.Key);
                    //使用收货明细进行收货
                    var result = Receiving(unity, group.Key, detailLots: group.ToList().ToDictionary(d => d, lotatt => lotatt.LotAttributeByRD()),
                        detailrdhs: srKeys.Where(x => x.RECEIPT_ID.Equals(group.Key)).ToList(), para: null,
                        opertionName: C.R("收货至托盘/货位"), lotModels: detailLots.Where(x => (group.Select(d => d.RECEIPT_ID).ToArray().Contains(x.RECEIPT_ID) && group.Select(d => d.LINE_ID).ToArray().Contains(x.LINE_ID))).ToList(), receiptInfo: cacheReceiptInfo);
                    if (string.IsNullOrEmpty(result))
                    {
                        release.Add(new SyncResult()
                        {
                            DATA_ID = group.Key,
                            IS_OK = "Y",
                        });
                    }
                    else
                    {
                        throw new BusinessException(result);
                    }
                }
                // Pending unit-of-work changes are saved first, then the surrounding transaction
                // commits; reversing the order would commit the transaction before the changes are
                // written.
                unitOfWork.Commit(true);
                tranWrap.Commit();
                // The receipt cache is flushed in the background and only after a successful
                // commit, so a rolled-back batch never flushes its cached totals.
                TaskContextExtensions.RunAsync(new TaskContextWithWh(unity), (scop) =>
                {
                    cacheReceiptInfo.Flush();
                });
            }
            catch (Exception e)
            {
                // A rollback failure is only logged, so the caller still receives the original
                // error message.
                try
                {
                    tranWrap.Rollback();
                }
                catch (Exception addEx)
                {
                    LogEx.LogDebug(addEx.Message);
                }
                // Any "Y" entries added before the failure are removed, since their work was rolled back.
                release.Clear();
                // The failure result has no DATA_ID, because the whole batch was undone.
                release.Add(new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = e.Message
                });



            }
            finally
            {
                // Runs on both paths, so the transaction is released whether it committed or
                // rolled back.
                tranWrap?.Dispose();
            }



            return release;
        }
        /// <summary>
        /// The event code must be registered on the message tool before the begin-event log is
        /// sent, because the send relies on that registration.
        /// </summary>
        private void SendPreStandardBeginEventLog(SCM.WMS7.Service.Tools.MessageTool mqTool, object data, StandardPreEventCode eventCode)
        {

            mqTool.RegisterStandardPreEventCode(eventCode);
            mqTool.SendPreStandardBeginEventLog(data);
        }

        /// <summary>
        /// Each dictionary entry maps a receipt ID to label line IDs. Every label row on those
        /// lines gets loc, and changes are saved in one commit only when no entry reported "N".
        /// </summary>
        public List<SyncResult> UpdatePalletizedLoc(Dictionary<string, List<string>> dic, string loc,WHConfigQueryDTO wh=null)
        {
            var unity = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            List<SyncResult> release = new List<SyncResult>();
            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            string receiptId = string.Empty;
            List<string> lineIds = null;
            List<receipt_detail_lpn> detailLpns;
            List<receipt_detail> receiptDetails;

            foreach (var item in dic)
            {
                receiptId = item.Key;
                lineIds = item.Value;
                // Label rows are matched on their own LINE_ID. Their RECEIPT_LINE_ID values then
                // select which receipt detail lines to load and check.
                detailLpns = crudRepository.GetByQuery<receipt_detail_lpn>(n => n.RECEIPT_ID == receiptId && lineIds.Contains(n.LINE_ID));
                var receiptLineIds = detailLpns.Select(n => n.RECEIPT_LINE_ID).Distinct().ToList();
                
                //加载标签对应的行
                receiptDetails = crudRepository.GetByQuery<receipt_detail>(n => n.RECEIPT_ID.Equals(receiptId) && receiptLineIds.Contains(n.LINE_ID), true, true);

                foreach (var groupLine in detailLpns.GroupBy(n => n.RECEIPT_LINE_ID))
                {
                    var detail = receiptDetails.FirstOrDefault(n => n.LINE_ID == groupLine.Key);
                    // A label pointing at a detail that did not load gets an "N" result, and its
                    // rows keep their old location.
                    if (detail == null)
                    {
                        release.Add(new SyncResult()
                        {
                            DATA_ID = receiptId,
                            DATA_LINE_ID = groupLine.Key.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = C.R("InboundInfoService_000217")
                        });
                        continue;
                    }
                    // Received or closed lines get an "N" result. Their labels are still set to
                    // loc in memory, but any "N" suppresses the commit below.
                    if (detail.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Received) || detail.RECEIPT_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        var opMsg = detail.RECEIPT_STATUS_SC.Equals(ReceiptStatus.Received) ? C.R("BaseInfoService_000062") : C.R("BaseInfoService_000065");
                        release.Add(new SyncResult()
                        {
                            DATA_ID = receiptId,
                            DATA_LINE_ID = detail.LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = string.Format(C.R("InboundInfoService_000218"), opMsg)
                        });
                    }
                    foreach (var item2 in groupLine)
                    {
                        item2.LOC = loc;
                    }
                }
            }
            // Commits only when every line passed. The single "Y" result carries the last receipt
            // ID processed in the loop.
            if (!release.Any(s => s.IS_OK == "N"))
            {
                unitOfWork.Commit(true);
                release.Add(new SyncResult() { DATA_ID = receiptId, IS_OK = "Y", ERROR_MSG = C.R("InboundReceivingService_Check7") });
            }

            // After any failure, only "N" entries are returned, and the location changes are not
            // committed by this method.
            return release;
        }
    }
}
