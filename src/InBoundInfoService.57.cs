/*
 * Receives pallets for one or more receipts in a batch. It loads the receipt detail lines, the
 * pallet records not yet received and the lot records, then builds one receipt detail history per
 * pallet. It fills the owner and SKU caches for every owner involved, and only after that hands
 * each receipt to Receiving, reporting one SyncResult per receipt. The receipt cache is switched
 * to each receipt just before its own Receiving call. A setter swaps the receiving options process
 * held by the service.
 */
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.Extensions;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Events;
using Quantum.FrameWorkCore.WebUI;
using Quantum.WebWork.Service;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.ConstraintProcess;
using SCM.WMS7.Service.Common.Processor.OptionsProcess;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 收货管理接口实现
    /// </summary>
    public partial class InboundInfoService :  BaseService, IInboundInfoService
    {
        /// <summary>
        /// 托盘化收货
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="ids"></param>
        /// <param name="rdlLineids"></param>
        /// <returns></returns>
        public List<SyncResult> BatchPalletizedReceiving(IWmsWorkContext unity,string ids,string rdlLineids)
        {
            List<SyncResult> rtnList = new List<SyncResult>();
            List<receipt_detail> listDetails = null;
            List<receipt_detail_lot> listLots = null ;
            List<receipt_detail_lpn> listLpns = null;
            var cacheReceipt = unity.Resolve<CacheReceiptInfo>();
            var detailRepository = unity.Resolve<CrudRepository<receipt_detail>>();
            var lotsRepository = unity.Resolve<CrudRepository<receipt_detail_lot>>();
            var lpnRepository= unity.Resolve<CrudRepository<receipt_detail_lpn>>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>(); ; 

            // Empty segments are dropped, so "A,,B," yields the receipt ids A and B.
            var idlist = ids.Split(',').Where(s=>!string.IsNullOrEmpty(s)).ToList();
            // Whole-receipt mode applies when several receipts are given or when no lines are
            // requested (empty or "0"); line filtering happens only for a single receipt, e.g. ids
            // "R1" with rdlLineids "2,3" takes the else branch.
            if (idlist.Count>1 || string.IsNullOrEmpty(rdlLineids) || rdlLineids =="0")
            {
                listDetails = detailRepository.GetByQuery(n => idlist.Contains(n.RECEIPT_ID));
                // Only pallets whose IS_RECEIVED is not "Y" are taken, so pallets already received
                // are skipped, while details and lots for those receipts are loaded whole.
                listLpns = lpnRepository.GetByQuery(n => idlist.Contains(n.RECEIPT_ID) && n.IS_RECEIVED!="Y");
                listLots = lotsRepository.GetByQuery(n => idlist.Contains(n.RECEIPT_ID));
            }else
            {
                // The lines actually received are the requested lines that still have pallets not
                // received.
                var idEn = rdlLineids.Split(',').Where(s=>!string.IsNullOrEmpty(s)).Select(s => new decimal(Convert.ToInt32(s))).ToArray();
                // In this branch idlist holds at most one id, and it becomes the receipt filter
                // for every query below.
                var receiptId = idlist.FirstOrDefault();
                listLpns = lpnRepository.GetByQuery(n => n.RECEIPT_ID==receiptId && idlist.Contains(n.RECEIPT_ID) && n.IS_RECEIVED != "Y");
                listLpns = listLpns.Where(n => idEn.Any(l => l == n.RECEIPT_LINE_ID)).ToList();
                // Details and lots are limited to lines that still have unreceived pallets, so a
                // requested line whose pallets are all received contributes nothing and can leave
                // listDetails empty.
                var lines = listLpns.Select(n=>n.RECEIPT_LINE_ID).Distinct().ToArray() ;
                listDetails = detailRepository.GetByQuery(d => d.RECEIPT_ID==receiptId && lines.Contains(d.LINE_ID));
                listLots = lotsRepository.GetByQuery(d => d.RECEIPT_ID == receiptId && lines.Contains(d.LINE_ID));
            }

            // With no detail lines there is nothing to receive, so a single failure result is
            // returned carrying the raw ids string instead of one entry per receipt.
            if (listDetails.Count==0)
            {
                rtnList.Add(new SyncResult()
                {
                    DATA_ID = ids,
                    IS_OK = "N",
                    ERROR_MSG= C.R("InboundInfoService_000213")
                });
                return rtnList;
            }
            var inboundfunction = unity.Resolve<InboundFunction>();
            var receivingdetailhistorylist = new List<ReceiptDetailHistoryEditDTO>();
            var cnts = listLpns.GroupBy(n => n.RECEIPT_ID);
            foreach (var group in cnts)
            {
                // Every pallet history of a receipt is built against the detail line and lot of the
                // line the pallet belongs to.
                receivingdetailhistorylist.AddRange( group.Select(n => inboundfunction.GenerateReceiptDetailHistory(
                    listDetails.FirstOrDefault(d => d.RECEIPT_ID == group.Key && d.LINE_ID == n.RECEIPT_LINE_ID), n,
                    listLots.FirstOrDefault(d => d.RECEIPT_ID == group.Key && d.LINE_ID == n.RECEIPT_LINE_ID))));
             
            }

            var receipts = listDetails.GroupBy(n => n.RECEIPT_ID);
            // Grouping by owner lets the caches be filled once per owner before any receipt is
            // processed.
            var owners = listDetails.GroupBy(n => n.OWNER_ID);
            var cacheOwner = unity.Resolve<CacheOwnerInfo>();
            // Sized to the number of owner groups and filled in loop order through the index i.
            var tmpOwnerIds= new string[owners.Count()];
           


            var i = 0;
            var lotTempList = new List<string>();
            foreach (var owner in owners)
            {

                var skus = owner.Select(n => n.SKU_ID).Distinct().ToArray();
                cacheOwner.AddSkus(owner.Key, skus);
                cacheOwner.AddSkuLocs(owner.Key, skus);
                cacheOwner.AddSkuRules(owner.Key, skus);
                cacheOwner.AddSkuUdfs(owner.Key, skus);
                cacheOwner.AddSkuBarcodes(owner.Key, skus);
                cacheOwner.AddSkuAlias(owner.Key, skus);
                tmpOwnerIds[i++] = owner.Key;
                // Lot template ids are read from the SKUs just cached for this owner, and
                // duplicates across owners are removed before the template details are loaded.
                lotTempList.AddRange(cacheOwner.GetSkus(owner.Key).Select(n=>n.LOT_TEMPLATE_ID).Distinct());
            }
            cacheOwner.AddLotTemplateDetails(lotTempList.Distinct().ToArray());
            cacheOwner.AddOwners(tmpOwnerIds, false);
            cacheOwner.AddOwnerAltSettings(tmpOwnerIds);

            foreach (var receipt in receipts)
            {
                // The receipt cache is pointed at this receipt before Receiving is called with
                // that same cache.
                cacheReceipt.Set(receipt.Key);
                // Each detail line of the receipt maps to a null lot attribute, and only this
                // receipt's histories and lots are passed on.
                var msg = this.Receiving(unity, receipt.Key, receipt.ToList().ToDictionary(n => n, n => (LotAttributeEditDTO)null), receivingdetailhistorylist.Where(n => n.RECEIPT_ID == receipt.Key).ToList(), null,
                    C.R("InboundInfoService_000214"), listLots.Where(n => n.RECEIPT_ID == receipt.Key).ToList(), cacheReceipt, true);
                // An empty message means the receipt was received; any text becomes that receipt's
                // error, and the loop goes on to the next receipt either way.
                if (string.IsNullOrEmpty(msg))
                {
                    rtnList.Add(new SyncResult()
                    {
                        DATA_ID = receipt.Key,
                        IS_OK = "Y"
                    });
                }
                else
                {
                    rtnList.Add(new SyncResult()
                    {
                        DATA_ID = receipt.Key,
                        IS_OK = "N",
                        ERROR_MSG = msg
                    });
                }

            }

            // Holds one result for each receipt that had detail lines, in grouping order.
            return rtnList;
        }

        /// <summary>
        /// Replaces the options process stored in generateRecevingOptionsProcess for this service
        /// instance.
        /// </summary>
        public void SetIGenerateRecevingOptionsProcess(IGenerateRecevingOptionsProcess generateRecevingOptionsProcess)
        {
            this.generateRecevingOptionsProcess = generateRecevingOptionsProcess;
        }
    }
}
