/*
 * Validates a scanned serial barcode for one shipping order, which may belong to a wave, and works
 * out which shipping_pick_detail rows the shipped quantity is taken from. Scan runs the order, SKU
 * and serial-rule checks and parses the barcode into _serialQuery. It then loads candidate pick
 * rows with newBuildPickDetail, and CheckPickQty narrows them to the current order's rows that
 * still have quantity open. GeneratePickInfo then spreads the shipped quantity over those rows.
 * The shipped quantity is the sum of the serials' PACK_QTY, and the result is a dictionary from
 * pick row to quantity. The methods share state through inherited fields (_pickDetails,
 * _serialQuery, _orderId, _shippingOrder, _options), so Scan or a builder must fill _pickDetails
 * and _serialQuery before the allocation methods read them.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Ex;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.ExceptionEx;


namespace SCM.WMS7.Service.Common.Processor.Serial
{
    public class WaveSerialShippedService : SerialService
    {
        /// <summary>
        /// Filled by BuildRedirectedPickDetail: one row per direct allocation that maps a pick to
        /// itself, then rows that move picked quantity from other orders' picks onto this order's
        /// picks.
        /// </summary>
        public List<temp_redirected_pick_detail> _processRedirectedPickDetails;
        public WaveSerialShippedService(Quantum.Framework.IWmsWorkContext unity) : base(unity) { }
        /// <summary>
        /// Loads the current SKU's pick rows that are neither cancelled nor closed. With the
        /// redirected-pick option and a wave, it takes rows from every order in the wave; otherwise
        /// it takes only the current order's rows that have something picked.
        /// </summary>
        public void BuildPickDetailForRedirectedPick(params string[] skuProperties)
        {
            int[] invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            DefaultLambdaExpression<shipping_pick_detail> expression = new DefaultLambdaExpression<shipping_pick_detail>(n => !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.SKU_ID == _skuId);
            if (_options != null && _options.IsRedirectedPickShipped && !string.IsNullOrEmpty(_shippingOrder.WAVE_ID))
            {
                // Every order id listed in the wave becomes a candidate, so picked stock on
                // sibling orders can be drawn on.
                List<string> orderIds = _crud.GetByQuery<wave_detail>(n => n.WAVE_ID == _shippingOrder.WAVE_ID).Select(n => n.SHIPPING_ORDER_ID).ToList();
                expression.Contains("SHIPPING_ORDER_ID", orderIds);
            }
            else
            {
                expression.Append("SHIPPING_ORDER_ID", _orderId);
                expression.Append(n => n.PICKED_QTY > 0);
            }
            _pickDetails = _crud.GetQueryableByQuery(expression.GetExpression()).ToList();
            if (_options != null && _options.IsRedirectedPickShipped && !string.IsNullOrEmpty(_shippingOrder.WAVE_ID))
            {
                // The current order's rows stay if they have any allocated or picked quantity.
                // Rows of other orders stay only with picked quantity, because only picked stock
                // can be redirected.
                _pickDetails = _pickDetails.Where(
                    n => (n.SHIPPING_ORDER_ID == _orderId && (n.ALLOCATED_QTY + n.PICKED_QTY > 0)) ||
                n.SHIPPING_ORDER_ID != _orderId && n.PICKED_QTY > 0
                ).ToList();
            }
            // With no SKU properties passed, no lot filtering happens and every loaded row is
            // kept.
            if (_pickDetails.Count > 0 && skuProperties.Length > 0)
            {
                string[] lotIds = _pickDetails.Select(n => n.LOT).Distinct().ToArray();
                var query = _crud.GetQueryableByQuery<lot_attribute>(n => lotIds.Contains(n.LOT) && skuProperties.Contains(n.SKU_PROPERTY) && n.SKU_ID == _skuId);
                if (_options != null)
                {
                    // BOM shipping keeps only lots whose LOT_ATTR01 is set. Non-BOM shipping keeps
                    // only lots where it is empty. With no options at all, this check is skipped.
                    if (_options.IsBomShipped)
                    {
                        query = query.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR01));
                    }
                    else
                    {
                        query = query.Where(n => string.IsNullOrEmpty(n.LOT_ATTR01));
                    }
                }
                List<string> validLotIds = query.Select(n => n.LOT).ToList();
                // Rows are filtered only when some lots failed. For example, 3 distinct lots with
                // 2 valid ones drops every row of the third lot.
                if (validLotIds.Count != lotIds.Length)
                {
                    _pickDetails = _pickDetails.Where(n => validLotIds.Contains(n.LOT)).ToList();
                }
            }
        }

        /// <summary>
        /// Used by Scan. Starts from the current order and, for a wave, adds the other wave orders.
        /// It then keeps only ids whose shipping_udf row has SO_UDF23 not equal to "Y". Unlike
        /// BuildPickDetailForRedirectedPick, it applies no picked-quantity filter.
        /// </summary>
        public void newBuildPickDetail(params string[] skuProperties)
        {
            int[] invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
            List<string> orderIds = new List<string>() { _shippingOrder.SHIPPING_ORDER_ID };
            if (!string.IsNullOrEmpty(_shippingOrder.WAVE_ID))
            {
                List<wave_detail> orderList = _crud.GetByQuery<wave_detail>(n => n.WAVE_ID == _shippingOrder.WAVE_ID);
                orderIds.AddRange(orderList.Where(w => w.SHIPPING_ORDER_ID != _shippingOrder.SHIPPING_ORDER_ID).Select(n => n.SHIPPING_ORDER_ID).ToList());
                // This replaces the list with ids found in shipping_udf, so an order, the current
                // one included, is dropped if its udf row is missing or flagged "Y".
                orderIds = _crud.GetQueryableByQuery<shipping_udf>(q => orderIds.Contains(q.SHIPPING_ORDER_ID) && (q.SO_UDF23 != "Y" || q.SO_UDF23 == null)).Select(s => s.SHIPPING_ORDER_ID).ToList();
            }
            _pickDetails = _crud.GetByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == _skuId && !invalidStatus.Contains(n.ORDER_STATUS_SC));
            if (_pickDetails.Any() && skuProperties.Length > 0)
            {
                string[] lotIds = _pickDetails.Select(n => n.LOT).Distinct().ToArray();
                var query = _crud.GetQueryableByQuery<lot_attribute>(n => lotIds.Contains(n.LOT) && skuProperties.Contains(n.SKU_PROPERTY) && n.SKU_ID == _skuId);
                if (_options != null)
                {
                    if (_options.IsBomShipped)
                    {
                        query = query.Where(n => !string.IsNullOrEmpty(n.LOT_ATTR01));
                        // When a suit code is set, BOM lots must carry exactly that code in
                        // LOT_ATTR01, not just any value.
                        if (!string.IsNullOrEmpty(_suitCodeId))
                        {
                            query = query.Where(n => n.LOT_ATTR01 == _suitCodeId);
                        }
                    }
                    else
                    {
                        query = query.Where(n => string.IsNullOrEmpty(n.LOT_ATTR01));
                    }
                }
                List<string> validLotIds = query.Select(n => n.LOT).ToList();
                if (validLotIds.Count != lotIds.Length)
                {
                    _pickDetails = _pickDetails.Where(n => validLotIds.Contains(n.LOT)).ToList();
                }
            }
        }
        /// <summary>
        /// Checks run in a fixed order. Order, SKU and serial-rule checks come before the barcode
        /// is parsed. Interception and repeat checks come before the shipped check and the
        /// pick-quantity, stock and check-code checks. ProcessSerial runs last, and only when
        /// processSerial is true.
        /// </summary>
        public override void Scan(string serialNo, string skuProperty, string checkCode, bool processSerial = true, bool isAssignSerialShip = false)
        {
            var timeSpan = DateTime.Now;
            CheckOrderExist();
            CheckSkuRule();
            CheckSerialRule();
            CheckSerialRuleShippingTypeSkuProperty(skuProperty);
            _serialQuery = GetSerialByBarcode(serialNo);
            LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-a、解析验证序列号耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));

            // All-zero or simulated serials skip every serial-level check. Only the pick quantity
            // is checked, and the method returns before the serial lists are written back at the
            // end.
            if (_serialQuery.IsAllZero || IsSimulateSerial())
            {
                timeSpan = DateTime.Now;
                newBuildPickDetail(skuProperty);
                LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-全0序列号：验证拣货数量,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));
                CheckPickQty();
                return;
            }

            _analyzeSerials = _serialQuery.SERIAL_NO_LIST;
            _serialEntities = _serialQuery.SerialList;

            timeSpan = DateTime.Now;
            // For assigned-serial shipping, the order must pass the single-detail check and the
            // serial must match the assigned one before interception runs.
            if (isAssignSerialShip)
            {
                CheckOrderDetailSingle();
                CheckMatchAssignSerial();
            }
            ProcessInterceptSerial();
            LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-b、序列号拦截,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));

            timeSpan = DateTime.Now;
            ProcessRepeatSerial();
            LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-c、重复性检验,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));


            // The later checks run only while _serialEntities still holds serials after the
            // interception and repeat steps. Otherwise the else branch throws.
            if (_serialEntities.Count > 0)
            {
                timeSpan = DateTime.Now;
                CheckSerialShipped();
                LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-d、验证序列号是否发货,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));

                timeSpan = DateTime.Now;
                // Pick rows must be rebuilt here because CheckPickQty reads _pickDetails and
                // narrows it for the later allocation.
                newBuildPickDetail(skuProperty);
                CheckPickQty();
                LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-e、验证拣货数量,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));

                timeSpan = DateTime.Now;
                CheckSerialRuleShippingTypeReceivingRecord();
                LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-f、验证库存,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));

                timeSpan = DateTime.Now;
                CheckSkuCheckCode(checkCode);
                LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-g、验证货品校验码,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));

                if (processSerial)
                {
                    timeSpan = DateTime.Now;
                    ProcessSerial(serialNo, skuProperty, checkCode);
                    LogEx.LogInfo(string.Format("ScanSerialAndShippedBySku-处理序列号,耗时{0}ms", (DateTime.Now - timeSpan).TotalMilliseconds));
                }
            }
            else
            {
                // _serialQuery is cleared before throwing. The error reports intercepted serials
                // first, then serials that already exist, and only then a generic failure with the
                // scanned barcode.
                _serialQuery = new SerialNOQueryDTO();
                if (_interceptSerials.Any())
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000036"), string.Join(",", _interceptSerials)));
                }
                if (_existSerials.Any())
                {
                    throw new BusinessException(string.Format(C.R("Processor_Serial_000037"), string.Join(",", _existSerials)));
                }
                throw new BusinessException(string.Format(C.R("Processor_Serial_000038"), serialNo));
            }
            // The working lists are copied back so callers reading _serialQuery see what is left
            // after interception and the repeat checks.
            _serialQuery.SERIAL_NO_LIST = _analyzeSerials;
            _serialQuery.SerialList = _serialEntities;
        }
        /// <summary>
        /// Checks in two stages that the shipped quantity fits. First the loaded rows' picked minus
        /// async quantity must cover it. Then, after narrowing to the current order, the allocated
        /// plus picked minus reviewed minus async quantity must cover it.
        /// </summary>
        private void CheckPickQty()
        {
            // No row for the current order means the SKU property filter left nothing for it.
            if (!_pickDetails.Any(n => n.SHIPPING_ORDER_ID == _orderId))
            {
                throw new BusinessException($"与{C.R("SKU_PROPERTY")}不符");
            }
            var qty = GetShipedQty();
            decimal remainQty = _pickDetails.Sum(n => n.PICKED_QTY - n.ASYNC_QTY) ?? 0;
            // Example: shipped 5 against wave rows with picked 10 and async 2 gives 8, which
            // passes. A current-order row with allocated 0, picked 4, reviewed 1 and async 0 then
            // gives 3, so the second check throws.
            if (remainQty < qty)
            {
                throw new BusinessException(C.R("发货数量" + qty.ToString("F0") + "大于波次单下拣货数量" + remainQty.ToString("F0")));
            }
            // This narrows _pickDetails to current-order rows with open quantity, and
            // GeneratePickInfo later uses this list.
            _pickDetails = _pickDetails.Where(n => n.ALLOCATED_QTY + n.PICKED_QTY - n.REVIEWED_QTY - n.ASYNC_QTY > 0 && n.SHIPPING_ORDER_ID == _orderId).ToList();

            remainQty = _pickDetails.Sum(n => (n.ALLOCATED_QTY + n.PICKED_QTY) - n.REVIEWED_QTY - n.ASYNC_QTY) ?? 0;
            if (remainQty < qty)
            {
                throw new BusinessException(C.R("发货数量" + qty.ToString("F0") + "大于当前订单可发货数量" + remainQty.ToString("F0")));
            }
        }
        /// <summary>
        /// Builds the rows lazily, only when none are loaded yet, so rows left by an earlier Scan
        /// are returned unchanged.
        /// </summary>
        public List<shipping_pick_detail> GetPickDetails(string[] skuProperty)
        {
            if (_pickDetails == null || !_pickDetails.Any())
            {
                if (_options != null && _options.IsRedirectedPickShipped)
                {
                    BuildPickDetailForRedirectedPick(skuProperty);
                }
                else
                {
                    BuildPickDetail(skuProperty);
                }
            }
            return _pickDetails;
        }
        /// <summary>
        /// Allocates over the current order's rows only. Through ref, shippedQty comes back holding
        /// whatever could not be placed.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GenerateCurrentPickInfo(ref decimal shippedQty)
        {
            if (_pickDetails == null || _pickDetails.Count == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            if (shippedQty == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            return GeneratePickInfo(_pickDetails.Where(n => n.SHIPPING_ORDER_ID == _orderId).ToList(), ref shippedQty);
        }
        /// <summary>
        /// A passed pickDetail replaces _pickDetails. A shippedQty of 0 means the quantity is taken
        /// from the parsed serials. The leftover from the ref call stays in the local parameter and
        /// is not returned.
        /// </summary>
        public Dictionary<shipping_pick_detail, decimal> GeneratePickInfo(decimal shippedQty = 0, List<shipping_pick_detail> pickDetail = null)
        {
            if (pickDetail != null)
            {
                _pickDetails = pickDetail;
            }
            if (_pickDetails == null || _pickDetails.Count == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            shippedQty = shippedQty == 0 ? GetShipedQty() : shippedQty;
            if (shippedQty == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            return GenerateCurrentPickInfo(ref shippedQty);
        }
        /// <summary>
        /// After copying the direct allocations, it covers the rest of shippedQty for each
        /// current-order pick. Each pick's capacity is its ALLOCATED_QTY minus what is already
        /// recorded against it, and that capacity is filled from other orders' picks up to what
        /// they have picked and not yet handed out.
        /// </summary>
        private void BuildRedirectedPickDetail(Dictionary<shipping_pick_detail, decimal> currentDicPickDetail, decimal shippedQty)
        {
            string isBom = _options.IsBomShipped ? "Y" : "N";
            _processRedirectedPickDetails = new List<temp_redirected_pick_detail>();
            foreach (var p in currentDicPickDetail)
            {
                _processRedirectedPickDetails.Add(new temp_redirected_pick_detail() { GUID = CommonMethod.GenerateGUID(), FROM_PICK_ID = p.Key.PICK_ID, TO_PICK_ID = p.Key.PICK_ID, QTY = p.Value, SHIPPING_ORDER_ID = _orderId, IS_BOM = isBom });
            }
            var remainQty = shippedQty;
            // With nothing left over, only the self-mapping rows are kept.
            if (remainQty == 0)
            {
                return;
            }
            var sourcepickDetails = _pickDetails.Where(n => n.SHIPPING_ORDER_ID == _orderId).ToList();
            var redirectedpickDetails = _pickDetails.Where(n => n.SHIPPING_ORDER_ID != _orderId).ToList();
            decimal allocatedQty = 0, occupiedQty = 0, reduceQty = 0;
            foreach (var pick in sourcepickDetails)
            {
                occupiedQty = _processRedirectedPickDetails.Where(n => n.TO_PICK_ID == pick.PICK_ID).Sum(n => n.QTY) ?? 0;
                // Example: a pick with ALLOCATED_QTY 5 that already has 2 recorded against it can
                // take 3 more, and that is then capped at remainQty.
                allocatedQty = (pick.ALLOCATED_QTY - occupiedQty) ?? 0;
                if (allocatedQty <= 0)
                {
                    continue;
                }
                if (remainQty == 0)
                {
                    break;
                }
                if (allocatedQty > remainQty)
                {
                    allocatedQty = remainQty;
                }
                foreach (var redirected in redirectedpickDetails)
                {
                    // Earlier redirections out of this pick count against its picked quantity, so
                    // the same picked stock is not handed out twice.
                    occupiedQty = _processRedirectedPickDetails.Where(n => n.FROM_PICK_ID == redirected.PICK_ID).Sum(n => n.QTY) ?? 0;
                    reduceQty = CommonMethod.GetDecReduce(redirected.PICKED_QTY, occupiedQty);
                    if (reduceQty <= 0)
                    {
                        continue;
                    }

                    var toAllocatedQty = allocatedQty >= reduceQty ? reduceQty : allocatedQty;
                    _processRedirectedPickDetails.Add(new temp_redirected_pick_detail() { GUID = CommonMethod.GenerateGUID(), FROM_PICK_ID = redirected.PICK_ID, TO_PICK_ID = pick.PICK_ID, QTY = toAllocatedQty, SHIPPING_ORDER_ID = _orderId, IS_BOM = isBom });
                    allocatedQty = CommonMethod.GetDecReduce(allocatedQty, toAllocatedQty);
                    remainQty = CommonMethod.GetDecReduce(remainQty, toAllocatedQty);
                    if (allocatedQty == 0)
                    {
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Allocates shippedQty across pick rows, using each row's allocated plus picked quantity
        /// less the async quantity. It decrements shippedQty as it goes, so the caller gets back
        /// any remainder.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> GeneratePickInfo(List<shipping_pick_detail> pickDetail, ref decimal shippedQty)
        {
            var pickBoxQty = 1;
            if (pickDetail == null || pickDetail.Count == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }
            if (shippedQty == 0)
            {
                return new Dictionary<shipping_pick_detail, decimal>();
            }

            Dictionary<shipping_pick_detail, decimal> dicPickDetail = new Dictionary<shipping_pick_detail, decimal>();

            // Under the GS1 rule, a single-unit serial (PACK_QTY 1) is first placed on a row whose
            // open quantity has a partial pack left over.
            if (SerialRule != null && SerialRule.SERIAL_RULE_ID == "GS1")
            {
                if (SerialQuery.SerialList.First().PACK_QTY == pickBoxQty)
                {
                    var skuModle = Sku;
                    var packDetail = _crud.Get<pack_detail>(n => n.PACK_ID == skuModle.PACK_ID && n.PACK_LEVEL == "3");
                    decimal packQty = 1;
                    if (packDetail != null && packDetail.PACK_QTY > 0)
                    {
                        // PACK_QTY is already known to be above zero here, so packQty is never set
                        // to 0 and the modulo below is safe from division by zero.
                        packQty = packDetail.PACK_QTY ?? 0;
                    }

                    foreach (var pick in pickDetail)
                    {
                        decimal remainQty = CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(pick.ALLOCATED_QTY, pick.PICKED_QTY), pick.ASYNC_QTY);
                        if (remainQty <= 0)
                        { continue; }
                        // Example: a pack of 12 with 26 open leaves 2 loose units, so a shipped
                        // quantity of 1 goes entirely to that row.
                        var theRemain = remainQty % packQty;
                        if (theRemain > 0 && theRemain >= shippedQty)
                        {
                            dicPickDetail.Add(pick, shippedQty);
                            shippedQty = 0;
                            break;
                        }
                    }
                }
                // Fallback when no loose-unit row fits, or the serial is not a single unit: the
                // largest allocated plus picked rows are filled first.
                if (dicPickDetail.Count == 0)
                {
                    foreach (var pick in pickDetail.OrderByDescending(n => (n.ALLOCATED_QTY + n.PICKED_QTY)))
                    {
                        var remainQty = CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(pick.ALLOCATED_QTY, pick.PICKED_QTY), pick.ASYNC_QTY);

                        var toRemainQty = remainQty >= shippedQty ? shippedQty : remainQty;
                        dicPickDetail.Add(pick, toRemainQty);
                        shippedQty = CommonMethod.GetDecReduce(shippedQty, toRemainQty);
                        if (shippedQty == 0)
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // For other rules, rows are filled in list order. Rows with no open quantity are
                // skipped, and each row takes the smaller of its open quantity and what is still
                // to ship.
                foreach (var p in pickDetail)
                {
                    if (shippedQty > 0)
                    {
                        //生成PICK扣减数量
                        var remainQty = CommonMethod.GetDecReduce(CommonMethod.GetDecPlus(p.ALLOCATED_QTY, p.PICKED_QTY), p.ASYNC_QTY);
                        if (remainQty == 0)
                        {
                            continue;
                        }
                        if (shippedQty >= remainQty)
                        {
                            shippedQty = CommonMethod.GetDecReduce(shippedQty, remainQty);
                        }
                        else
                        {
                            remainQty = shippedQty;
                            shippedQty = CommonMethod.GetDecReduce(shippedQty, remainQty);
                        }
                        dicPickDetail.Add(p, remainQty);

                        if (shippedQty == 0)
                        {
                            break;
                        }
                    }
                }
            }

            return dicPickDetail;
        }

        /// <summary>
        /// The shipped quantity is the total PACK_QTY of the parsed serials. A missing query gives
        /// 0, which makes GeneratePickInfo return an empty result.
        /// </summary>
        private decimal GetShipedQty()
        {
            if (_serialQuery == null)
            {
                return 0;
            }
            return _serialQuery.SerialList.Sum(n => n.PACK_QTY) ?? 0;
        }
        public shipping_order GetOrder()
        {
            return _shippingOrder;
        }

        /// <summary>
        /// The order set by SetProcessData must exist and not be flagged cancelled (IS_CANCEL), as
        /// the outbound steps check it before going on.
        /// </summary>
        public void OrderCancelCheck()
        {
            var order = _crud.GetByID<shipping_order>(_orderId);
            if (order == null)
            {
                throw new BusinessException(C.R("出库订单[" + _orderId + "]不存在"));
            }
            if (order.IS_CANCEL == "Y")
            {
                throw new BusinessException(string.Format(C.R("Outbound_001247"), order.SHIPPING_ORDER_ID, C.R("复核")), "OT000003");
            }
        }
    }
}
