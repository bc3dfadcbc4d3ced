/*
 * Completes shipping for a batch of outbound orders by using up the lpn_detail carton records
 * behind their shipping detail histories. Handle loads the order ids, the histories grouped by
 * order, and the in-inventory lpn_detail rows grouped by LPN. It then walks each order, checking
 * every LPN of the order before deducting any quantity or setting any row to InScanOut. The ids of
 * consumed histories collect in _shippingHistiryIds and are marked SDH_UDF1 = "Y" at the end. The
 * lpn_detail groups are shared by all orders, so each order sees what earlier orders used up.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.Solviria;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.EFEx.DynamicSearch;
using SCM.WMS7.Service.Jobs;
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicSearch = Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.JobService
{
    public partial class ShippingCompletedProcessService : BaseJobService<ShippingCompletedProcessRequestDTO>
    {
        private List<String> _orderIds;

        /// <summary>
        /// Ids of histories consumed by processed orders; both process methods add to it and
        /// UpdateShippingHistoryInfo reads it, so it is created in the constructor to allow
        /// AddRange.
        /// </summary>
        private List<String> _shippingHistiryIds;
        /// <summary>
        /// Histories that have both LPN_ID and LOC, keyed by SHIPPING_ORDER_ID; null until
        /// LoadAllShippingDetailHistorys runs.
        /// </summary>
        private Dictionary<String, List<shipping_detail_history>> _allShippingDetailHistoryGroup;

        /// <summary>
        /// In-inventory lpn_detail rows keyed by TO_LPN_ID, loaded once for the whole job; every
        /// order changes these same objects, so reduced QTY and InScanOut statuses carry over to
        /// later orders.
        /// </summary>
        private Dictionary<String, List<lpn_detail>> _lpnDetailGroup;
        private List<String> _gridPortIds;

        public ShippingCompletedProcessService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            _shippingHistiryIds = new List<String>();
            _allShippingDetailHistoryGroup = null;
            _lpnDetailGroup = null;
        }

        /// <summary>
        /// Returns the request's owner, order type and order status under their column names.
        /// </summary>
        protected override Dictionary<string, object> BuildSearch()
        {
            return new Dictionary<string, object>()
            {
                {"OWNER_ID",_requestParam.OWNER_ID },
                {"ORDER_TYPE_SC",_requestParam.ORDER_TYPE_SC },
                {"ORDER_STATUS_SC",_requestParam.ORDER_STATUS_SC },
            };
        }

        /// <summary>
        /// The order of calls matters: the loads read what Fill gathered, processing needs both
        /// groups, and the marking step uses the ids collected during processing. Either load
        /// throws when it finds nothing, and that ends the whole job, not just one order.
        /// </summary>
        protected override void Handle()
        {
            _orderIds = GetShippingOrderIds();
            // The SDH_UDF1 != "Y" predicate pairs with the "Y" written by
            // UpdateShippingHistoryInfo, so histories completed in an earlier run are left out.
            _shippingRelatedData.Fill(_orderIds, new List<shipping_order>(), null, null, null, null, null, null, null, null, null, new List<shipping_detail_history>(), null, null, x => x.SDH_UDF1 != "Y", null, null, null, null);

            LoadAllShippingDetailHistorys();
            LoadlpnDetails();

            BusinessProcess();
            UpdateShippingHistoryInfo();
            UpdateGridPortInfo();
        }

        /// <summary>
        /// Frees the grid ports of the shipped cartons (_gridPortIds): their STATUS goes back to New, as
        /// ShippingAddtionalProcess.ReleaseGridPort frees them; saved with the job's unit of work.
        /// </summary>
        private void UpdateGridPortInfo()
        {
            if (_gridPortIds == null || _gridPortIds.Count == 0)
            {
                return;
            }
            _repo.GetByQuery<grid_port>(x => _gridPortIds.Contains(x.GRID_PORT_ID)).ForEach(x => { x.STATUS = GridPortStatus.New; });
        }


        private void LoadAllShippingDetailHistorys()
        {
            // Rows without LPN_ID or LOC are dropped before grouping; if none remain for any
            // order, the job fails with the "no matching shipping details" error.
            List<shipping_detail_history> sdhsGroup = _shippingRelatedData.GetAllShippingDetailHistorys().Where(x => !x.LPN_ID.IsNull() && !x.LOC.IsNull()).ToList();
            if (sdhsGroup.IsEmpty())
            {
                throw new BusinessException(C.R("没有查询到符合条件的发货明细"));
            }
            _allShippingDetailHistoryGroup = sdhsGroup.GroupBy(x => x.SHIPPING_ORDER_ID).ToDictionary(x => x.Key, y => y.ToList());
        }

        private void LoadlpnDetails()
        {
            List<string> lpnIds = _allShippingDetailHistoryGroup.SelectMany(x => x.Value).Select(x => x.LPN_ID).Distinct().ToList();
            // Only rows still InInventory whose TO_LPN_ID matches an LPN in the histories are
            // loaded; TO_LPN_ID is the key used by every lookup below.
            List<lpn_detail> fromSource = _repo.GetByQuery<lpn_detail>(x => lpnIds.Contains(x.TO_LPN_ID) && x.STATUS == (int)LpnDetailStatus.InInventory).ToList();
            if (fromSource.IsEmpty())
            {
                throw new BusinessException(C.R("没有查询到符合条件的箱码"));
            }
            _lpnDetailGroup = fromSource.GroupBy(x => x.TO_LPN_ID).ToDictionary(x => x.Key, y => y.ToList());
        }

        private void BusinessProcess()
        {
            foreach (String orderId in _orderIds)
            {
                // Each order has its own try block: an exception is logged with AddErrorLog and
                // the loop moves on to the next order. ValidateQty checks every LPN before any
                // deduction, so an order that fails validation leaves the lpn_detail rows
                // unchanged.
                try
                {
                    //加载该出库单相关数据
                    _shippingRelatedData.Register(orderId);
                    // These methods read the current order through _shippingRelatedData.OrderId,
                    // so they must run after Register.
                    CheckShippingDetailHistorysIsEmpty();
                    ValidateQty();
                    //对发货明细快照按箱码拆分处理
                    foreach (var group in _allShippingDetailHistoryGroup[orderId].GroupBy(x => x.LPN_ID))
                    {
                        // An LPN with exactly one lpn_detail row is handled as a quantity and its
                        // QTY is reduced; an LPN with several rows has each row counted as one
                        // carton.
                        if (IsSingle(group.Key))
                        {
                            SingleLpnDetailProcess(group.Key, group.ToList());
                        }
                        else
                        {
                            MultipleLpnDetailProcess(group.Key, group.ToList());
                        }
                    }
                }
                catch (Exception ex)
                {
                    //订单级错误捕获
                    AddErrorLog(ex.Message);
                }
            }
        }


        private void CheckShippingDetailHistorysIsEmpty()
        {
            String orderId = _shippingRelatedData.OrderId;
            if (!_allShippingDetailHistoryGroup.ContainsKey(orderId) || _allShippingDetailHistoryGroup[orderId].IsEmpty())
            {
                throw new BusinessException(C.R("出库单[" + orderId + "]没有查询到符合条件的发货明细"));
            }
        }

        private void ValidateQty()
        {
            foreach (var groups in _allShippingDetailHistoryGroup[_shippingRelatedData.OrderId].GroupBy(x => x.LPN_ID))
            {
                var lpn = groups.Key;
                CheckLpnDetailIsEmpty(lpn);
                //单拆或整箱
                if (IsSingle(lpn))
                {
                    SingleLpnDetailProcessBeforeCheck(groups.Key, groups.ToList());
                }
                //多拆
                else
                {
                    MultipleLpnDetailProcessBeforeCheck(groups.Key, groups.ToList());
                }
            }
        }

        private void CheckLpnDetailIsEmpty(string lpn)
        {
            // Checking the key here keeps IsSingle and the process methods from failing with
            // KeyNotFoundException on an LPN that has no in-inventory rows.
            if (!_lpnDetailGroup.ContainsKey(lpn) || _lpnDetailGroup[lpn].IsEmpty())
            {
                throw new BusinessException(C.R("LPN[" + lpn + "]没有查询到收货状态的箱码"));
            }
        }
        private bool IsSingle(string lpn)
        {
            return _lpnDetailGroup[lpn].Count == 1;
        }
        private decimal GetShippingQty(List<shipping_detail_history> sdhs)
        {
            // Sum skips null SHIPPED_QTY values, so they count as zero.
            return sdhs.Sum(x => x.SHIPPED_QTY) ?? 0;
        }
        private void SingleLpnDetailProcessBeforeCheck(string lpn, List<shipping_detail_history> shippingHistoryList)
        {
            string orderId = _shippingRelatedData.OrderId;
            decimal qty = GetShippingQty(shippingHistoryList);
            lpn_detail detail = _lpnDetailGroup[lpn].FirstOrDefault();
            // Example: detail QTY 5 with histories of 2 and 4 gives 6 > 5, so the order is
            // rejected. QTY is what earlier orders in this job left.
            if (qty > detail.QTY)
            {
                throw new BusinessException(C.R("订单[" + orderId + "]LPN[" + lpn + "]发货箱数大于对应的箱码数量"));
            }
        }

        private void SingleLpnDetailProcess(string lpn, List<shipping_detail_history> shippingHistoryList)
        {
            string orderId = _shippingRelatedData.OrderId;
            decimal qty = GetShippingQty(shippingHistoryList);
            lpn_detail detail = _lpnDetailGroup[lpn].FirstOrDefault();
            // Example: QTY 10 with shipments of 3 and 4 leaves QTY 3, and the row stays
            // InInventory for later orders; a shipment of 10 leaves 0 and the row becomes
            // InScanOut.
            detail.QTY -= qty;
            if (detail.QTY <= 0)
            {
                detail.STATUS = LpnDetailStatus.InScanOut.Ordinal();
            }
            _shippingHistiryIds.AddRange(shippingHistoryList.Select(x => x.SHIPPING_HISTORY_ID).ToList());
        }

        private void MultipleLpnDetailProcessBeforeCheck(string lpn, List<shipping_detail_history> shippingHistoryList)
        {
            string orderId = _shippingRelatedData.OrderId;
            List<lpn_detail> av = _lpnDetailGroup[lpn];
            // The history's LOT_ATTR01 is matched to PRODUCT_LOT_NO, and each InInventory row of
            // that lot counts as one carton. Example: 3 shipped against 2 such rows fails.
            var lotAttrGroups = shippingHistoryList.GroupBy(x => x.LOT_ATTR01);
            foreach (var item in lotAttrGroups)
            {
                decimal totalShippingQty = GetShippingQty(item.ToList());
                var availables = av.Where(x => x.PRODUCT_LOT_NO == item.Key && x.STATUS == LpnDetailStatus.InInventory.Ordinal()).ToList();
                if (totalShippingQty > availables.Count)
                {
                    throw new BusinessException(C.R("订单[" + orderId + "]LPN[" + lpn + "]生产批号[" + item.Key + "]发货箱数大于对应的箱码数量"));
                }
            }
        }

        private void MultipleLpnDetailProcess(string lpn, List<shipping_detail_history> shippingHistoryList)
        {
            string orderId = _shippingRelatedData.OrderId;
            List<lpn_detail> av = _lpnDetailGroup[lpn];
            // Here the history ids are recorded before the per-lot loop, while the single case
            // records them after its deduction; either way every history of the LPN is included.
            _shippingHistiryIds.AddRange(shippingHistoryList.Select(x => x.SHIPPING_HISTORY_ID).ToList());
            var lotAttrGroups = shippingHistoryList.GroupBy(x => x.LOT_ATTR01);
            foreach (var item in lotAttrGroups)
            {
                var orderedShippingHistoryList = item.OrderBy(x => x.CREATED_DATE).ToList();
                decimal totalShippingQty = GetShippingQty(orderedShippingHistoryList);

                // Takes the newest rows of the lot by CREATED_DATE, as many as the shipped
                // quantity; Convert.ToInt32 rounds fractional values half to even. Example: 3
                // shipped with five rows in the lot sets the three latest to InScanOut and leaves
                // two for later orders.
                var availables = av.Where(x => x.PRODUCT_LOT_NO == item.Key && x.STATUS == LpnDetailStatus.InInventory.Ordinal()).OrderByDescending(x => x.CREATED_DATE).Take(Convert.ToInt32(totalShippingQty)).ToList();
                
                availables.ForEach(l =>
                {
                    l.STATUS = LpnDetailStatus.InScanOut.Ordinal();
                });
            }
        }

        private void UpdateShippingHistoryInfo()
        {
            if (_shippingHistiryIds.IsEmpty())
            {
                return;
            }
            // Ids are sent in blocks of up to 1000 per BatchUpdate call, each call setting
            // SDH_UDF1 to "Y" on the matching histories; the loop stops only when IsProcessEnd
            // reports that every block has been taken.
            BatchProcess<string> batch = new BatchProcess<string>(_shippingHistiryIds, 1000);
            while (!batch.IsProcessEnd)
            {
                UnitOfWorkWrap.BatchUpdate<shipping_detail_history>(new DynamicSearch.Model.QueryModel()
                {
                    Items = new List<DynamicSearch.Model.ConditionItem> { new DynamicSearch.Model.ConditionItem(nameof(shipping_detail_history.SHIPPING_HISTORY_ID), DynamicSearch.Model.QueryMethod.In, batch.GetProcessData()) }
                }
                , new shipping_detail_history() { SDH_UDF1 = "Y" });
            }
        }
    }
}
