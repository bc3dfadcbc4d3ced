/*
 * Preallocates stock for one shipping order line by creating shipping_preallocate_detail rows,
 * either as one SKU-wide reservation or spread across key lots. It works out the line's open
 * quantity, then reads the SKU's existing complete preallocations plus any passed in from the
 * current batch, and subtracts them from available inventory so the same stock is not promised
 * twice. BySku checks pooled inventory through the repository and reserves all or nothing.
 * ByKeyLot runs a generated lot query, filtered by constraint SQL and ordered by the rotation
 * rule, and reserves lot by lot, optionally in whole packs per package level. Refusals and errors
 * come back as a message string rather than an exception.
 */
using Quantum;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Basic;
using SCM.WMS7.Model.Models.Common;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.Ef.DBCommand;
using SCM.WMS7.Service.Common.CommonEnums;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.OutboundDTO;
using SCM.WMS7.DTO.InventoryDTO;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {

        /// <summary>
        /// Returns an empty string when at least one detail was created and no message was added,
        /// otherwise a message. Side effects: new details are inserted through the repository,
        /// shippingDetailmodel.PREALLOCATED_QTY and possibly SKU_PROPERTY are changed, and
        /// _preallocateDetails is replaced. currentThreadProcessDetails lets a caller count details
        /// made earlier in the same batch against availability. This method reads that list but
        /// never adds its own new details to it.
        /// </summary>
        public string PreallocateByOrderDetail(shipping_order_detail shippingDetailmodel, preallocate_rule preallocateRulemodel,
            Quantum.Framework.IWmsWorkContext unity, List<shipping_preallocate_detail> currentThreadProcessDetails = null)
        {
            // Messages are appended to this, and the caller shows it. The no-result check near the
            // end assigns rather than appends, so it replaces any message added before it.
            string result = string.Empty;
            // Every dependency is resolved from the same work context, so the repositories and the
            // unit of work used for the raw SQL below share one scope.
            CrudRepository<preallocate_rule_detail> _repPreallocateRuleDetails = unity.Resolve<CrudRepository<preallocate_rule_detail>>();
            CrudRepository<shipping_detail_lot> _repOrderDetailLots = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            CrudRepository<shipping_preallocate_detail> _repPreallocateDetails = unity.Resolve<CrudRepository<shipping_preallocate_detail>>();
            CrudRepository<inv_lot> _repInventory = unity.Resolve<CrudRepository<inv_lot>>();
            NextNumGenService _genService = unity.Resolve<NextNumGenService>();
            CrudRepository<SCM.WMS7.Model.Models.constraints> repWmsLotAttrCtrl = unity.Resolve<CrudRepository<SCM.WMS7.Model.Models.constraints>>();
            CrudRepository<pack_detail> repPacks = unity.Resolve<CrudRepository<pack_detail>>();
            UnitOfWork<scmwmsContext> uw = unity.Resolve<UnitOfWork<scmwmsContext>>();
            OutboundCommonMethod outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();   //增加了LOT属性获取方法
            try
            {
                #region 自动分配
                // The line's lot row supplies the SKU property when the line has none, and it also
                // feeds the lot-attribute SQL built later. It may be null.
                var model = _repOrderDetailLots.GetByID(shippingDetailmodel.SHIPPING_ORDER_ID, shippingDetailmodel.LINE_ID);
                // Open quantity is ordered minus allocated, picked and shipped. For example, 100
                // ordered, 30 allocated and 10 picked leaves 60 to preallocate. Quantities already
                // preallocated on the line are not subtracted here.
                var totalQty = shippingDetailmodel.ORDER_QTY.GetDecValue() - shippingDetailmodel.ALLOCATED_QTY.GetDecValue() - shippingDetailmodel.PICKED_QTY.GetDecValue() - shippingDetailmodel.SHIPPED_QTY.GetDecValue();
                // An empty SkuPro means "any property". The inventory filters below treat "" as a
                // wildcard.
                var SkuPro = model != null && !string.IsNullOrEmpty(model.SKU_PROPERTY) ? model.SKU_PROPERTY : "";
                shippingDetailmodel.SKU_PROPERTY = string.IsNullOrEmpty(shippingDetailmodel.SKU_PROPERTY) ? SkuPro : shippingDetailmodel.SKU_PROPERTY;
                // Without a level, neither switch branch could run, so the method stops before
                // touching inventory.
                if (string.IsNullOrEmpty(preallocateRulemodel.PREALLOCATE_LEVEL_SC)) return "Outbound_000223".R();

                // These are all complete preallocations for the SKU across orders. They are
                // subtracted from stock so that reservations from other orders are respected.
                var preallocateDetails = _repPreallocateDetails.GetByQuery(q =>
                    q.PREALLOCATED_STATUS_SC.Equals(ProcessStatus.Complete) && q.SKU_ID == shippingDetailmodel.SKU_ID, true);

                // Details created earlier in the same run may not be visible to the query yet.
                // Adding them keeps two lines from reserving the same stock.
                if (currentThreadProcessDetails != null)
                {
                    preallocateDetails.AddRange(currentThreadProcessDetails);
                }

                // Collects only the details created by this call. Its count decides the no-result
                // message, and it becomes _preallocateDetails.
                List<shipping_preallocate_detail> newPreallocateDetails = new List<shipping_preallocate_detail>();

                //按商品、供应商、属性预分配
                switch (preallocateRulemodel.PREALLOCATE_LEVEL_SC)
                {
                    // SKU-level preallocation reserves a pooled quantity for the SKU and owner
                    // without naming a lot.
                    case "BySku":
                        {
                            // SKU-level and lot-level reservations are not mixed for one SKU. If
                            // any complete detail of this SKU was made ByKeyLot, the line is
                            // refused with a message carrying the SKU id.
                            if (preallocateDetails.Where(q => q.PREALLOCATE_LEVEL_SC.Equals("ByKeyLot")).FirstOrDefault() != null)
                            {
                                result += string.Format("Outbound_000224".R(), shippingDetailmodel.SKU_ID);
                                return result;
                            }

                            // This is the total already reserved for the SKU at any level,
                            // including the details from the current batch.
                            decimal? preAllocateQty = preallocateDetails.Where(s => s.SKU_ID == shippingDetailmodel.SKU_ID)
                                .Sum(s => s.PREALLOCATED_QTY);

                            // Only inventory rows with positive free stock that match the owner
                            // and, when set, the SKU property are summed. The group key is fixed
                            // by the filter, so at most one group comes back, and it is null when
                            // no row qualifies.
                            var invgroup = _repInventory.GetByQuery(q => q.SKU_ID == shippingDetailmodel.SKU_ID && q.OWNER_ID == shippingDetailmodel.OWNER_ID &&
                                (q.lot_attribute.SKU_PROPERTY == SkuPro || SkuPro == "") &&
                                (q.INV_QTY - q.ALLOCATED_QTY - q.HOLD_QTY - q.PICKED_QTY - q.TAKEUP_QTY) > 0, true).GroupBy(a => new { a.SKU_ID, a.OWNER_ID }).Select(g => new
                                {
                                    INV_QTY = g.Sum(s => s.INV_QTY),
                                    ALLOCATED_QTY = g.Sum(s => s.ALLOCATED_QTY),
                                    HOLD_QTY = g.Sum(s => s.HOLD_QTY),
                                    PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                                    TAKEUP_QTY = g.Sum(s => s.TAKEUP_QTY)
                                })
                                .FirstOrDefault();
                            if (invgroup != null)
                            {
                                // Free stock is inventory minus allocated, held, picked and
                                // taken-up quantities. For example, 500 - 100 - 20 - 30 - 0 = 350.
                                decimal? canUse = invgroup.INV_QTY - invgroup.ALLOCATED_QTY - invgroup.HOLD_QTY - invgroup.PICKED_QTY - invgroup.TAKEUP_QTY;
                                // The reservation is all or nothing. With 350 free and 200 already
                                // preallocated, 150 remain, so a 120 open quantity gets one detail
                                // while 160 gets none and ends with the no-result message.
                                if ((canUse - preAllocateQty).GetDecReduce() >= totalQty)
                                {
                                    // The single SKU-level detail takes its unit and pack fields
                                    // from the order line and carries no KEY_LOT.
                                    var newdetail = new shipping_preallocate_detail();
                                    newdetail.OWNER_ID = shippingDetailmodel.OWNER_ID;
                                    newdetail.EA_UOM_ID = shippingDetailmodel.EA_UOM_ID;
                                    newdetail.ORDER_LINE_ID = shippingDetailmodel.LINE_ID;
                                    newdetail.PACK_ID = shippingDetailmodel.PACK_ID;
                                    newdetail.PACK_QTY = shippingDetailmodel.PACK_QTY;
                                    newdetail.PREALLOCATE_ID = _genService.GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL");
                                    newdetail.PREALLOCATE_LEVEL_SC = preallocateRulemodel.PREALLOCATE_LEVEL_SC;
                                    newdetail.PREALLOCATED_QTY = newdetail.PREALLOCATED_QTY.GetDecPlus(totalQty);
                                    newdetail.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;
                                    newdetail.SHIPPING_ORDER_ID = shippingDetailmodel.SHIPPING_ORDER_ID;
                                    newdetail.SKU_ID = shippingDetailmodel.SKU_ID;
                                    newdetail.SKU_NAME = shippingDetailmodel.SKU_NAME;
                                    newdetail.SKU_PROPERTY = shippingDetailmodel.SKU_PROPERTY;
                                    newdetail.UOM_ID = shippingDetailmodel.UOM_ID;
                                    newdetail.WH_ID = shippingDetailmodel.WH_ID;
                                    // The shared fill and null-conversion steps run before Insert
                                    // so that every detail row is saved with the same populated
                                    // fields.
                                    AutoFillModelData(newdetail);
                                    newdetail.ConvertNULL(true);
                                    _repPreallocateDetails.Insert(newdetail);
                                    // The line's running preallocated total grows by what was just
                                    // reserved. The same update follows each insert in the lot
                                    // branches.
                                    shippingDetailmodel.PREALLOCATED_QTY = shippingDetailmodel.PREALLOCATED_QTY.GetDecPlus(newdetail.PREALLOCATED_QTY);
                                    newPreallocateDetails.Add(newdetail);
                                }
                            }
                        }
                        break;
                    // Lot-level preallocation reserves against specific key lots returned by the
                    // BYLOTSQL query.
                    case "ByKeyLot":
                        {
                            // A line is preallocated at most once at this level. Any existing or
                            // in-batch detail for the same order and line stops it with a message.
                            if (preallocateDetails.FirstOrDefault(q => q.ORDER_LINE_ID == shippingDetailmodel.LINE_ID && q.SHIPPING_ORDER_ID == shippingDetailmodel.SHIPPING_ORDER_ID) != null)
                            {
                                result += string.Format("Outbound_000225".R(), shippingDetailmodel.SKU_ID);
                                return result;
                            }

                            #region SQL生成
                            // The constraint's stored SQL fragment is appended as-is to every
                            // where clause built below. It stays empty when the rule has no
                            // constraint or the constraint has no SQL.
                            string skuWhereSql = "";
                            if (!string.IsNullOrEmpty(preallocateRulemodel.CONSTRAINT_ID))
                            {
                                var constrain = CacheMethod.GetConstraint(preallocateRulemodel.CONSTRAINT_ID, unity);
                                skuWhereSql = constrain != null && !string.IsNullOrEmpty(constrain.CONSTRAINT_SQL) ? constrain.CONSTRAINT_SQL : "";
                            }
                            // The rotation rule's detail list becomes an ORDER BY clause. That
                            // ordering decides which lots are consumed first, because the loops
                            // below take rows in query order.
                            string rotationRuleScript = "";
                            if (!string.IsNullOrEmpty(preallocateRulemodel.ROTATION_RULE_ID))
                            {
                                string orderByscript = CommonMethod.RotationRuleList2Sql(CacheMethod.GetRotationRuleDetailList(preallocateRulemodel.ROTATION_RULE_ID, unity));
                                if (!string.IsNullOrEmpty(orderByscript))
                                {
                                    rotationRuleScript = " order by " + orderByscript;
                                }
                            }
                            #endregion

                            // preQty is the quantity still to reserve. Each created detail lowers
                            // it, and the loops stop once it reaches zero.
                            decimal preQty = totalQty;
                            // Pack-priority mode reserves in whole packs, working through the
                            // rule's package levels in EXECUTE_SEQ_NO order.
                            if (!string.IsNullOrEmpty(preallocateRulemodel.IS_PACK_PRIOR) && preallocateRulemodel.IS_PACK_PRIOR == "Y")
                            {
                                var preallocateRuleDetails = _repPreallocateRuleDetails.GetByQuery(q => q.PREALLOCATE_RULE_ID == preallocateRulemodel.PREALLOCATE_RULE_ID, true).OrderBy(o => o.EXECUTE_SEQ_NO).ToList();
                                // The lot-attribute condition is built from the line's lot row and
                                // added to each level's where clause.
                                string sReservedDateScript = outboundCommonMethod.GetLotAttrSql(model, "LOT_ATTRIBUTE", unity);
                                if (preallocateRuleDetails.Count > 0)
                                {
                                    // Tracks what this call has already taken from each key lot
                                    // across package levels. preallocateDetails does not contain
                                    // the new details, so without this map a later level could
                                    // reserve the same lot stock again.
                                    Dictionary<string, decimal> lotsDic = new Dictionary<string, decimal>();
                                    // The constraint fragment is kept aside because skuWhereSql is
                                    // rebuilt for each level and the fragment must be re-appended
                                    // every time.
                                    string baseWhereSql = skuWhereSql;
                                    foreach (var singlePreallocateRuleDetail in preallocateRuleDetails)
                                    {
                                        // The pack row is looked up by the line's pack id and this
                                        // level. A missing level ends the whole call with a
                                        // message, and _preallocateDetails is not updated on that
                                        // path.
                                        var pack = repPacks.GetByID(shippingDetailmodel.PACK_ID, singlePreallocateRuleDetail.PACKAGE_LEVEL_SC);
                                        if (pack == null)
                                        {
                                            result += string.Format("Outbound_000226".R());
                                            return result;
                                        }
                                        // A level is used when at least one full pack is still
                                        // needed, or when the level is flagged for whole-pack
                                        // preallocation, in which case a partial need is rounded
                                        // up to a full pack. Otherwise the level is skipped.
                                        if (!(preQty < pack.PACK_QTY) || singlePreallocateRuleDetail.IS_PREALLOCATE_PACK.Equals("Y"))
                                        {
                                            // Each lot row must hold at least one full pack of
                                            // free stock. Owner, SKU and property values pass
                                            // through EscapeSqlValue before being embedded in
                                            // quotes.
                                            skuWhereSql = string.Format(" AND  INV_LOT_LOC_LPN_CASE.OWNER_ID ='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID ='{1}' AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) >= {2} {3} {4}",
                                                EscapeSqlValue(shippingDetailmodel.OWNER_ID), EscapeSqlValue(shippingDetailmodel.SKU_ID), pack.PACK_QTY, string.IsNullOrEmpty(SkuPro) ? "" : " AND LOT_ATTRIBUTE.SKU_PROPERTY ='" + EscapeSqlValue(SkuPro) + "' ",
                                                sReservedDateScript) + baseWhereSql;
                                            // The where and order fragments are filled into the
                                            // named BYLOTSQL statement, and the result is read
                                            // into a DataTable with KEY_LOT and AVAILABLEQTY
                                            // columns.
                                            var skus = CommonMethod.GetDataDt(uw.DataContext, DBSql.GetOutBoundSql("BYLOTSQL", uw.DataContext.Database, new string[] { skuWhereSql, rotationRuleScript }));
                                            for (int i = 0; i < skus.Rows.Count; i++)
                                            {
                                                string KeyLotID = skus.Rows[i]["KEY_LOT"].ToString();
                                                // A lot's usable quantity is its available stock
                                                // minus existing and in-batch preallocations on that
                                                // lot. Convert.ToInt32 rounds fractional values to
                                                // whole numbers.
                                                int canuseQty = Convert.ToInt32(Convert.ToInt32(skus.Rows[i]["AVAILABLEQTY"]) - preallocateDetails.Where(w => w.KEY_LOT == KeyLotID).Sum(s => s.PREALLOCATED_QTY));
                                                // Stock already taken from this lot at an earlier
                                                // level of this call is subtracted as well.
                                                if (lotsDic.ContainsKey(KeyLotID))
                                                {
                                                    canuseQty = Convert.ToInt32(Convert.ToDecimal(canuseQty) - lotsDic[KeyLotID]);
                                                }
                                                // Lots holding less than one pack after deductions
                                                // are passed over.
                                                if (canuseQty >= Convert.ToInt32(pack.PACK_QTY))
                                                {
                                                    // avaQtyBytes is the number of whole packs the lot
                                                    // can give, and qtyBytes is the number of whole
                                                    // packs still needed, both truncated by integer
                                                    // division. For example, with a pack of 40, 130
                                                    // usable and 100 needed, that gives 3 available
                                                    // packs and 2 needed.
                                                    int avaQtyBytes = canuseQty / Convert.ToInt32(pack.PACK_QTY);
                                                    int qtyBytes = Convert.ToInt32(preQty) / Convert.ToInt32(pack.PACK_QTY);
                                                    decimal YuZhuanQty = (decimal)(pack.PACK_QTY * qtyBytes);
                                                    // Continuing the example, 2 packs cover 80 of the
                                                    // 100 needed. When the level is flagged for
                                                    // whole-pack preallocation, the leftover 20 adds a
                                                    // third pack, so 120 is reserved. A need below one
                                                    // pack, such as 25, goes from 0 packs to 1.
                                                    decimal preAllocatedQty = 0;
                                                    //订单存在预转，则整托预占按预转之后的计算
                                                    if (singlePreallocateRuleDetail.IS_PREALLOCATE_PACK.Equals("Y") && (preQty - YuZhuanQty) > 0)
                                                    {
                                                        qtyBytes++; //预占托数加1
                                                    }


                                                    // The reservation is the smaller of the packs needed
                                                    // and the packs available. With only 50 usable, that
                                                    // is 1 pack, or 40, and the rest of the need moves
                                                    // on to later rows.
                                                    if (avaQtyBytes >= qtyBytes)
                                                    {
                                                        preAllocatedQty = (decimal)(pack.PACK_QTY * qtyBytes);  //按整托预占
                                                    }
                                                    else
                                                    {
                                                        preAllocatedQty = (decimal)(pack.PACK_QTY * avaQtyBytes); //预占库存不足把整托库存预占出来
                                                    }
                                                    var newdetail = new shipping_preallocate_detail();
                                                    newdetail.OWNER_ID = shippingDetailmodel.OWNER_ID;
                                                    // Pack-priority details take their unit and pack
                                                    // quantity from the level's pack row rather than
                                                    // from the order line.
                                                    newdetail.EA_UOM_ID = pack.UOM_ID;
                                                    newdetail.ORDER_LINE_ID = shippingDetailmodel.LINE_ID;
                                                    newdetail.PACK_ID = shippingDetailmodel.PACK_ID;
                                                    newdetail.PACK_QTY = pack.PACK_QTY;
                                                    newdetail.PREALLOCATE_ID = _genService.GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL");
                                                    newdetail.PREALLOCATE_LEVEL_SC = preallocateRulemodel.PREALLOCATE_LEVEL_SC;
                                                    newdetail.PREALLOCATED_QTY = newdetail.PREALLOCATED_QTY.GetDecPlus(preAllocatedQty);
                                                    newdetail.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;
                                                    newdetail.SHIPPING_ORDER_ID = shippingDetailmodel.SHIPPING_ORDER_ID;
                                                    newdetail.SKU_ID = shippingDetailmodel.SKU_ID;
                                                    newdetail.SKU_NAME = shippingDetailmodel.SKU_NAME;
                                                    newdetail.SKU_PROPERTY = shippingDetailmodel.SKU_PROPERTY;
                                                    newdetail.UOM_ID = pack.UOM_ID;
                                                    newdetail.WH_ID = shippingDetailmodel.WH_ID;
                                                    // KEY_LOT ties the reservation to the lot, so later
                                                    // calls subtract it from this lot's availability.
                                                    newdetail.KEY_LOT = KeyLotID;
                                                    AutoFillModelData(newdetail);
                                                    newdetail.ConvertNULL(true);
                                                    _repPreallocateDetails.Insert(newdetail);
                                                    newPreallocateDetails.Add(newdetail);
                                                    shippingDetailmodel.PREALLOCATED_QTY = shippingDetailmodel.PREALLOCATED_QTY.GetDecPlus(newdetail.PREALLOCATED_QTY);
                                                    // This lowers the remaining need. After whole-pack
                                                    // rounding it can drop to zero or below, which ends
                                                    // both loops.
                                                    preQty = ((decimal?)preQty).GetDecReduce(preAllocatedQty);
                                                    //新增占用批次用量
                                                    if (!lotsDic.ContainsKey(KeyLotID))
                                                    {
                                                        lotsDic.Add(KeyLotID, preAllocatedQty);
                                                    }
                                                    else
                                                    {
                                                        lotsDic[KeyLotID] += preAllocatedQty;
                                                    }

                                                    // The row loop stops when nothing more is needed, or
                                                    // when less than a pack is left. That remainder can
                                                    // only be met by a later level.
                                                    if (preQty <= 0) break;
                                                    if (preQty < pack.PACK_QTY) break;
                                                }
                                            }
                                            // A fully met need also ends the level loop. Otherwise
                                            // the next level continues with what is left.
                                            if (preQty <= 0) break; //完成退出循环
                                        }
                                    }
                                }
                                else
                                {
                                    // Pack priority with no rule details creates nothing, so the
                                    // no-result assignment after the switch replaces this message.
                                    result += "Outbound_000227".R();
                                }
                            }
                            else
                            {
                                // Without pack priority there is no per-row minimum, so any lot
                                // with usable stock can contribute a partial quantity.
                                string sReservedDateScript = outboundCommonMethod.GetLotAttrSql(model, "LOT_ATTRIBUTE", unity);
                                // Owner, SKU and property values are escaped for quoting. The
                                // lot-attribute script and the constraint fragment are appended as
                                // given.
                                skuWhereSql = string.Format(" AND  INV_LOT_LOC_LPN_CASE.OWNER_ID ='{0}' AND INV_LOT_LOC_LPN_CASE.SKU_ID ='{1}' {2} {3}",
                                    EscapeSqlValue(shippingDetailmodel.OWNER_ID), EscapeSqlValue(shippingDetailmodel.SKU_ID), string.IsNullOrEmpty(SkuPro) ? "" : " AND LOT_ATTRIBUTE.SKU_PROPERTY ='" + EscapeSqlValue(SkuPro) + "' ",
                                    sReservedDateScript) + skuWhereSql;
                                var skus = CommonMethod.GetDataDt(uw.DataContext, DBSql.GetOutBoundSql("BYLOTSQL", uw.DataContext.Database, new string[] { skuWhereSql, rotationRuleScript }));
                                for (int i = 0; i < skus.Rows.Count; i++)
                                {
                                    string KeyLotID = skus.Rows[i]["KEY_LOT"].ToString();
                                    // Usable stock is available stock minus existing and in-batch
                                    // preallocations on the lot, rounded by Convert.ToInt32. Lots
                                    // are visited once each, so no per-call map is needed here.
                                    int canuseQty = Convert.ToInt32(Convert.ToInt32(skus.Rows[i]["AVAILABLEQTY"]) - preallocateDetails.Where(w => w.KEY_LOT == KeyLotID).Sum(s => s.PREALLOCATED_QTY));
                                    // Lots with nothing left after deductions, or with a negative
                                    // remainder, are skipped.
                                    if (canuseQty > 0)
                                    {
                                        decimal preAllocatedQty = 0;
                                        // Each lot gives the smaller of its usable stock and the
                                        // remaining need. For example, a need of 100 across lots
                                        // with 60 and 70 usable becomes 60 and then 40.
                                        if (canuseQty >= preQty)
                                        {
                                            preAllocatedQty = preQty;
                                        }
                                        else
                                        {
                                            preAllocatedQty = canuseQty;
                                        }
                                        var newdetail = new shipping_preallocate_detail();
                                        newdetail.OWNER_ID = shippingDetailmodel.OWNER_ID;
                                        newdetail.EA_UOM_ID = shippingDetailmodel.EA_UOM_ID;
                                        newdetail.ORDER_LINE_ID = shippingDetailmodel.LINE_ID;
                                        newdetail.PACK_ID = shippingDetailmodel.PACK_ID;
                                        newdetail.PACK_QTY = shippingDetailmodel.PACK_QTY;
                                        newdetail.PREALLOCATE_ID = _genService.GenNextNumStr("SHIPPING_PREALLOCATE_DETAIL");
                                        newdetail.PREALLOCATE_LEVEL_SC = preallocateRulemodel.PREALLOCATE_LEVEL_SC;
                                        newdetail.PREALLOCATED_QTY = preAllocatedQty;
                                        newdetail.PREALLOCATED_STATUS_SC = PreallocateStatus.Complete;
                                        newdetail.SHIPPING_ORDER_ID = shippingDetailmodel.SHIPPING_ORDER_ID;
                                        newdetail.SKU_ID = shippingDetailmodel.SKU_ID;
                                        newdetail.SKU_NAME = shippingDetailmodel.SKU_NAME;
                                        newdetail.SKU_PROPERTY = shippingDetailmodel.SKU_PROPERTY;
                                        newdetail.UOM_ID = shippingDetailmodel.UOM_ID;
                                        newdetail.WH_ID = shippingDetailmodel.WH_ID;
                                        newdetail.KEY_LOT = KeyLotID;
                                        AutoFillModelData(newdetail);
                                        // The need is lowered before Insert, and the loop exits
                                        // only when it is exactly zero.
                                        preQty = ((decimal?)preQty).GetDecReduce(newdetail.PREALLOCATED_QTY);
                                        newdetail.ConvertNULL(true);
                                        _repPreallocateDetails.Insert(newdetail);
                                        newPreallocateDetails.Add(newdetail);
                                        shippingDetailmodel.PREALLOCATED_QTY = shippingDetailmodel.PREALLOCATED_QTY.GetDecPlus(newdetail.PREALLOCATED_QTY);
                                        if (preQty == 0)
                                            break;
                                    }
                                }
                            }

                        }
                        break;
                }

                // No detail from either branch gives a single message, whichever branch or
                // condition caused it.
                if (newPreallocateDetails.Count == 0)
                {
                    result = "Outbound_000228".R();
                }
                // The created details are kept on the instance for other members of this class.
                // The field is set even when the list is empty, and an early return or an
                // exception leaves it as it was.
                _preallocateDetails = newPreallocateDetails;
                #endregion
            }
            catch (Exception ex)
            {
                // Exceptions are turned into the returned message and not rethrown. Details
                // inserted before the failure are not removed here.
                result += ex.Message;
            }
            return result;    //注意显示错误时不报错
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value can sit inside a single-quoted SQL
        /// literal. For example, A'B becomes A''B and a\b becomes a\\b. A null value returns null,
        /// which string.Format writes as empty text.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
