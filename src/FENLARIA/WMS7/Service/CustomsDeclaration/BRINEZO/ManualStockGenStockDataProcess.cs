/*
 * Builds shipping stock-up rows for one shipping order line out of the SKU's available inventory.
 * Init loads the order and line into the shared related-data cache; SetStockQty may fix the
 * quantity, and Exceute otherwise takes all that is still unstocked, checks it, then runs
 * CreateDetails. CreateDetails picks the stock-up rule (the SKU rule's, else the owner's), takes
 * its tracking fields and splits the quantity across inventory records, oldest receipt first, one
 * row per record. Each row's receipt history and quantity are kept in ReceiptHistoryDic for the
 * caller. Init must run before Exceute, since every step reads the loaded detail.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
namespace FENLARIA.WMS7.Service.CustomsDeclaration.BRINEZO
{
    using Quantum.Framework;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.WebUI;
    using FENLARIA.Contract.WMS7;
    using FENLARIA.WMS7.DTO;
    using FENLARIA.WMS7.DTO.Enum;
    using FENLARIA.WMS7.Model;
    using FENLARIA.WMS7.Model.Models;
    using FENLARIA.WMS7.Service.Common;
    using FENLARIA.WMS7.Service.Common.Cache;
    using FENLARIA.WMS7.Service.Common.EFEx;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using SCM.WMS7.DTO;

    public partial class ManualStockGenStockDataProcess : BaseService
    {
        private readonly IWmsWorkContext _unity;
        private readonly CrudRepositoryBase _repo;
        private readonly UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;
        private readonly CacheShippingOrderRelatedData _relatedData;
        private CacheOwnerInfo _cacheOwnerInfo;

        public ManualStockGenStockDataProcess(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            _cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
        }
        /// <summary>
        /// Requested quantity; zero or less means "all that is still unstocked" when Exceute
        /// resolves it.
        /// </summary>
        private decimal _stockQty;
        private sku_rule _skuRule;
        private owner _owner;
        private shipping_order_detail _detail;
        /// <summary>
        /// Filled by CreateDetails and also returned by it; reset on each run.
        /// </summary>
        public List<shipping_stockup_detail> _shippingStockDetails;
        /// <summary>
        /// Receipt history row to the quantity stocked from it; TryAdd keeps the first quantity for
        /// a key already present.
        /// </summary>
        private Dictionary<receipt_detail_history, decimal> _receiptHistoryDic;

        public Dictionary<receipt_detail_history, decimal> ReceiptHistoryDic
        {
            get { return _receiptHistoryDic; }
        }

        private QueryModel _searchQuery;
        private stockup_rule rule;

        /// <summary>
        /// The order must be registered before its line, and GetDetail reads the line from that
        /// cache, so these calls keep their order.
        /// </summary>
        public void Init(string OrderId, decimal LineId, QueryModel searchQuery)
        {
            _relatedData.Register(OrderId);
            _relatedData.RegisterLines(LineId);
            _searchQuery = searchQuery;
            _detail = _relatedData.GetDetail(LineId);
        }

        public void SetStockQty(decimal stockQty)
        {
            _stockQty = stockQty;
        }

        public List<shipping_stockup_detail> Exceute()
        {
            // Example: ORDER_QTY 100, STOCKUP_QTY 30 and no quantity set gives 70.
            _stockQty = GetCanStockupQty();
            CheckStockQty();
            return CreateDetails();
        }

        public void CheckStockQty()
        {
            // With ORDER_QTY 100 and STOCKUP_QTY 30, an input of 80 is rejected and 70 passes;
            // .Value throws if either quantity is null.
            if (_stockQty == 0)
            {
                throw new BusinessException("待备货数量应大于0");
            }
            if (_stockQty > (_detail.ORDER_QTY - _detail.STOCKUP_QTY).Value)
            {
                throw new BusinessException("输入数量大于待备货数量");
            }
        }

        private void CheckInv(List<vinventory> vinventorys, decimal stockQty)
        {
            if (!vinventorys.Any())
            {
                throw new BusinessException("未查询到符合条件的库存");
            }
            // Sums what GetInvs left after deducting open stock-up lines; needing 70 from a total
            // of 50 is rejected.
            var totalQty = vinventorys.Sum(x => x.AVAILABLE_QTY);
            var backQty = stockQty;
            if (totalQty < backQty)
            {
                throw new BusinessException("备货量不能大于本托盘批次数量");
            }
        }

        private decimal GetCanStockupQty()
        {
            return _stockQty > 0 ? _stockQty : (_detail.ORDER_QTY - _detail.STOCKUP_QTY).Value;
        }


        /// <summary>
        /// Only fields flagged "Y" are copied from the inventory record onto each new row.
        /// </summary>
        private static string[] GetTrackFields(List<stockup_rule_detail> ruleDetails)
        {
            return ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();
        }

        /// <summary>
        /// As the SCM copy of this process: the SKU's available stock matching the search, oldest
        /// receipt first, less what open stock-up lines (status 10, 20) of the SKU still hold.
        /// </summary>
        private List<vinventory> GetInvs()
        {
            var invs = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<vinventory>(x => x.SKU_ID == _detail.SKU_ID && x.AVAILABLE_QTY > 0, true), _searchQuery, "").OrderBy(x => x.RECEIPT_DATE).ToList();
            // The same search model filters the open stock-up lines as the inventory, so only
            // claims within that search are deducted.
            var querySpec = Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(_repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.SKU_ID == _detail.SKU_ID && new[] { 10, 20 }.Contains(x.STOCKUP_STATUS_SC), false), _searchQuery, "");
            // Each open line still holds what it was stocked for minus what is already picked.
            var needQty = querySpec.Sum(x => x.STOCKUP_QTY - x.PICKED_QTY);
            // Claims are taken from the oldest stock first: need 30 against records of 20 and 25
            // zeroes the first and leaves 5 on the second.
            foreach (var inv in invs)
            {
                if (needQty <= 0)
                {
                    break;
                }
                if (needQty >= inv.AVAILABLE_QTY)
                {
                    needQty -= (decimal)inv.AVAILABLE_QTY;
                    inv.AVAILABLE_QTY = 0;
                }
                else
                {
                    inv.AVAILABLE_QTY -= needQty;
                    needQty = 0;
                }
            }
            return invs.Where(x => x.AVAILABLE_QTY > 0).ToList();
        }

        /// <summary>
        /// The receipt history row the stock came from (receipt, line, LPN, lot and SKU).
        /// </summary>
        private receipt_detail_history GetReceiptDetailHistory(vinventory inv)
        {
            // Returns null when no row matches; CreateDetails then aborts the run.
            return _repo.GetQueryableByQuery<receipt_detail_history>
                (x => x.RECEIPT_ID == inv.RECEIPT_ID &&
                      x.RECEIPT_LINE_ID == inv.RECEIPT_LINE_ID &&
                      x.LPN_ID == inv.LPN_ID &&
                      x.LOT == inv.LOT &&
                      x.SKU_ID == inv.SKU_ID, false).FirstOrDefault();
        }

        private decimal GetMaxLinId()
        {
            // Line ids run per order across its stock-up rows; with none yet the base is 10000, so
            // the first new row gets 10001.
            var queryable = _repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID == _relatedData.OrderId);
            if (queryable.Count() <= 0)
            {
                return 10000;
            }

            return queryable.Max(x => x.LINE_ID);
        }

        private List<shipping_stockup_detail> CreateDetails()
        {
            // This call also sets the rule field read below for IS_CREATE_DEVICE_TASK, so it must
            // come before the loop.
            var ruleDetails = GetStockupRuleDetail();
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_001244"));
            }
            var trackFields = GetTrackFields(ruleDetails);
            var vinventorys = GetInvs();
            // Local copy that counts down as rows are made; _stockQty itself is left unchanged.
            var stockQty = this._stockQty;
            this.CheckInv(vinventorys, stockQty);
            _shippingStockDetails = new List<shipping_stockup_detail>();
            _receiptHistoryDic = new Dictionary<receipt_detail_history, decimal>();
            var maxLineId = GetMaxLinId() + 1;
            // Each record gives at most its available quantity: 70 needed from records of 50 and
            // 40 yields rows of 50 and 20, and the loop stops before any later record.
            foreach (var vinventory in vinventorys)
            {
                if (stockQty <= 0)
                {
                    break;
                }
                var details = new shipping_stockup_detail();

                // Copies the order line's values first, so the lines after it overwrite status,
                // quantities and line id.
                details.Extend(_detail);
                details.ORDER_LINE_ID = _detail.LINE_ID;
                details.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                details.CUSTOMER_ID = _relatedData.GetParter()?.CUSTOMER_ID;
                details.IS_CREATE_DEVICE_TASK = rule?.IS_GENERATE_DEVICE_TASK;
                details.STOCKUP_QTY = Math.Min(vinventory.AVAILABLE_QTY.Value, stockQty);
                details.PICKED_QTY = 0;
                details.LINE_ID = maxLineId++;
                // Applied last, with only the tracking fields passed, so inventory values land on
                // the row after the order-line values.
                details.Extend(vinventory, fields: trackFields);
                AutoFillModelData(details);
                // The result drives the stop check at the top of the loop.
                stockQty = CommonMethod.GetDecReduce(stockQty, details.STOCKUP_QTY);
                _shippingStockDetails.Add(details);
                // A missing receipt history throws after the row was added, so the whole run fails
                // and no partial list is returned.
                var receiptHistory = GetReceiptDetailHistory(vinventory);
                if (receiptHistory == null)
                {
                    throw new BusinessException(C.R($"入库单号{vinventory.RECEIPT_ID}行号{vinventory.RECEIPT_LINE_ID}LPN_ID{vinventory.LPN_ID}EXTERNAL_LOT{vinventory.EXTERNAL_LOT}未查找到上架明细"));
                }

                _receiptHistoryDic.TryAdd(receiptHistory, details.STOCKUP_QTY.Value);
            }
            return _shippingStockDetails;
        }

        /// <summary>
        /// Loaded once per instance; the SKU owner falls back to the order line's owner when it is
        /// empty.
        /// </summary>
        protected sku_rule DetailSkuRule
        {
            get
            {
                if (_skuRule == null)
                {
                    var skuOwner = String.IsNullOrEmpty(_detail.SKU_OWNER_ID) ? _detail.OWNER_ID : _detail.SKU_OWNER_ID;
                    _skuRule = _cacheOwnerInfo.GetSkuRule(skuOwner, _detail.SKU_ID);
                }
                return _skuRule;
            }
        }

        /// <summary>
        /// Loaded once per instance from the owner cache.
        /// </summary>
        protected owner Owner
        {
            get
            {
                if (_owner == null)
                {
                    _owner = _cacheOwnerInfo.GetOwner(_detail.OWNER_ID);
                }
                return _owner;
            }
        }

        /// <summary>
        /// The SKU rule's stock-up rule wins over the owner's; with neither, or with no active rule
        /// of that id, the list is empty and CreateDetails rejects it.
        /// </summary>
        public List<stockup_rule_detail> GetStockupRuleDetail()
        {
            string ruleId = null;
            if (DetailSkuRule != null && !string.IsNullOrEmpty(DetailSkuRule.STOCKUP_RULE_ID))
            {
                ruleId = DetailSkuRule.STOCKUP_RULE_ID;
            }
            else if (Owner != null && !String.IsNullOrEmpty(Owner.STOCKUP_RULE_ID))
            {
                ruleId = Owner.STOCKUP_RULE_ID;
            }
            if (string.IsNullOrEmpty(ruleId))
            {
                return new List<stockup_rule_detail>();
            }
            // An inactive or missing rule leaves the field null, so new rows get a null
            // IS_CREATE_DEVICE_TASK.
            rule = _repo.Get<stockup_rule>(f => f.STOCKUP_RULE_ID == ruleId && f.IS_ACTIVE == "Y");
            if (rule == null)
            {
                return new List<stockup_rule_detail>();
            }
            return _repo.GetByQuery<stockup_rule_detail>(f => f.STOCKUP_RULE_ID == ruleId);
        }
    }
}
