/*
 * Checks imported shipping-order detail rows for consistency and for enough available inventory,
 * and marks shipping orders as submitted for manufacture. The import checks add a row-plus-message
 * entry to a shared errorList for each failing row, then pass that list to CheckErrorMsg. The
 * submit methods call Init first, and later steps read the shared _order field. They then run the
 * existence, order-status and requirement checks in that order before setting IS_PRODUCT_SUBMIT
 * and saving. A lookup returns the distinct customer IDs linked to a set of orders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Locatop;
using SCM.WMS7.DTO.Out;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Rule;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Extension;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum.Out;
using SCM.WMS7.DTO.PmTransactionApi;
using SCM.Contract.Mobile;
using NetSuiteTest.Model.RequestDTO;

namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        #region private

        /// <summary>
        /// Fetches every candidate inventory row in one query, then matches each import group
        /// against that list in memory.
        /// </summary>
        private void CheckInvQty(List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, List<object> errorList)
        {
            var locs = ImporData.Select(n => n.LOC).Distinct();
            var skuIds = ImporData.Select(n => n.SKU_ID).Distinct();
            var ownerIds = ImporData.Select(n => n.OWNER_ID).Distinct();

            // Blank values and "N/A" are left out of the LPN filter, so rows without a real LPN do
            // not narrow the query.
            var lpnIds = ImporData.Where(n => !string.IsNullOrWhiteSpace(n.LPN_ID) && n.LPN_ID != "N/A").Select(n => n.LPN_ID).Distinct().ToList();
            var lotAttr01s = ImporData.Where(n => !string.IsNullOrWhiteSpace(n.LOT_ATTR01)).Select(n => n.LOT_ATTR01).Distinct().ToList();

            List<Model.Models.vinv_lot_loc_lpn_case> vinv_lot_loc_lpn_case = null;

            DefaultLambdaExpression<Model.Models.vinv_lot_loc_lpn_case> vinv_lot_loc_lpn_case_lambda = new DefaultLambdaExpression<Model.Models.vinv_lot_loc_lpn_case>(s => locs.Contains(s.LOC) && skuIds.Contains(s.SKU_ID) && ownerIds.Contains(s.OWNER_ID) && s.AVAILABLE_QTY > 0);

            // The LPN and lot filters are added only when at least one row supplies a value, so an
            // import with no LPNs or lots is not filtered on those columns.
            if (lpnIds.Count() > 0)
            {
                vinv_lot_loc_lpn_case_lambda.Contains("LPN_ID", lpnIds);
            }
            if (lotAttr01s.Count() > 0)
            {
                vinv_lot_loc_lpn_case_lambda.Contains("LOT_ATTR01", lotAttr01s);
            }

            vinv_lot_loc_lpn_case = _crud.GetByQuery<Model.Models.vinv_lot_loc_lpn_case>(vinv_lot_loc_lpn_case_lambda.GetExpression(), true);

            // Rows that share location, SKU, owner, LPN and lot draw from the same stock, so their
            // quantities are checked together.
            foreach (var importDataGroupItem in ImporData.GroupBy(n => new { n.LOC, n.SKU_ID, n.OWNER_ID, n.LPN_ID, n.LOT_ATTR01 }))
            {
                DefaultLambdaExpression<Model.Models.vinv_lot_loc_lpn_case> query_model = new DefaultLambdaExpression<Model.Models.vinv_lot_loc_lpn_case>(s => importDataGroupItem.Key.LOC.Equals(s.LOC) && importDataGroupItem.Key.SKU_ID.Equals(s.SKU_ID) && importDataGroupItem.Key.OWNER_ID.Equals(s.OWNER_ID));

                if (!string.IsNullOrWhiteSpace(importDataGroupItem.Key.LPN_ID))
                {
                    query_model.Append(s => s.LPN_ID == importDataGroupItem.Key.LPN_ID);
                }

                if (!string.IsNullOrWhiteSpace(importDataGroupItem.Key.LOT_ATTR01))
                {
                    query_model.Append(s => s.LOT_ATTR01 == importDataGroupItem.Key.LOT_ATTR01);
                }

                // Filters the prefetched rows with the compiled predicate, so there is no query
                // per group.
                var tmp_q = vinv_lot_loc_lpn_case.Where(query_model.GetExpression().Compile());

                // When no stock matches, every row in the group gets the same error and the
                // quantity check is skipped.
                if (tmp_q.Count() == 0)
                {
                    foreach (var importDataGroupItemItem in importDataGroupItem)
                    {
                        errorList.Add(new List<object>() { importDataGroupItemItem, string.Format(C.R("Outbound_000449"), importDataGroupItemItem.LOC, importDataGroupItemItem.LPN_ID, importDataGroupItemItem.LOT_ATTR01, importDataGroupItemItem.OWNER_ID, importDataGroupItemItem.SKU_ID) });
                    }
                    continue;
                }

                var availbleQty = tmp_q.Sum(n => n.AVAILABLE_QTY);

                // Available stock is used up order by order in the grouping's order. For example,
                // with 10 available, order A shipping 6 leaves 4. Order B shipping 5 then fails
                // and all of its rows are flagged without reducing the stock. Order C shipping 3
                // still passes.
                foreach (var innerGroupItem in importDataGroupItem.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    var groupShippingQty = innerGroupItem.Sum(n => n.SHIPPED_QTY);
                    if (groupShippingQty > availbleQty)
                    {
                        foreach (var item in innerGroupItem)
                        {
                            errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000450"), item.SHIPPING_ORDER_ID, item.LOC, item.LPN_ID, item.LOT_ATTR01, item.OWNER_ID, item.SKU_ID, groupShippingQty, availbleQty) });
                        }
                        continue;
                    }
                    availbleQty = availbleQty - groupShippingQty;
                }
            }

            // The list may also hold entries from earlier checks that share the same errorList.
            CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Enforces all-or-none for LPN_ID, where blank and "N/A" both count as empty. A mix of
        /// empty and real LPNs flags every row, not just the odd ones.
        /// </summary>
        private void CheckAllHaveValueOrAllEmptyForLpnId(List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, List<object> errorList)
        {
            if (ImporData.Any(n => string.IsNullOrWhiteSpace(n.LPN_ID) || n.LPN_ID == "N/A"))
            {
                if (ImporData.Any(n => !string.IsNullOrWhiteSpace(n.LPN_ID) && n.LPN_ID != "N/A"))
                {
                    foreach (var item in ImporData)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000451")) });
                    }
                }
            }
            CheckErrorMsg(errorList);
        }

        /// <summary>
        /// Same all-or-none rule for LOT_ATTR01, but only blank counts as empty here. "N/A" is
        /// treated as a value.
        /// </summary>
        private void CheckAllHaveValueOrAllEmptyForLotAttr01(List<SCM.WMS7.DTO.Other.ShippingOrderDetailImportDTO> ImporData, List<object> errorList)
        {
            if (ImporData.Any(n => string.IsNullOrWhiteSpace(n.LOT_ATTR01)))
            {
                if (ImporData.Any(n => !string.IsNullOrWhiteSpace(n.LOT_ATTR01)))
                {
                    foreach (var item in ImporData)
                    {
                        errorList.Add(new List<object>() { item, string.Format(C.R("Outbound_000452")) });
                    }
                }
            }
            CheckErrorMsg(errorList);
        }

        #endregion

        #region public

        /// <summary>
        /// Reads shipping_trade_partner rows for the given orders. Duplicate customer IDs collapse
        /// to one, and an empty input gives an empty list.
        /// </summary>
        public List<string> GetCustomerIds(IEnumerable<string> shippingOrderIds)
        {
            return _crud.GetQueryableByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => n.CUSTOMER_ID).Distinct().ToList();
        }

        /// <summary>
        /// Manufacture Submit
        /// </summary>

        public void SubmitManufactureRequirement(shipping_order shippingOrder)
        {
            Init(shippingOrder);
            CheckOrderExist();
            CheckOrderStatus();
            CheckManufactureRequirementStatus();

            // The flag is set only after all checks return without throwing, so a failed check
            // leaves the stored order unchanged.
            _order.IS_PRODUCT_SUBMIT = "Y";

            _baseDataEx.AutoFillModelData(_order);

            _crud.Update(_order);
        }

        /// <summary>
        /// Same flow as the overload above, but it uses the status rule that allows partly picked
        /// orders.
        /// </summary>
        public void SubmitManufactureRequirement(shipping_order shippingOrder, string ids)
        {
            Init(shippingOrder);
            CheckOrderExist();
            CheckOrderStatus();
            CheckManufactureRequirementStatus(ids);
            _order.IS_PRODUCT_SUBMIT = "Y";
            _baseDataEx.AutoFillModelData(_order);
            _crud.Update(_order);
        }

        /// <summary>
        /// Uses a check that tests only the submitted flag, so the order status is validated only
        /// by CheckOrderStatus.
        /// </summary>
        public void AllicationSubmitManufactureRequirement(shipping_order shippingOrder, string ids)
        {
            Init(shippingOrder);
            CheckOrderExist();
            CheckOrderStatus();
            AllicationCheckManufactureRequirementStatus(ids);
            _order.IS_PRODUCT_SUBMIT = "Y";
            _baseDataEx.AutoFillModelData(_order);
            _crud.Update(_order);
        }

        /// <summary>
        /// A second submit is rejected. After that, the order passes when its status is
        /// PartAllocated or New and throws for any other status. Under New, both branches let it
        /// through whatever its stock-up quantities are.
        /// </summary>
        private void CheckManufactureRequirementStatus()
        {
            if (_order.IS_PRODUCT_SUBMIT == "Y")
                throw new BusinessException(C.R("Outbound_000453"));
            if (_order.ORDER_STATUS_SC != OrderStatus.PartAllocated)
            {
                if (_order.ORDER_STATUS_SC == OrderStatus.New && _order.TOTAL_STOCKUP_QTY > 0 && _order.TOTAL_STOCKUP_QTY < _order.TOTAL_ORDER_QTY)
                {

                }
                else if (_order.ORDER_STATUS_SC != OrderStatus.New)
                    throw new BusinessException(C.R("Outbound_001116"));
            }
        }

        /// <summary>
        /// Passes for PartAllocated and for PartPicked. A New order passes only when
        /// TOTAL_PICKED_QTY is at least 0 and below TOTAL_ORDER_QTY. For example, picked 0 of 10
        /// passes, but picked 10 of 10 throws. Any other status throws.
        /// </summary>
        private void CheckManufactureRequirementStatus(string ids)
        {
            if (_order.IS_PRODUCT_SUBMIT == "Y")
                throw new BusinessException(C.R("Outbound_000453"));
            if (_order.ORDER_STATUS_SC != OrderStatus.PartAllocated)
            {
                if (_order.ORDER_STATUS_SC == OrderStatus.New && _order.TOTAL_PICKED_QTY >= 0 && _order.TOTAL_PICKED_QTY < _order.TOTAL_ORDER_QTY)
                {

                }
                else if (_order.ORDER_STATUS_SC != OrderStatus.PartPicked)
                    throw new BusinessException(C.R("Outbound_001116"));
            }
        }

        /// <summary>
        /// Rejects only an order already marked as submitted and applies no status rule.
        /// </summary>
        private void AllicationCheckManufactureRequirementStatus(string ids)
        {
            if (_order.IS_PRODUCT_SUBMIT == "Y")
                throw new BusinessException(C.R("Outbound_000453"));
        }

        #endregion
    }
}
