/*
 * Builds one page of shipping-equipment rows with their pick quantities, split by warehouse area,
 * for the current user. It first loads the shipping orders the user may see by owner, then runs a
 * raw SQL query that pages equipment lines joined to pick rows at the user's authorized locations.
 * For the order IDs on that page it loads partners, transport, order UDFs, order details, detail
 * lots, detail UDFs and the lot attributes of the picked lots. Each equipment line is then mapped
 * from these lists, and its picks are grouped by authorized area so that each area gets its own
 * row and totals.
 */
using Quantum.FrameWorkCore.BaseClass.EntityModel;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO;
using System.Linq.Expressions;
using SCM.WMS7.Service.WMS3Service;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService : BaseService, ITorbezaService
    {

        public List<VShippingEquipmentDetailQueryDTO> GetShippingEquipmentList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters, bool notCheckAllocate = false)
        {
            var list = new List<VShippingEquipmentDetailQueryDTO>();
            var sesstionUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();

            //订单出货信息
            var shippingParametersall = CommonMethod.GetSearchParaByType<Model.Models.shipping_order>(queryparameters);
            // Adds the user's owner authority conditions, so only orders of permitted owners feed
            // the order ID list used in the SQL below.
            shippingParametersall.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            // The orders are kept in memory because each detail row later looks up its own order
            // here to fill order-level fields.
            var shippingOrders = _unitofWork.DataContext.shipping_order.AsNoTracking().Where(shippingParametersall.QueryModel,"").ToList();
            var orderids = shippingOrders.Select(s => s.SHIPPING_ORDER_ID).ToList();

            //仓库区域库位权限
            var locs = CommonMethod.GetAuthorizationLocs(sesstionUser, Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), _wh, _unity: _unity);

            queryparameters = CommonMethod.GetSearchParaByType<Model.Models.shipping_equipment_detail>(queryparameters);
            // Prefixes every field with the SED alias so the generated WHERE text refers to the
            // equipment table in the joined query.
            queryparameters.QueryModel.Items.ForEach(f => { f.Field = string.Format("SED.{0}", f.Field); });
            var querySql = queryparameters.GetSqlWhere();

            // Because the WHERE clause filters on SPD.LOC, only equipment lines with at least one
            // pick row at an authorized location come back, despite the RIGHT JOIN. Backslashes
            // and single quotes in each ID are doubled so the values sit inside the quoted IN
            // lists. LIMIT takes offset then count: page 3 with size 20 gives LIMIT 40,20.
            var detailList = _repo.SqlQuery<Model.Models.shipping_equipment_detail>(string.Format 
                (@"SELECT DISTINCT SED.* FROM SHIPPING_PICK_DETAIL AS SPD RIGHT JOIN SHIPPING_EQUIPMENT_DETAIL AS SED ON
            SED.SHIPPING_ORDER_ID = SPD.SHIPPING_ORDER_ID
            AND SED.LINE_ID = SPD.PICK_UDF3
            AND SED.EQUIPMENT_NO = SPD.PICK_UDF4
            WHERE SED.SHIPPING_ORDER_ID IN('{0}') AND SPD.LOC IN('{1}') {2} LIMIT {3},{4} ",
            string.Join("','", orderids.Select(s => (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''")).ToArray()),
            string.Join("','", locs.Select(s => (s ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''")).ToArray()),
            string.IsNullOrEmpty(querySql) ? "" : string.Format(" AND {0}",querySql),
            queryparameters.PageInfo.PageSize * (queryparameters.PageInfo.CurrentPage-1),
            queryparameters.PageInfo.PageSize
            ));

            // Narrows the order IDs to the orders present on this page, so the lookups below load
            // only what the page needs.
            orderids = detailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

            var pickParameters = CommonMethod.GetSearchParaByType<Model.Models.shipping_pick_detail>(queryparameters);
            var pickList = _unitofWork.DataContext.shipping_pick_detail.AsNoTracking().Where(w=> orderids.Contains(w.SHIPPING_ORDER_ID)).Where(pickParameters.QueryModel,"").ToList();

            var partners = _unitofWork.DataContext.shipping_trade_partner.AsNoTracking().Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            var transport = _unitofWork.DataContext.shipping_transport.AsNoTracking().Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            var orderudfs = _unitofWork.DataContext.shipping_udf.AsNoTracking().Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            var orderDetails = _unitofWork.DataContext.shipping_order_detail.AsNoTracking().Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();
            var detaillots = _unitofWork.DataContext.shipping_detail_lot.AsNoTracking().Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList(); 
            var detailudfs =  _unitofWork.DataContext.shipping_detail_udf.AsNoTracking().Where(w => orderids.Contains(w.SHIPPING_ORDER_ID)).ToList();

            // Lot attributes are loaded only for lots that appear on the loaded picks.
            var lotIds = pickList.Select(s => s.LOT).Distinct().ToList();
            
                //批次信息
            var lotattrs =  _unitofWork.DataContext.lot_attribute.AsNoTracking().Where(w => lotIds.Contains(w.LOT)).ToList();

            //获取下架库位分区
            var locList = _repo.GetByQuery<Model.Models.location>(q => locs.Contains(q.LOC));
            // Locations are limited to the authorized locations; their zones and the area details
            // for those zones are used to map each pick location to an area.
            var zoneids = locList.Select(s => s.ZONE_ID).Distinct().ToList();
            //分区-->区域
            var cur = _repo.GetByQuery<Model.Models.area_detail>(q => zoneids.Contains(q.ZONE_ID));

            var areaids = CommonMethod.GetAuthorizationAreas(sesstionUser, Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), _wh);

            foreach (var item in detailList)
            {
                VShippingEquipmentDetailQueryDTO vm = new VShippingEquipmentDetailQueryDTO();
                // Maps the equipment row first, and each later Map call can overwrite properties
                // filled by an earlier one, so the order of these calls decides which source wins.
                WmsAutoMapper.Mapper.Map(item, vm);
                // Keeps the equipment line number apart, since the order-detail maps below can
                // overwrite LINE_ID.
                vm.SED_LINE_ID = item.LINE_ID;
                var cus = shippingOrders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (cus != null)
                {
                    WmsAutoMapper.Mapper.Map(cus, vm);
                }

                var par = partners.FirstOrDefault(f=>f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if(par !=null)
                {
                    WmsAutoMapper.Mapper.Map(par, vm);
                }
                var tsf = transport.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (tsf != null)
                {
                    WmsAutoMapper.Mapper.Map(tsf, vm);
                }
                var udf = orderudfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                if (udf != null)
                {
                    WmsAutoMapper.Mapper.Map(udf, vm);
                }
                // Picks belong to this equipment line through PICK_UDF3, which holds the line
                // number as text, and PICK_UDF4, which holds the equipment number. An empty
                // PICK_UDF3 is read as 0, and text that is not a number makes decimal.Parse throw.
                var picks = pickList.Where(w => w.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && decimal.Parse(string.IsNullOrEmpty(w.PICK_UDF3) ? "0" : w.PICK_UDF3) == item.LINE_ID && w.PICK_UDF4 == item.EQUIPMENT_NO).ToList();

                var _listVm = new List<VShippingEquipmentDetailQueryDTO>();

                if (picks != null && picks.Any())
                {
                    // Order detail, detail lot and detail UDF are all taken from the ORDER_LINE_ID
                    // of the first matching pick only.
                    var orderdetail = orderDetails.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == picks.First().ORDER_LINE_ID);
                    if (orderdetail != null)
                    {
                        WmsAutoMapper.Mapper.Map(orderdetail, vm);
                    }
                    var detaillot = detaillots.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == picks.First().ORDER_LINE_ID);
                    if (detaillot != null)
                    {
                        WmsAutoMapper.Mapper.Map(detaillot, vm);
                    }
                    var detailudf = detailudfs.FirstOrDefault(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == picks.First().ORDER_LINE_ID);
                    if (detailudf != null)
                    {
                        WmsAutoMapper.Mapper.Map(detailudf, vm);
                    }

                    var pickLocs = picks.Select(s => s.LOC).Distinct();

                    var pickzoneids = locList.Where(w => pickLocs.Contains(w.LOC)).Select(s=> s.ZONE_ID).ToArray();

                    // Groups the area details by area, keeping only zones of this line's pick
                    // locations and areas the user may see. Each area maps to every authorized
                    // location in any of its zones; for example, picks in zones Z1 and Z2 under
                    // areas A and B give two entries.
                    var grpArea = cur.Where(w => pickzoneids.Contains(w.ZONE_ID) && areaids.Contains(w.AREA_ID)).GroupBy(g => g.AREA_ID).ToDictionary(k => k.Key,v=> locList.Where(w=> v.Select(s=>s.ZONE_ID).Contains(w.ZONE_ID)).Select(s=>s.LOC).ToList());

                    // With several areas, each area gets its own copy of the row with quantities
                    // summed over its own locations; with one area the row itself is used; with
                    // none, nothing is added for this line.
                    if (grpArea.Count > 1)
                    {
                        foreach(var grparea in grpArea)
                        {
                            // Copies the row so each area's quantities and lot attributes do not
                            // change the shared base row or the copies made for other areas.
                            VShippingEquipmentDetailQueryDTO cp = WmsAutoMapper.Mapper.Map<VShippingEquipmentDetailQueryDTO, VShippingEquipmentDetailQueryDTO>(vm);
                            var pp = picks.Where(w => grparea.Value.Contains(w.LOC));
                            var ALLOCATED_QTY = pp.Sum(s => s.ALLOCATED_QTY);
                            var PICKED_QTY = pp.Sum(s => s.PICKED_QTY);
                            var SHIPPED_QTY = pp.Sum(s => s.SHIPPED_QTY);
                            // Areas whose allocated total is zero are skipped unless
                            // notCheckAllocate is set.
                            if (ALLOCATED_QTY != 0 || notCheckAllocate)
                            {
                                cp.ALLOCATED_QTY = ALLOCATED_QTY;
                                cp.PICKED_QTY = PICKED_QTY;
                                cp.SHIPPED_QTY = SHIPPED_QTY;
                                cp.TOTAL_ALLOCATED_QTY = ALLOCATED_QTY;
                                cp.TOTAL_PICKED_QTY = PICKED_QTY;
                                cp.TOTAL_SHIPPED_QTY = SHIPPED_QTY;
                                var firtPickData = pp.First();
                                var lotattr = lotattrs.First(f => f.LOT == firtPickData.LOT);
                                // Fills lot fields from the lot of the first pick in this area, so
                                // rows with mixed lots show that one lot's attributes.
                                cp.Extend(lotattr);
                                // The status code is copied before ToConvertValue, so it holds the
                                // value from before that call. The single-area branch does not set
                                // it.
                                cp.EQIPMENT_STATUS_CODE = cp.EQIPMENT_STATUS;
                                cp = cp.ToConvertValue(true);
                                cp.AREA_ID = grparea.Key;
                                if (vm.ORDER_TYPE_CODE == "点件出库")
                                {
                                    try
                                    {
                                        decimal workHour = -1;
                                        decimal.TryParse(cp.LOT_ATTR02, out workHour);
                                        // Divides the GetDecPlus result by LOT_ATTR02 read as a
                                        // decimal. A failed parse leaves workHour at 0, and 0
                                        // becomes 1, so the value is left undivided. For example,
                                        // LOT_ATTR02 "4" with a GetDecPlus result of 12 gives "3".
                                        cp.SHIPPING_EQUIPMENT_UDF18 = (CommonMethod.GetDecPlus(cp.ALLOCATED_QTY, cp.PICKED_QTY, cp.SHIPPED_QTY) / (workHour == 0 ? 1 : workHour)).ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any error here is only logged, and UDF18 keeps whatever
                                        // value it had before.
                                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
                                    }
                                }
                                else
                                {
                                    // For other order types UDF18 holds the number of distinct
                                    // non-empty LPNs. For example, picks with LPNs A, A, B and
                                    // none give "2".
                                    cp.SHIPPING_EQUIPMENT_UDF18 = pp.Where(w => !CommonMethod.CheckIsNull(w.LPN_ID)).Select(s => s.LPN_ID).Distinct().Count().ToString();
                                }
                                _listVm.Add(cp);
                            }  
                        }
                    }
                    else
                    {
                        if (grpArea.Any())
                        {
                            vm.AREA_ID = grpArea.First().Key;
                            var pp = picks.Where(w => grpArea.First().Value.Contains(w.LOC));
                            var ALLOCATED_QTY = pp.Sum(s => s.ALLOCATED_QTY);
                            var PICKED_QTY = pp.Sum(s => s.PICKED_QTY);
                            var SHIPPED_QTY = pp.Sum(s => s.SHIPPED_QTY);
                            if (ALLOCATED_QTY != 0 || notCheckAllocate)
                            {
                                vm.ALLOCATED_QTY = ALLOCATED_QTY;
                                vm.PICKED_QTY = PICKED_QTY;
                                vm.SHIPPED_QTY = SHIPPED_QTY;
                                vm.TOTAL_ALLOCATED_QTY = ALLOCATED_QTY;
                                vm.TOTAL_PICKED_QTY = PICKED_QTY;
                                vm.TOTAL_SHIPPED_QTY = SHIPPED_QTY;
                                var firtPickData = pp.First();
                                var lotattr = lotattrs.First(f => f.LOT == firtPickData.LOT);
                                vm.Extend(lotattr);
                                // ToConvertValue returns the object used from here on, so the
                                // reassignment is what the list receives.
                                vm = vm.ToConvertValue(true);

                                if (vm.ORDER_TYPE_CODE == "点件出库")
                                {
                                    try
                                    {
                                        decimal workHour = -1;
                                        decimal.TryParse(vm.LOT_ATTR02, out workHour);
                                        vm.SHIPPING_EQUIPMENT_UDF18 = (CommonMethod.GetDecPlus(vm.ALLOCATED_QTY, vm.PICKED_QTY, vm.SHIPPED_QTY) / (workHour == 0 ? 1 : workHour)).ToString();
                                    }
                                    catch (Exception ex)
                                    {
                                        Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
                                    }
                                }
                                else
                                {
                                    vm.SHIPPING_EQUIPMENT_UDF18 = pp.Where(w=>!CommonMethod.CheckIsNull(w.LPN_ID)).Select(s=>s.LPN_ID).Distinct().Count().ToString();
                                }
                                // The single-area row goes straight into the result. Multi-area
                                // copies wait in _listVm and are appended after this line's
                                // processing.
                                list.Add(vm);
                            }  
                        }
                    }
                }
                // Appends the per-area copies, which keeps all rows of one equipment line together
                // and in area order.
                if (_listVm.Any())
                {
                    list.AddRange(_listVm);
                }
            }
            return list;
        }
    }
}
