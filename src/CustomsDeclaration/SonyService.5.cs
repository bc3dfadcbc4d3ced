/*
 * Builds outbound pick data for a wave and runs picks against it, with setters storing the pick
 * details, BOM details, pick quantity, source location and two search flags in shared fields.
 * GetPickDetailInfos reads the `_isAutoPicking` and `_isSearchAll` fields, so SetIsAutoPicking and
 * SetIsSearchAll must be called before it. It goes from wave details to order IDs, builds a query
 * on the pick-list view, filters the rows by quantity and adds customer, wave-line and
 * logical-location data. WavePick spreads one quantity over pick lines grouped by order line and
 * hands each group's share to `_pickProc`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Cloud;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Commoninterface;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using Enum = System.Enum;

//初步添加Pick做自动化出库
namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// Works through the groups until the quantity is used up; if quantity is left after the
        /// last group, the method simply returns.
        /// </summary>
        private void WavePick(List<shipping_pick_detail> theSkuPickList, decimal pickQty)
        {
            // Groups are keyed by shipping order and order line, and the dictionary order decides
            // which order line is picked first.
            var theIdPickList = theSkuPickList.GroupBy(p => new { p.SHIPPING_ORDER_ID, p.ORDER_LINE_ID })
                .ToDictionary(p => p.Key, v => v.ToList());
            foreach (var eachOrderPickList in theIdPickList)
            {
                var idPickDic = new Dictionary<shipping_pick_detail, decimal>();
                // Lines with the smallest allocation are taken first. A line with a null
                // allocation counts as 0 and is still added to the group.
                foreach (var pick in eachOrderPickList.Value.OrderBy(p => p.ALLOCATED_QTY))
                {
                    var qty = pick.ALLOCATED_QTY.GetValueOrDefault();
                    // A line allocated more than what remains only gets the remainder. For
                    // example, with 5 left and a line allocated 8, that line picks 5, the
                    // remainder drops to 0 and the loop stops.
                    if (qty > pickQty)
                    {
                        qty = pickQty;
                        pickQty = 0;
                    }
                    else
                    {
                        pickQty = CommonMethod.GetDecReduce(pickQty, qty);
                    }

                    idPickDic.Add(pick, qty);
                    if (pickQty == 0)
                        break;
                }

                // `ORDER_LINE_ID` must have a value here, because `.Value` on a null nullable
                // throws.
                _pickProc.SetProcessData(eachOrderPickList.Key.SHIPPING_ORDER_ID, eachOrderPickList.Key.ORDER_LINE_ID.Value, true, true);
                _pickProc.SetPickDetails(idPickDic);

                var pickList = idPickDic.Keys.Select(p => p).ToList();
                // Both processor flags are set before ManualExceute runs, so each group executes
                // with these settings.
                _pickProc.HasStockup = false;
                _pickProc.UpdateWave = true;
                _pickProc.ManualExceute(pickList);

                // The return comes after the group is executed, so a group whose share used up the
                // quantity is still processed.
                if (pickQty == 0) //数量Pick完退出循环
                    return;
            }
        }

        #region 过滤
        /// <summary>
        /// Called with the result of SetFromLoc; it throws a business exception when no location
        /// row matched.
        /// </summary>
        private void CheckLoc(location fromLocModel)
        {
            if (fromLocModel == null)
            {
                throw new BusinessException(C.R("CustomsDeclaration_000217"));
            }
        }

        /// <summary>
        /// Rejects both a null list and an empty list of pick details.
        /// </summary>
        private void CheckShippingPickDetail(List<shipping_pick_detail> shippingPickDetailList)
        {
            if (shippingPickDetailList == null || !shippingPickDetailList.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000218"));
            }
        }

        /// <summary>
        /// Rejects both a null list and an empty list, e.g. when SetBomDetail found no rows for the
        /// owner and SKU.
        /// </summary>
        private void CheckBomDetailExist(List<bom_detail> bomDetailList)
        {
            if (bomDetailList == null || !bomDetailList.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000219"));
            }
        }
        #endregion


        private void SetShippingPickTaskData(List<shipping_pick_detail> pickDetailList)
        {
            _shippingPickDetailList = pickDetailList;
        }

        /// <summary>
        /// Replaces the stored pick details with every `shipping_pick_detail` whose `PICK_ID`
        /// appears in the list.
        /// </summary>
        public void SetShippingPickTask(List<string> pickIdList)
        {
            SetShippingPickTaskData(_repo.GetByQuery<shipping_pick_detail>(p => pickIdList.Contains(p.PICK_ID)));
        }
        /// <summary>
        /// Loads all BOM detail rows that match both the owner and the SKU.
        /// </summary>
        public void SetBomDetail(string ownerId, string skuId)
        {
            _bomDetailList = _repo.GetByQuery<bom_detail>(p => p.OWNER_ID == ownerId && p.SKU_ID == skuId);
        }

        public void SetPickQty(decimal qty)
        {
            _pickQty = qty;
        }

        /// <summary>
        /// A non-empty code is converted to its database form before the lookup. A null or empty
        /// code is looked up as it is, and the result may be null, which is what CheckLoc tests.
        /// </summary>
        public void SetFromLoc(string loc)
        {
            if (!string.IsNullOrEmpty(loc))
            {
                loc = CommonMethod.CoventLoc2DbValue(loc, _unity);
            }
            _fromLocModel = _repo.Get<location>(p => p.LOC == loc, false);
        }

        /// <summary>
        /// Limits the search to locations that actually hold pick details for these orders, and
        /// then splits them by category.
        /// </summary>
        private void ProcessAutoPickingSearchForPickinfo(List<string> orderIds, SearchParameters queryParameters)
        {
            // 当不是AutoPicking时 过滤自动化储位，当是AutoPicking时 只查自动化储位
            var locType = "ASRS";
            // The distinct locations come from all pick details of the given orders, whatever
            // their status.
            var locs = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(n => n.LOC).Distinct().ToArray();
            // In auto-picking mode only locations in the "ASRS" category are kept; otherwise those
            // locations are removed.
            if (_isAutoPicking)
            {
                locs = _repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC) && locType == n.LOC_CATEGORY_SC).Select(n => n.LOC).Distinct().ToArray();
            }
            else
            {
                locs = _repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC) && locType != n.LOC_CATEGORY_SC).Select(n => n.LOC).Distinct().ToArray();
            }
            // This LOC IN condition stays in the search even when a single source location is
            // added later.
            queryParameters.QueryModel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.IN, Value = locs });
        }
        /// <summary>
        /// 获取Pick任务详细信息
        /// </summary>
        /// <param name="fromLoc">来源储位</param>
        /// <param name="skuID">商品ID</param>
        /// <returns></returns>
        public List<ShippingPickDetailQueryDTO> GetPickDetailInfos(string waveId, string ownerID, string fromLoc, string skuID, string customerid, string isshipping = "N",bool IsCheckQty=true,string isBomPick="N")
        {
            var listAll = new List<ShippingPickDetailQueryDTO>();
            try
            {


                // A wave ID is required. Null, empty or whitespace raises a business exception
                // before any query runs.
                if (waveId == null || String.IsNullOrWhiteSpace(waveId))
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000220"));

                }
                var waveIdSearch = new SearchParameters();
                waveIdSearch.QueryModel.Items.Add(new ConditionItem { Field = "WAVE_ID", Method = QueryMethod.EqualTo, Value = waveId });
                // The large page size is meant to load all wave lines in a single page.
                waveIdSearch.PageInfo.PageSize = 99999;

                var waveResultList = _repo.GetByPage<wave_detail>(waveIdSearch);
                if (waveResultList == null || waveResultList.Count() == 0)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000221") );
                }
                var orderids = waveResultList.Select(s => s.SHIPPING_ORDER_ID).ToList();

                // An optional customer filter narrows the orders to those with a trade partner of
                // that customer. If none match, it throws instead of returning an empty list.
                if (!string.IsNullOrEmpty(customerid))
                {
                    var partners = _repo.GetByQuery<shipping_trade_partner>(q => orderids.Contains(q.SHIPPING_ORDER_ID) && q.CUSTOMER_ID == customerid);
                    if (partners.Count == 0)
                    {
                        throw new BusinessException(C.R("CustomsDeclaration_000222"));
                    }
                    orderids = partners.Select(s => s.SHIPPING_ORDER_ID).ToList();
                }
                var pickSearch = new SearchParameters();
                // Must run before the other conditions are added, because it puts the location
                // restriction into the new search parameters.
                ProcessAutoPickingSearchForPickinfo(orderids, pickSearch);

                if (ownerID != null && !String.IsNullOrWhiteSpace(ownerID))
                {
                    pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "OWNER_ID", Method = QueryMethod.EqualTo, Value = ownerID });
                }

                if (fromLoc != null && !String.IsNullOrWhiteSpace(fromLoc))
                {
                    pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "LOC", Method = QueryMethod.EqualTo, Value = fromLoc });
                }

                if (skuID != null && !String.IsNullOrWhiteSpace(skuID))
                {
                    // The SKU argument goes through the barcode lookup, which gives the IDs to
                    // match.
                    var skuIDs =CommonMethod.GetSkuIDBySkuBarcode(ownerID, skuID, _whModel);
                    // For BOM picks the resolved IDs are matched against `LOT_ATTR01` instead of
                    // `SKU_ID`.
                    if(isBomPick=="N")
                    {
                        pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.IN, Value = skuIDs });
                    }
                    else
                    {
                        pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "LOT_ATTR01", Method = QueryMethod.IN, Value = skuIDs });
                    }
                }

                pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "SHIPPING_ORDER_ID", Method = QueryMethod.IN, Value = orderids.ToArray() });
                // Cancelled and closed orders are always excluded.
                pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "ORDER_STATUS_SC", Method = QueryMethod.NOTIN, Value = new int[] { CommonStatus.Cancelled, CommonStatus.Closed } });
                //非批量时1隐藏套料箱
                if (!_isSearchAll)
                {
                    // When not searching all, a normal pick only sees rows whose `LOT_ATTR01` is
                    // null or empty, and a BOM pick only sees rows where it is set.
                    if(isBomPick=="N")
                    {
                        pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "LOT_ATTR01", Method = QueryMethod.IN, Value = new string[] { null,"" } });
                    }
                    else
                    {
                        pickSearch.QueryModel.Items.Add(new ConditionItem { Field = "LOT_ATTR01", Method = QueryMethod.NOTIN, Value = new string[] { null, "" } });
                    }
                }
                pickSearch.PageInfo.PageSize = 99999;
                // Area or location authorisation and the user-licence condition are added last,
                // just before the view query runs.
                CommonMethod.SearchAddAuthAreaOrLoc<v_shipping_pick_list>(pickSearch, _whModel);

                UserLisenceMethod.UserLisenceSearch<v_shipping_pick_list>("PK", pickSearch, _whModel, null);
                var pickResultList = _repo.GetByPage<v_shipping_pick_list>(pickSearch).ToList();

                //订单数据用于判断出库数量是否满足批量需求
                if (IsCheckQty)
                {
                    //前端传入是否检查订单数量满足不能append的需求
                    if (string.IsNullOrEmpty(isshipping) || isshipping == "N")
                    {
                        // With `isshipping` empty or "N", only rows that still have a positive
                        // allocated quantity are kept.
                        pickResultList = pickResultList.Where(w => w.ALLOCATED_QTY > 0).ToList();
                    }
                    else
                    {
                        //没有待拣货数量，但是有已拣货数量（用于补货拣货）的情况
                        pickResultList = pickResultList.Where(w => w.PICKED_QTY > 0).ToList();
                    }
                }
                
                //订单对应客户信息
                if (pickResultList != null && pickResultList.Count > 0)
                {
                    var shippingids = pickResultList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                    // Trade partners are loaded once for all result orders and then matched in
                    // memory for each row.
                    List<shipping_trade_partner> partners = _repo.GetByQuery<shipping_trade_partner>(q => shippingids.Contains(q.SHIPPING_ORDER_ID));

                    //储位信息，用于取拣货逻辑储位
                    var locIds = pickResultList.Select(n => n.LOC).Distinct();
                    // Location rows are loaded once so each pick row can copy its
                    // `PK_LOGICAL_LOC`.
                    var locList = _repo.GetByQuery<location>(n => locIds.Contains(n.LOC));

                    foreach (var item in pickResultList)
                    {
                        var pcikQuery = WmsAutoMapper.Mapper.Map<v_shipping_pick_list, ShippingPickDetailQueryDTO>(item);
                        // Each row is mapped from the view to the DTO and then passed through
                        // ToConvertValue before it is filled in.
                        pcikQuery = pcikQuery.ToConvertValue<ShippingPickDetailQueryDTO>();
                        // When an order has several partner rows, the first match supplies the
                        // customer ID and name.
                        var partner = partners.FirstOrDefault(f => f.SHIPPING_ORDER_ID == pcikQuery.SHIPPING_ORDER_ID);
                        if (partner != null)
                        {
                            pcikQuery.CUSTOMER_ID = partner.CUSTOMER_ID;
                            pcikQuery.CUSTOMER_NAME = partner.CUSTOMER_NAME;
                        }

                        var currorderid = pcikQuery.SHIPPING_ORDER_ID;
                        // The wave line comes from the first wave detail of the same order. If
                        // none is found, `WAVE_LINE_ID` keeps its mapped value.
                        var detail = waveResultList.ToList().FirstOrDefault(f => f.SHIPPING_ORDER_ID == currorderid);
                        if (detail != null)
                        {
                            pcikQuery.WAVE_LINE_ID = detail.LINE_ID.GetValueOrDefault();
                        }

                        var currLoc = locList.FirstOrDefault(n => n.LOC == item.LOC);
                        if (currLoc != null)
                        {
                            pcikQuery.PK_LOGICAL_LOC = currLoc.PK_LOGICAL_LOC;
                        }

                        listAll.Add(pcikQuery);
                    }
                }
            }
            catch(Exception)
            {
                throw;
            }
            // The combined list is sorted by location, and an empty list is returned when no rows
            // survive the filters.
            return listAll.OrderBy(o => o.LOC).ToList();
        }

        /// <summary>
        /// Must be set before GetPickDetailInfos, since the location filter reads this flag.
        /// </summary>
        public void SetIsAutoPicking(bool isAutoPicking)
        {
            _isAutoPicking = isAutoPicking;
        }

        /// <summary>
        /// When true, GetPickDetailInfos skips the `LOT_ATTR01` filter, so normal and BOM rows are
        /// returned together.
        /// </summary>
        public void SetIsSearchAll(bool isSearchAll)
        {
            _isSearchAll = isSearchAll;
        }

    }
}
