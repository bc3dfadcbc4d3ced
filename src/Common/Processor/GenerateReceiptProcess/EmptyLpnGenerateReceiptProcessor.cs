/*
 * Builds an empty-pallet receipt that puts one pallet of one SKU at a location. Init stores the
 * pallet, location, SKU and quantity, and Exceute only validates them. GetProcessData then returns
 * a one-line receipt DTO that reuses an open empty-pallet receipt created today, or carries a null
 * receipt id when there is none. Exceute should run first, because GetProcessData takes the owner
 * from Skus.First(), which throws when the SKU has no record.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.GenerateReceiptProcess
{
    /// <summary>
    /// 空托上架处理器
    /// </summary>
    public partial class EmptyLpnGenerateReceiptProcessor : IGenerateReceiptProcessor
    {
        IWmsWorkContext workContext;
        WMSCrudRepository repo;
        string lpnId;
        string loc;
        string skuId;
        decimal receivedQty;
        List<sku> skus;
        public EmptyLpnGenerateReceiptProcessor(IWmsWorkContext workContext,WMSCrudRepository repo)
        {
            this.workContext = workContext;
            this.repo = repo;
        }

        /// <summary>
        /// Loaded on first access with the skuId set at that moment and kept for the life of the
        /// instance, so the checks and the owner lookup share one query.
        /// </summary>
        List<sku> Skus { get {
                if(skus==null)
                    skus = this.GetSkus(skuId);
                return skus;
            } }
        private List<sku> GetSkus(string skuId)
        {
            // Two rows are enough to tell none, exactly one and several apart without reading
            // every match.
            return this.repo.GetQueryableByQuery<sku>(x => x.SKU_ID == skuId).Take(2).ToList();
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="lpnId"></param>
        /// <param name="loc"></param>
        /// <param name="skuId"></param>
        /// <param name="receivedQty"></param>
        public void Init(string lpnId, string loc, string skuId, decimal receivedQty)
        {
            this.lpnId = lpnId;
            this.loc = loc;
            this.skuId = skuId;
            this.receivedQty = receivedQty;
        }

        /// <summary>
        /// 获取入库处理数据
        /// </summary>
        /// <returns></returns>
        public ReceiptEditDTO GetProcessData()
        {

            var receiptId=this.GetLpnEmptyReceiptId();

            // The received quantity is stored as EXPECTED_QTY on the single detail, and the owner
            // is that of the single SKU record.
            return new ReceiptEditDTO
            {
                RECEIPT_ID = receiptId,
                RECEIPT_TYPE_SC = "EmptyLpn",
                OWNER_ID = Skus.First().OWNER_ID,
                ReceiptDetailList = new List<ReceiptDetailEditDTO>
                {
                    new ReceiptDetailEditDTO
                    {
                        SKU_ID = skuId,
                        LPN_ID = lpnId,
                        EXPECTED_QTY = receivedQty,
                        LOC=loc,
                    }
                },
            };
        }

        /// <summary>
        /// 获取单据号
        /// </summary>
        /// <returns></returns>
        private string GetLpnEmptyReceiptId()
        {

            // The window runs from local midnight today up to, but not including, midnight
            // tomorrow.
            DateTime startDate = DateTime.Now.Date;
            DateTime endDate = DateTime.Now.AddDays(1).Date;
            var completedStatus = new int[] { ReceiptStatus.Closed, CommonStatus.Cancelled };
            // Closed or Cancelled receipts are skipped; with no ordering, any one of several open
            // matches may be returned, and no match gives null.
            var receiptId = this.repo.GetQueryableByQuery<receipt>(x => x.RECEIPT_TYPE_SC == "EmptyLpn"
            && !completedStatus.Contains(x.RECEIPT_STATUS_SC)
            && x.CREATED_DATE >= startDate && x.CREATED_DATE < endDate).Select(n => n.RECEIPT_ID).FirstOrDefault();

            return receiptId;
        }

        /// <summary>
        /// 执行
        /// </summary>
        public void Exceute()
        {

            // The checks run in this order and stop at the first failure, each by throwing a
            // BusinessException.
            CheckLpnEmpty(lpnId);
            CheckLpnInv(lpnId);
            CheckLocEmpty(loc);
            CheckSkuUnique(skuId);
        }

        private void CheckLpnEmpty(string lpnId)
        {
            if (string.IsNullOrEmpty(lpnId.GetRealString()))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("托盘号不能为空"));
            }
        }

        /// <summary>
        /// An empty pallet received back must not hold stock any more.
        /// </summary>
        private void CheckLpnInv(string lpnId)
        {
            // Only rows with a positive INV_QTY count, so zero-quantity rows left on the pallet do
            // not block it.
            if (this.repo.GetQueryableByQuery<vinventory>(x => x.LPN_ID == lpnId && x.INV_QTY > 0, false).Any())
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]存在库存"), Quantum.FrameWorkCore.WebUI.C.R("LPN_ID"), lpnId));
            }
        }

        /// <summary>
        /// 验证LOC
        /// </summary>
        /// <param name="loc"></param>
        private void CheckLocEmpty(string loc)
        {
            // A location is required only while system setting SYS-10207 is on; otherwise an empty
            // loc is accepted.
            if (CacheSysSetting.IsSettingSwitchOn(workContext, "SYS-10207") && string.IsNullOrEmpty(loc))
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("系统设置[{0}]启用{1}不能为空"), "SYS-10207", Quantum.FrameWorkCore.WebUI.C.R("LOC")));
            }
        }

        /// <summary>
        /// 验证条码，sku是否正确
        /// </summary>
        /// <param name="skuId"></param>
        private void CheckSkuUnique(string skuId)
        {
            // A count of 0 means the SKU is missing; a count above 1 means the same SKU id is held
            // by several owners, so no single owner can be chosen.
            if (Skus.Count== 0)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]不存在或已删除"),Quantum.FrameWorkCore.WebUI.C.R("SKU_ID"),skuId));
            }

            if (Skus.Count > 1)
            {
                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("{0}[{1}]存在多个货主"), Quantum.FrameWorkCore.WebUI.C.R("SKU_ID"), skuId));
            }
        }
    }
}
