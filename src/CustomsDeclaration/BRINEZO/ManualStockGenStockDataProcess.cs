/*
 * Builds stock-up lines for one shipping order line by spreading a requested quantity over the
 * SKU's available inventory, oldest receipt first. Init must run before Exceute, because every
 * later step reads the detail and the search filter it stores. Exceute settles the quantity,
 * checks it against what the line still needs, then calls CreateDetails. CreateDetails loads the
 * stock-up rule, takes out inventory already held by open stock-up lines, writes one line per
 * inventory row used, and records the matching receipt history. Results are kept in public members
 * so the caller can read both lists after the call.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Helper;
using Quantum.FrameWorkCore.Log.Base;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Enum.WMSEnum;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.ViewModel.GetScanOrderItem;
using SCM.WMS7.DTO.ViewModel.ReceiptScanStock;
using SCM.WMS7.Model.ModelExtend;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.UOW;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ConstantDefinition;
using SCM.WMS7.Service.Common.Device;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.MappingCustore;
using SCM.WMS7.Service.Common.StockQuantity;
using SCM.WMS7.Service.Common.SyncData;
using SCM.WMS7.Service.Implement.Receipt;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.BRINEZO
{
    /// <summary>
    /// Holds per-order state, so one instance serves one Init call and the Exceute call that
    /// follows it.
    /// </summary>
    public class ManualStockGenStockDataProcess : BaseService
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        private UnitOfWorkWrap<scmwmsContext> _unitOfWorkWrap;

        /// <summary>运营订单Id缓存</summary>
        private CacheShippingOrderRelatedData _relatedData;

        private CacheOwnerInfo _cacheOwnerInfo;

        /// <summary>备货数量</summary>
        private decimal _stockQty;

        /// <summary>
        /// 出库类型配置
        /// </summary>
        private sku_rule _skuRule;

        /// <summary>
        /// 货主
        /// </summary>
        private owner _owner;
        /// <summary>
        /// 出库明细
        /// </summary>
        private shipping_order_detail _detail;

        /// <summary>
        /// Filled by CreateDetails; each call replaces it with a new list.
        /// </summary>
        public List<shipping_stockup_detail> _shippingStockDetails;
        /// <summary>
        /// Maps each receipt history row to the quantity taken from it; it is null until
        /// CreateDetails has run.
        /// </summary>
        public Dictionary<receipt_detail_history, decimal> ReceiptHistoryDic
        {
            get { return _receiptHistoryDic; }
        }

        private Dictionary<receipt_detail_history, decimal> _receiptHistoryDic;

        /// <summary>
        /// Extra filter from the caller, applied to both the inventory query and the open stock-up
        /// query in GetInvs.
        /// </summary>
        private QueryModel _searchQuery;
        public ManualStockGenStockDataProcess(IWmsWorkContext unity) : base()
        {
            _unity = unity;
            _repo = _unity.Resolve<CrudRepositoryBase>();
            _unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            _relatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            _cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
        }

        /// <summary>
        /// Registers the order and line in the shared cache and keeps that line's detail. Every
        /// other method reads it.
        /// </summary>
        public void Init(string OrderId, decimal LineId, QueryModel searchQuery)
        {
            _relatedData.Register(OrderId);
            _relatedData.RegisterLines(LineId);
            _searchQuery = searchQuery;
            _detail = _relatedData.GetDetail(LineId);
        }
        /// <summary>
        /// A value of zero or less means stock up everything the line still needs (see
        /// GetCanStockupQty).
        /// </summary>
        public void SetStockQty(decimal stockQty)
        {
            _stockQty = stockQty;
        }
        public List<shipping_stockup_detail> Exceute()
        {
            // With a set quantity of 5 and a line with ORDER_QTY 10 and STOCKUP_QTY 3, 5 is kept.
            // With nothing set, 7 is used.
            _stockQty = GetCanStockupQty();
            CheckStockQty();
            return CreateDetails();
        }
        /// <summary>
        /// Set by GetStockupRuleDetail. CreateDetails reads it only after calling that method, so
        /// the device task flag comes from the active rule.
        /// </summary>
        private stockup_rule rule;

        public void CheckStockQty()
        {
            if (_stockQty == 0)
            {
                throw new BusinessException("待备货数量应大于0");
            }
            // Quantities above ORDER_QTY minus STOCKUP_QTY are refused, so a line cannot be
            // stocked past its order quantity.
            if (_stockQty > (_detail.ORDER_QTY - _detail.STOCKUP_QTY).Value)
            {
                throw new BusinessException("输入数量大于待备货数量");
            }
        }
        /// <summary>
        /// Runs on the inventory after open stock-ups are taken out. It fails when no rows are left
        /// or their total is below the need.
        /// </summary>
        private void CheckInv(List<vinventory> vinventorys, decimal stockQty)
        {
            if (!vinventorys.Any())
            {
                throw new BusinessException("未查询到符合条件的库存");
            }
            var total = vinventorys.Sum(x => x.AVAILABLE_QTY);
            var needQty = stockQty;
            if (total < needQty)
            {
                throw new BusinessException("备货量不能大于本托盘批次数量");
            }
        }
        private List<vinventory> GetInvs()
        {
            // Only positive available rows for the SKU are loaded, sorted by RECEIPT_DATE, so
            // older stock is used first, both here and in CreateDetails.
            var invs = _repo.GetQueryableByQuery<vinventory>(x => x.SKU_ID == _detail.SKU_ID && x.AVAILABLE_QTY > 0, true).Where(_searchQuery, "").OrderBy(x => x.RECEIPT_DATE).ToList();
            // Stock-up lines in status 10 or 20 for the same SKU, under the same filter, still
            // hold their STOCKUP_QTY minus PICKED_QTY.
            var querySpec = _repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.SKU_ID == _detail.SKU_ID && new[] { 10, 20 }.Contains(x.STOCKUP_STATUS_SC), false).Where(_searchQuery, "");
            var needQty =
                querySpec.Sum(x => x.STOCKUP_QTY - x.PICKED_QTY);
            // Takes that held quantity off the oldest rows first. With rows of 5 and 8 and 7 held,
            // the first drops to 0 and the second to 6, so only a row of 6 is returned.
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
        /// Finds the receipt history row with the same receipt, receipt line, LPN, lot and SKU as
        /// the inventory row, or null if there is none.
        /// </summary>
        private receipt_detail_history GetReceiptDetailHistory
            (vinventory inv)
        {
            return _repo.GetQueryableByQuery<receipt_detail_history>
                (x => x.RECEIPT_ID == inv.RECEIPT_ID &&
                      x.RECEIPT_LINE_ID == inv.RECEIPT_LINE_ID &&
                      x.LPN_ID == inv.LPN_ID &&
                      x.LOT == inv.LOT &&
                      x.SKU_ID == inv.SKU_ID, false).FirstOrDefault();
        }

        /// <summary>
        /// 获取可以备货数量
        /// </summary>
        /// <returns></returns>
        private decimal GetCanStockupQty()
        {
            if (_stockQty <= 0)
            {
                return (decimal)(_detail.ORDER_QTY - _detail.STOCKUP_QTY);
            }
            else
            {
                return _stockQty;
            }
        }

        /// <summary>
        /// Returns the field ids of rule details marked Y for tracking. These are passed to Extend
        /// when a line copies inventory data.
        /// </summary>
        private static String[] GetTrackFields(List<stockup_rule_detail> ruleDetails)
        {
            return ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();
        }

        /// <summary>
        /// With no stock-up lines yet, this gives 10000, so the first new line is 10001. Otherwise
        /// new lines follow the highest existing LINE_ID.
        /// </summary>
        private decimal GetMaxLinId()
        {
            var spec = _repo.GetQueryableByQuery<shipping_stockup_detail>(x => x.SHIPPING_ORDER_ID == _relatedData.OrderId, false);
            if (spec.Count() <= 0)
            {
                return 10000;
            }
            return spec.Max(x => x.LINE_ID);
        }
        private List<shipping_stockup_detail> CreateDetails()
        {
            //规则
            var ruleDetails = GetStockupRuleDetail();
            // An empty list covers three cases: no rule id, a rule that is missing or inactive,
            // and a rule with no details.
            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_001244"));
            }
            //追踪字段
            var trackFields = GetTrackFields(ruleDetails);

            //可用库存
            var invs = GetInvs();

            // A local copy counts down, so _stockQty keeps the full requested quantity.
            var stockQty = _stockQty;
            CheckInv(invs, stockQty);

            _shippingStockDetails = new List<shipping_stockup_detail>();
            _receiptHistoryDic = new Dictionary<receipt_detail_history, decimal>();
   
            decimal maxLineId=GetMaxLinId()+1;
            //分配库存
            foreach (var inv in invs)
            {
                // Stops once the quantity is covered, so later inventory rows get no line.
                if (stockQty <= 0)
                {
                    break;
                }
                var shippingStockupDetail = new shipping_stockup_detail();
                // The order detail is copied first. The fields set below, and the inventory copy
                // after them, then override it.
                shippingStockupDetail.Extend(_detail);
                shippingStockupDetail.ORDER_LINE_ID = _detail.LINE_ID;
                shippingStockupDetail.STOCKUP_STATUS_SC = OrderStockupStatus.New;
                shippingStockupDetail.CUSTOMER_ID = _relatedData.GetParter()?.CUSTOMER_ID;
                shippingStockupDetail.IS_CREATE_DEVICE_TASK = rule?.IS_GENERATE_DEVICE_TASK;
                // With 10 needed and rows of 6 and 8, the lines get 6 and then 4, and the loop
                // ends.
                shippingStockupDetail.STOCKUP_QTY = Math.Min((decimal)inv.AVAILABLE_QTY, stockQty);
                shippingStockupDetail.PICKED_QTY = 0;
                // Line ids go up by one for each new line in this call.
                shippingStockupDetail.LINE_ID = maxLineId++;
                shippingStockupDetail.Extend(inv, "", false, null, trackFields);
                AutoFillModelData(shippingStockupDetail);

                // Takes the assigned quantity off what is still needed before the next inventory
                // row.
                stockQty = CommonMethod.GetDecReduce(stockQty, shippingStockupDetail.STOCKUP_QTY);

                _shippingStockDetails.Add(shippingStockupDetail);
                // Every row used needs a receipt history row. If it is missing, the call throws
                // after the line has already been added to the list.
                var receipHistory = GetReceiptDetailHistory(inv);
                if (receipHistory == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R($"入库单号{inv.RECEIPT_ID}行号{inv.RECEIPT_LINE_ID}LPN_ID{inv.LPN_ID}EXTERNAL_LOT{inv.EXTERNAL_LOT}未查找到上架明细"));
                }
                // TryAdd leaves an existing entry as it is, so an equal key keeps its first
                // quantity.
                _receiptHistoryDic.TryAdd(receipHistory, shippingStockupDetail.STOCKUP_QTY.Value);
            }
            return _shippingStockDetails;
        }
        /// <summary>
        /// 订单货主的出库规则
        /// </summary>
        protected sku_rule DetailSkuRule
        {
            get
            {
                // Only a non-null result is cached. A null result is looked up again on every
                // read.
                if (_skuRule == null)
                {
                    // The SKU owner takes priority. The order owner is used only when SKU_OWNER_ID
                    // is empty.
                    string ownerId = String.IsNullOrEmpty(_detail.SKU_OWNER_ID) ? _detail.OWNER_ID : _detail.SKU_OWNER_ID;
                    _skuRule = _cacheOwnerInfo.GetSkuRule(ownerId, _detail.SKU_ID);
                }
                return _skuRule;
            }
        }
        protected owner Owner
        {
            get
            {
                // The owner is looked up by OWNER_ID only, not by the SKU owner.
                if (_owner == null)
                {
                    _owner = _cacheOwnerInfo.GetOwner(_detail.OWNER_ID);
                }
                return _owner;
            }
        }

        /// <summary>
        /// A rule id on the SKU rule takes priority over the owner's rule id.
        /// </summary>
        public List<stockup_rule_detail> GetStockupRuleDetail()
        {
            String ruleId = null;
            if (DetailSkuRule != null && !string.IsNullOrEmpty(DetailSkuRule.STOCKUP_RULE_ID))
            {
                ruleId = DetailSkuRule.STOCKUP_RULE_ID;
            }
            else if (Owner != null && !string.IsNullOrEmpty(Owner.STOCKUP_RULE_ID))
            {
                ruleId = Owner.STOCKUP_RULE_ID;
            }
            if (String.IsNullOrEmpty(ruleId))
            {
                return new List<stockup_rule_detail>(); ;
            }
            //查询规则
            rule = _repo.Get<stockup_rule>(f => f.STOCKUP_RULE_ID == ruleId && f.IS_ACTIVE == "Y");
            // Inactive or missing rules give no details, and CreateDetails then throws.
            if (rule == null)
            {
                return new List<stockup_rule_detail>();
            }
            //返回数据
            return _repo.GetByQuery<stockup_rule_detail>(f => f.STOCKUP_RULE_ID == ruleId);
        }
    }
}
