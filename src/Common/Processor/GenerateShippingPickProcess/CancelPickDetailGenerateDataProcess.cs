/*
 * Cancels picked quantity for one SKU of one shipping order. Init stores the order, SKU, optional
 * pick filter, target LPN, quantity and optional serial numbers. Exceute loads the SKU's picked
 * pick details and validates the quantity, and GetProcessData then splits the cancel over those
 * picks. Without serial numbers the quantity is taken greedily pick by pick; with serial numbers
 * it is split per lot-attribute group, matched between the serial history and the pick list view.
 * The view rows touched by the split feed ProcessSerialsBack, which turns matching shipping serial
 * history into inventory serials and removes that history. Calls must run in that order, because
 * GetProcessData hands the picks loaded by Exceute to the shared relatedData cache.
 */
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Extensions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using AutoMapper;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.Processor.GenerateShippingPickProcess
{
    /// <summary>
    /// Holds per-call state in fields, so one instance serves one cancel at a time: Init overwrites
    /// the inputs and GetProcessData replaces both result maps.
    /// </summary>
    public class CancelPickDetailGenerateDataProcess : IGenerateShippingPickDetailProcess, ICommandProcessor
    {
        private IWmsWorkContext unity;
        /// <summary>
        /// 出库单相关数据
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;
        private CrudRepositoryBase repo;
        /// <summary>
        /// Order and SKU whose picks are cancelled; both scope the pick query and the serial
        /// history queries.
        /// </summary>
        private string orderId;
        private string skuId;
        /// <summary>
        /// Optional dynamic filter applied on top of the order/SKU/picked-quantity query in
        /// Exceute; null means every picked row of the SKU.
        /// </summary>
        private QueryModel pickFilter;
        /// <summary>
        /// Quantity to cancel; Validate reads its Value, so it must be set before Exceute runs.
        /// </summary>
        private decimal? pickedQty;
        /// <summary>
        /// Pick details loaded by Exceute, each with PICKED_QTY above zero, and handed to
        /// relatedData in GetProcessData.
        /// </summary>
        private List<shipping_pick_detail> picks;
        /// <summary>
        /// 要处理的拣货数据
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> processPicks;
        /// <summary>
        /// 要处理的`序列号`拣货数据
        /// </summary>
        private Dictionary<v_shipping_pick_list, decimal> vProcessPicks;
        /// <summary>
        /// 带`事务`提交数据的数据访问方法
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap;
        /// <summary>
        /// 订单产品转化前关联的货品信息
        /// </summary>
        private OrderSkuPickInfo orderSkuIdInfo;
        private bool isGetOrderSkuInfo = false;
        /// <summary>
        /// When non-empty, this switches GetProcessData to the serial-number split and narrows
        /// which serials are returned.
        /// </summary>
        private List<string> serialNos;
        /// <summary>
        /// LPN given to the restored inventory serials; null or empty keeps each serial's own LPN.
        /// </summary>
        private string toLpnId;

        public CancelPickDetailGenerateDataProcess(IWmsWorkContext unity, CacheShippingOrderRelatedData relatedData, CrudRepositoryBase repo, UnitOfWorkWrap<scmwmsContext> unitofWorkWrap)
        {
            this.unity = unity;
            this.relatedData = relatedData;
            this.repo = repo;
            this._unitofWorkWrap = unitofWorkWrap;
        }
        /// <summary>
        /// Only stores the arguments; no query runs until Exceute.
        /// </summary>
        public void Init(string orderId, string skuId, QueryModel pickFilter,string toLpnId, decimal? pickedQty = null,List<string> serialNos=null)
        {
            this.orderId = orderId;
            this.skuId = skuId;
            this.pickedQty = pickedQty;
            this.pickFilter = pickFilter;
            this.serialNos = serialNos;
            this.toLpnId = toLpnId;
        }

        private void Validate()
        {
            CheckHasPickDetail();
            CheckPickedQty();
        }

        private void CheckHasPickDetail()
        {
            if (picks == null || !picks.Any())
            {
                throw new BusinessException(C.R("拣货明细不存在，请检查!"));
            }
        }

        private void CheckPickedQty()
        {
            // Zero or a negative amount is refused before it is compared with the picked total.
            if (pickedQty.Value <= 0)
            {
                throw new BusinessException(string.Format(C.R("取消拣货量必须大于0")));
            }

            // Upper bound on the cancel: picks of 5 and 4 allow up to 9, so cancelling 10 fails
            // here.
            decimal totalNeedPickedQty = picks.Sum(p => p.PICKED_QTY.Value);
            if (pickedQty.Value > totalNeedPickedQty)
            {
                throw new BusinessException(string.Format(C.R("取消拣货量[{0}]大于已拣货量[{1}]"), pickedQty, totalNeedPickedQty));
            }
        }

        public Dictionary<shipping_pick_detail, decimal> GetProcessData()
        {
            // The order is registered with the cache before the picks are stored in it, and both
            // split methods read the picks back through relatedData.GetPicks.
            relatedData.Register(orderId);
            relatedData.SetData(picks: picks);
            // The pick rows whose serials go back, filled by the split below (a fresh map for each call).
            vProcessPicks = new Dictionary<v_shipping_pick_list, decimal>();
            // Serial numbers decide the split: none means a greedy split by quantity; otherwise
            // the split follows the lot groups of the given serials.
            if(serialNos == null || !serialNos.Any())
            {
                processPicks = CalcPickedQty();
            }
            else
            {
                processPicks = CalcPickedQtyBySerialNos();
            }
            // Runs after either split so that vProcessPicks is already filled; it returns early
            // when nothing was added.
            ProcessSerialsBack();
            // Only the distinct order line IDs of the picks actually cancelled are registered, so
            // two picks on one line register that line once.
            relatedData.RegisterLines(processPicks.Select(n => n.Key.ORDER_LINE_ID.Value).Distinct().ToArray());

            return processPicks;
        }

        /// <summary>
        /// 计算拣货量
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> CalcPickedQty()
        {
            Dictionary<shipping_pick_detail, decimal> dic = new Dictionary<shipping_pick_detail, decimal>();
            List<shipping_pick_detail> relatedPicks = relatedData.GetPicks();
            List<string> pickIds = relatedPicks.Select(p => p.PICK_ID).ToList();
            // Pick list view rows for the same picks, used to pair each cancelled pick with its
            // view row.
            var serialHistoryList = repo.GetByQuery<v_shipping_pick_list>(p => pickIds.Contains(p.PICK_ID)); 
            // Serial history of the order and SKU only decides whether view rows are recorded for
            // ProcessSerialsBack.
            var serialHistoryDate = repo.GetByQuery<shipping_serial_detail_history>(p => p.SHIPPING_ORDER_ID == orderId && p.SKU_ID == skuId,true, true);
            decimal remainingPickedQty = pickedQty.Value;
            if (remainingPickedQty > 0)
            {
                // Greedy walk in list order: cancelling 7 over picks of 5 and 4 takes 5 from the
                // first and 2 from the second, then stops.
                foreach (shipping_pick_detail detail in relatedPicks)
                {
                    decimal qty = Math.Min(detail.PICKED_QTY.GetValueOrDefault(), remainingPickedQty);
                    if (qty <= 0)
                    {
                        continue;
                    }
                    dic.Add(detail, qty);
                    if (serialHistoryDate!=null && serialHistoryDate.Any())
                    {
                        // First throws when the pick has no view row, so an SKU with serial
                        // history needs a view row for every pick it cancels.
                        vProcessPicks.Add(serialHistoryList.First(p => p.PICK_ID == detail.PICK_ID), qty);
                    }
                   
                    remainingPickedQty -= qty;
                    if (remainingPickedQty == 0)
                    {
                        break;
                    }
                }
            }
            // Quantity left over means the cached picks hold less than requested, which aborts the
            // cancel.
            if (remainingPickedQty > 0)
            {
                throw new BusinessException($"取消拣货量[{pickedQty}]超过可取消拣货量[{relatedPicks.Sum(n => n.PICKED_QTY)}]");
            }

            return dic;
        }

        /// <summary>
        /// Throws a BusinessException with the translated message when the condition is true;
        /// callers pass the failing condition.
        /// </summary>
        private void CheckQty(bool isException, string msg)
        {
            if (isException)
            {
                throw new BusinessException(C.R(msg));
            }
        }

        private Dictionary<shipping_pick_detail, decimal> CalcPickedQtyBySerialNos()
        {
            Dictionary<shipping_pick_detail, decimal> dic = new Dictionary<shipping_pick_detail, decimal>();
            List<shipping_pick_detail> relatedPicks = relatedData.GetPicks();

            IListExtensions.CheckListExists<shipping_pick_detail>(relatedPicks,Tips.IS_ADD_FAIL, "");

            List<string> pickIds = relatedPicks.Select(p => p.PICK_ID).Distinct().ToList();

            // Serial history for the given numbers on this order; this query is not filtered by
            // SKU.
            List<shipping_serial_detail_history> serialNoEtities = repo.GetByQuery<shipping_serial_detail_history>(p => serialNos.Contains(p.SERIAL_NO)&&p.SHIPPING_ORDER_ID==orderId,true);

            IListExtensions.CheckListExists<shipping_serial_detail_history>(serialNoEtities, Tips.NO_DATA,C.R("序列号" + string.Join(",", serialNos) + "不存在，请检查!"));

            var serialHistoryList = repo.GetByQuery<v_shipping_pick_list>(p => pickIds.Contains(p.PICK_ID));

            // Each serial row counts as one unit here: three serial rows require a cancel quantity
            // of exactly 3.
            CheckQty(serialNoEtities.Count != pickedQty.Value, $"序列号个数{serialNoEtities.Count}和拣货数量{pickedQty.Value}不相等,请检查!");

            string ownerId = relatedPicks.First().OWNER_ID;
            string workId = relatedPicks.First().SKU_ID;
            // Lot template fields (active, RF-visible, containing SKU_PROPERTY) for the first
            // pick's owner and SKU build the grouping key used on both sides.
            List<string> lotAttrFields = CommonMethod.GetLotTemplateFields(unity, ownerId, workId, new QueryModel
            {
                Items = new List<ConditionItem>
                    {
                        new ConditionItem{Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y"},
                        new ConditionItem{Field = "LOT_ATTR_RF_VISIBLE", Method = QueryMethod.Equal, Value = "Y"},
                        new ConditionItem{Field = "LOT_ATTR_FIELD", Method = QueryMethod.Contain, Value = new string[] { "SKU_PROPERTY" }}
                    }
            });
            //序列号授权的拣货单分组
            Dictionary<string, List<shipping_serial_detail_history>> serialListGroup = serialNoEtities.GroupBy(g => CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());

            // Pick view rows are grouped by the same fields, so each serial group finds the picks
            // of its lot by key.
            Dictionary<string, List<v_shipping_pick_list>> pickListGroup = serialHistoryList.GroupBy(g => CommonMethod.GenerateUniqueKey(g, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());
            foreach (var item in serialListGroup)
            {
                if (!pickListGroup.ContainsKey(item.Key)) { throw new BusinessException(C.R("未查询到符合条件的拣货明细" + item.Key + ",请检查!")); }
                // The group's cancel amount is the sum of PACK_QTY over its serial rows, with a
                // missing PACK_QTY counting as 0.
                decimal serialPickedQty = item.Value.Sum(p => p.PACK_QTY.GetValueOrDefault());
                // Shadows the pickedQty field: inside this loop it is the group's picked total,
                // not the requested cancel.
                decimal pickedQty = pickListGroup[item.Key].Sum(s => s.PICKED_QTY);
                CheckQty(pickedQty < serialPickedQty, $"批次:{item.Key}的已拣货数量{pickedQty}小于序列号退检数量{serialPickedQty},请检查!");
                //批次拣货单拆分
                decimal remainingPickedQty = serialPickedQty;
                // Greedy split inside the group: serials worth 3 over view rows with 2 and 5
                // picked give 2 and 1, and each view row and its pick detail get the same amount.
                foreach (v_shipping_pick_list detail in pickListGroup[item.Key])
                {
                    decimal qty = Math.Min(detail.PICKED_QTY, remainingPickedQty);
                    if (qty <= 0)
                    {
                        continue;
                    }
                    dic.Add(relatedPicks.First(p => p.PICK_ID == detail.PICK_ID), qty);
                    vProcessPicks.Add(detail, qty);
                    remainingPickedQty -= qty;
                    if (remainingPickedQty == 0)
                    {
                        break;
                    }
                }
                if (remainingPickedQty > 0)
                {
                    throw new BusinessException($"取消拣货量[{remainingPickedQty}]超过可取消拣货量[{pickedQty}]");
                }  
            }
            return dic;
        }

        /// <summary>
        /// The pre-step of the pick cancel: loads the order's picks of the SKU that hold picked quantity (narrowed by the pick filter)
        /// and checks them against the quantity to cancel; GetProcessData then splits the cancel over them.
        /// </summary>
        public void Exceute()
        {
            // Only rows with picked quantity above zero are candidates for a cancel.
            var query = repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.SKU_ID == skuId && n.PICKED_QTY > 0, false);
            if (pickFilter != null)
            {
                // The dynamic filter narrows the same queryable, so it adds to the order/SKU
                // conditions rather than replacing them.
                query = global::Quantum.FrameWorkCore.EFEx.DynamicSearch.QueryableExtensions.Where(query, pickFilter);
            }
            picks = query.ToList();
            Validate();
        }

        /// <summary>
        /// 将拣货量涉及的序列号信息退回
        /// </summary>
        private void ProcessSerialsBack()
        {
            // There is nothing to return when no view rows were recorded, as in a quantity cancel
            // on an SKU without serial history.
            if (vProcessPicks == null || !vProcessPicks.Any()) { return; }
            List<shipping_serial_detail_history> historyEntites = repo.GetByQuery<shipping_serial_detail_history>(a => a.SHIPPING_ORDER_ID == orderId && a.SKU_ID == skuId);
            if (historyEntites == null || !historyEntites.Any()) { return; }
            List<v_shipping_pick_list> processPicks = vProcessPicks.Keys.ToList();
            // Serials are matched to the cancelled picks by LPN first, then by serial number when
            // numbers were given.
            List<string> lpnIds = processPicks.Select(p => p.LPN_ID).Distinct().ToList();
            //兼容可拆分序列号订单
            List<shipping_serial_detail_history> targetSerialList = historyEntites.Where(a => lpnIds.Contains(a.LPN_ID)).ToList();
            if (serialNos != null && serialNos.Any())
            {
                targetSerialList = targetSerialList.Where(p => serialNos.Contains(p.SERIAL_NO)).ToList();
            }
            IListExtensions.CheckListExists<shipping_serial_detail_history>(targetSerialList, Tips.NO_DATA, C.R("出库单" + orderId + "货品" + skuId + "发货序列号不存在，请检查!"));
            string ownerId = processPicks.First().OWNER_ID;
            List<string> lotAttrFields = CommonMethod.GetLotTemplateFields(unity, ownerId, skuId, new QueryModel
            {
                Items = new List<ConditionItem>
                    {
                        new ConditionItem{Field = "IS_ACTIVE", Method = QueryMethod.Equal, Value = "Y"},
                        new ConditionItem{Field = "LOT_ATTR_RF_VISIBLE", Method = QueryMethod.Equal, Value = "Y"},
                        new ConditionItem{Field = "LOT_ATTR_FIELD", Method = QueryMethod.Contain, Value = new string[] { "SKU_PROPERTY" }}
                    }
            });
            string filterField = string.Empty;
            Dictionary<string, decimal> groupProcessDictionary = new Dictionary<string, decimal>();
            foreach (KeyValuePair<v_shipping_pick_list, decimal> pick in vProcessPicks)
            {
                // Cancel amounts are summed per lot key: two view rows of one lot cancelled by 2
                // and 1 give 3 for that key.
                filterField = CommonMethod.GenerateUniqueKey(pick.Key, lotAttrFields.ToArray());
                if (groupProcessDictionary.ContainsKey(filterField))
                {
                    groupProcessDictionary[filterField] += pick.Value;
                }
                else
                {
                    groupProcessDictionary.Add(filterField, pick.Value);
                }
            }
            Dictionary<string, List<shipping_serial_detail_history>> serialHistoryGroupDictionary = targetSerialList.GroupBy(p => CommonMethod.GenerateUniqueKey(p, lotAttrFields.ToArray())).ToDictionary(k => k.Key, v => v.ToList());

            List<shipping_serial_detail_history> cancelSerialHistory = new List<shipping_serial_detail_history>();

            foreach (KeyValuePair<string, decimal> groupProcess in groupProcessDictionary)
            {
                if (!serialHistoryGroupDictionary.ContainsKey(groupProcess.Key)) { throw new BusinessException(C.R(groupProcess.Key + "未找到序列号信息，请检查!")); }
                List<shipping_serial_detail_history> groupCancelSerialHistories = serialHistoryGroupDictionary[groupProcess.Key];
                // A lot whose serials hold less PACK_QTY than its cancel amount aborts the whole
                // return.
                CheckCancelSerialQty(groupProcess.Value, groupCancelSerialHistories.Sum(s => s.PACK_QTY.GetValueOrDefault()));
                // Takes floor(amount) rows from the start of the group, one row per unit: an
                // amount of 3 returns three rows and 2.5 returns two.
                List<shipping_serial_detail_history> canCancelSerialList = groupCancelSerialHistories.Take((int)Math.Floor(groupProcess.Value)).ToList();
                cancelSerialHistory.AddRange(canCancelSerialList);
            }

            var loginInfo = UserContext.GetLoginUser();
            // Each taken history row is mapped to a new inventory serial, which then gets the
            // target LPN, audit fields and status set below.
            List<inv_serial> inserSerialList = WmsAutoMapper.Mapper.Map<List<shipping_serial_detail_history>, List<inv_serial>>(cancelSerialHistory);
            foreach (var item in inserSerialList)
            {
                item.LPN_ID = string.IsNullOrEmpty(toLpnId) ? item.LPN_ID : toLpnId;
                item.CREATED_BY = loginInfo.UserID;
                item.CREATED_DATE = DateTime.Now;
                item.UPDATED_BY = loginInfo.UserID;
                item.UPDATED_DATE = DateTime.Now;
                item.SERIAL_STATUS = 10;
                item.SERIAL_FROM = null;
                new BaseService().AutoFillModelData(item);
            }
            // The insert of the inventory serials and the delete of the history rows both go
            // through the unit-of-work wrapper, so they share its transaction.
            _unitofWorkWrap.Insert(inserSerialList);
            _unitofWorkWrap.Delete(cancelSerialHistory);

        }

        /// <summary>
        /// Per-lot guard used by ProcessSerialsBack; equal amounts pass, so 3 against 3 is
        /// accepted.
        /// </summary>
        private void CheckCancelSerialQty(decimal cancelPickQty, decimal canCancelSerialQty) {

            if (cancelPickQty > canCancelSerialQty)
            {
                throw new BusinessException(C.R(string.Format("取消拣货数量{0}大于可取消序列号数量{1}，请检查!",cancelPickQty, canCancelSerialQty)));
            }
        }
    }
}
