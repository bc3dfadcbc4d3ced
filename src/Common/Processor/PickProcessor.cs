/*
 * Applies picking and pick cancellation to the pick lines of one shipping order line, and keeps
 * the pick lines, the order line, the order totals, inventory and equipment statuses in step. A
 * run takes pick lines, each mapped in pickDetails to the quantity to handle. It checks each line,
 * moves that quantity between ALLOCATED_QTY and PICKED_QTY, and calls Save to move stock and write
 * inventory transactions. IsForward sets the direction (false picks, true cancels), and
 * UpdateDetail, UpdateOrderInfo, Save and UpdateInventory all read it. SetProcessData must come
 * first so the order line is known; each run then updates that line, commits, may update the
 * order, and with HasStockup passes the quantity to the stockup helper.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using System.Text;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.DTO.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.NextNumGen;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 备货
    /// </summary>
    public partial class PickProcessor : OutboundProcessor
    {
        /// <summary>
        /// Issues the PICK_ID for every line that Split creates.
        /// </summary>
        private NextNumGenProvide nextNumGenProvide;
        /// <summary>
        /// Maps each pick line of the current run to the quantity this run picks or cancels on it.
        /// ManualExceute, Cancel and ReviewCancelPick fill it with each line's whole allocated or
        /// picked quantity when it is null, and Reset clears it.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> pickDetails;
        /// <summary>
        /// Built over the same work context. SetProcessData gives it the same order line, and it
        /// runs the stockup side of a pick or cancel when HasStockup is true.
        /// </summary>
        private StockupProcessor stockupProcessor;
        private decimal? maxIdx;
        private bool hasStockup;

        /// <summary>
        /// The outbound helper (_outboundCommonMethod).
        /// </summary>
        private SCM.WMS7.Service.Outbound.OutboundCommonMethod _cacheConfig => _outboundCommonMethod;

        /// <summary>
        /// The work context (_context), which the pick status and shipping rule checks take.
        /// </summary>
        private IWmsWorkContext _whModel => _context;

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="unity">工作上下文</param>
        public PickProcessor(IWmsWorkContext unity) : base(unity)
        {
            nextNumGenProvide = unity.Resolve<NextNumGenProvide>();
            // The stockup helper is given the same work context that the base class receives.
            stockupProcessor = new StockupProcessor(unity);
        }

        protected override string Description { get { return C.R("Processor_000067"); } }
        /// <summary>
        /// The pick step, which UpdateOrderInfo compares with SkipStep.
        /// </summary>
        protected override int Step { get { return DTO.Enum.OrderOptionStep.Pick; } }

        /// <summary>
        /// 操作明细
        /// </summary>
        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                // Builds a new list of the keys on each call, so changing that list does not
                // change the run; PickInfos returns the dictionary itself.
                return pickDetails.Keys.ToList();
            }
        }

        public Dictionary<shipping_pick_detail, decimal> PickInfos
        {
            get
            {
                return pickDetails;
            }
        }

        public decimal MaxIdx
        {
            set
            {
                maxIdx = value;
            }
        }

        /// <summary>
        /// 是否预备货订单
        /// </summary>
        public bool HasStockup
        {
            get
            {
                // Decides whether ManualExceute and CustomizedExceute pass the summed quantity to
                // the stockup helper, and whether Cancel reverses the stockup for each pick.
                return hasStockup;
            }
            set
            {
                hasStockup = value;
            }
        }

        public override void SetProcessData(shipping_order_detail detail, bool isEndProcess = true, bool isUpdateOrder = true, shipping_order order = null, bool isAutoCommit = true)
        {
            // Forwards to both, so the stockup helper works on the same line and order with the
            // same commit and update flags.
            base.SetProcessData(detail, isEndProcess, isUpdateOrder, order, isAutoCommit);
            stockupProcessor.SetProcessData(detail, isEndProcess, isUpdateOrder, order, isAutoCommit);
        }

        public void SetPickDetails(List<shipping_pick_detail> pickDetails)
        {
            // Keeps the full list in _allPickDetails, which UpdateEquipmentStatus sums over and
            // CustomizedExceute checks to tell existing lines from new ones. Each line is handled
            // for its whole allocated quantity, with a null allocation counting as 0. A pick that
            // compares equal to an earlier one makes ToDictionary throw.
            _allPickDetails = pickDetails;
            this.pickDetails = pickDetails.ToDictionary(n => n, n => n.ALLOCATED_QTY ?? 0);
        }

        public void SetPickDetails(Dictionary<shipping_pick_detail, decimal> pickDetails)
        {
            // Takes caller-chosen quantities per line but leaves _allPickDetails as it was. The
            // dictionary object is kept, not copied, so later changes made here show in the
            // caller's dictionary.
            this.pickDetails = pickDetails;
        }


        public void SetStockup(List<DTO.Api.ShippingWaveStockupDTO> stockups)
        {
            // The three stockup setters pass their data straight to the stockup helper; this class
            // keeps no copy.
            stockupProcessor.SetStockup(stockups);
        }

        public void SetStockupDetails(List<shipping_stockup_detail> stockups)
        {
            stockupProcessor.SetStockupDetails(stockups);
        }

        public void SetStockuped(List<shipping_stockup_detail> stockups)
        {
            stockupProcessor.SetStockuped(stockups);
        }

        /// <summary>
        /// 批量拣货会存储Splited Mapping Pick ID 映射关系
        /// </summary>
        public Dictionary<string, string> SplitPickedIds { get; private set; }

        public override void Exceute()
        {
            // Sets the picking direction before GetPicks, so GetPicks loads the lines that still
            // hold allocated quantity.
            IsForward = false;
            List<shipping_pick_detail> picks = null;
            if (pickDetails == null)
            {
                // No quantities were given, so every pick line of the order line that has
                // allocated quantity is picked in full.
                picks = GetPicks(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID);

            }
            else
            {
                picks = pickDetails.Keys.ToList();
            }

            ManualExceute(picks);
        }

        public void ManualExceute(List<shipping_pick_detail> picks, bool isSplitSurplusPickDetail = false, Action<shipping_pick_detail> splitPostAction = null, bool savePick = false)
        {
            // An empty list is logged as an error and ends the run with nothing changed or
            // committed; it does not throw.
            if (picks == null || !picks.Any())
            {
                if (_detail != null)
                {
                    LogExExt.LogError(new Exception(string.Format("订单{0}行号{1}备货拣货异常,未生成拣货明细!", _detail.SHIPPING_ORDER_ID, _detail.LINE_ID)));
                }
                else
                {
                    LogExExt.LogError(new Exception("备货拣货异常,未生成拣货明细!"));
                }
                return;
            }

            // Cleared so that a caller reads only the splits made in this run.
            SplitPickedIds = null;
            IsForward = false;
            if (pickDetails == null)
            {
                // Without preset quantities, each line is picked in full. With preset quantities,
                // every pick passed in must be a key, or the lookup in the loop throws
                // KeyNotFoundException.
                SetPickDetails(picks.ToDictionary(n => n, n => n.ALLOCATED_QTY ?? 0));
            }
            CheckExist();

            #region 配置校验
            // The setting is registered and read for the owner of the first pick only. When it is
            // on, the order status check runs before any line is changed.
            var owneId = picks.First().OWNER_ID;
            SysSetting.Register(owneId, new[] { "SYS-Sony-10004" });
            if (SysSetting.IsSettingSwitchOn("SYS-Sony-10004", owneId))
            {
                CheckShippingOrderStatus(this.IsForward);


            }
            #endregion

            InterceptOrder();
            // An explicit true from the caller wins; otherwise the options decide.
            if (isSplitSurplusPickDetail == false && _options != null)
            {
                isSplitSurplusPickDetail = _options.IsSplitPickDetail;
            }

            var surplusPickdetails = new List<shipping_pick_detail>();
            for (int i = 0; i < picks.Count; i++)
            {
                var pick = picks[i];
                var pickedQty = pickDetails[pick];
                // Three checks run before this line changes: the quantity must be above 0, it may
                // not exceed the line's allocation (null counts as 0), and the shipping rules for
                // the pick must pass. Any failure throws.
                CheckAllocatedQty(pickedQty);
                CheckCanPickQty(pick, pickedQty);//检查拣货量
                CheckShippingRule(pick);
                if (_options != null && _options.ToInvKey != null)
                {
                    // When the line already holds picked quantity and a non-empty target LPN or
                    // case differs from its own, the quantity is split off to a new line, which is
                    // picked instead. Example: allocated 7, picked 3 in LPN A, picking 4 into LPN
                    // B gives a new line allocated 4, and the old line keeps allocated 3 and
                    // picked 3.
                    if (pick.PICKED_QTY > 0
                        && ((!string.IsNullOrEmpty(_options.ToInvKey.LPN_ID) && pick.TO_LPN_ID != _options.ToInvKey.LPN_ID)
                        || (!string.IsNullOrEmpty(_options.ToInvKey.CASE_ID) && pick.TO_CASE_ID != _options.ToInvKey.CASE_ID)))
                    {
                        var new_pick = Split(pick, pickedQty);
                        if (SplitPickedIds == null)
                        {
                            SplitPickedIds = new Dictionary<string, string>();
                        }
                        // Maps the new PICK_ID to the PICK_ID of the line it was split from; Add
                        // throws if the same PICK_ID comes twice.
                        SplitPickedIds.Add(new_pick.PICK_ID, pick.PICK_ID);
                        _unitOfWorkWrap.Insert(new_pick);
                        pick = new_pick;
                    }
                    // Copies the target inventory key onto the pick's TO_ fields.
                    DTO.AutoMapper.Extend<shipping_pick_detail, DTO.Other.InvKeyDTO>(pick, _options.ToInvKey, "TO_");
                }
                // Example: allocated 10, picked 0, picking 4 gives picked 4 and allocated 6. The
                // status is then derived from these new quantities.
                pick.PICKED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick.PICKED_QTY, pickedQty });
                pick.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { pick.ALLOCATED_QTY, pickedQty });
                pick.ORDER_STATUS_SC = _cacheConfig.GetShippingPickdetailStatus(pick.PICK_ID, _whModel, pick);
                // A picker and date that are already set are kept; only empty ones get the current
                // user and time.
                pick.PICKED_BY = string.IsNullOrWhiteSpace(pick.PICKED_BY) ? LoginUserId : pick.PICKED_BY;
                pick.PICKED_DATE = pick.PICKED_DATE ?? DateTime.Now;
                if (IsAutoFullUpdateInfo())
                {
                    _baseService.AutoFillModelData(pick);
                }

                // With splitting on, any allocation left after the pick moves to a new line, so
                // this line ends with allocated 0. Example: allocated 10, picking 4 leaves 6,
                // which the new line takes. The callback sees each new line before it is inserted.
                if (isSplitSurplusPickDetail)
                {
                    if (pick.ALLOCATED_QTY > 0)
                    {
                        var suppickdetail = Split(pick);
                        surplusPickdetails.Add(suppickdetail);
                        splitPostAction?.Invoke(suppickdetail);
                    }
                }
                if (_options != null && _options.PickUdfSetting != null)
                {
                    // Copies the pick UDF settings onto the pick's PICK_ fields.
                    DTO.AutoMapper.Extend<shipping_pick_detail, DTO.Api.UDFSettingDTO>(pick, _options.PickUdfSetting, "PICK_");
                }
                // Moves stock and writes transactions for this line's dictionary value. A line
                // split off above is not a key, so Save uses its picked quantity, which equals the
                // quantity just picked.
                Save(pick);
                _repository.Update(pick);

            }

            //保存超额部分的拣货明细

            if (surplusPickdetails.Count > 0)
            {

                // New lines go through the wrapped unit of work when it is enabled, and otherwise
                // into one batch insert.
                if (_isEnableUnitWorkWrap)
                {
                    _unitOfWorkWrap.Insert(surplusPickdetails);
                }
                else
                {
                    _repository.BatchInsert(surplusPickdetails.ToArray());
                }

            }

            // Runs the SQL text gathered in _execSql during the run, such as statements
            // UpdateInventory may add, then starts a new buffer. It is skipped when _ismulexecSql
            // is set.
            if (_ismulexecSql == false && _execSql != null)
            {
                _unitOfWork.DataContext.Database.ExecuteSqlRaw(_execSql.ToString());
                _execSql = new StringBuilder();
            }

            // The order line is updated once, after all pick lines, from the dictionary. Equipment
            // statuses are then recomputed for the same lines.
            UpdateDetail();
            UpdateEquipmentStatus(pickDetails.Keys.ToList());

            // Commits only when auto commit is on. The order totals are updated after this first
            // commit and committed on their own.
            Commit();

            if (_isUpdateOrder)
            {
                UpdateOrder(true);
                Commit();
            }

            if (HasStockup)
            {
                stockupProcessor.SetIsAutoCommit(this._isAutoCommit);
                // The stockup helper gets the sum of all dictionary values; lines split off in
                // this run are not keys and do not add to it.
                stockupProcessor.Exceute(pickDetails.Values.Sum());
            }
            // Passes the dictionary of lines and quantities to SendTask under the "Pick" type.
            this.SendTask("Pick", pickDetails);
        }

        void CheckCanPickQty(shipping_pick_detail pick, decimal pickedQty)
        {
            // Example: allocated 5, picking 6 throws with the PICK_ID; a null allocation allows
            // nothing to be picked.
            if (pickedQty > pick.ALLOCATED_QTY.GetValueOrDefault())
            {
                throw new BusinessException(string.Format(C.R("[{0}]拣货量超过分配量"), pick.PICK_ID));
            }
        }

        protected virtual void Commit()
        {
            // With auto commit off, nothing is flushed here and the caller must commit.
            if (_isAutoCommit)
            {
                _unitOfWorkWrap.OnlyCommitToUnitOfWork();
                _unitOfWork.Commit();
            }
        }

        /// <summary>
        /// Picks each line from the vinventory rows that match its fields and still hold allocated
        /// quantity, not from its own location fields, and gives the line the LOT, KEY_LOT, LPN and
        /// case of the row used. Unlike ManualExceute, it always picks the whole allocation,
        /// commits whatever _isAutoCommit says, and does not call SendTask.
        /// </summary>
        public void CustomizedExceute(List<shipping_pick_detail> picks)
        {
            IsForward = false;
            SetPickDetails(picks.ToDictionary(n => n, n => n.ALLOCATED_QTY ?? 0));
            CheckExist();
            var newPickdetails = new List<shipping_pick_detail>();
            foreach (var pick in picks)
            {
                // The search is built from the pick's fields mapped onto a vinventory model, plus
                // a condition that allocated quantity is above 0.
                var search = CommonMethod.GetSearchParaByModel<vinventory>(CommonMethod.MapData<shipping_pick_detail, vinventory>(pick, new vinventory(), null, "", false, false, true, false));
                search.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "ALLOCATED_QTY",
                    Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.GreaterThan,
                    Value = 0
                });
                // The rows are read without tracking, so the quantity changes made to them below
                // stay in memory and only feed CacheInvList.
                var invModelList = _unitOfWork.DataContext.vinventory.AsNoTracking().Where(search.QueryModel, "")
                    .ToList();
                if (invModelList == null || invModelList.Count == 0)
                {
                    throw new BusinessException(C.R("Processor_Customized_VALBETO_000002"));
                }
                // CacheInvList holds the allocated quantity left on each inventory row, matched by
                // LOT, LOC, LPN and case, after earlier lines, so a row is not consumed twice.
                // Rows that it shows as used up are dropped.
                if (CacheInvList.Any())
                {
                    foreach (var tempitem in invModelList)
                    {
                        var cacheitem = CacheInvList.FirstOrDefault(f => tempitem.LOT == f.LOT && tempitem.LOC == f.LOC && tempitem.LPN_ID == f.LPN_ID && tempitem.CASE_ID == f.CASE_ID);
                        if (cacheitem != null)
                        {
                            tempitem.ALLOCATED_QTY = cacheitem.ALLOCATED_QTY;
                        }
                    }
                    invModelList = invModelList.Where(w => w.ALLOCATED_QTY > 0).ToList();
                }
                // With several rows, the first feeds the pick itself and each later row feeds a
                // new line split off it, until surplus_qty reaches 0. Example: allocated 10 and
                // rows with 4 and 8: the pick takes 4 and its dictionary value becomes 4; a split
                // line takes 6 from the second row, which keeps 2.
                if (invModelList.Count > 1)
                {
                    var surplus_qty = pick.ALLOCATED_QTY;
                    var flag = true;
                    foreach (var invModel in invModelList)
                    {
                        if (flag)
                        {
                            // The row covers the whole allocation: the pick is picked in full, the
                            // row keeps the difference, and the dictionary value stays at the full
                            // allocation.
                            if (invModel.ALLOCATED_QTY > pick.ALLOCATED_QTY)
                            {
                                pick.PICKED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick.PICKED_QTY, pick.ALLOCATED_QTY });
                                invModel.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { invModel.ALLOCATED_QTY, pick.ALLOCATED_QTY.Value });
                                pick.ALLOCATED_QTY = 0;
                                surplus_qty = 0;
                            }
                            else
                            {
                                pick.PICKED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick.PICKED_QTY, invModel.ALLOCATED_QTY });
                                surplus_qty = CommonMethod.GetDecReduce(new decimal?[] { surplus_qty, invModel.ALLOCATED_QTY });
                                // The row covers only part, so the dictionary value is cut to what
                                // this row gave, which Save and UpdateDetail then use.
                                if (pickDetails.ContainsKey(pick))
                                {
                                    pickDetails[pick] = invModel.ALLOCATED_QTY;
                                }
                                pick.ALLOCATED_QTY = 0;
                                invModel.ALLOCATED_QTY = 0;
                            }
                            // The rules are checked after the quantities change but before the
                            // line takes the row's lot and location keys.
                            CheckShippingRule(pick);
                            pick.LOT = invModel.LOT;
                            pick.KEY_LOT = invModel.KEY_LOT;
                            pick.LPN_ID = invModel.LPN_ID;
                            pick.CASE_ID = invModel.CASE_ID;
                            pick.TO_LPN_ID = invModel.LPN_ID;
                            pick.TO_CASE_ID = invModel.CASE_ID;
                            pick.ORDER_STATUS_SC = _cacheConfig.GetShippingPickdetailStatus(pick.PICK_ID, _whModel, pick);
                            pick.PICKED_BY = LoginUserId;
                            pick.PICKED_DATE = DateTime.Now;
                            _baseService.AutoFillModelData(pick);
                            Save(pick);
                            // A line whose PICK_ID is not in _allPickDetails counts as new and is
                            // added as a row at the end.
                            if (_allPickDetails.FirstOrDefault(f => f.PICK_ID == pick.PICK_ID) == null)
                            {
                                //保存超额部分的拣货明细
                                newPickdetails.Add(pick);
                            }
                            flag = false;
                        }
                        else
                        {
                            // Split without a quantity moves the pick's remaining allocation,
                            // which is already 0 here, so the new line starts with nothing
                            // allocated and takes its picked quantity from the row.
                            var pick1 = Split(pick);
                            if (invModel.ALLOCATED_QTY > surplus_qty)
                            {
                                pick1.PICKED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick1.PICKED_QTY, surplus_qty });
                                invModel.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { invModel.ALLOCATED_QTY, surplus_qty });
                                pick1.ALLOCATED_QTY = 0;
                                surplus_qty = 0;
                            }
                            else
                            {
                                pick1.PICKED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick1.PICKED_QTY, invModel.ALLOCATED_QTY });
                                surplus_qty = CommonMethod.GetDecReduce(new decimal?[] { surplus_qty, invModel.ALLOCATED_QTY });
                                invModel.ALLOCATED_QTY = 0;
                                pick1.ALLOCATED_QTY = 0;
                            }
                            pick1.LOT = invModel.LOT;
                            pick1.KEY_LOT = invModel.KEY_LOT;
                            pick1.LPN_ID = invModel.LPN_ID;
                            pick1.CASE_ID = invModel.CASE_ID;
                            pick1.TO_LPN_ID = invModel.LPN_ID;
                            pick1.TO_CASE_ID = invModel.CASE_ID;
                            pick1.ORDER_STATUS_SC = _cacheConfig.GetShippingPickdetailStatus(pick1.PICK_ID, _whModel, pick1);
                            Save(pick1);
                            //保存超额部分的拣货明细
                            newPickdetails.Add(pick1);

                            // Added to the dictionary with its picked quantity so that the order
                            // line, the order totals and the stockup count it. Save above already
                            // used that picked quantity as its fallback.
                            pickDetails.Add(pick1, pick1.PICKED_QTY.Value);
                        }
                        // The row's remaining allocation is written back to the cache, or the row
                        // is added to it, for the lines that follow.
                        var cachecontin = CacheInvList.FirstOrDefault(f => invModel.LOT == f.LOT && invModel.LOC == f.LOC && invModel.LPN_ID == f.LPN_ID && invModel.CASE_ID == f.CASE_ID);
                        if (cachecontin != null)
                        {
                            cachecontin.ALLOCATED_QTY = invModel.ALLOCATED_QTY;
                        }
                        else
                        {
                            CacheInvList.Add(invModel);
                        }
                        if (surplus_qty == 0)
                        {
                            break;
                        }
                    }
                    // The rows ran out before the pick's allocation was covered.
                    if (surplus_qty > 0)
                    {
                        throw new BusinessException(C.R("Processor_000075"));
                    }
                }
                else
                {
                    // With a single row, that row must hold at least the pick's whole allocation,
                    // or the call throws; the whole allocation is then picked from it.
                    var invModel = invModelList.First();
                    decimal pcik_qty = 0;
                    if (invModel.ALLOCATED_QTY >= pick.ALLOCATED_QTY)
                    {
                        pcik_qty = pick.ALLOCATED_QTY.Value;
                        invModel.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { invModel.ALLOCATED_QTY, pcik_qty });
                    }
                    else
                    {
                        throw new BusinessException(C.R("Processor_000075"));
                    }
                    CheckShippingRule(pick);
                    pick.LOT = invModel.LOT;
                    pick.KEY_LOT = invModel.KEY_LOT;
                    pick.LPN_ID = invModel.LPN_ID;
                    pick.CASE_ID = invModel.CASE_ID;
                    pick.TO_LPN_ID = invModel.LPN_ID;
                    pick.TO_CASE_ID = invModel.CASE_ID;
                    pick.PICKED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick.PICKED_QTY, pcik_qty });
                    pick.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { pick.ALLOCATED_QTY, pcik_qty });
                    pick.ORDER_STATUS_SC = _cacheConfig.GetShippingPickdetailStatus(pick.PICK_ID, _whModel, pick);
                    pick.PICKED_BY = LoginUserId;
                    pick.PICKED_DATE = DateTime.Now;
                    _baseService.AutoFillModelData(pick);

                    Save(pick);
                    //保存超额部分的拣货明细
                    if (_allPickDetails.FirstOrDefault(f => f.PICK_ID == pick.PICK_ID) == null)
                    {
                        newPickdetails.Add(pick);
                    }
                    var cachecontin = CacheInvList.FirstOrDefault(f => invModel.LOT == f.LOT && invModel.LOC == f.LOC && invModel.LPN_ID == f.LPN_ID && invModel.CASE_ID == f.CASE_ID);
                    if (cachecontin != null)
                    {
                        cachecontin.ALLOCATED_QTY = invModel.ALLOCATED_QTY;
                    }
                    else
                    {
                        CacheInvList.Add(invModel);
                    }
                }
            }
            if (newPickdetails.Count > 0)
            {
                // New lines are added to the context and saved by the commit below.
                _unitOfWork.DataContext.shipping_pick_detail.AddRange(newPickdetails);
            }
            if (_ismulexecSql == false && _execSql != null)
            {
                _unitOfWork.DataContext.Database.ExecuteSqlRaw(_execSql.ToString());
                _execSql = new StringBuilder();
            }
            UpdateDetail();
            UpdateEquipmentStatus(pickDetails.Keys.ToList());
            // Commits directly, whatever _isAutoCommit says.
            _unitOfWork.Commit();

            if (_isUpdateOrder)
            {
                UpdateOrder(true);
                _unitOfWork.Commit();
            }

            if (HasStockup)
            {
                stockupProcessor.Exceute(pickDetails.Values.Sum());
            }
        }

        /// <summary>
        /// Recomputes the status of each equipment row that the given picks touch. A pick belongs
        /// to a row when "SHIPPING_ORDER_ID-PICK_UDF3-PICK_UDF4" equals the row's
        /// "SHIPPING_ORDER_ID-LINE_ID-EQUIPMENT_NO", with LINE_ID converted to an integer. Sums run
        /// over all lines in AllPickDetails for that equipment, not only this run's.
        /// </summary>
        public void UpdateEquipmentStatus(List<shipping_pick_detail> PickDetails)
        {
            if (PickDetails.Count > 0)
            {
                var equipments = this.EquipmentDetails;
                // Nothing is done when no equipment rows are loaded.
                if (equipments.Count == 0) { return; }

                var equipmentNOs = PickDetails.Select(s => s.SHIPPING_ORDER_ID + "-" + (string.IsNullOrEmpty(s.PICK_UDF3) ? "" : s.PICK_UDF3) + "-" + (string.IsNullOrEmpty(s.PICK_UDF4) ? "" : s.PICK_UDF4)).Distinct().ToList();

                var EquipmentDetails = equipments.Where(w => equipmentNOs.Contains(w.SHIPPING_ORDER_ID + "-" + Convert.ToInt32(w.LINE_ID).ToString() + "-" + w.EQUIPMENT_NO)).ToList();
                foreach (var item in EquipmentDetails)
                {

                    var pickModels = AllPickDetails.Where(w => (w.SHIPPING_ORDER_ID + "-" + (string.IsNullOrEmpty(w.PICK_UDF3) ? "" : w.PICK_UDF3) + "-" + (string.IsNullOrEmpty(w.PICK_UDF4) ? "" : w.PICK_UDF4)) == (item.SHIPPING_ORDER_ID + "-" + Convert.ToInt32(item.LINE_ID).ToString() + "-" + item.EQUIPMENT_NO)).ToList();
                    // The branches are tried in order: shipped with something still allocated or
                    // picked gives PartShipped, shipped alone gives Shipped, picked with
                    // allocation left gives PartPicked, and picked alone gives Picked. Example:
                    // shipped 0, picked 3, allocated 2 gives PartPicked. Null quantities add
                    // nothing to the sums.
                    if (pickModels.Sum(s => s.SHIPPED_QTY) > 0
                        && (pickModels.Sum(s => s.ALLOCATED_QTY) > 0 || pickModels.Sum(s => s.PICKED_QTY) > 0))
                    {
                        item.EQIPMENT_STATUS = DTO.Enum.OrderStatus.PartShipped.ToString();
                    }
                    else if (pickModels.Sum(s => s.SHIPPED_QTY) > 0
                        && pickModels.Sum(s => s.ALLOCATED_QTY) == 0 && pickModels.Sum(s => s.PICKED_QTY) == 0)
                    {
                        item.EQIPMENT_STATUS = DTO.Enum.OrderStatus.Shipped.ToString();
                    }
                    else if (pickModels.Sum(s => s.PICKED_QTY) > 0 && pickModels.Sum(s => s.ALLOCATED_QTY) > 0)
                    {
                        item.EQIPMENT_STATUS = DTO.Enum.OrderStatus.PartPicked.ToString();
                    }
                    else if (pickModels.Sum(s => s.PICKED_QTY) > 0 && pickModels.Sum(s => s.ALLOCATED_QTY) == 0)
                    {
                        item.EQIPMENT_STATUS = DTO.Enum.OrderStatus.Picked.ToString();
                    }
                    else if (pickModels.Sum(s => s.ALLOCATED_QTY) > 0)
                    {
                        // When only allocation is left and nothing is picked, a row whose numeric
                        // status is PartPicked or later goes back to Review; any other status is
                        // kept.
                        if (pickModels.Sum(s => s.PICKED_QTY) == 0 && Convert.ToInt32(item.EQIPMENT_STATUS) >= DTO.Enum.OrderStatus.PartPicked)
                        {
                            item.EQIPMENT_STATUS = DTO.Enum.ShippingEquipmentStatus.Review;
                        }
                    }


                    // Every matched row is updated, whether or not its status changed.
                    _repository.Update(item);
                }

            }
        }

        public override void CancelAll()
        {
            // Sets the cancelling direction before GetPicks, so it loads the lines with picked
            // quantity; each of them is cancelled in full.
            IsForward = true;
            Cancel(GetPicks(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID));
        }

        /// <summary>
        /// 取消拣货
        /// </summary>
        /// <param name="picks">拣货明细</param>
        public void Cancel(List<shipping_pick_detail> picks)
        {
            // An empty list returns before anything is checked or changed.
            if (picks.Count == 0) return;
            IsForward = true;
            // Without preset quantities, each line's whole picked quantity is cancelled.
            if (pickDetails == null)
                SetPickDetails(picks.ToDictionary(n => n, n => n.PICKED_QTY ?? 0));
            if (HasStockup)
            {
                stockupProcessor.SetIsAutoCommit(this._isAutoCommit);
            }
            CheckExist();
            // With IsForward true, the override rejects an order line that has reviewed quantity.
            // Lines bound to a shipping container are rejected next.
            CheckShippingOrderStatus(IsForward);
            CheckShippingContainerReviewed(picks);//检查复核容器信息是否改变
            foreach (var pick in picks)
            {
                var pickedQty = pickDetails[pick];
                CheckPickedQty(pickedQty);//检查取消拣货量
                // Only lines in Picked, PartPicked or PartShipped status can be cancelled; any
                // other status throws.
                switch (pick.ORDER_STATUS_SC)
                {
                    case var @case when @case.Equals(DTO.Enum.OrderStatus.Picked):
                    case var case1 when case1.Equals(DTO.Enum.OrderStatus.PartPicked):
                    case var case2 when case2.Equals(DTO.Enum.OrderStatus.PartShipped):
                        CheckIsShipping(pick);
                        if (HasStockup)
                        {
                            // The stockup side is reversed before the quantities change.
                            stockupProcessor.CancelPick(pick, pickedQty);
                        }
                        // Example: picked 6, allocated 0, cancelling 6 gives picked 0 and
                        // allocated 6, and the status is derived again.
                        pick.PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { pick.PICKED_QTY, pickedQty });
                        pick.ALLOCATED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick.ALLOCATED_QTY, pickedQty });
                        pick.ORDER_STATUS_SC = _cacheConfig.GetShippingPickdetailStatus(pick.PICK_ID, _whModel, pick);
                        pick.PICKED_BY = null;
                        pick.PICKED_DATE = null;
                        pick.D_PICKED_BY = null;
                        pick.D_PICKED_DATE = null;
                        // The stockup link is dropped once nothing is picked or shipped. A null
                        // PICKED_QTY or SHIPPED_QTY does not equal 0 here, so such a line keeps
                        // the link.
                        if (pick.PICKED_QTY == 0 && pick.SHIPPED_QTY == 0)
                        {
                            pick.STOCKUP_LINE_ID = null;
                        }
                        // In the cancel direction, Save writes the reverse stock movement and the
                        // cancel transactions. The serials of the line's lot are then released.
                        Save(pick);
                        CancelSerials(pick);
                        break;
                    default:
                        throw new BusinessException(C.R("Processor_000076"));
                }

            }
            // Unlike picking, cancelling does not recompute equipment statuses, run the stockup
            // helper's Exceute or call SendTask.
            UpdateDetail();
            Commit();
            if (_isUpdateOrder)
            {
                UpdateOrder(true);
                Commit();
            }

        }

        /// <summary>
        /// Returns to allocation the picked quantity that review has not kept. It calls the base
        /// order status check directly, so the override that rejects reviewed order lines is
        /// skipped, and it does not check line status or release serials. It commits whatever
        /// _isAutoCommit says and updates the order when IsEndProcess is set.
        /// </summary>
        public void ReviewCancelPick(List<shipping_pick_detail> picks)
        {
            if (picks.Count == 0) return;
            IsForward = true;
            if (pickDetails == null)
                SetPickDetails(picks.ToDictionary(n => n, n => n.PICKED_QTY ?? 0));

            CheckExist();
            base.CheckShippingOrderStatus(IsForward);

            CheckShippingContainerReviewed(picks);//检查复核容器信息是否改变
            foreach (var pick in picks)
            {
                // Only the unreviewed part is reversed. Example: picked 10, reviewed 3 returns 7
                // to allocated. A result of 0 or less is rejected. A review that shipped what it reviewed
                // (ReviewService ships each scan) left that part shipped, no longer picked: only the reviewed
                // quantity not shipped yet stays picked (picked 1 and shipped 1 of reviewed 1 returns 1).
                var pickedQty = (pick.PICKED_QTY ?? 0) - Math.Max((pick.REVIEWED_QTY ?? 0) - (pick.SHIPPED_QTY ?? 0), 0);
                CheckPickedQty(pickedQty);//检查取消拣货量
                pick.PICKED_QTY = CommonMethod.GetDecReduce(new decimal?[] { pick.PICKED_QTY, pickedQty });
                pick.ALLOCATED_QTY = CommonMethod.GetDecPlus(new decimal?[] { pick.ALLOCATED_QTY, pickedQty });
                pick.ORDER_STATUS_SC = _cacheConfig.GetShippingPickdetailStatus(pick.PICK_ID, _whModel, pick);
                // The dictionary value is replaced before Save, so the stock movement,
                // UpdateDetail and the order totals use the computed quantity rather than the
                // whole picked quantity.
                pickDetails[pick] = pickedQty;
                Save(pick);
            }
            UpdateDetail();
            _unitOfWork.Commit();
            if (IsEndProcess)
            {
                UpdateOrder(true);
                _unitOfWork.Commit();
            }
        }

        protected override void Reset()
        {
            // Cleared so that the next run loads or builds its own quantities.
            pickDetails = null;
        }

        /// <summary>
        /// 更新数据相关
        /// </summary>
        private void UpdateDetail()
        {
            // Each pick converts its run quantity with GetDetailQty before summing; the order
            // totals in UpdateOrderInfo use the raw sum instead.
            var detailQty = pickDetails.Sum(n => n.Key.GetDetailQty(n.Value));
            // The in-memory path runs when either multi-exec flag is off. The line is reloaded
            // from the database unless the options say not to, then its quantities are shifted and
            // its status is recomputed.
            if (_ismulexecSql == false || _ismulexecDetailSql == false)
            {
                if (_options == null || !_options.IsNotReloadDetail)
                {
                    _repository.Reload(_detail);
                }
                if (IsForward == false)
                {
                    // Picking moves the quantity from allocated to picked, and cancelling moves it
                    // back. Example: allocated 10, picked 0, picking 4 gives allocated 6 and
                    // picked 4.
                    _detail.ALLOCATED_QTY -= detailQty;
                    _detail.PICKED_QTY += detailQty;
                }
                else
                {
                    _detail.ALLOCATED_QTY += detailQty;
                    _detail.PICKED_QTY -= detailQty;
                }
                UpdateDetailStatus();
            }
            else
            {
                // On the SQL path, both columns get the quantity, then the column that shrinks is
                // negated, and the command adds both. Picking 4 gives ALLOCATED_QTY -4 and
                // PICKED_QTY +4.
                var qtyDict = new Dictionary<string, decimal>() { { "ALLOCATED_QTY", detailQty }, { "PICKED_QTY", detailQty } };
                var column = "";
                if (this.IsForward == false)
                {
                    column = "ALLOCATED_QTY";
                }
                else
                {
                    column = "PICKED_QTY";
                }
                qtyDict[column] = -1 * qtyDict[column];
                var updateStatusSql = new List<string>();
                // The status CASE and the update stamp are written in each database's own syntax.
                // The user id is escaped for the SQL literal: quotes are doubled, and for MySQL
                // backslashes are doubled too. Any other database type gets neither clause.
                if (whModel.WH_DATABASE_TYPE.ToUpper() == "MYSQL")
                {
                    updateStatusSql.Add(@"ORDER_STATUS_SC = CASE WHEN SHIPPED_QTY > 0 THEN 55 WHEN REVIEWED_QTY > 0 THEN 35 WHEN ORDER_QTY <= PICKED_QTY THEN 30 ELSE 25 END");
                    updateStatusSql.Add($"UPDATED_BY='{this.LoginUser.UserID?.Replace("\\", "\\\\").Replace("'", "''")}',UPDATED_DATE=NOW()");
                }
                else if (whModel.WH_DATABASE_TYPE.ToUpper() == "ORACLE")
                {
                    updateStatusSql.Add($"ORDER_STATUS_SC = CASE WHEN SHIPPED_QTY > 0 THEN 55 WHEN REVIEWED_QTY > 0 THEN 35 WHEN ORDER_QTY <= PICKED_QTY +{detailQty} THEN 30 ELSE 25 END");
                    updateStatusSql.Add($"UPDATED_BY='{this.LoginUser.UserID?.Replace("'", "''")}',UPDATED_DATE=SYSDATE");
                }
                // exceedQty is ExceedQty minus the line's ORDER_QTY, used by the WHERE guard
                // below.
                var exceedQty = CommonMethod.GetDecReduce(new decimal?[] { this.ExceedQty, this._detail.ORDER_QTY });
                var conditionSql = new List<string>();
                if (this.IsForward == false)
                {
                    // Picking needs allocated quantity, and the new picked total may not pass
                    // ORDER_QTY plus exceedQty. Example: ORDER_QTY 10, PICKED_QTY 6, picking 5,
                    // ExceedQty 12 gives exceedQty 2, and 10 >= 6 + 5 - 2 holds. With ExceedQty 10
                    // the guard fails.
                    conditionSql.Add($" ALLOCATED_QTY > 0 AND ORDER_QTY >= PICKED_QTY + {detailQty} - {exceedQty}");
                }
                else
                {
                    conditionSql.Add($" PICKED_QTY > 0 AND ORDER_QTY >= ALLOCATED_QTY + {detailQty} - {exceedQty}");
                }

                // Exactly one row must change. If the guard fails or the line is gone, no row
                // changes and the call throws.
                if (CommonMethod.ExecuteUpdateQtySqlCommand(this._unitOfWork, "shipping_order_detail", qtyDict
                    , new Dictionary<string, string>() { { "SHIPPING_ORDER_ID", _detail.SHIPPING_ORDER_ID }, { "LINE_ID", _detail.LINE_ID + "" } }
                    , "+", null, updateStatusSql, conditionSql
                    ) != 1)
                {
                    throw new BusinessException(C.R("Processor_000078"));
                }
                // The line is recorded in _execDetails only once.
                if (_execDetails.FirstOrDefault(f => f.SHIPPING_ORDER_ID == _detail.SHIPPING_ORDER_ID && f.LINE_ID == _detail.LINE_ID) == null)
                {
                    _execDetails.Add(_detail);
                }
            }
        }

        public void UpdateOrderQty(decimal pickqty)
        {
            var qty = pickqty;
            UpdateOrderInfo(qty);
        }

        /// <summary>
        /// 更新订单拣货量
        /// </summary>
        public void UpdateOrderInfo(decimal totalQty)
        {
            // Order SQL goes through the wrapped unit of work's ExecuteSql when it is enabled.
            UnitOfWorkWrap<scmwmsContext> eUnit = null;
            if (_isEnableUnitWorkWrap)
            {
                eUnit = _unitOfWorkWrap;
            }
            var isFlag = true;
            // SkipStep is compared with Step. Above the pick step, the order totals are left
            // alone; at or below it, only TOTAL_PICKED_QTY moves. Without SkipStep, both totals
            // move.
            if (SkipStep != null && SkipStep > Step)
            {
                return;
            }
            else if (SkipStep != null)
            {
                isFlag = false;
            }
            var qtyDict = new Dictionary<string, decimal>() { { "TOTAL_PICKED_QTY", totalQty } };
            if (isFlag)
            {
                qtyDict.Add("TOTAL_ALLOCATED_QTY", totalQty);
                var column = "";
                if (this.IsForward == false)
                {
                    column = "TOTAL_ALLOCATED_QTY";
                }
                else
                {
                    column = "TOTAL_PICKED_QTY";
                }
                // Example: picking 4 gives TOTAL_PICKED_QTY +4 and TOTAL_ALLOCATED_QTY -4;
                // cancelling 4 gives -4 and +4.
                qtyDict[column] = -1 * qtyDict[column];
            }
            else
            {
                // Only the picked total changes: +totalQty when picking and -totalQty when
                // cancelling.
                if (this.IsForward)
                {
                    var column = "TOTAL_PICKED_QTY";
                    qtyDict[column] = -1 * qtyDict[column];
                }
            }
            // When the options handle the whole line, the totals change only on the loaded order,
            // with no SQL.
            if (_options != null && _options.IsDealWhloleDetail)
            {
                this.Order.TOTAL_PICKED_QTY += qtyDict["TOTAL_PICKED_QTY"];
                if (qtyDict.ContainsKey("TOTAL_ALLOCATED_QTY"))
                {
                    this.Order.TOTAL_ALLOCATED_QTY += qtyDict["TOTAL_ALLOCATED_QTY"];
                }
                return;
            }
            var val = CommonMethod.ExecuteUpdateQtySqlCommand(this._unitOfWork, "shipping_order", qtyDict
                , new Dictionary<string, string>() { { "SHIPPING_ORDER_ID", this._order.SHIPPING_ORDER_ID } }, "+", eUnit?.ExecuteSql);
            // Exactly one order row must be updated.
            if (val != 1)
            {
                throw new BusinessException(C.R("Processor_000079"));
            }
        }
        /// <summary>
        /// 更新订单数据
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            // Uses the raw dictionary quantities, not the GetDetailQty conversion that
            // UpdateDetail applies.
            var totalQty = pickDetails.Sum(n => n.Value);
            UpdateOrderQty(totalQty);
        }

        /// <summary>
        /// 检查分配明细允许拣货
        /// </summary>
        /// <param name="pick"></param>
        private void CheckShippingRule(shipping_pick_detail pick)
        {
            lot_attribute lotAttribute = null;
            if (_lotAttritebutes != null)
            {
                // The lot attribute, when attributes are loaded, is the first whose LOT matches
                // the pick's LOT; otherwise null goes to the rule check.
                lotAttribute = _lotAttritebutes.FirstOrDefault(n => n.LOT == pick.LOT);
            }
            // The "Pick" rule check returns an error message, and any non-empty message stops the
            // run.
            var errMessage = _cacheConfig.ShippingRuleCheck(_detail, "Pick", _whModel, pick, _cacheOwnerInfo, Order, OrderPartner, OrderTransport, OrderUdf, lotAttribute);
            if (!string.IsNullOrEmpty(errMessage))
            {
                throw new BusinessException(errMessage);
            }
        }
        /// <summary>
        /// 检查拣货量
        /// </summary>
        /// <param name="allocatedQty">拣货量</param>
        private void CheckPickedQty(decimal allocatedQty)
        {
            // Rejects a quantity of 0 or less and is used by both cancel paths. In
            // ReviewCancelPick this is what throws when review has kept the whole picked quantity.
            if (allocatedQty <= 0)
            {
                throw new BusinessException(C.R("Processor_000080"));
            }
        }

        /// <summary>
        /// 检查分配量
        /// </summary>
        /// <param name="allocatedQty">分配量</param>
        private void CheckAllocatedQty(decimal allocatedQty)
        {
            //检查分配量
            if (allocatedQty <= 0)
            {
                // ManualExceute uses this to reject a pick quantity of 0 or less.
                throw new BusinessException(C.R("Processor_000081"));
            }
        }

        private void UpdateInventory(InvTransRecord invTransRecord, shipping_pick_detail pick,
            decimal allocatedQty)
        {
            var eInvSpP = new DTO.Proc.SP_INVENTORY_EXECUTE();
            // The order line's volume, weights and unit price are passed with the inventory call.
            eInvSpP.P_VOLUME = _detail.VOLUME;
            eInvSpP.P_GROSS_WGT = _detail.GROSS_WGT;
            eInvSpP.P_NET_WGT = _detail.NET_WGT;
            eInvSpP.P_UNIT_PRICE = _detail.UNIT_PRICE;
            // Cancelling passes 0 minus the quantity with flag "N" and returns; picking passes the
            // quantity with "Y". Without the wrapped unit of work, picking hands _execSql to the
            // call while cancelling hands null.
            if (IsForward)
            {
                invTransRecord.ExecuteSpInventory(
                    this._unitOfWork,
                    pick,
                    "shipping_pick_detail", "N",
                    DTO.Enum.InvOperationType.Pick,
                    CommonMethod.GetDecReduce(new decimal?[] { 0, allocatedQty }), eInvSpP, false, this._isEnableUnitWorkWrap ? this._unitOfWorkWrap?.ExecuteSql : null);
                return;
            }
            invTransRecord.ExecuteSpInventory(
                this._unitOfWork,
                pick,
                "shipping_pick_detail", "Y",
                DTO.Enum.InvOperationType.Pick,
                allocatedQty, eInvSpP, false, this._isEnableUnitWorkWrap ? this._unitOfWorkWrap?.ExecuteSql : this._execSql, null, this.InventoryExecuteType);
        }

        protected override void CheckShippingOrderStatus(bool isForward = false)
        {
            // Reads the IsForward property, not the argument. When cancelling, an order line with
            // any reviewed quantity is rejected before the base checks run.
            if (this.IsForward == true && (this.Detail.REVIEWED_QTY ?? 0) > 0)
            {
                throw new BusinessException(C.R("Processor_000082"));
            }
            base.CheckShippingOrderStatus(isForward);
        }

        /// <summary>
        /// 是否启用串号管理
        /// </summary>
        private bool IsSerial
        {
            get
            {
                // Looked up again on every read from the SKU rule for the order line's owner and
                // SKU; only "Y" counts.
                var skuRule = _cacheOwnerInfo.GetSkuRule(Detail.SKU_OWNER_ID, Detail.SKU_ID);
                return skuRule != null && skuRule.IS_SERIAL == "Y";
            }
        }

        /// <summary>
        /// 出库串号信息
        /// </summary>
        /// <returns></returns>
        private List<shipping_serial_detail_history> GetSerialHistorys()
        {
            // Returns the history rows for the order line's order, SKU and owner across all its
            // lines and statuses; callers filter them.
            return _repository
                .GetQueryableByQuery<shipping_serial_detail_history>(n => n.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID &&
                n.SKU_ID == Detail.SKU_ID && n.OWNER_ID == Detail.OWNER_ID, false)
                .ToList();
        }

        /// <summary>
        /// 获取串号
        /// </summary>
        /// <returns></returns>
        private List<inv_serial> GetInvSerial(List<string> serialNos)
        {
            // Returns the inventory serials of the line's SKU and owner whose numbers are in the
            // list.
            return _repository.GetByQuery<inv_serial>(n => n.SKU_ID == Detail.SKU_ID
                && n.OWNER_ID == Detail.OWNER_ID && serialNos.Contains(n.SERIAL_NO), true, false);
        }

        /// <summary>
        /// The line's picks this run works on: when cancelling (IsForward) those holding picked
        /// quantity, when picking those holding allocated quantity.
        /// </summary>
        private List<shipping_pick_detail> GetPicks(string shippingOrderId, decimal lineId)
        {
            if (IsForward)
            {
                return _repository.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId && n.PICKED_QTY > 0);
            }
            return _repository.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.ORDER_LINE_ID == lineId && n.ALLOCATED_QTY > 0);
        }

        /// <summary>
        /// Splits a new pick line (new PICK_ID, nothing picked or shipped yet) off the pick: with
        /// a quantity it takes that much of the allocation, without one all that is still
        /// allocated. The caller saves the new line.
        /// </summary>
        private shipping_pick_detail Split(shipping_pick_detail pick, decimal? qty = null)
        {
            // Example: with allocated 10, Split(pick, 4) gives a new line allocated 4 and leaves
            // 6, while Split(pick) moves all 10 and leaves 0.
            var splitQty = qty ?? pick.ALLOCATED_QTY.GetValueOrDefault();
            var newPick = WmsAutoMapper.Mapper.Map<shipping_pick_detail, shipping_pick_detail>(pick);
            // The PICK_ID comes from the "SHIPPING_PICK_DETAIL" number sequence.
            newPick.PICK_ID = nextNumGenProvide.GetNextNum("SHIPPING_PICK_DETAIL");
            newPick.ALLOCATED_QTY = splitQty;
            newPick.PICKED_QTY = 0;
            newPick.SHIPPED_QTY = 0;
            newPick.PICKED_BY = null;
            newPick.PICKED_DATE = null;
            pick.ALLOCATED_QTY = CommonMethod.GetDecReduce(new decimal?[] { pick.ALLOCATED_QTY, splitQty });
            _baseService.AutoFillModelData(newPick);
            return newPick;
        }

        /// <summary>
        /// Moves the stock of the quantity this run handles on the pick (its pickDetails value; a
        /// line split off in this run, not a key there, handles its whole picked quantity) and
        /// writes the inventory transactions: the pick pair when picking, the cancel pair when
        /// cancelling (IsForward).
        /// </summary>
        private void Save(shipping_pick_detail pick)
        {
            decimal qty;
            // A null dictionary, or a line that is not a key, falls back to PICKED_QTY. For a line
            // split off and picked in this run, that is exactly the quantity picked.
            if (pickDetails == null || !pickDetails.TryGetValue(pick, out qty))
            {
                qty = pick.PICKED_QTY.GetValueOrDefault();
            }
            // Stock moves first, then the transaction records are written, both in the direction
            // that IsForward sets.
            UpdateInventory(_invTransRecord, pick, qty);
            var wrap = _isEnableUnitWorkWrap ? _unitOfWorkWrap : null;
            if (IsForward)
            {
                _invTransRecord.SaveCancelPickInvTrans(_context, _unitOfWork, pick, qty, wrap);
            }
            else
            {
                _invTransRecord.SavePickInvTrans(_context, _unitOfWork, pick, qty, unitOfWorkWrap: wrap);
            }
        }

        /// <summary>
        /// 检查复核容器信息: a pick already bound to a shipping container cannot be taken back,
        /// unless the options ignore containers (as ShippingProcessor.CheckShippingContainer).
        /// </summary>
        private void CheckShippingContainerReviewed(List<shipping_pick_detail> picks)
        {
            if (_options != null && _options.IsIgnoreContainer)
            {
                return;
            }
            if (picks.Any(n => SCM.WMS7.Service.Outbound.ShippingContainerService.IsBind(n)))
            {
                throw new BusinessException(C.R("Processor_000108"));
            }
        }

        /// <summary>
        /// 取消拣货串号: for a serial-managed SKU, the serials scanned (still New) on the pick's
        /// order line and lot are released, as CancelSerialShip does for the whole order.
        /// </summary>
        private void CancelSerials(shipping_pick_detail pick)
        {
            if (IsSerial == false) { return; }
            // The histories are read once for each cancelled pick and filtered in memory.
            var serialHistorys = GetSerialHistorys().Where(n => n.ORDER_LINE_ID == pick.ORDER_LINE_ID && n.LOT == pick.LOT
                && n.SHIPPING_SERIAL_STATUS == DTO.Enum.ShippingOrderSerialStatus.New).ToList();
            if (serialHistorys.Any())
            {
                serialHistorys.ForEach(f => { _repository.Delete(f); });
                foreach (var item in GetInvSerial(serialHistorys.Select(n => n.SERIAL_NO).ToList()))
                {
                    item.SERIAL_STATUS = DTO.Enum.ShippingOrderSerialStatus.New;
                }
            }
        }

        /// <summary>
        /// 取消串号出库
        /// </summary>
        public void CancelSerialShip()
        {
            // Deletes every history row of the order for this SKU and owner, whatever its line,
            // lot or status, and sets each matching inventory serial back to New. Nothing is
            // committed here.
            if (IsSerial == false) { return; }
            var shippingSerialHistorys = GetSerialHistorys();
            if (shippingSerialHistorys.Any())
            {
                shippingSerialHistorys.ForEach(f => { _repository.Delete(f); });
                foreach (var item in GetInvSerial(shippingSerialHistorys
                    .Select(n => n.SERIAL_NO).ToList()))
                {
                    item.SERIAL_STATUS = DTO.Enum.ShippingOrderSerialStatus.New;
                }
            }
        }
    }
}
