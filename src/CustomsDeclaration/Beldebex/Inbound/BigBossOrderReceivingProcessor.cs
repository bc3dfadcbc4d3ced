/*
 * Handles receipt of a marketing-material line against ERP materials. Register loads one receipt
 * line from the cached receipt data and rejects it unless it exists and is New; the Detail,
 * OwnerId and SkuExtends members depend on that call. GetErpSkuQuery turns the line SKU's extend
 * rows into ERP material candidates, with barcode fields and a default SKU_PROPERTY.
 * SetErpSkuInfos keeps the rows with positive converted quantities for the check methods, which
 * throw BusinessException when a rule fails.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Beldebex;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Beldebex.Inbound
{
    /// <summary>
    /// 大佬下单入库处理者
    /// </summary>
    public class BigBossOrderReceivingProcessor
    {
        /// <summary>
        /// Cached receipt data: Register selects the receipt and line, which GetDetail, GetDetails,
        /// GetOrder and GetProcess then read.
        /// </summary>
        protected Common.Cache.CacheReceiptRelatedData _relatedData; //入库单相关数据
        /// <summary>
        /// Owner cache of SKUs, SKU extends and barcodes; ERP SKUs must be added to it before
        /// GetSku or GetSkuBarcode can find them.
        /// </summary>
        protected Common.CacheOwnerInfo _ownerInfo; //货主相关数据

        #region 字段属性

        private receipt_detail _detail;
        private CrudRepositoryBase _repo;
        private IWorkContext _unity;
        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public BigBossOrderReceivingProcessor(CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, Common.Cache.CacheReceiptRelatedData relatedData, Common.CacheOwnerInfo ownerInfo)
        {
            this._repo = repo;
            this._unitOfWorkWrap = unitOfWorkWrap;
            this._relatedData = relatedData;
            this._ownerInfo = ownerInfo;
        }
        protected receipt_detail Detail
        {
            get { return _detail; }
        }
        /// <summary>
        /// Throws NullReferenceException if read before Register has set the line.
        /// </summary>
        protected string OwnerId
        {
            get { return Detail.OWNER_ID; }
        }

        /// <summary>
        /// Re-read from the cache on each access; in each row EXTEND_UDF11 is an ERP material id
        /// and EXTEND_UDF12 its name.
        /// </summary>
        protected List<sku_extend> SkuExtends
        {
            get
            {
                return _ownerInfo.GetSkuExtends(_detail.OWNER_ID, _detail.SKU_ID);
            }
        }

        #endregion

        /// <summary>
        /// The receipt must be registered before the line; _detail is assigned even when
        /// CheckDetail then throws.
        /// </summary>
        public void Register(string receiptId, decimal lineId)
        {
            _relatedData.Register(receiptId);
            _relatedData.RegisterDetail(lineId);
            _detail = _relatedData.GetDetail();
            CheckDetail();
        }

        protected void AddSkuInfos()
        {
            // Repeated ERP ids are passed through unchanged.
            var skuids = SkuExtends.Select(x => x.EXTEND_UDF11).ToArray();
            _ownerInfo.AddSkus(OwnerId, skuids);
            _ownerInfo.AddSkuBarcodes(OwnerId, skuids);
        }

        /// <summary>
        /// 营销物料信息
        /// </summary>
        public MarketingSkuEditDTO GetMarketingSkuInfo()
        {
            // .Value throws InvalidOperationException when the line has no EXPECTED_QTY.
            return new MarketingSkuEditDTO
            {
                MARKETING_SKU_ID = Detail.SKU_ID,
                MARKETING_SKU_NAME = Detail.SKU_NAME,
                ORDER_QTY = Detail.EXPECTED_QTY.Value,
            };
        }
    
        /// <summary>
        /// Maps each SKU id to the SKU_PROPERTY default of its lot template, loaded in one blocking
        /// query. The value is null when the SKU is unknown or its template has no SKU_PROPERTY
        /// row. Example: SKUs A and B on template T with default X both map to X.
        /// </summary>
        private Dictionary<string, string> GetDefSkuPropertys(string ownerId, List<string> skuids)
        {
            var lottemplateIds = _ownerInfo.GetSkus(ownerId, skuids.ToArray()).Select(x => x.LOT_TEMPLATE_ID).Distinct().ToList();
            var lottemplateData = _repo.GetByQueryAsync<lot_template_detail>(q => lottemplateIds.Contains(q.LOT_TEMPLATE_ID) && q.LOT_ATTR_FIELD == "SKU_PROPERTY").Result;
            return skuids.ToDictionary(k => k, v =>lottemplateData.FirstOrDefault(f => f.LOT_TEMPLATE_ID == _ownerInfo.GetSku(ownerId, v, false)?.LOT_TEMPLATE_ID)?.LOT_ATTR_DEFAULT_IN);

        }

        /// <summary>
        /// ERP物料信息查询
        /// </summary>
        /// <returns></returns>
        public List<ErpSkuQueryDTO> GetErpSkuQuery()
        {
            AddSkuInfos();
            var erpSkuQueryInfo = new List<ErpSkuQueryDTO>();
            // Distinct is required because ToDictionary in GetDefSkuPropertys throws on repeated
            // keys.
            var defSkuPropertyData = GetDefSkuPropertys(OwnerId, SkuExtends.Select(s => s.EXTEND_UDF11).Distinct().ToList());
            // One candidate per extend row, duplicates included; CONVERT_QTY and PRODUCE_DATE are
            // left for the caller to fill.
            foreach (var skuExtend in SkuExtends)
            {
                var erpSkuQuery = new ErpSkuQueryDTO()
                {
                    GUID = skuExtend.GUID,
                    ERP_SKU_ID = skuExtend.EXTEND_UDF11,
                    ERP_SKU_NAME = skuExtend.EXTEND_UDF12
                };
                // With no barcode, B_UDF1 and B_UDF2 stay null.
                var skuBarcode = _ownerInfo.GetSkuBarcode(OwnerId, skuExtend.EXTEND_UDF11);
                erpSkuQuery.B_UDF1 = skuBarcode?.B_UDF1;
                erpSkuQuery.B_UDF2 = skuBarcode?.B_UDF2;
                erpSkuQuery.SKU_PROPERTY = defSkuPropertyData.ContainsKey(skuExtend.EXTEND_UDF11) ? defSkuPropertyData[skuExtend.EXTEND_UDF11] : null;
                erpSkuQueryInfo.Add(erpSkuQuery);
            }
            return erpSkuQueryInfo;
        }

        private List<ErpSkuQueryDTO> _erpSkuinfos;
        public void SetErpSkuInfos(List<ErpSkuQueryDTO> erpSkuinfos)
        {
            // Rows at or below zero are dropped: quantities 2, 0 and -1 keep only the first row.
            _erpSkuinfos = erpSkuinfos.Where(x => x.CONVERT_QTY > 0).ToList();
        }

        private void CheckErpSkuInfos()
        {
            // Also reached when every supplied row was dropped by the filter in SetErpSkuInfos.
            if(_erpSkuinfos.IsEmpty())
                throw new BusinessException(C.R("ERP物料数据为空"));
        }

        /// <summary>
        /// Only a closed line can complete the receipt. It gathers the statuses of the cached lines
        /// plus all other lines of the receipt, drops Closed ones, and marks the order and its
        /// Received process step complete when all remaining statuses are Received. Example:
        /// Closed, Received, Received leaves Received only, so it completes; if every line is
        /// closed nothing remains and nothing changes.
        /// </summary>
        private void CalculatedReceiptStatus()
        {
            if (_detail.RECEIPT_STATUS_SC != ReceiptStatus.Closed)
                return;

            var lineIds = _relatedData.GetDetails().Select(n => n.LINE_ID).ToList();
            lineIds.Add(_detail.LINE_ID);
            var ds = _relatedData.GetDetails().Select(n => n.RECEIPT_STATUS_SC).ToList();
            ds.AddRange(_relatedData.GetOtherDetailStatus(lineIds.ToArray()));
            ds.RemoveAll(x => x == ReceiptStatus.Closed);
            if (ds.Distinct().Count() == 1 && ds.FirstOrDefault() == ReceiptStatus.Received)
            {
                _relatedData.GetOrder().RECEIPT_STATUS_SC = ReceiptStatus.Received;
                var process = _relatedData.GetProcess(ReceiptStatus.Received);
                process.PROCESS_STATUS = ProcessStatus.Complete;
                // Existing begin and end times are kept; only empty ones get the current time.
                process.EXECUTE_B_DATE = !process.EXECUTE_B_DATE.HasValue ? DateTime.Now : process.EXECUTE_B_DATE;
                process.EXECUTE_E_DATE = !process.EXECUTE_E_DATE.HasValue ? DateTime.Now : process.EXECUTE_E_DATE;
            }
        }

        /// <summary>
        /// 检查是否存在ERP物料
        /// </summary>
        public void CheckMaintenanceErpMateriel()
        {
            // A line whose SKU has no extend rows is rejected as not a marketing material.
            if (SkuExtends.IsEmpty())
                throw new BusinessException(C.R("非营销物料")); 
        }

        private void CheckDetail()
        {
            if(_detail == null)
                throw new BusinessException(C.R("入库明细不存在"));
            // Only lines still in New status can be split.
            if(_detail.RECEIPT_STATUS_SC != ReceiptStatus.New)
                throw new BusinessException(C.R("入库明细状态不为开放状态"));
        }

        /// <summary>
        /// 检查物料数量
        /// </summary>
        private void CheckReceivingQty()
        {
            //计算是否大于营销物料数量
            if (_erpSkuinfos.Sum(x => x.CONVERT_QTY) > Detail.EXPECTED_QTY.Value)
            {
                // The total may equal the expected quantity but not exceed it: expected 10 accepts
                // 4+6 and rejects 4+7.
                throw new BusinessException(C.R("ERP物料数量超过营销物料总数量"));
            }
        }

        private void CheckErpSku()
        {
            foreach (var item in _erpSkuinfos)
            {
                // Stops at the first ERP SKU that is missing or whose IS_ACTIVE is anything other
                // than exactly "Y".
                var sku = _ownerInfo.GetSku(OwnerId, item.ERP_SKU_ID, false);
                if (sku == null)
                {
                    throw new BusinessException(C.R("物料") + "[" + item.ERP_SKU_ID + "]在系统中不存在");
                }
                if (sku.IS_ACTIVE != "Y")
                {
                    throw new BusinessException(C.R("物料") + "[" + item.ERP_SKU_ID + "]未启用");
                }
            }
        }

        private void CheckProduceDate()
        {
            // A production date equal to or later than the current moment is rejected.
            if (_erpSkuinfos.Any(x => x.PRODUCE_DATE >= System.DateTime.Now))
            {
                throw new BusinessException(C.R("生产日期不能晚于当期日期"));
            }
        }
    }
}
