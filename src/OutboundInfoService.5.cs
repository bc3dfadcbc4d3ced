using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库相关查询
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        private static void CheckCancelEquCharge(IWmsWorkContext unity, List<shipping_order> shippingOrders, shipping_equipment_detail shippingEquDetail)
        {
            if (shippingEquDetail == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            // Only equipment that has reached the full or partial cost check status passes this
            // check.
            if (shippingEquDetail.EQIPMENT_STATUS != OrderEquipmentStatus.CostCheck.ToString() && shippingEquDetail.EQIPMENT_STATUS != OrderEquipmentStatus.PartCostCheck.ToString())
            {
                throw new BusinessException(C.R("OutboundInfoService_000289"));
            }
            var order = shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingEquDetail.SHIPPING_ORDER_ID);
            if (order == null)
            {
                throw new BusinessException(C.R("ReviewService_000002") + ":" + shippingEquDetail.SHIPPING_ORDER_ID + "," + C.R("OutboundInfoService_000164"));
            }
        }
        private static void CheckCancelEquBinding(IWmsWorkContext unity, List<shipping_order> shippingOrders, shipping_equipment_detail shippingEquDetail, List<shipping_pick_detail> picks)
        {
            if (shippingEquDetail == null)
            {
                throw new BusinessException(C.R("VAS_000007"));
            }
            if (shippingEquDetail.EQIPMENT_STATUS != OrderStatus.Allocated.ToString())
            {
                throw new BusinessException(C.R("OutboundInfoService_000290"));
            }
            // Every pick of the line must still be New and carry both binding fields; the failing
            // order and SKU pairs are listed once each in the message.
            var other = picks.Where(w => w.ORDER_STATUS_SC != OrderStatus.New || string.IsNullOrEmpty(w.PICK_UDF3) || string.IsNullOrEmpty(w.PICK_UDF4)).ToList();
            if (other.Any())
            {
                throw new BusinessException(string.Format(C.R("OutboundInfoService_000291"), string.Join(";", other.Select(s => string.Format("{0},{1}", s.SHIPPING_ORDER_ID, s.SKU_ID)).Distinct().ToArray())));
            }
            var order = shippingOrders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingEquDetail.SHIPPING_ORDER_ID);
            if (order == null)
            {
                throw new BusinessException(C.R("ReviewService_000002") + ":" + shippingEquDetail.SHIPPING_ORDER_ID + "," + C.R("OutboundInfoService_000164"));
            }

            // The ship date check applies only when the owner's SYS-10044 setting is "Y"; if the
            // setting is missing, the check is skipped.
            var ownerWorkSetting = CacheMethod.GetSetting("SYS-10044", order.OWNER_ID, unity);
            if (ownerWorkSetting != null && ownerWorkSetting.VALUE == "Y")
            {
                // A null or DateTime.MinValue request date counts as unset and skips the check.
                if (order.REQUEST_SHIP_DATE != null && order.REQUEST_SHIP_DATE != DateTime.MinValue)
                {
                    var requestDate = order.REQUEST_SHIP_DATE.Value.ToShortDateString();
                    // Only calendar dates are compared, so the check fails only once today is past
                    // the ship date. For example, a ship date of the 5th is still accepted on the
                    // 5th and rejected from the 6th.
                    if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(requestDate))
                    {
                        throw new BusinessException(C.R("ReviewService_000002") + ":" + shippingEquDetail.SHIPPING_ORDER_ID + "," + C.R("OutboundInfoService_000292"));
                    }
                }
            }
        }
#if CANNOT_COMPILE // nothing calls it; CalculationUpdateEquipment is written nowhere
        public List<SyncResult> CancelAllocateShippingEquPack(string shippingorderid, string pickids, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var syncResult = new List<SyncResult>();
            var unity = UnityTool.GetUnityContainer(ref wh);
            var listKey = pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            var eiRep = unity.Resolve<CrudRepositoryBase>();
            var pickRepo = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var equRepo = unity.Resolve<CrudRepository<shipping_equipment_detail>>();
            var unit = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Only picks that are still bound to both a line (PICK_UDF3) and equipment (PICK_UDF4)
            // are kept, grouped by equipment number; unbound or unknown pick ids drop out here.
            var pDict = eiRep.GetByQuery<shipping_pick_detail>(q => listKey.Contains(q.PICK_ID) && q.SHIPPING_ORDER_ID == shippingorderid).Where(n => !string.IsNullOrEmpty(n.PICK_UDF3) && !string.IsNullOrEmpty(n.PICK_UDF4)).GroupBy(n => n.PICK_UDF4);
            var equNos = pDict.Select(n => n.Key).ToArray();
            // Throws when none of the requested picks on this order carries a binding, so an empty
            // or fully unbound pick list never reaches the loop.
            if (pDict.Count() == 0)
            {
                throw new BusinessException(C.R("OutboundInfoService_000293"));
            }
            var shippingEquDetails = eiRep.GetByQuery<shipping_equipment_detail>(n => n.SHIPPING_ORDER_ID == shippingorderid && equNos.Contains(n.EQUIPMENT_NO));
            var shippingOrders = new List<shipping_order>
            {
                eiRep.Get<shipping_order>(n=>n.SHIPPING_ORDER_ID == shippingorderid)
            };
            foreach (var item in pDict)
            {
                // Within one equipment, picks are grouped again by their line key, so each
                // equipment line is checked, cleared and committed as its own unit.
                var equNoDict = item.GroupBy(n => n.PICK_UDF3);
                var equNo = item.Key;
                foreach (var itemLine in equNoDict)
                {
                    // Each line's failure is caught and reported as an IS_OK "N" result with
                    // DATA_LINE_ID "0", so later lines are still processed after an earlier one
                    // fails.
                    try
                    {
                        decimal lineId = 0;
                        // The line key is stored as text but matched against the numeric LINE_ID
                        // of the equipment detail, so a non-numeric key fails the line here.
                        if (!Decimal.TryParse(itemLine.Key, out lineId))
                        {
                            throw new BusinessException(C.R("OutboundInfoService_000294") + ":" + string.Join(",", itemLine.Select(n => n.PICK_ID)) + "," +
                                                  C.R("PICK_UDF3") + ":" + itemLine.Key + "," + C.R("OutboundInfoService_000081"));
                        }
                        var picks = new List<shipping_pick_detail>();
                        picks.AddRange(itemLine.ToList());
                        var equDetail = shippingEquDetails.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingorderid && n.EQUIPMENT_NO == equNo && n.LINE_ID == lineId);
                        // Throws unless the equipment detail exists, is in Allocated status, every
                        // pick is New and still bound, and the order is found; this runs before
                        // any pick is changed.
                        CheckCancelEquBinding(unity, shippingOrders, equDetail, itemLine.ToList());
                        // 其他PICK_ID
                        var pickIds = itemLine.Select(n => n.PICK_ID).ToArray();
                        // Other picks on the same order, line and equipment that were not
                        // requested keep their binding but are passed to the recalculation along
                        // with the cleared ones.
                        var otherPicks = eiRep.GetQueryableByQuery<shipping_pick_detail>(q => !pickIds.Contains(q.PICK_ID) && q.SHIPPING_ORDER_ID == shippingorderid && q.PICK_UDF3 == itemLine.Key && q.PICK_UDF4 == equNo).ToList();
                        picks.AddRange(otherPicks);
                        // Only the requested picks are unbound and marked not loaded; the other
                        // picks are left as they are.
                        var loads = itemLine.ToDictionary(n => n, n => n.IS_LOAD);
                        try
                        {
                            foreach (var p in itemLine)
                            {
                                p.PICK_UDF3 = string.Empty;
                                p.PICK_UDF4 = string.Empty;
                                p.IS_LOAD = "N";
                                eiRep.Update(p);
                            }
                            // The recalculation runs after the binding is cleared and before the
                            // commit, so the recalculated equipment and the cleared picks go out in
                            // the same commit.
                            CalculationUpdateEquipment(unity, equDetail, picks);
                            // 统一提交
                            unit.Commit();
                        }
                        catch
                        {
                            foreach (var p in itemLine)
                            {
                                p.PICK_UDF3 = itemLine.Key;
                                p.PICK_UDF4 = equNo;
                                p.IS_LOAD = loads[p];
                                eiRep.Update(p);
                            }
                            throw;
                        }
                        syncResult.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = shippingorderid,
                            DATA_LINE_ID = string.Join(",", itemLine.Select(n => n.PICK_ID)),
                            IS_OK = "Y",
                            ERROR_MSG = C.R("VAS_000002")
                        });
                        //出库单日志
                        var txt = string.Join(",", otherPicks.Select(x => x.ORDER_LINE_ID).ToArray());
                        // The log text is built from the ORDER_LINE_ID values of the other picks,
                        // not the cleared ones, followed by the "{1},{2}" placeholders. It is
                        // written after the success result has been added.
                        ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000285", string.Concat(txt, "{1},{2}"), "VAS_001310,OutboundInfoService_000287", "SHIPPING_ORDER");
                    }
                    catch (Exception ex)
                    {
                        syncResult.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = shippingorderid,
                            DATA_LINE_ID = "0",
                            IS_OK = "N",
                            ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                        });
                    }
                }
            }
            return syncResult;
        }
#endif
    }
}
