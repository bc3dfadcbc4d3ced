/*
 * Ships and un-ships the pick rows of one shipping order detail line. For each pick it moves
 * quantity between picked and shipped, writes a shipping history row and an inventory transaction,
 * and adjusts inventory, then rolls the totals up to the detail line, the equipment rows and the
 * order. The caller primes the processor with SetPara, SetOrder, SetProcessRelatedData and
 * optionally SetPickDetails. It then runs Exceute, the two-phase OnlyFlagExceute/ExceuteAfterFlag
 * pair, ManualExceute, or Cancel/CancelAll; IsForward false means shipping and true means
 * cancelling, and Save, UpdateInventory, UpdateDetail and UpdateOrderInfo branch on it. The
 * pickDetails map, pick row to quantity, is the state most steps read. In whole-order mode,
 * histories, inventory transactions and inventory SQL pile up across detail lines until
 * SaveWholeOrder or ResetWholeOrder writes or drops them.
 */
using Quantum.Framework;
using Quantum.Framework.Cache;
using Quantum.Framework.QuantumContexts;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Copy;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Reader;
using SCM.WMS7.Service.CustomsDeclaration;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.OutboundStrategy;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// Concrete outbound step for shipping; its Step is OrderOptionStep.Shipping, and that value
    /// also marks flagged picks in PICK_UDF10.
    /// </summary>
    public class ShippingProcessor : OutboundProcessor
    {
        /// <summary>
        /// Resolves the three helpers kept in fields; the repository, unit of work, order, detail
        /// and options used below are base members.
        /// </summary>
        public ShippingProcessor(IWmsWorkContext unity) : base(unity)
        {
            this._function = unity.Resolve<OutboundFunction>();
            this._invTransRecord = unity.Resolve<InvTransRecord>();
            this._lotData = unity.Resolve<CacheLotData>();
        }

        /// <summary>
        /// Pick row to quantity being shipped (or, in Cancel, being restored). Unless
        /// SetPickDetails supplied it, it is built on demand from PICKED_QTY, ASYNC_QTY or
        /// ALLOCATED_QTY depending on the entry point, and Reset clears it.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> pickDetails;
        private OutboundFunction _function;
        private ShippingCondition _para;
        private List<lot_attribute> _lotAttributes;
        private List<validation_ot_rule_detail> _validationOtRuleDetails;
        /// <summary>
        /// True when shipping comes from a load: container checks are skipped and shipping-rule
        /// validation leaves out the container review strategy.
        /// </summary>
        private bool _isLoadShip;
        /// <summary>
        /// Total shipped quantity in detail units, stored by the last UpdateDetail or
        /// ShippingAfterUpdateDetail or set by SetOrder(order, qty); UpdateOrderInfo prefers it
        /// over the raw map sum.
        /// </summary>
        private decimal? _totalPickedQty;
        private InvTransRecord _invTransRecord;
        /// <summary>
        /// Whole-order mode: histories and inventory transactions collect in _histoies and
        /// _invTrans instead of being written per pick, and they survive Reset until
        /// SumbitWholeOrder.
        /// </summary>
        private bool _isWholeShiped;
        /// <summary>
        /// When set, inventory statements are appended to _updateInventorySql and run once by
        /// SaveWholeOrder.
        /// </summary>
        private bool _isWholeUpdateInventory;
        private StringBuilder _updateInventorySql;
        /// <summary>
        /// Preset inventory transaction ids that Save hands out in order on the shipping path;
        /// _transIdIndex is null when none were given.
        /// </summary>
        private List<string> _transIds;
        private int? _transIdIndex;
        private List<shipping_detail_history> _histoies;
        private List<inv_trans> _invTrans;
        private CacheLotData _lotData;

        /// <summary>
        /// The work context (_context).
        /// </summary>
        private IWmsWorkContext context => _context;

        /// <summary>
        /// The outbound helper (_outboundCommonMethod).
        /// </summary>
        private OutboundCommonMethod _shippingNewService => _outboundCommonMethod;

        /// <summary>
        /// The order's process list (_allProcess).
        /// </summary>
        private List<shipping_process_list> _process
        {
            get { return _allProcess; }
            set { _allProcess = value; }
        }

        protected override string Description => C.R("Processor_000099");

        /// <summary>
        /// Never null for callers: outside whole-order mode Reset gives a fresh list, and an empty
        /// list is returned after SumbitWholeOrder has released it.
        /// </summary>
        public List<shipping_detail_history> Data => _histoies ?? new List<shipping_detail_history>();

        /// <summary>
        /// Copies the base setting codes and appends four more, so a base list of n codes becomes n
        /// + 4, with these four at the end in this order.
        /// </summary>
        protected override string[] GenerateSysIds()
        {
            var result = base.GenerateSysIds();
            var newResult = new string[result.Length + 4];
            result.CopyTo(newResult, 0);
            newResult[result.Length] = "SYS-10022";
            newResult[result.Length + 1] = "SYS-10027";
            newResult[result.Length + 2] = "SYS-10046";
            newResult[result.Length + 3] = "SYS-10044";
            return newResult;
        }
        /// <summary>
        /// Clears per-detail state between detail lines. The history list survives in whole-order
        /// mode because it holds rows not yet written; otherwise it is replaced so that Data only
        /// shows the current line.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            pickDetails = null;
            _lotAttributes = null;
            if (!_isWholeShiped)
            {
                _histoies = new List<shipping_detail_history>();
            }
            _lotAttributes = null;
        }

        /// <summary>
        /// Turning on whole-order mode here creates the _invTrans list that Save appends to and
        /// starts a fresh history list. Whole-update mode empties any inventory SQL still pending.
        /// </summary>
        public void SetPara(ShippingCondition para, bool isLoadShip = false, bool isWholeShiped = false, bool isWholeUpdateInventory = false)
        {
            Para = para;
            _isLoadShip = isLoadShip;
            _isWholeShiped = isWholeShiped;
            _isWholeUpdateInventory = isWholeUpdateInventory;
            if (_isWholeShiped)
            {
                _histoies = new List<shipping_detail_history>();
                _invTrans = new List<inv_trans>();
            }
            if (_isWholeUpdateInventory && _updateInventorySql != null)
            {
                _updateInventorySql.Clear();
            }
        }

        /// <summary>
        /// Keeps the current order object when the id is unchanged, so values already set on it
        /// carry across detail lines; a different id replaces it.
        /// </summary>
        public void SetOrder(shipping_order order)
        {
            if (_order == null || _order.SHIPPING_ORDER_ID != order.SHIPPING_ORDER_ID)
            {
                _order = order;
            }
        }

        /// <summary>
        /// Injects data the caller has already loaded so the checks and history building need not
        /// query it again. Every argument overwrites its field, so omitted ones become null. A
        /// non-empty transIds restarts id consumption at index 0.
        /// </summary>
        public void SetProcessRelatedData(shipping_udf udf = null, shipping_trade_partner trade = null, shipping_transport transport = null, shipping_detail_lot lot = null, owner owner = null, sku sku = null, sku_rule skuRule = null, List<lot_attribute> lotAttributes = null, List<validation_ot_rule_detail> validationOtRuleDetails = null, List<shipping_order_detail> details = null, shipping_process orderProcess = null, List<shipping_process_list> process = null, List<string> transIds = null)
        {
            _orderPartner = trade;
            _orderTransport = transport;
            _orderUdf = udf;
            Lot = lot;
            _owner = owner;
            _sku = sku;
            _skuRule = skuRule;
            _lotAttributes = lotAttributes;
            _validationOtRuleDetails = validationOtRuleDetails;
            _allDetails = details;
            _orderProcess = orderProcess;
            _process = process;
            _transIds = transIds;
            _transIdIndex = transIds != null && transIds.Count > 0 ? 0 : (int?)null;
        }

        public void SetPickDetails(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            this.pickDetails = pickDetails;
        }


        /// <summary>
        /// Reads picks from the preloaded related data when present, otherwise from the repository,
        /// with the same filter either way.
        /// </summary>
        private List<shipping_pick_detail> GetPicks(List<string> pickIds)
        {
            if (_relatedData != null)
            {
                return _relatedData.GetPicks().Where(n => pickIds.Contains(n.PICK_ID)).ToList();
            }
            return _repository.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID));
        }

        private List<shipping_pick_detail> GetPicks(string shippingOrderId, decimal lineId)
        {
            if (_relatedData != null)
            {
                return _relatedData.GetPicks().Where(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId).ToList();
            }
            return _repository.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId);
        }

        private List<shipping_detail_history> GetHistorys(string shippingOrderId, decimal lineId)
        {
            return _repository.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId);
        }

        /// <summary>
        /// When the lot cache already holds every lot, each one is registered and read back in
        /// lotIds order, one result per id. Otherwise the cache is initialised with the whole list
        /// and returns the lots it loaded.
        /// </summary>
        private List<lot_attribute> GetLotAttributes(List<string> lotIds)
        {
            if (_lotData.IsRegisteredLots(lotIds))
            {
                return lotIds.Select(n => { _lotData.Register(n); return _lotData.GetLot(); }).ToList();
            }
            else
            {
                _lotData.InitNew(lotIds);
                return _lotData.GetLots(lotIds);
            }
        }

        public Dictionary<shipping_pick_detail, decimal> PickInfos => pickDetails;

        /// <summary>
        /// Ships every pick of the current detail line, each with its full PICKED_QTY unless a map
        /// was supplied.
        /// </summary>
        public override void Exceute()
        {
            IsForward = false;
            Exceute(GetPicks(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID));
        }
        /// <summary>
        /// First half of two-phase shipping: it runs the full checks and moves quantity on the pick
        /// objects in memory, but writes no history, inventory or transaction. Each pick is marked
        /// with the step in PICK_UDF10 and its quantity is added to ASYNC_QTY, which
        /// ExceuteAfterFlag reads later. Example: PICKED_QTY 10, SHIPPED_QTY 0 and a map value of
        /// 10 give SHIPPED_QTY 10, PICKED_QTY 0 and ASYNC_QTY +10.
        /// </summary>
        public void OnlyFlagExceute(List<shipping_pick_detail> picks)
        {
            if (picks == null || picks.Count == 0)
            {
                return;
            }

            IsForward = false;

            CheckExist();
            CheckSkuStatus();
            if (pickDetails == null)
            {
                pickDetails = picks.ToDictionary(n => n, n => n.PICKED_QTY.GetValueOrDefault());
            }

            CheckShippingOrderStatus(IsForward);
            CheckShippingRule(picks);
            CheckShippingContainer();
            CheckOrderShippedDate();
            foreach (var item in picks)
            {
                // The indexer throws KeyNotFoundException if a supplied map lacks this pick.
                var pickedQty = pickDetails[item];

                // The date is set before the check because CheckShippedDate validates the value
                // stored on the pick.
                item.SHIPPED_DATE = GetShippedDate();
                CheckShippedDate(item);
                item.SHIPPED_BY = LoginUser.UserID;
                item.SHIPPED_QTY = CommonMethod.GetDecPlus(item.SHIPPED_QTY, pickedQty);
                item.PICKED_QTY = CommonMethod.GetDecReduce(item.PICKED_QTY, pickedQty);
                item.PICK_UDF10 = Step.ToString();
                item.ASYNC_QTY = item.ASYNC_QTY.GetValueOrDefault() + pickedQty;
            }
        }

        /// <summary>
        /// Guards the second phase: a pick without the step marker left by OnlyFlagExceute is
        /// rejected.
        /// </summary>
        private void CheckNotFlag(shipping_pick_detail pick)
        {
            if (pick.PICK_UDF10 != Step.ToString())
            {
                throw new BusinessException("已发货,无法处理");
            }
        }
        /// <summary>
        /// Second half of two-phase shipping. For each flagged pick it builds the history row,
        /// changes inventory and writes the transaction, then clears the flag and ASYNC_QTY. Writes
        /// go through the buffered unit-of-work wrap, which is switched on here. Histories is reset
        /// first, so Data holds only this call's rows.
        /// </summary>
        public void ExceuteAfterFlag(List<shipping_pick_detail> picks)
        {
            _histoies = new List<shipping_detail_history>();
            if (picks == null || picks.Count == 0)
            {
                return;
            }

            _isEnableUnitWorkWrap = true;  //开启提交缓存

            //设置批量拼写SQL
            if (_isWholeUpdateInventory && _updateInventorySql == null)
            {
                _updateInventorySql = new StringBuilder();
            }
            IsForward = false;

            CheckExist();
            if (pickDetails == null)
            {
                // The default quantity here is ASYNC_QTY, the amount flagged by OnlyFlagExceute.
                pickDetails = picks.ToDictionary(n => n, n => n.ASYNC_QTY.GetValueOrDefault());
            }


            foreach (var pick in picks)
            {

                CheckNotFlag(pick);
                var pickedQty = pickDetails[pick];
                // A zero quantity skips the pick entirely: no history, no inventory change, and
                // its flag stays set.
                if (pickedQty == 0M)
                {
                    continue;
                }

                // Only the preloaded LotAttributes are searched here, not the wrap as
                // GetLotAttribute does.
                var lotAttrubute = LotAttributes.FirstOrDefault(n => n.LOT == pick.LOT);
                if (lotAttrubute == null)
                {
                    throw new BusinessException(C.R("Processor_000101"));
                }

                var history = GenerateNewShippingHistory(pick, pickedQty, lotAttrubute);
                _histoies.Add(history);

                // With IsProcessPickQty the flagged amount moves from PICKED_QTY to SHIPPED_QTY
                // before ASYNC_QTY is zeroed; for example, PICKED 10, SHIPPED 2 and ASYNC 4 become
                // PICKED 6 and SHIPPED 6. A null quantity stays null under the lifted arithmetic.
                if (_options != null && _options.IsProcessPickQty)
                {
                    pick.PICKED_QTY = pick.PICKED_QTY - pick.ASYNC_QTY;
                    pick.SHIPPED_QTY = pick.SHIPPED_QTY + pick.ASYNC_QTY;
                }
                pick.ASYNC_QTY = 0;
                pick.PICK_UDF10 = string.Empty;
                pick.ORDER_STATUS_SC = OrderStatus.Shipped;

                Save(pick, pickedQty, lotAttrubute, history);
            }
            // Histories are inserted in one batch after the loop, not per pick as in Exceute.
            _unitOfWorkWrap.Insert(_histoies);

            // IsUpdateOrderDetail, or having no options, rolls the quantities up to the detail and
            // the order. Otherwise only the detail's PICKED_QTY is lowered via
            // ShippingAfterUpdateDetail, and nothing is committed here.
            if (_options == null || _options.IsUpdateOrderDetail)
            {
                UpdateDetail();

                // 2017-03-18 排车发货
                UpdateEquipmentStatus(pickDetails.Keys.ToList());

                // The first commit flushes the wrap and writes the pick, history, inventory and
                // detail changes before the order update, so queries made during that update see
                // them.
                if (_isUpdateOrder || _isAutoCommit)
                {
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit();
                }

                // The post-shipping hook runs only after the order update has been committed.
                if (_isUpdateOrder)
                {
                    UpdateOrder(true);
                    _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                    _unitOfWork.Commit();
                    _shippingNewService.DoSomethingAfterShipping(Order, whModel?.WH_GID, IsForward, true, false);
                }
            }
            else
            {
                ShippingAfterUpdateDetail();
            }
        }

        /// <summary>
        /// Builds a history row from the pick and then from its lot attributes, mapped in that
        /// order. The id is a fresh 32-character hex GUID, and the quantity is the amount shipped
        /// now rather than the pick's totals. The current Detail fills the remaining fields.
        /// </summary>
        private shipping_detail_history GenerateNewShippingHistory(shipping_pick_detail pick, decimal pickedQty, lot_attribute lotAttrubute)
        {
            var history = pick.MapData(new shipping_detail_history(), null);
            history.WH_ID = pick.WH_ID;
            history = lotAttrubute.MapData(history, null);
            history.SHIPPING_HISTORY_ID = Guid.NewGuid().ToString("N");
            history.SHIPPED_QTY = pickedQty;
            history.ORDER_STATUS_SC = OrderStatus.Shipped;
            history.IS_SHIPPING_INTRANSIT = "N";  // Y：跨库存事物，没有记录收货事务，无法取消发货，必须先取消收货。N：同库存事物，没有记录收货事务，可以正常取消发货
            AutoFillModelData<shipping_detail_history>(history);
            _function.FullShippingDetailHistory(ref  history, Detail);
            return history;
        }

        /// <summary>
        /// Ships picks by their ALLOCATED_QTY, handing each to OutboundFunction.ExecuteShippingInfo
        /// without the status, rule and container checks of Exceute. It always commits twice, once
        /// after the picks and again after the order update, then runs the post-shipping hook.
        /// </summary>
        public void ManualExceute(List<shipping_pick_detail> picks)
        {
            IsForward = false;
            pickDetails = picks.ToDictionary(n => n, n => n.ALLOCATED_QTY.GetValueOrDefault());
            CheckExist();
            CheckSkuStatus();

            var loginUser = UserContext.GetLoginUser();

            foreach (var item in picks)
            {
                // Mapping to the copy type and back yields a new shipping_pick_detail with the
                // same values, so the helper works on that instance rather than on the one the
                // caller holds.
                var _pickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail_copy>(item);
                var _newpickDetail = WmsAutoMapper.Mapper.Map<shipping_pick_detail_copy, shipping_pick_detail>(_pickDetail);
                _function.ExecuteShippingInfo(context, _unitOfWork, _newpickDetail, loginUser.UserID);
            }
            _unitOfWork.Commit();
            UpdateOrder(true);
            _unitOfWork.Commit();
            _shippingNewService.DoSomethingAfterShipping(Order, whModel?.WH_GID, IsForward, true, false);
        }

        /// <summary>
        /// Falls back to the buffered wrap only when the wrap is enabled, so lots added earlier in
        /// the same buffered work can still be found. If nothing is found it returns null, and the
        /// caller throws.
        /// </summary>
        private lot_attribute GetLotAttribute(shipping_pick_detail pick)
        {
            string lot = pick.LOT;
            var lotAttrubute = LotAttributes.FirstOrDefault(n => n.LOT == pick.LOT);
            if (_isEnableUnitWorkWrap && lotAttrubute == null)
            {
                lotAttrubute = _unitOfWorkWrap.GetByQuery<lot_attribute>(n => n.LOT == lot).FirstOrDefault();
            }
            return lotAttrubute;
        }


        /// <summary>
        /// Main shipping path for the given picks of the current detail line. It checks order
        /// status, shipping rules and containers, then for each pick moves quantity from picked to
        /// shipped, writes a history row, changes inventory and records the transaction through
        /// Save. It then rolls the quantity up to the detail line and the equipment, and also to
        /// the order when _isUpdateOrder is set. Writes go to the wrap, the repository or the
        /// whole-order lists depending on mode, and commits happen only with _isAutoCommit.
        /// </summary>
        public void Exceute(List<shipping_pick_detail> picks)
        {
            if (picks == null || picks.Count == 0)
            {
                return;
            }

            //设置批量拼写SQL
            if (_isWholeUpdateInventory && _updateInventorySql == null)
            {
                _updateInventorySql = new StringBuilder();
            }

            IsForward = false;

            CheckExist();
            CheckSkuStatus();
            if (pickDetails == null)
            {
                // Without a supplied map, each pick ships its full current PICKED_QTY.
                pickDetails = picks.ToDictionary(n => n, n => n.PICKED_QTY.GetValueOrDefault());
            }

            //2019-04-19 优化 跳步直接进拣货/发货
            if (_options == null || _options.IsCheckOrderStatus)
            {
                CheckShippingOrderStatus(IsForward);
            }

            // Settings are loaded for the order's owner before the checks that read them.
            SysSetting.Register(Order.OWNER_ID);

            //1.验证发货规则
            CheckShippingRule(picks);
            //2.验证容器发货
            CheckShippingContainer();

            foreach (var item in picks)
            {
                //检查跨库存批次拣货状态
                CheckIsShipping(item);
                //3.发货数量 = 拣货数量 
                var pickedQty = pickDetails[item];
                // The lot is looked up before the pick changes, but its absence is only checked
                // after the pick SQL update below.
                var lotAttrubute = GetLotAttribute(item);

                //4.更新发货信息
                item.SHIPPED_DATE = GetShippedDate();
                CheckShippedDate(item);
                item.SHIPPED_BY = LoginUser.UserID;
                item.SHIPPED_QTY = CommonMethod.GetDecPlus(item.SHIPPED_QTY, pickedQty);
                item.PICKED_QTY = CommonMethod.GetDecReduce(item.PICKED_QTY, pickedQty);
                // The status is computed after both quantities change, so it reflects the new
                // split.
                item.ORDER_STATUS_SC = _shippingNewService.GetShippingPickdetailStatus(item.PICK_ID, context, item);
                if (!_isWholeShiped)
                {
                    if (_options == null || !_options.IsNoUsingSqlUpdatePick)
                    {
                        // The SQL update must touch exactly one row; any other count aborts with a
                        // business error. In whole-order mode, or with IsNoUsingSqlUpdatePick, no
                        // pick SQL runs here.
                        if (_executeSql.ShippingUpdateShippingPickDetail(item, pickedQty, item.OPERATION_DEVICE_TYPE) != 1)
                        {
                            throw new BusinessException(C.R("Processor_000100"));
                        }
                    }
                }

                if (lotAttrubute == null)
                {
                    throw new BusinessException(C.R("Processor_000101"));
                }

                //5.出库历史插入、更新数据
                var history = item.MapData(new shipping_detail_history(), null);
                history.WH_ID = item.WH_ID;
                history = lotAttrubute.MapData(history, null);
                history.SHIPPING_HISTORY_ID = CommonMethod.GenerateGUID();
                history.SHIPPED_QTY = pickedQty;
                history.ORDER_STATUS_SC = OrderStatus.Shipped;
                history.IS_SHIPPING_INTRANSIT = "N";
                AutoFillModelData<shipping_detail_history>(history);
                _function.FullShippingDetailHistory(ref history, Detail);
                // Optional UDF settings are copied onto the history with the SDH_ prefix after the
                // standard fill.
                if (_options != null && _options.ShippingUdfSetting != null)
                {
                    SCM.WMS7.DTO.AutoMapper.Extend<shipping_detail_history, UDFSettingDTO>(history, _options.ShippingUdfSetting, "SDH_", false, null);
                }
                _histoies.Add(history);

                // The history is always kept in _histoies. It is written through the wrap, through
                // the repository, or, in whole-order mode without the wrap, later by
                // SaveWholeOrder.
                if (_isEnableUnitWorkWrap)
                {
                    _unitOfWorkWrap.Insert(history);
                }
                else if (!_isWholeShiped)
                {
                    _repository.Insert(history);
                }

                Save(item, pickedQty, lotAttrubute, history);
            }
            UpdateDetail();

            // 2017-03-18 排车发货
            UpdateEquipmentStatus(pickDetails.Keys.ToList());

            // Commit does nothing unless _isAutoCommit is set, which leaves the caller to commit
            // the unit of work.
            Commit();

            if (_isUpdateOrder)
            {
                UpdateOrder(true);
                Commit();
                // The fourth argument is true when the wrap is off or auto-commit is on, false
                // otherwise.
                _shippingNewService.DoSomethingAfterShipping(Order, whModel?.WH_GID, IsForward, !_isEnableUnitWorkWrap || _isAutoCommit, false);
            }
        }

        /// <summary>
        /// Flushes buffered wrap work into the unit of work before committing it; without
        /// _isAutoCommit both steps are skipped.
        /// </summary>
        protected virtual void Commit()
        {
            if (_isAutoCommit)
            {
                _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                _unitOfWork.Commit();
            }
        }

        /// <summary>
        /// Recomputes the status of the order's equipment rows touched by these picks from the
        /// quantity sums of all picks on the same equipment, and saves them. When setting
        /// SYS-ZC-00011 is on, it copies shipped statuses onto the latest equipment view rows and
        /// logs each one. The sums come from AllPickDetails (see SetAllPickDetails); when that is
        /// null, only the setting branch runs.
        /// </summary>
        public void UpdateEquipmentStatus(List<shipping_pick_detail> PickDetails)
        {
            var _SHIPPING_ORDER_EQUIPMENT = new List<shipping_equipment_detail>();
            if (PickDetails.Count > 0 && AllPickDetails != null)
            {
                // Only picks that carry both PICK_UDF3 and PICK_UDF4 and whose PICK_UDF2 is not
                // the Processor_Distribute_000002 text take part.
                var _pickDetails = PickDetails.Where(n => !C.R("Processor_Distribute_000002").Equals(n.PICK_UDF2) && !string.IsNullOrEmpty(n.PICK_UDF3) && !string.IsNullOrEmpty(n.PICK_UDF4)).ToList();
                if (_pickDetails.Count > 0)
                {
                    //获取所有相关设备
                    var equipmentNOs = _pickDetails.Select(s => s.SHIPPING_ORDER_ID + "-" + s.PICK_UDF3 + "-" + s.PICK_UDF4).Distinct().ToList();
                    var shippingEquipmentDetail = _repository.GetByQuery<shipping_equipment_detail>(q => q.SHIPPING_ORDER_ID == _order.SHIPPING_ORDER_ID).Where(w => equipmentNOs.Contains(w.SHIPPING_ORDER_ID + "-" + System.Convert.ToInt32(w.LINE_ID) + "-" + w.EQUIPMENT_NO)).ToList();
                    foreach (var item in shippingEquipmentDetail)
                    {
                        var equipmentPickDetails = AllPickDetails.Where(w => w.SHIPPING_ORDER_ID + "-" + (string.IsNullOrEmpty(w.PICK_UDF3) ? "" : w.PICK_UDF3) + "-" + (string.IsNullOrEmpty(w.PICK_UDF4) ? "" : w.PICK_UDF4) == item.SHIPPING_ORDER_ID + "-" + System.Convert.ToInt32(item.LINE_ID) + "-" + item.EQUIPMENT_NO).ToList();
                        // Rules, tried in order: shipped with some allocated or picked left is
                        // PartShipped; shipped with none left is Shipped; picked with some still
                        // allocated is PartPicked; picked with nothing allocated is Picked;
                        // allocated only sets a status at PartPicked or above back to Review;
                        // anything else leaves the status as it was. For example, sums of shipped
                        // 5, allocated 0 and picked 2 give PartShipped. Null quantities are
                        // ignored by Sum.
                        if (equipmentPickDetails.Sum(s => s.SHIPPED_QTY) > 0 && (equipmentPickDetails.Sum(s => s.ALLOCATED_QTY) > 0 || equipmentPickDetails.Sum(s => s.PICKED_QTY) > 0))
                            item.EQIPMENT_STATUS = OrderStatus.PartShipped.ToString();
                        else if (equipmentPickDetails.Sum(s => s.SHIPPED_QTY) > 0 && equipmentPickDetails.Sum(s => s.ALLOCATED_QTY) == 0 && equipmentPickDetails.Sum(s => s.PICKED_QTY) == 0)
                            item.EQIPMENT_STATUS = OrderStatus.Shipped.ToString();
                        else if (equipmentPickDetails.Sum(s => s.PICKED_QTY) > 0 && equipmentPickDetails.Sum(s => s.ALLOCATED_QTY) > 0)
                            item.EQIPMENT_STATUS = OrderStatus.PartPicked.ToString();
                        else if (equipmentPickDetails.Sum(s => s.PICKED_QTY) > 0 && equipmentPickDetails.Sum(s => s.ALLOCATED_QTY) == 0)
                            item.EQIPMENT_STATUS = OrderStatus.Picked.ToString();
                        else if (equipmentPickDetails.Sum(s => s.ALLOCATED_QTY) > 0 && equipmentPickDetails.Sum(s => s.PICKED_QTY) == 0)
                        {
                            if (System.Convert.ToInt32(item.EQIPMENT_STATUS) >= OrderStatus.PartPicked)
                            {
                                item.EQIPMENT_STATUS = ShippingEquipmentStatus.Review;
                            }
                        }
                        // Every matched row is saved even if unchanged; only shipped or
                        // part-shipped rows go on to the view update.
                        _repository.Update(item);
                        if (item.EQIPMENT_STATUS == OrderStatus.Shipped.ToString() || item.EQIPMENT_STATUS == OrderStatus.PartShipped.ToString())
                            _SHIPPING_ORDER_EQUIPMENT.Add(item);
                    }
                }
            }

            //更新v_shipping_equipment_detail接口
            if (CacheSysSetting.IsSettingSwitchOn(context, "SYS-ZC-00011", null, false))
            {
                var loginUser = UserContext.GetLoginUser();
                var sessionId = UserContext.GetUserSessionID();
                var equipmentstatus = new List<string> { OrderStatus.PartShipped.ToString(), OrderStatus.Shipped.ToString() };
                var vshippingEquipmentList = context.Resolve<TorbezaService>().GetVshippingEquipmentList(new List<string> { _order.SHIPPING_ORDER_ID }, null, null, equipmentstatus);
                // Keeps one view row per order and equipment number: the one with the latest
                // ACTUAL_SHIP_DATE.
                var vshippingEquipmentTmps = vshippingEquipmentList.GroupBy(g => new { g.SHIPPING_ORDER_ID, g.EQUIPMENT_NO }).Select(s => s.OrderByDescending(o => o.ACTUAL_SHIP_DATE).First()).ToList();
                foreach (var itemEquip in vshippingEquipmentTmps)
                {
                    // A view row is updated and logged only when an equipment row saved above has
                    // the same order id and line id.
                    if (_SHIPPING_ORDER_EQUIPMENT.Any(a => a.SHIPPING_ORDER_ID == itemEquip.SHIPPING_ORDER_ID && a.LINE_ID == itemEquip.SED_LINE_ID))
                    {
                        itemEquip.EQIPMENT_STATUS = _SHIPPING_ORDER_EQUIPMENT.First(a => a.SHIPPING_ORDER_ID == itemEquip.SHIPPING_ORDER_ID && a.LINE_ID == itemEquip.SED_LINE_ID).EQIPMENT_STATUS;
                        MessageTool.SaveEventLog("WMS", C.R("中储-出库设备发货"), itemEquip.JsonSerializer(false), loginUser, sessionId, null, null, null,null, CommonMethod.GetWh(context), false, true);
                    }
                }
            }
        }


        /// <summary>
        /// Cancels all shipping of the current detail line by reversing every history row stored
        /// for it.
        /// </summary>
        public override void CancelAll()
        {
            IsForward = true;
            Cancel(GetHistorys(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID));
        }

        /// <summary>
        /// Reverses the given history rows. Each row's SHIPPED_QTY goes back from shipped to picked
        /// on its pick, inventory and a ShippingSub transaction are written through Save, and the
        /// rows are deleted. Quantities are summed per pick into the pickDetails field, so
        /// UpdateDetail and the order totals reverse the same amount. Example: two rows of 3 and 2
        /// on one pick give a map value of 5, PICKED_QTY +5 and SHIPPED_QTY -5.
        /// </summary>
        public void Cancel(List<shipping_detail_history> historys)
        {
            if (historys.Count == 0)
            {
                return;
            }

            IsForward = true;

            CheckExist();
            CheckShippingOrderStatus(IsForward);

            // This local list shadows the pickDetails field, which is rebuilt below from the
            // history rows.
            var pickDetails = GetPicks(historys.Select(n => n.PICK_ID).ToList());
            this.pickDetails = new Dictionary<shipping_pick_detail, decimal>();
            var lotAttributes = GetLotAttributes(historys.Select(n => n.LOT).Distinct().ToList());
            foreach (var item in historys)
            {
                // A row marked in transit stops the cancel before its pick changes.
                CheckIntransit(item);
                var pickedQty = item.SHIPPED_QTY.GetValueOrDefault();
                var pick = pickDetails.FirstOrDefault(n => n.PICK_ID == item.PICK_ID);
                // A missing or not-shipped pick fails here, before it is used as a map key.
                CheckPickInfo(pick);
                CheckShippingContainer(pick);
                if (!this.pickDetails.ContainsKey(pick))
                {
                    this.pickDetails.Add(pick, decimal.Zero);
                }

                this.pickDetails[pick] += pickedQty;

                pick.PICKED_QTY = pick.PICKED_QTY + pickedQty;
                pick.SHIPPED_QTY = pick.SHIPPED_QTY - pickedQty;
                // Shipper and shipped date are cleared on every reversed pick.
                pick.SHIPPED_BY = null;
                pick.SHIPPED_DATE = null;
                pick.ORDER_STATUS_SC = _shippingNewService.GetShippingPickdetailStatus(item.PICK_ID, context, pick);

                var lotAtrribute = lotAttributes.FirstOrDefault(n => n.LOT == item.LOT);
                if (lotAtrribute == null)
                {
                    throw new BusinessException(C.R("Processor_000102"));
                }

                Save(pick, pickedQty, lotAtrribute, item);
            }

            // Deletion follows the same routing as inserts: through the wrap when it is enabled,
            // otherwise by removal from the EF context's history set.
            if (_isEnableUnitWorkWrap)
            {
                _unitOfWorkWrap.Delete(historys);
            }
            else
            {
                _unitOfWork.DataContext.shipping_detail_history.RemoveRange(historys);
            }

            UpdateDetail();

            Commit();
            // Unlike shipping, no post-shipping hook runs after a cancel.
            if (_isUpdateOrder)
            {
                UpdateOrder(true);
                Commit();
            }
        }

        /// <summary>
        /// Drops the whole-order buffers without writing them.
        /// </summary>
        public void ResetWholeOrder(bool isReused = false)
        {
            SumbitWholeOrder(false, isReused);
        }

        /// <summary>
        /// Writes the whole-order buffers.
        /// </summary>
        public void SaveWholeOrder(bool isReused = false)
        {
            SumbitWholeOrder(true, isReused);
        }

        /// <summary>
        /// Does nothing unless whole-order mode is on. With isSave it batch-inserts the histories,
        /// saves the inventory transactions and runs or queues the inventory SQL; without isSave
        /// they are discarded. With isReused the buffers are emptied and the mode stays on for the
        /// next order; otherwise the buffers are released and the mode turns off, so SetPara must
        /// enable it again.
        /// </summary>
        private void SumbitWholeOrder(bool isSave, bool isReused = false)
        {
            if (_isWholeShiped)
            {
                if (_histoies.Count > 0)
                {
                    if (isSave)
                    {
                        _repository.BatchInsert(_histoies.ToArray());
                    }

                    if (isReused)
                    {
                        _histoies.Clear();
                    }
                    else
                    {
                        _histoies = null;
                    }
                }

                if (_invTrans.Count > 0)
                {
                    if (isSave)
                    {
                        _invTransRecord.SaveShippingInvTrans(context, _unitOfWork, _invTrans);
                    }

                    if (isReused)
                    {
                        _invTrans.Clear();
                    }
                    else
                    {
                        _invTrans = null;
                    }
                }

                if (_updateInventorySql != null && _updateInventorySql.Length > 0)
                {
                    if (isSave)
                    {
                        // With _ismulexecSql the SQL is queued on _execSql for a later combined
                        // run; otherwise it runs now through the IOutboundSql registered for the
                        // upper-cased database type.
                        if (!_ismulexecSql)
                        {
                            var sqlCmd = CommonMethod.SpecStrMethod(_updateInventorySql.ToString());
                            var retResult = context.Resolve<IOutboundSql>(whModel.WH_DATABASE_TYPE.ToUpper()).ExecuteStringBuild(new StringBuilder(sqlCmd));
                        }
                        else
                        {


                            _execSql.Append(_updateInventorySql.ToString());

                        }

                    }
                    if (isReused)
                    {
                        _updateInventorySql.Clear();
                    }
                    else
                    {
                        _updateInventorySql = null;
                    }
                }

                // Whether reused or not, the preset transaction ids are dropped.
                _transIds = null;
                _transIdIndex = null;

                if (!isReused)
                {
                    _isWholeShiped = false;
                }


            }
        }

        /// <summary>
        /// Changes inventory first, then records the inventory transaction. Cancelling saves a
        /// ShippingSub transaction at once, passing the wrap and the lot cache when they apply.
        /// Shipping builds a ShippingAdd transaction and takes the next preset id if any remain
        /// (with two ids and three picks, the third gets null). It then routes the transaction to
        /// the wrap, to the whole-order list, or to an immediate save.
        /// </summary>
        private void Save(shipping_pick_detail pick, decimal pickedQty, lot_attribute lotAttr, shipping_detail_history history)
        {
            UpdateInventory(_invTransRecord, pick, pickedQty);

            if (IsForward)
            {
                _invTransRecord.SaveShippingInvTrans(context, _unitOfWork, pick, lotAttr, SourceTransType.ShippingSub, history, pickedQty, SysSetting, _isEnableUnitWorkWrap ? _unitOfWorkWrap : null, _lotData.IsRegisteredLot(history.LOT) ? _lotData : null);
                return;
            }

            string transId = null;
            if (_transIdIndex.HasValue && _transIdIndex < _transIds.Count)
            {
                transId = _transIds[_transIdIndex.Value];
                _transIdIndex = _transIdIndex + 1;
            }
            var tran = _invTransRecord.GenerateShippingInvTrans(context, _unitOfWork, pick, lotAttr, SourceTransType.ShippingAdd, history, pickedQty, SysSetting, transId, _relatedData);
            if (_isEnableUnitWorkWrap)
            {
                _unitOfWorkWrap.Insert(tran);
            }
            else
            {
                if (_isWholeShiped)
                {
                    _invTrans.Add(tran);
                }
                else
                {
                    _invTransRecord.SaveShippingInvTrans(context, _unitOfWork, tran);
                }
            }
        }

        /// <summary>
        /// Runs the inventory procedure for the pick with the quantity signed by direction:
        /// shipping passes it as is, and cancelling passes 0 minus it, so 5 becomes -5. SQL text
        /// goes to the wrap's ExecuteSql when the wrap is enabled, else to _updateInventorySql,
        /// which is only created in whole-update mode.
        /// </summary>
        private void UpdateInventory(InvTransRecord invTransRecord, shipping_pick_detail pick, decimal pickedQty)
        {
            var sp = new SP_INVENTORY_EXECUTE();
            sp.P_VOLUME = _detail.VOLUME;
            sp.P_GROSS_WGT = _detail.GROSS_WGT;
            sp.P_NET_WGT = _detail.NET_WGT;
            sp.P_UNIT_PRICE = _detail.UNIT_PRICE;
            if (IsForward)
            {
                invTransRecord.ExecuteSpInventory(_unitOfWork, pick, "shipping_pick_detail", "N", InvOperationType.Shipping, CommonMethod.GetDecReduce(default(decimal), pickedQty), null, false, _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _updateInventorySql);
                return;
            }
            invTransRecord.ExecuteSpInventory(_unitOfWork, pick, "shipping_pick_detail", "N", InvOperationType.Shipping, pickedQty, null, false, _isEnableUnitWorkWrap ? _unitOfWorkWrap?.ExecuteSql : _updateInventorySql, null, InventoryExecuteType);
        }

        /// <summary>
        /// Lowers only the detail's PICKED_QTY, by the shipped total converted with GetDetailQty,
        /// and floors it at zero (PICKED_QTY 8 and a total of 10 give 0). It then refreshes the
        /// status and keeps the total for UpdateOrderInfo.
        /// </summary>
        private void ShippingAfterUpdateDetail()
        {
            var totalPickedQty = pickDetails.Sum(n => n.Key.GetDetailQty(n.Value));
            var val = Detail.PICKED_QTY.GetValueOrDefault() - totalPickedQty;
            Detail.PICKED_QTY = val < 0 ? decimal.Zero : val;
            UpdateDetailStatus();
            _totalPickedQty = totalPickedQty;
        }

        /// <summary>
        /// Rolls the shipped total, converted per pick with GetDetailQty, up to the detail line. In
        /// combined-SQL mode it issues one guarded UPDATE that adds signed amounts, and records the
        /// detail in _execDetails; otherwise it changes the Detail entity in memory. Shipping moves
        /// the total from PICKED_QTY to SHIPPED_QTY, and cancelling moves it back.
        /// </summary>
        private void UpdateDetail()
        {
            var totalPickedQty = pickDetails.Sum(n => n.Key.GetDetailQty(n.Value));
            if (_ismulexecSql && _ismulexecDetailSql)
            {
                decimal detailQty = totalPickedQty;
                var colSetVals = new Dictionary<string, decimal>
                {
                    { "PICKED_QTY",detailQty},
                    { "SHIPPED_QTY",detailQty}
                };
                string updateProperty = null;
                if (!IsForward)
                {
                    updateProperty = "PICKED_QTY";
                }
                else
                {
                    updateProperty = "SHIPPED_QTY";
                }
                // Both columns start at the total, and the one being emptied is negated: shipping
                // 4 sets PICKED_QTY -4 and SHIPPED_QTY +4, which are applied with the + operator.
                colSetVals[updateProperty] = decimal.MinusOne * colSetVals[updateProperty];
                var updateSqls = new List<string>();
                // Status and audit column expressions are added only for MySQL and Oracle. User
                // ids have single quotes doubled (and, for MySQL, backslashes) so they stay inside
                // the SQL string literal.
                if (whModel.WH_DATABASE_TYPE.ToUpper() == "MYSQL")
                {
                    var mysqlUserId = LoginUser.UserID?.Replace("\\", "\\\\").Replace("'", "''");
                    updateSqls.Add("ORDER_STATUS_SC = CASE WHEN ORDER_QTY <= SHIPPED_QTY THEN 60 ELSE 55 END");
                    updateSqls.Add($"UPDATED_BY='{mysqlUserId}',UPDATED_DATE=NOW()");
                }
                else if (whModel.WH_DATABASE_TYPE.ToUpper() == "ORACLE")
                {
                    var oracleUserId = LoginUser.UserID?.Replace("'", "''");
                    updateSqls.Add($"ORDER_STATUS_SC = CASE WHEN ORDER_QTY <= SHIPPED_QTY +{detailQty} THEN 60 ELSE 55 END");
                    updateSqls.Add($"UPDATED_BY='{oracleUserId}',UPDATED_DATE=SYSDATE");
                }

                // multipleDecimal is ExceedQty minus ORDER_QTY, the allowed excess. With ORDER_QTY
                // 100 and ExceedQty 110 it is 10, so shipping passes only while SHIPPED_QTY plus
                // the total is at most 110; cancelling checks PICKED_QTY the same way.
                var multipleDecimal = CommonMethod.GetDecReduce(ExceedQty, _detail.ORDER_QTY);
                var whereConditions = new List<string>();
                if (!IsForward)
                {
                    whereConditions.Add($" PICKED_QTY > 0 AND ORDER_QTY >= SHIPPED_QTY + {detailQty} - {multipleDecimal}");
                }
                else
                {
                    whereConditions.Add($" SHIPPED_QTY > 0 AND ORDER_QTY >= PICKED_QTY + {detailQty} - {multipleDecimal}");
                }
                // Exactly one row must change; a miss on either the guard or the key aborts the
                // operation.
                if (CommonMethod.ExecuteUpdateQtySqlCommand(_unitOfWork, nameof(shipping_order_detail), colSetVals, new Dictionary<string, string> { { nameof(shipping_order_detail.SHIPPING_ORDER_ID), _detail.SHIPPING_ORDER_ID }, { nameof(shipping_order_detail.LINE_ID), _detail.LINE_ID.ToString() } }, "+", null, updateSqls, whereConditions) != 1)
                {
                    throw new BusinessException(C.R("订单明细更新发货数量错误"));
                }
                // Each detail is recorded only once in _execDetails.
                if (_execDetails.FirstOrDefault(f => f.SHIPPING_ORDER_ID == _detail.SHIPPING_ORDER_ID && f.LINE_ID == _detail.LINE_ID) == null)
                {
                    _execDetails.Add(_detail);
                }
                return;
            }
            if (!IsForward)
            {
                Detail.SHIPPED_QTY = Detail.SHIPPED_QTY.GetValueOrDefault() + totalPickedQty;
                Detail.PICKED_QTY = Detail.PICKED_QTY.GetValueOrDefault() - totalPickedQty;
            }
            else
            {
                Detail.SHIPPED_QTY = CommonMethod.GetDecReduce(Detail.SHIPPED_QTY, totalPickedQty);
                Detail.PICKED_QTY = CommonMethod.GetDecPlus(Detail.PICKED_QTY, totalPickedQty);
            }
            UpdateDetailStatus();
            _totalPickedQty = totalPickedQty;
        }

        /// <summary>
        /// With SYS-10044 on for the owner and a real request date, shipping is refused once
        /// today's date is past that date; shipping on the requested day itself still passes.
        /// </summary>
        private void CheckOrderShippedDate()
        {
            if (Order.REQUEST_SHIP_DATE != null && Order.REQUEST_SHIP_DATE != DateTime.MinValue && SysSetting.IsSettingSwitchOn("SYS-10044", Order.OWNER_ID))
            {
                if (DateTime.Now.Date > Order.REQUEST_SHIP_DATE.Value.Date)
                {
                    throw new BusinessException("当前日期大于[要求发货日期] 不允许拣货");
                }
            }
        }

        /// <summary>
        /// With SYS-10027 set to Y, a missing shipped date, or one before today's date at midnight,
        /// is refused. This also catches a past request date chosen by GetShippedDate.
        /// </summary>
        private void CheckShippedDate(shipping_pick_detail pick)
        {
            var setting = SysSetting.Get("SYS-10027");
            if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
            {
                if ((setting.VALUE == "Y" && (!pick.SHIPPED_DATE.HasValue || pick.SHIPPED_DATE.Value < DateTime.Now.Date)))
                {
                    throw new BusinessException(C.R("Processor_000103"));
                }
            }
        }

        /// <summary>
        /// A date appointed in the parameters wins. Otherwise SYS-10022 for the owner picks the
        /// source: 2 for the order's request ship date, 3 for its request arrival date. Any other
        /// value, or a null chosen date, falls back to DateTime.Now including the time of day.
        /// </summary>
        private DateTime? GetShippedDate()
        {
            if (Para.AppointShippingDate != null)
            {
                return Para.AppointShippingDate;
            }

            DateTime? shippedDate = null;
            var setting = SysSetting.Get(Order?.OWNER_ID, "SYS-10022");
            if (setting != null && !string.IsNullOrEmpty(setting.VALUE))
            {
                switch (setting.VALUE.Trim())
                {
                    case "2":
                        shippedDate = Order.REQUEST_SHIP_DATE;
                        break;
                    case "3":
                        shippedDate = Order.REQUEST_ARRIVAL_DATE;
                        break;
                    default:
                        break;
                }
            }
            return shippedDate.HasValue ? shippedDate : DateTime.Now;
        }

        /// <summary>
        /// Created lazily from the options' shippingCondition or as a default instance, and kept
        /// until SetPara replaces it.
        /// </summary>
        private ShippingCondition Para
        {
            get
            {
                if (_para == null)
                {
                    _para = _options?.shippingCondition ?? new ShippingCondition();
                }
                return _para;
            }
            set
            {
                _para = value;
            }
        }

        protected override int Step => OrderOptionStep.Shipping;

        /// <summary>
        /// Loaded lazily for the lots of the current pickDetails map, so the map must be set first.
        /// It comes from the lot cache when that holds every lot, otherwise from one repository
        /// query. Reset clears it so the next detail reloads.
        /// </summary>
        public List<lot_attribute> LotAttributes
        {
            get
            {
                if (_lotAttributes == null)
                {
                    var lots = pickDetails.Select(n => n.Key.LOT).ToArray();
                    if (_lotData.IsRegisteredLots(lots))
                    {
                        _lotAttributes = lots.Select(n => { _lotData.Register(n); return _lotData.GetLot(); }).ToList();
                    }
                    else
                    {
                        _lotAttributes = _repository.GetByQuery<lot_attribute>(n => lots.Contains(n.LOT));
                    }
                }
                return _lotAttributes;
            }
            set
            {
                _lotAttributes = value;
            }
        }

        public decimal? TotalPickedQty
        {
            get
            {
                return _totalPickedQty;
            }
            set
            {
                _totalPickedQty = value;
            }
        }

        public List<shipping_detail_history> Histoies
        {
            get
            {
                return _histoies;
            }
        }

        /// <summary>
        /// For shipping, every map quantity must be above zero, and any Review step in the process
        /// list must be Complete; the base check then runs. These extra checks follow the IsForward
        /// property, while the parameter only goes to the base.
        /// </summary>
        protected override void CheckShippingOrderStatus(bool isForward = false)
        {
            if (!IsForward)
            {
                if (pickDetails.Any(n => n.Value <= 0))
                {
                    throw new BusinessException(C.R("Processor_000105"));
                }
                var reviewProcess = AllProcess.FirstOrDefault(q => q.EXECUTE_OPSTEP_SC == OrderOptionStep.Review);
                if (reviewProcess != null && reviewProcess.PROCESS_STATUS != ProcessStatus.Complete)
                {
                    throw new BusinessException(C.R("Processor_000106"));
                }
            }
            base.CheckShippingOrderStatus(isForward);
        }

        /// <summary>
        /// Validates shipping rules unless the parameters skip them. Normally all picks are checked
        /// as one group. If any pick is a SKU replacement, picks are grouped by SKU_ID so each
        /// group is checked with its own SKU and SKU rule, taken from its first pick. The first
        /// error message aborts.
        /// </summary>
        private void CheckShippingRule(List<shipping_pick_detail> picks)
        {
            if (!Para.IsSkipShippingRule)
            {
                ValidationDisabled classList = null;
                if (_isLoadShip)
                {
                    //出库质检强校验，页面配置开关。跳过质检验证
                    classList = new ValidationDisabled(new List<Type>() { typeof(OutboundStrategyShippingContainerReview) });
                }

                //更改规则后  之前可以非同SKU一起发货。当遇到替代型发货单，替代发货单类型拣货时skuid是不同的。这时更改为不同SKUID分组验证规则
                List<List<shipping_pick_detail>> shippingOrderPickInfos = null;
                if (picks.Any(n => n.IsSkuReplace()))
                {
                    shippingOrderPickInfos = picks.GroupBy(n => n.SKU_ID).Select(n => n.ToList()).ToList();
                }
                else
                {
                    shippingOrderPickInfos = new List<List<shipping_pick_detail>> { picks };
                }

                foreach (var eachPick in shippingOrderPickInfos)
                {
                    var pick = eachPick.First();
                    // Validation rule details passed to SetProcessRelatedData take precedence over
                    // the base's ValidationOtRuleDetails.
                    var errorMsg = _shippingNewService.CheckShippingRule(Detail, "Shipping", context,
                        Order, OrderPartner, OrderTransport, OrderUdf, LotAttributes,
                        Owner, GetSku(pick.SKU_ID), GetSkuRule(pick.SKU_ID),
                        _validationOtRuleDetails == null ? ValidationOtRuleDetails : _validationOtRuleDetails,
                        ValidationOtRuleOFilters, ValidationOtRuleSkuFilters,
                        eachPick, _relatedData, classList);
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        throw new BusinessException(errorMsg);
                    }

                }
            }
        }

        /// <summary>
        /// Runs only without load shipping and with SYS-10068 set to Y. A bound pick whose
        /// container is on a load may ship only while that load's status is Load or PartShipped; a
        /// bound pick that is in a container but on no load is refused. If no pick is bound,
        /// nothing is queried.
        /// </summary>
        private void CheckShippingContainer()
        {
            if (!_isLoadShip)
            {
                var setting = SysSetting.Get("SYS-10068");
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && (setting.VALUE.Trim() == "Y"))
                {
                    var pickIds = pickDetails.Where(n => ShippingContainerService.IsBind(n.Key)).Select(n => n.Key.PICK_ID).ToArray();
                    List<load_order_detail> loaddetails = null;
                    List<load_order> loads = null;
                    List<shipping_container_detail> containerDetails = null;
                    if (pickIds.Length > 0)
                    {
                        loaddetails = _repository.GetByQuery<load_order_detail>(q => pickIds.Contains(q.PICK_ID));
                        containerDetails = _repository.GetByQuery<shipping_container_detail>(q => pickIds.Contains(q.PICK_ID));
                        if (loaddetails.Count > 0)
                        {
                            var loadIds = loaddetails.Select(n => n.LOAD_ID).Distinct().ToArray();
                            loads = _repository.GetByQuery<load_order>(q => loadIds.Contains(q.LOAD_ID));
                        }
                    }
                    else
                    { return; }

                    foreach (var item in pickDetails)
                    {
                        var pick = item.Key;
                        var loaddetail = loaddetails.FirstOrDefault(q => q.PICK_ID == pick.PICK_ID);
                        if (loaddetail != null)
                        {
                            var load = loads.FirstOrDefault(q => q.LOAD_ID == loaddetail.LOAD_ID);

                            if (load == null || (load.LOAD_STATUS != LoadOrderStatus.Load.ToString() && load.LOAD_STATUS != LoadOrderStatus.PartShipped.ToString()))
                            {
                                throw new BusinessException(C.R("Processor_000107"));
                            }
                        }
                        else if (containerDetails.FirstOrDefault(q => q.PICK_ID == pick.PICK_ID) != null)
                        {
                            throw new BusinessException(C.R("Processor_000107"));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Cancel-side check: a pick still bound to a container cannot be un-shipped unless
        /// shipping came from a load or the options ignore containers.
        /// </summary>
        private void CheckShippingContainer(shipping_pick_detail pick)
        {
            if (!_isLoadShip)
            {
                if (_options == null || !_options.IsIgnoreContainer)
                {
                    if (ShippingContainerService.IsBind(pick))
                    {
                        throw new BusinessException(C.R("Processor_000108"));
                    }
                }
            }
        }

        /// <summary>
        /// Rows marked Y cannot be cancelled here, as explained where histories set
        /// IS_SHIPPING_INTRANSIT.
        /// </summary>
        private void CheckIntransit(shipping_detail_history history)
        {
            if (history.IS_SHIPPING_INTRANSIT.Equals("Y"))
            {
                throw new BusinessException(string.Format(C.R("Processor_000109"), history.ORDER_LINE_ID, history.SKU_ID));
            }
        }

        /// <summary>
        /// A history row's pick must exist and be PartShipped or Shipped before it can be
        /// cancelled.
        /// </summary>
        private void CheckPickInfo(shipping_pick_detail pick)
        {
            if (pick == null)
            {
                throw new BusinessException(C.R("Processor_000110"));
            }
            if (!new List<int> { OrderStatus.PartShipped, OrderStatus.Shipped }.Contains(pick.ORDER_STATUS_SC))
            {
                throw new BusinessException(C.R("Processor_000111"));
            }
        }

        /// <summary>
        /// Prefers the converted total stored by the detail update or by SetOrder(order, qty), and
        /// falls back to the raw sum of map values.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            var totalPickedQty = TotalPickedQty.HasValue ? TotalPickedQty.Value : pickDetails.Sum(n => n.Value);
            UpdateOrderInfo(totalPickedQty);
        }

        /// <summary>
        /// Adds the quantity to the order totals with the sign set by direction, and sets
        /// ACTUAL_SHIP_DATE. Shipping 5 gives TOTAL_PICKED_QTY -5 and TOTAL_SHIPPED_QTY +5, and
        /// cancelling 5 gives the reverse. When the order skipped straight to this step,
        /// TOTAL_PICKED_QTY is left alone. With IsDealWhloleDetail the totals change on the Order
        /// entity; otherwise an additive SQL update runs, through the wrap's ExecuteSql when the
        /// wrap is enabled.
        /// </summary>
        public void UpdateOrderInfo(decimal totalPickedQty, bool updateOrderQtyDirectly = false, List<shipping_detail_history> newHistories = null)
        {
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = null;
            if (_isEnableUnitWorkWrap)
            {
                unitOfWorkWrap = _unitOfWorkWrap;
            }
            var detailQty = new Dictionary<string, decimal> { { nameof(shipping_order.TOTAL_PICKED_QTY), totalPickedQty }, { nameof(shipping_order.TOTAL_SHIPPED_QTY), totalPickedQty } };
            if (IsSkipToCurentStep)
            {
                detailQty.Remove(nameof(shipping_order.TOTAL_PICKED_QTY));
            }

            var repository = context.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<shipping_detail_history>>();
            DateTime? actualShippedDate = null;
            string updateProperty;
            if (IsForward == false)
            {
                if (_options == null || !_options.IsDealWhloleDetail)
                {
                    // The shipping date is the latest SHIPPED_DATE among the order's stored
                    // history rows, raised to the newest of newHistories when that is later; with
                    // IsDealWhloleDetail only newHistories count.
                    actualShippedDate = repository.GetQueryableByQuery(n => n.SHIPPING_ORDER_ID.Equals(_order.SHIPPING_ORDER_ID)).Max(n => n.SHIPPED_DATE);
                }
                if (newHistories != null)
                {
                    var curShippedDate = newHistories.Max(n => n.SHIPPED_DATE);
                    if (_options != null && _options.IsDealWhloleDetail)
                    {
                        actualShippedDate = curShippedDate;
                    }
                    else
                    {
                        // The lifted > is false when either date is null, so a null stored maximum
                        // is left for the fallbacks below.
                        if (curShippedDate > actualShippedDate)
                        {
                            actualShippedDate = curShippedDate;
                        }
                    }
                }

                // Fallbacks, tried in order: the stored rows again, then rows buffered in the
                // wrap, then GetShippedDate, so shipping always ends with a date.
                if (actualShippedDate == null)
                {
                    actualShippedDate = repository.GetQueryableByQuery(n => n.SHIPPING_ORDER_ID.Equals(_order.SHIPPING_ORDER_ID)).Max(n => n.SHIPPED_DATE);
                }

                //先取出实际发货日期，再去找要求发货日期作为实际发货日期更新订单
                if (_isEnableUnitWorkWrap && actualShippedDate == null)
                {
                    actualShippedDate = unitOfWorkWrap.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID.Equals(_order.SHIPPING_ORDER_ID)).Max(n => n.SHIPPED_DATE);
                }

                updateProperty = nameof(shipping_order.TOTAL_PICKED_QTY);

                if (actualShippedDate == null)
                {
                    actualShippedDate = GetShippedDate();
                }
            }
            else
            {
                // Cancelling keeps the order's date, except in whole-detail mode when the
                // cancelled amount equals the whole TOTAL_SHIPPED_QTY; then the date is cleared.
                actualShippedDate = Order.ACTUAL_SHIP_DATE;
                if (_options != null && _options.IsDealWhloleDetail)
                {
                    if (Order.TOTAL_SHIPPED_QTY == totalPickedQty)
                    {
                        actualShippedDate = null;
                    }
                }

                updateProperty = nameof(shipping_order.TOTAL_SHIPPED_QTY);
            }

            if (detailQty.ContainsKey(updateProperty))
            {
              detailQty[updateProperty] = decimal.MinusOne * detailQty[updateProperty];
            }
            if (_options != null && _options.IsDealWhloleDetail)
            {
                if (detailQty.ContainsKey(nameof(shipping_order.TOTAL_PICKED_QTY)))
                {
                    Order.TOTAL_PICKED_QTY = Order.TOTAL_PICKED_QTY + detailQty[nameof(shipping_order.TOTAL_PICKED_QTY)];
                }
                Order.TOTAL_SHIPPED_QTY = Order.TOTAL_SHIPPED_QTY + detailQty[nameof(shipping_order.TOTAL_SHIPPED_QTY)];
            }
            else
            {
                CommonMethod.ExecuteUpdateQtySqlCommand(_unitOfWork, nameof(shipping_order), detailQty, new Dictionary<string, string> { { nameof(shipping_order.SHIPPING_ORDER_ID), _order.SHIPPING_ORDER_ID } }, "+", unitOfWorkWrap?.ExecuteSql);
            }

            // The date, including a null, is written by SQL unless IsUpdateOrderNotBySql asks for
            // the entity to be set instead.
            if (_options == null || !_options.IsUpdateOrderNotBySql)
            {
                if (actualShippedDate.HasValue)
                {
                    CommonMethod.ExecuteUpdateSqlCommand(_unitOfWork, nameof(shipping_order), new Dictionary<string, object> { { nameof(shipping_order.ACTUAL_SHIP_DATE), actualShippedDate.Value } }, new Dictionary<string, object> { { nameof(shipping_order.SHIPPING_ORDER_ID), _order.SHIPPING_ORDER_ID } }, unitOfWorkWrap?.ExecuteSql);
                }
                else
                {
                    CommonMethod.ExecuteUpdateSqlCommand(_unitOfWork, nameof(shipping_order), new Dictionary<string, object> { { nameof(shipping_order.ACTUAL_SHIP_DATE), null } }, new Dictionary<string, object> { { nameof(shipping_order.SHIPPING_ORDER_ID), _order.SHIPPING_ORDER_ID } }, unitOfWorkWrap?.ExecuteSql);
                }
            }
            else
            {
                Order.ACTUAL_SHIP_DATE = actualShippedDate;
            }
        }

        protected override bool HasAsyncMessage => true;
        /// <summary>
        /// OMS messages are sent unless setting SYS-10174 is switched on.
        /// </summary>
        public override bool SendOmsMessage => !CacheSysSetting.IsSettingSwitchOn(Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>(), "SYS-10174", null, false);
        /// <summary>
        /// The stock change message of the order's shipping (CommonMethod.SendInvChangeMessage, as
        /// the other shipping paths send it): after shipping its shipped pick rows ("ShippingOk"),
        /// after a shipping cancel its shipping history rows ("ShippingCancel").
        /// </summary>
        private void SendInventoryHistoryMessage(shipping_order order)
        {
            // The repository of the current work context: SendMessage runs this in a ScopedTask, whose own scope it is (the
            // request's context goes on with the request on another thread).
            var repo = Quantum.Framework.QuantumContexts.Context.GetCurrentWorkContxt<IWmsWorkContext>().Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            var orderId = order.SHIPPING_ORDER_ID;
            if (!IsForward)
            {
                // Only picks that have shipped something are reported, and the SKU list holds each
                // SKU once.
                var picks = repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == orderId && n.SHIPPED_QTY > 0);
                CommonMethod.SendInvChangeMessage(picks.Select(n => n.SKU_ID).Distinct().ToList(), "ShippingOk", picks.Select(n => (object)n).ToList());
            }
            else
            {
                var histories = repo.GetByQuery<shipping_detail_history>(n => n.SHIPPING_ORDER_ID == orderId);
                CommonMethod.SendInvChangeMessage(histories.Select(n => n.SKU_ID).Distinct().ToList(), "ShippingCancel", histories.Select(n => (object)n).ToList());
            }
        }

        /// <summary>
        /// The inventory message is always sent; the OMS status message is skipped when the options
        /// use the new messaging.
        /// </summary>
        protected override void SendAsyncMessage(shipping_order order, object data)
        {
            SendInventoryHistoryMessage(order);

            if (_options != null && _options.IsNewSendMessage)
            {
                return;
            }
            SendOMSStatusMessage(order);
        }

        /// <summary>
        /// Prepares an order-level update without a detail line. It clears base and per-detail
        /// state, sets the order and the total that UpdateOrderInfo will use, and drops the detail.
        /// </summary>
        public void SetOrder(shipping_order order, decimal totalPickedQty)
        {
            ResetOrder();
            Reset();
            _order = order;
            _totalPickedQty = totalPickedQty;
            _detail = null;
        }

        protected override object ProcessData => Histoies;

        /// <summary>
        /// True when the order jumped straight to shipping; UpdateOrderInfo then leaves
        /// TOTAL_PICKED_QTY unchanged.
        /// </summary>
        protected bool IsSkipToCurentStep => SkipStep == Step;

        public void CheckFromOMS()
        {
            if (!IsFromOMS())
            {
                throw new BusinessException(C.R("Processor_000113"));
            }
        }

        public void CheckOrderExist()
        {
            if (_order == null)
            {
                throw new BusinessException(C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// Supplies the order's full pick list, which UpdateEquipmentStatus uses for its quantity
        /// sums.
        /// </summary>
        public void SetAllPickDetails(List<shipping_pick_detail> allPickDetails)
        {
            _allPickDetails = allPickDetails;
        }
    }
}
