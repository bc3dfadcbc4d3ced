/*
 * Spreads a total quantity of one SKU across shipping order lines, drawing it from inventory rows
 * on one LPN, and turns the result into allocations, and optionally picks, in a single commit.
 * Callers set LpnId, may call SetShippingStep, call one Init overload and then Confirm.
 * PickDetails holds the resulting pick rows afterwards. Confirm first plans a map from order line
 * to inventory row and quantity, filling each line up to the target read from its SOD_UDF5 value.
 * It then hands leftover stock to the line with the largest ORDER_QTY, and finally runs
 * AllocationProcessor and PickProcessor for each planned pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Outbound
{
    public class ShippingDistributeService : BaseService
    {
        private IWmsWorkContext _unity;

        private CrudRepositoryBase _repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public ShippingDistributeService(IWmsWorkContext unity, CrudRepositoryBase repo)
        {
            this._unity = unity;
            this._repo = repo;
        }

        private List<shipping_order_detail> _shippingOrderDetails;

        private List<shipping_detail_udf> _shippingDetailUdfs;

        /// <summary>
        /// Quantity to distribute; Confirm rejects zero or negative values before doing anything
        /// else.
        /// </summary>
        private decimal _totalDistributedQty;

        private string _customerId;

        /// <summary>
        /// Target status for Confirm; stays 0 until SetShippingStep accepts a value, and pick
        /// processing runs only when it is at least OrderStatus.Picked.
        /// </summary>
        private int _toShippingStep;

        private string _lpnId;

        /// <summary>
        /// Filled by Confirm with the pick rows the processors produced; null until Confirm runs
        /// with at least one order line.
        /// </summary>
        public List<shipping_pick_detail> PickDetails { get; private set; }

        /// <summary>
        /// Filters the inventory rows that GetInvList reads, so it has to be set before Confirm.
        /// </summary>
        public string LpnId
        {
            get
            {
                return _lpnId;
            }
            set
            {
                _lpnId = value;
            }
        }

        /// <summary>
        /// Loaded on first read from the order lines set by Init and reused on later reads.
        /// </summary>
        public List<shipping_detail_udf> ShippingDetailUdfs
        {
            get
            {
                if (_shippingDetailUdfs == null)
                {
                    _shippingDetailUdfs = GetShippingDetailUdf();
                }
                return _shippingDetailUdfs;
            }
        }

        /// <summary>
        /// Builds one query with two conditions per order line, its order id and line id, both
        /// tagged with an OrGroup name unique to that line (ShippingDetail,0, ShippingDetail,1,
        /// ...), and returns the matching rows.
        /// </summary>
        private List<shipping_detail_udf> GetShippingDetailUdf()
        {
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(9999);
            int num = 0;
            foreach (shipping_order_detail shippingOrderDetail in _shippingOrderDetails)
            {
                string orGroup = $"ShippingDetail,{num}";
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "SHIPPING_ORDER_ID",
                    Value = shippingOrderDetail.SHIPPING_ORDER_ID,
                    OrGroup = orGroup
                });
                searchParameters.QueryModel.Items.Add(new ConditionItem
                {
                    Field = "LINE_ID",
                    Value = shippingOrderDetail.LINE_ID,
                    OrGroup = orGroup
                });
                num++;
            }
            return _repo.GetByPage<shipping_detail_udf>(searchParameters, "").ToList();
        }

        /// <summary>
        /// Runs the shared CommonMethod fill with the work context first, then the base class fill
        /// on the same model.
        /// </summary>
        public void AutoFillModelData<T>(T oraModel)
        {
            CommonMethod.AutoFillModelData(oraModel, _unity, false, true);
            base.AutoFillModelData(oraModel);
        }

        public void SetShippingStep(int step)
        {
            // Steps outside the Allocated to Shipped range are ignored, leaving the previous
            // target in place.
            if (step >= OrderStatus.Allocated && step <= OrderStatus.Shipped)
            {
                _toShippingStep = step;
            }
        }

        public void Init(List<string> shippingOrderIds, string skuId, decimal totalDistributedQty)
        {
            // Loads the lines of the given orders for the one SKU; the order of this list decides
            // which lines Confirm fills first.
            List<shipping_order_detail> shippingOrderDetails = _repo.GetByQuery<shipping_order_detail>((shipping_order_detail n) => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.SKU_ID == skuId);
            Init(shippingOrderDetails, totalDistributedQty);
        }

        public void Init(List<shipping_order_detail> shippingOrderDetails, decimal totalDistributedQty)
        {
            // Only stores the arguments; no validation happens until Confirm.
            _shippingOrderDetails = shippingOrderDetails;
            _totalDistributedQty = totalDistributedQty;
        }

        public void Confirm()
        {
            // The quantity check runs before the empty-list check, so a non-positive total throws
            // even when there are no order lines.
            CheckDistributedQty();
            if (_shippingOrderDetails != null && _shippingOrderDetails.Count != 0)
            {
                UnitOfWork<scmwmsContext> unitOfWork = _unity.Resolve<UnitOfWork<scmwmsContext>>();
                AllocationProcessor allocationProcessor = _unity.Resolve<AllocationProcessor>();
                PickProcessor pickProcessor = _unity.Resolve<PickProcessor>();
                _unity.Resolve<CrudRepository<shipping_pick_detail>>();
                PickDetails = new List<shipping_pick_detail>();
                List<vinv_lot_loc_lpn_case> invList = GetInvList();
                // Stock must cover the whole total up front, so the rows GetInv takes in list
                // order can supply every quantity requested later.
                if (invList.Count == 0 || invList.Sum((vinv_lot_loc_lpn_case n) => n.AVAILABLE_QTY) < _totalDistributedQty)
                {
                    throw new BusinessException(C.R("Outbound_000383"));
                }
                decimal surplusQty = _totalDistributedQty;
                Dictionary<shipping_order_detail, Dictionary<vinv_lot_loc_lpn_case, decimal>> distribution = new Dictionary<shipping_order_detail, Dictionary<vinv_lot_loc_lpn_case, decimal>>();
                int invIndex = 0;
                decimal availQty = 0m;
                vinv_lot_loc_lpn_case inv = null;
                // Takes the first inventory row: availQty becomes what this row contributes and
                // surplusQty what still has to come from later rows. Example: a total of 10 with
                // rows A=6 and B=8 gives availQty 6 and surplusQty 4.
                surplusQty = GetInv(invList, surplusQty, invIndex, ref availQty, ref inv);
                for (int i = 0; i < _shippingOrderDetails.Count; i++)
                {
                    shipping_order_detail detail = _shippingOrderDetails[i];
                    shipping_detail_udf detailUdf = ShippingDetailUdfs.FirstOrDefault((shipping_detail_udf n) => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID);
                    if (detailUdf == null)
                    {
                        throw new BusinessException(C.R("Outbound_000112") + detail.SHIPPING_ORDER_ID + C.R("Outbound_000384"));
                    }
                    if (!string.IsNullOrEmpty(detailUdf.SOD_UDF5) && decimal.TryParse(detailUdf.SOD_UDF5, out decimal udfQty))
                    {
                        // Remaining need is the UDF5 target minus the allocated, picked and
                        // shipped quantities, less what this run already planned for the line.
                        // Lines without a numeric UDF5 get nothing in this pass.
                        decimal needQty = udfQty - detail.ALLOCATED_QTY.GetValueOrDefault() - detail.PICKED_QTY.GetValueOrDefault() - detail.SHIPPED_QTY.GetValueOrDefault();
                        if (distribution.ContainsKey(detail))
                        {
                            needQty -= distribution[detail].Sum((KeyValuePair<vinv_lot_loc_lpn_case, decimal> n) => n.Value);
                        }
                        if (needQty > 0m)
                        {
                            decimal qty;
                            // Each pass gives the line the smaller of its need and what is left on
                            // the current row.
                            if (needQty >= availQty)
                            {
                                qty = availQty;
                                availQty = 0m;
                            }
                            else
                            {
                                qty = needQty;
                                availQty -= needQty;
                            }
                            if (!distribution.ContainsKey(detail))
                            {
                                distribution.Add(detail, new Dictionary<vinv_lot_loc_lpn_case, decimal>());
                            }
                            distribution[detail].Add(inv, qty);
                            if (availQty == 0m)
                            {
                                if (surplusQty == 0m)
                                {
                                    // Nothing remains on this row or on later ones, so the
                                    // remaining lines get nothing.
                                    break;
                                }
                                i--;
                                invIndex++;
                                surplusQty = GetInv(invList, surplusQty, invIndex, ref availQty, ref inv);
                            }
                        }
                    }
                }
                // Stock left after every line is satisfied goes to the line with the largest
                // ORDER_QTY, added to its quantity if the same row is already planned; in the
                // example the spare 1 from B lands there. Further rows are drawn until surplusQty
                // reaches zero.
                while (availQty > 0m)
                {
                    shipping_order_detail maxDetail = _shippingOrderDetails.OrderByDescending((shipping_order_detail n) => n.ORDER_QTY).First();
                    if (!distribution.ContainsKey(maxDetail))
                    {
                        distribution.Add(maxDetail, new Dictionary<vinv_lot_loc_lpn_case, decimal>());
                    }
                    Dictionary<vinv_lot_loc_lpn_case, decimal> invQtys = distribution[maxDetail];
                    if (invQtys.ContainsKey(inv))
                    {
                        invQtys[inv] += availQty;
                    }
                    else
                    {
                        invQtys.Add(inv, availQty);
                    }
                    availQty = 0m;
                    if (surplusQty > 0m)
                    {
                        invIndex++;
                        surplusQty = GetInv(invList, surplusQty, invIndex, ref availQty, ref inv);
                    }
                }
                foreach (KeyValuePair<shipping_order_detail, Dictionary<vinv_lot_loc_lpn_case, decimal>> item in distribution)
                {
                    shipping_order_detail orderDetail = item.Key;
                    // Processor settings are reapplied for each line before SetProcessData loads
                    // that line into allocationProcessor.Detail.
                    allocationProcessor.IgnoreStatus(new int[] { OrderStatus.Shipped });
                    allocationProcessor.SetCheckSkuExceed(true);
                    allocationProcessor.SetProcessData(orderDetail.SHIPPING_ORDER_ID, orderDetail.LINE_ID, false, true, null);
                    if (allocationProcessor.Detail == null)
                    {
                        throw new BusinessException(C.R("Outbound_000006"));
                    }
                    foreach (KeyValuePair<vinv_lot_loc_lpn_case, decimal> invQty in item.Value)
                    {
                        // One manual allocation per planned inventory row, carrying the row's
                        // location, lot, LPN and case together with the line's owner, SKU and pack
                        // data.
                        List<ShippingPickDetailQueryDTO> pickList = new List<ShippingPickDetailQueryDTO>
                        {
                            new ShippingPickDetailQueryDTO
                            {
                                WH_ID = allocationProcessor.Detail.WH_ID,
                                SHIPPING_ORDER_ID = allocationProcessor.Detail.SHIPPING_ORDER_ID,
                                ORDER_LINE_ID = allocationProcessor.Detail.LINE_ID,
                                ORDER_STATUS_SC = OrderStatus.New.ToString(),
                                OWNER_ID = allocationProcessor.Detail.OWNER_ID,
                                SKU_ID = allocationProcessor.Detail.SKU_ID,
                                SKU_NAME = allocationProcessor.Detail.SKU_NAME,
                                ALLOCATED_QTY = invQty.Value,
                                PACK_ID = allocationProcessor.Detail.PACK_ID,
                                PACK_QTY = allocationProcessor.Detail.PACK_QTY.GetValueOrDefault(),
                                UOM_ID = allocationProcessor.Detail.UOM_ID,
                                EA_UOM_ID = allocationProcessor.Detail.EA_UOM_ID,
                                LOC = invQty.Key.LOC,
                                LOT = invQty.Key.LOT,
                                KEY_LOT = invQty.Key.KEY_LOT,
                                LPN_ID = invQty.Key.LPN_ID,
                                CASE_ID = invQty.Key.CASE_ID
                            }
                        };
                        allocationProcessor.ManualExceute(pickList);
                        // Picking follows allocation only when the target step is Picked or later,
                        // and it works on the pick rows that the allocation just produced.
                        if (_toShippingStep >= OrderStatus.Picked)
                        {
                            pickProcessor.IgnoreStatus();
                            pickProcessor.SetProcessData(allocationProcessor.Detail, true, true, null, true);
                            pickProcessor.ManualExceute(allocationProcessor.PickDetails, false, null, false);
                        }
                        // Collects the processor's pick rows after each allocation call.
                        PickDetails.AddRange(allocationProcessor.PickDetails);
                    }
                }
                // A single commit covers all allocations and picks, so they are saved together at
                // the end.
                unitOfWork.Commit(true);
            }
        }

        private static decimal GetInv(List<vinv_lot_loc_lpn_case> invs, decimal suplusQty, int index, ref decimal availQty, ref vinv_lot_loc_lpn_case inv)
        {
            // With nothing left to draw it returns at once and leaves availQty and inv unchanged.
            if (suplusQty == 0m)
            {
                return suplusQty;
            }
            inv = invs[index];
            // A row larger than what remains contributes only the remainder; otherwise it
            // contributes all of its available quantity.
            if (inv.AVAILABLE_QTY.Value > suplusQty)
            {
                availQty = suplusQty;
                suplusQty = 0m;
            }
            else
            {
                suplusQty -= inv.AVAILABLE_QTY.Value;
                availQty = inv.AVAILABLE_QTY.Value;
            }
            return suplusQty;
        }

        private List<vinv_lot_loc_lpn_case> GetInvList()
        {
            // Reads rows on LpnId with available quantity above zero, filtered by the SKU of the
            // first order line only.
            SearchParameters searchParameters = CommonMethod.BuildSearchParameters(9999,
                new ConditionItem
                {
                    Field = "LPN_ID",
                    Value = LpnId
                },
                new ConditionItem
                {
                    Field = "SKU_ID",
                    Value = _shippingOrderDetails.First().SKU_ID
                },
                new ConditionItem
                {
                    Field = "AVAILABLE_QTY",
                    Method = QueryMethod.GreaterThan,
                    Value = 0
                });
            return _repo.GetByPage<vinv_lot_loc_lpn_case>(searchParameters, "").ToList();
        }

        private void CheckDistributedQty()
        {
            if (_totalDistributedQty <= 0m)
            {
                throw new BusinessException(C.R("Outbound_000385"));
            }
        }
    }
}
