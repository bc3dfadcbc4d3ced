/*
 * Binds the inventory of one LPN to an equipment line of an outbound order by creating an
 * allocation, undoes such allocations, edits equipment user-defined fields, and totals equipment
 * lines per equipment number. AllocateBindingEquipment loads the order line, equipment line and
 * inventory row, checks their lot attributes with CheckInvMatchOrderDetail, builds one pick detail
 * and runs the allocation processor inside AppServiceCommon.Commit. CancelAllocate refuses to
 * cancel while the equipment is still bound to other pick details of the same order, and only then
 * asks the same processor to remove allocations. The link between a pick detail and its equipment
 * is held in PICK_UDF3 (equipment line id) and PICK_UDF4 (equipment number), which allocation
 * writes and cancellation reads back.
 */
using Autofac;
using Quantum.Framework;
using Quantum.FrameWorkCore.DependInjection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.BaseData;
using SCM.WMS7.DTO.CustomsDeclaration.Torbeza;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac.Core;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Query;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class TorbezaService: Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.ITorbezaService
    {
        /// <summary>
        /// 检查库存行是否与订单行匹配
        /// </summary>
        /// <param name="data">待检查订单信息</param>
        /// <param name="invData">待检查库信息</param>
        private void CheckInvMatchOrderDetail(v_shipping_detail_list data, vinventory invData)
        {

            //判断拣货明细
            var skuData = _repo.Get<sku>(q => q.OWNER_ID == data.OWNER_ID && q.SKU_ID == data.SKU_ID,true);
            // Stays empty when the SKU is missing or has no lot template; error labels then fall
            // back to C.R of the property name.
            var lotTemplateInfolist = new List<lot_template_detail>();
            if (skuData != null && !string.IsNullOrEmpty(skuData.LOT_TEMPLATE_ID))
            {
                lotTemplateInfolist = _repo.GetByQuery<lot_template_detail>(q => q.LOT_TEMPLATE_ID == skuData.LOT_TEMPLATE_ID,true,true);
            }
                
            // Every property of LotAttributeApiDTO except PACK_ID is a candidate, but only names
            // that also exist on both view types are compared, as checked below.
            var checkPropNames = typeof(LotAttributeApiDTO).GetProperties().Where(w=>w.Name != "PACK_ID").Select(s => s.Name).ToList();

            var orderLot = typeof(v_shipping_detail_list).GetProperties().Where(w => checkPropNames.Contains(w.Name)).ToList();

            var invLot = typeof(vinventory).GetProperties().Where(w => checkPropNames.Contains(w.Name)).ToList();
            var errStr = new List<string>();
            foreach(var item in checkPropNames)
            {
                var oData = orderLot.FirstOrDefault(f => f.Name == item);
                var iData = invLot.FirstOrDefault(f => f.Name == item);
                if (oData != null && iData != null)
                {
                    // Only attributes that carry a non-empty value on the order line are checked,
                    // so an empty order attribute accepts any inventory value.
                    if(oData.GetValue(data) != null && !CommonMethod.CheckIsNull(oData.GetValue(data).ToString()))
                    {
                        // An order value with no inventory value at all counts as a mismatch; the
                        // leading condition repeats the outer check.
                        if (!CommonMethod.CheckIsNull(oData.GetValue(data).ToString()) && iData.GetValue(invData) == null)
                        {
                            var checkData = lotTemplateInfolist != null ? lotTemplateInfolist.FirstOrDefault(f => f?.LOT_ATTR_FIELD == item) : null;
                            if(checkData != null && !string.IsNullOrEmpty(checkData.LOT_ATTR_LABEL))
                            {
                                errStr.Add(checkData.LOT_ATTR_LABEL);
                            }
                            else
                            {
                                errStr.Add(Quantum.FrameWorkCore.WebUI.C.R(item));
                            }
                        }
                        else if (oData.GetValue(data).ToString() != iData.GetValue(invData).ToString())
                        {
                            // Values are compared as strings, e.g. order "A01" against inventory
                            // "A02" adds the template's label for that field, or the translated
                            // property name when the template has no label.
                            var checkData = lotTemplateInfolist != null ? lotTemplateInfolist.FirstOrDefault(f => f?.LOT_ATTR_FIELD == item) : null;
                            if (checkData != null && !string.IsNullOrEmpty(checkData.LOT_ATTR_LABEL))
                            {
                                errStr.Add(checkData.LOT_ATTR_LABEL);
                            }
                            else
                            {
                                errStr.Add(Quantum.FrameWorkCore.WebUI.C.R(item));
                            }
                        }
                    }
                }
            }

            // All mismatches are collected first, so one exception names every differing
            // attribute, comma-separated.
            if (errStr.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("托盘库存与订单信息，【" + string.Join(",", errStr.ToArray()) + "】不匹配");
            }
        }

        /// <summary>
        /// Each lookup that finds nothing throws a BusinessException before anything is written:
        /// order lines for the order, an equipment line in status "10" or "20" for the order and
        /// equipment number, and inventory on the LPN with available quantity above zero.
        /// </summary>
        public void AllocateBindingEquipment(AllocatebindingEquipmentDTO data)
        {
            var allocationProc = _unity.Resolve<Common.Processor.OrderProcessor.AllocationProcessor>();
            var unitOfWorkWrap = _unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            // This local repository shadows the class field for the rest of the method.
            var _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();

            var orderDetail = _repo.GetByQuery<v_shipping_detail_list>(q => q.SHIPPING_ORDER_ID == data.SHIPPING_ORDER_ID, true, true);
            if (!orderDetail.Any())
            {
                throw new BusinessException("出库订单：" + data.SHIPPING_ORDER_ID + "没有对应的出库信息!");
            }

            var eqDetail = _repo.GetByQuery<shipping_equipment_detail>(q => q.SHIPPING_ORDER_ID == data.SHIPPING_ORDER_ID && q.EQUIPMENT_NO == data.EQUIPMENT_NO
                        && new string[] { "10", "20" }.Contains(q.EQIPMENT_STATUS), true, true);

            if (!eqDetail.Any())
            {
                throw new BusinessException("设备状态非开放和分配状态，不能绑定!");
            }

            var invData = _repo.GetByQuery<vinventory>(q => q.LPN_ID == data.LPN_ID && q.AVAILABLE_QTY > 0, true, true);
            if (!invData.Any())
            {
                throw new BusinessException("托盘：" + data.LPN_ID + "没有可用的库存信息!");
            }

            //获取当前操作用户
            var userId = UserContext.GetLoginUser().UserID;

            // When several rows match, only the first order line, inventory row and equipment line
            // are used.
            var orderDetailData = orderDetail.First();

            var invdetaildata = invData.First();

            var eqdetail = eqDetail.First();

            // Runs before the pick data is built, so a lot mismatch stops the call with no
            // allocation made.
            CheckInvMatchOrderDetail(orderDetailData, invdetaildata);

            var pickData = new SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO();

            // The pick DTO is filled from the order line first, then from the inventory row.
            SCM.WMS7.DTO.AutoMapper.Extend<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO, v_shipping_detail_list>(pickData, orderDetailData);
            SCM.WMS7.DTO.AutoMapper.Extend<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO, vinventory>(pickData, invdetaildata);

            //清理对象属性值
            SCM.WMS7.Service.Common.CommonMethod.ClearProperties(pickData,typeof(SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO).GetProperties().Where(w => w.Name.EndsWith("_QTY") || w.Name.Contains("_STATUS_")).Select(s => s.Name).ToArray());

            // Quantity and status fields were cleared above and are now set explicitly; the
            // allocated quantity is the whole available quantity of the row, e.g. 40 available
            // gives ALLOCATED_QTY 40 whatever the order asks for.
            pickData.ALLOCATED_QTY = invdetaildata.AVAILABLE_QTY.GetValueOrDefault();
            pickData.ORDER_LINE_ID = orderDetailData.LINE_ID;
            pickData.PACK_QTY = orderDetailData.PACK_QTY.GetValueOrDefault();
            // The equipment line id and number stored here are what CancelAllocate uses to find
            // bindings that share the same equipment.
            pickData.PICK_UDF3 = eqdetail.LINE_ID.ToString();
            pickData.PICK_UDF4 = eqdetail.EQUIPMENT_NO;
            pickData.IS_LOAD = "Y";
            allocationProc.SetProcessData(new List<ShippingPickDetailQueryDTO>() { pickData });
            // With auto commit off, the processor's changes are committed through the
            // AppServiceCommon.Commit wrapper below.
            allocationProc.DisabledAutoCommit();
            allocationProc.SetIsProcessIgnoreStatus(true);
            allocationProc.IsUsedNewUpdateOrder = true;

            AppServiceCommon.Commit(() =>
            {
                allocationProc.Exceute(orderDetailData.SHIPPING_ORDER_ID);
            },_unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.AllocationAppService>());
        }

        public void CancelAllocate(List<string> pickIds)
        {
            var allocationProc = _unity.Resolve<Common.Processor.OrderProcessor.AllocationProcessor>();
            var unitOfWorkWrap = _unity.Resolve<Common.EFEx.UnitOfWorkWrap<scmwmsContext>>();
            var repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();

            //按照移除出库单订单关系是否出库单级别还是订单行级别，分两种情况，为防止订单和库存关系错乱，采用订单行级别循环删除
            var oldPickData = repo.GetByQuery<SCM.WMS7.Model.Models.shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID) && q.ORDER_STATUS_SC == SCM.WMS7.Model.Enums.StorageOrderStatus.已创建1, true, false);
            // Only the given pick details still in the created status are processed; if none
            // qualify the call throws without changing anything.
            if (!oldPickData.Any())
            {
                throw new BusinessException("NOT_NEED_PROCESSED_DATA");
            }

            //获取当前操作用户
            var userId = UserContext.GetLoginUser().UserID;

            List<string> errors = new List<string>();

            var groups = oldPickData.GroupBy(g => g.SHIPPING_ORDER_ID);

            // Pick details without equipment contribute null equipment numbers here.
            var eqNos = oldPickData.Select(s => s.PICK_UDF4).ToList();

            // An empty PICK_UDF3 becomes "0" before conversion, since the equipment line id is
            // matched as a decimal.
            var eqLineIds = oldPickData.Select(s => string.IsNullOrEmpty(s.PICK_UDF3) ? "0" : s.PICK_UDF3).Select(s => Convert.ToDecimal(s)).ToList();

            var orderIds = groups.Select(s => s.Key).ToList();

            var eqDatas = repo.GetByQuery<shipping_equipment_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)
               && eqNos.Contains(q.EQUIPMENT_NO) && eqLineIds.Contains(q.LINE_ID), true, true);

            //先匹配对应分配明细是否已经完成分配，如果已经分配完成则不允许再次撤销
            var otherBindingPickDetails = repo.GetByQuery<shipping_pick_detail>(q => orderIds.Contains(q.SHIPPING_ORDER_ID)
            && !pickIds.Contains(q.PICK_ID)
            && eqNos.Contains(q.PICK_UDF4), true, false);

            //禁用分配模块业务操作
            allocationProc.DisabledAutoCommit();

            AppServiceCommon.Commit(() =>
            {
                // Allocations are removed only when the binding checks find no error. The collected
                // errors are thrown only after the commit block has run.
                oldPickData.ForEach(s =>
                {
                    // Pick details whose EQUIPMENT_LOAD_CODE_ID is "1000" skip the binding check.
                    if (s.EQUIPMENT_LOAD_CODE_ID != "1000")
                    {
                        // The other pick details belong to the same orders, are not being
                        // cancelled, and share this pick's equipment number.
                        var otherPickEqBinding = otherBindingPickDetails.Where(w => w.PICK_UDF4 == s.PICK_UDF4);
                        //如果当前分配绑定的设备存在绑定关系，而且分配明细还有其他关系需要取消，则阻止取消操作
                        if (s.PICK_UDF4 != null && otherPickEqBinding.Any())
                        {
                            // The loop over order groups only picks out the group of this pick's
                            // own order, so the check is limited to bindings within that order.
                            foreach (var g in groups)
                            {
                                if (g.Key == s.SHIPPING_ORDER_ID)
                                {
                                    var filterOtherBindingOrders = otherPickEqBinding.Where(q => q.SHIPPING_ORDER_ID == g.Key);
                                    // Any such binding produces one error per cancelled pick on
                                    // that equipment, with the message chosen by the check below.
                                    if (filterOtherBindingOrders.Any())
                                    {
                                        if (filterOtherBindingOrders.Any(f => pickIds.Contains(f.PICK_ID)))
                                        {
                                            errors.Add(SCM.WMS7.Service.Common.LangTranslate.Translate("设备编号：{0}，分配已经取消，不能重复操作！", s.PICK_UDF4));
                                        }
                                        else
                                        {
                                            errors.Add(SCM.WMS7.Service.Common.LangTranslate.Translate("设备编号：{0}，分配已经绑定托盘，不能取消分配！", s.PICK_UDF4));
                                        }
                                    }
                                }
                            }
                        }
                    }
                });

                // A single error keeps every requested allocation in place, so the batch is never
                // partly cancelled.
                if (!errors.Any())
                {
                    allocationProc.RemoveAllocated(pickIds);
                }
            }, _unity.Resolve<SCM.WMS7.Service.Common.ApplicationService.AllocationAppService>());

            // Errors are joined with ";" and thrown only after the commit block has returned.
            if (errors.Any())
            {
                throw new BusinessException(string.Join(";", errors.ToArray()));
            }
        }



        /// <summary>
        /// Throws when no equipment line matches the order id and line id.
        /// </summary>
        public void UpdateShippingEquipmentUdf(SCM.WMS7.DTO.Edit.ShippingEquipmentDetailEditDTO data)
        {
            var eqData = _repo.Get<shipping_equipment_detail>(q => q.SHIPPING_ORDER_ID == data.SHIPPING_ORDER_ID && q.LINE_ID == data.LINE_ID, false);
            if (eqData == null)
            {
                throw new BusinessException("设备信息不存在");
            }

            // The names of the DTO's SHIPPING_EQUIPMENT_UDF properties are passed to Extend as its
            // property list for this copy.
            SCM.WMS7.DTO.AutoMapper.Extend(eqData, data, null, false, null, typeof(SCM.WMS7.DTO.Edit.ShippingEquipmentDetailEditDTO).GetProperties().Select(s => s.Name).Where(w => w.StartsWith("SHIPPING_EQUIPMENT_UDF")).ToArray());

            // Persists the copied UDF values.
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Returns one row per EQUIPMENT_NO; non-quantity fields come from the group's first row.
        /// </summary>
        public List<VShippingEquipmentDetailQueryDTO> GetShippingEquipmentGroupByEquipmentNo(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters queryparameters)
        {
            var ret = new List<VShippingEquipmentDetailQueryDTO>();

            var eqDatas = GetShippingEquipmentList(queryparameters,true);

            foreach(var g in eqDatas.GroupBy(g => g.EQUIPMENT_NO).ToList())
            {
                var f = new VShippingEquipmentDetailQueryDTO();
                var model = g.First();
                SCM.WMS7.DTO.AutoMapper.Extend(f, model);
                // Quantities are summed per equipment, e.g. rows with ORDER_QTY 10 and 5 give 15.
                f.ORDER_QTY = g.Sum(s => s.ORDER_QTY);
                f.ALLOCATED_QTY = g.Sum(s => s.ALLOCATED_QTY);
                f.PICKED_QTY = g.Sum(s => s.PICKED_QTY);
                f.SHIPPED_QTY = g.Sum(s => s.SHIPPED_QTY);
                // Distinct order ids are joined with commas, so two rows of order SO1 and one of
                // SO2 give "SO1,SO2".
                f.SHIPPING_ORDER_ID = string.Join(",", g.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray());
                // UDF18 is summed as a decimal and stored back as text, e.g. "2" and "3" give "5";
                // a null value counts as 0.
                f.SHIPPING_EQUIPMENT_UDF18 = g.Sum(s => Convert.ToDecimal(s.SHIPPING_EQUIPMENT_UDF18)).ToString();
                ret.Add(f);
            }

            return ret;
        }
    }
}
