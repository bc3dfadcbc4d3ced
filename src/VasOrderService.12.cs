using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using Autofac;

using Quantum.Framework;
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        /// <summary>
        /// 增值完成确认
        /// </summary>
        /// <param name="userID">操作员工Id</param>
        public vas_finish_detail ExecuteVasFinishConfirm(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitOfWork, vas_pick_detail item, string userID)
        {
            var invService = unity.Resolve<CrudRepository<inv_lot>>();
            var lotAttribureService = unity.Resolve<CrudRepository<lot_attribute>>();
            var osRepo = unity.Resolve<CrudRepository<vas_order>>();
            var odRepo = unity.Resolve<CrudRepository<vas_order_detail>>();
            var ptRepo = unity.Resolve<CrudRepository<vas_pick_detail>>();
            var fsRepo = unity.Resolve<CrudRepository<vas_finish_detail>>();
            var classRepo = unity.Resolve<CrudRepository<vas_class_type>>();
            var locRepo = unity.Resolve<CrudRepository<location>>();
            var invLotLocIdService = unity.Resolve<InvCommonMethod>();
            var invTransRecord = unity.Resolve<InvTransRecord>();
            var odModel = odRepo.GetByID(item.VAS_ORDER_ID, item.LINE_ID);

            var qty = 0M;
            var orderModel = osRepo.GetByID(odModel.VAS_ORDER_ID);      //获取增值单订单
            if (orderModel == null)
            {
                throw new BusinessException(C.R("VAS_000348"));
            }
            if (orderModel.VAS_STATUS_SC.Equals(VasStatus.Closed))
            {
                throw new BusinessException(C.R("VAS_000349"));
            }
            if (odModel.VAS_PICKED_QTY == 0M)
            {
                throw new BusinessException(C.R("VAS_000350"));
            }
            if (odModel.VAS_STATUS_SC.Equals(VasStatus.Vas))
            {
                throw new BusinessException(C.R("VAS_000351"));
            }
            var ptModel = ptRepo.GetByID(item.VAS_PICK_GUID);   //获取关联增值拣配单
            // The confirmed quantity moves from picked to finished on both the order line and the
            // pick line, so the line total of picked plus finished stays the same; qty keeps the
            // amount for the database update further down.
            qty = item.PICKED_QTY.Value;
            odModel.VAS_PICKED_QTY = odModel.VAS_PICKED_QTY - item.PICKED_QTY;
            odModel.VASED_QTY = odModel.VASED_QTY + item.PICKED_QTY;

            ptModel.PICKED_QTY = ptModel.PICKED_QTY - item.PICKED_QTY;
            ptModel.VASED_QTY = ptModel.VASED_QTY + item.PICKED_QTY;

            // A pick line is only fully finished once nothing is left picked or allocated on it;
            // any remainder keeps it partly finished.
            if (ptModel.PICKED_QTY > 0M || ptModel.ALLOCATED_QTY > 0M)
            {
                ptModel.VAS_STATUS_SC = VasStatus.PartVas;
            }
            else
            {
                ptModel.VAS_STATUS_SC = VasStatus.Vas;
            }

            ptRepo.Update(ptModel);

            var toLocModel = locRepo.GetByID(orderModel.VAS_PUTAWAY_LOC);

            if (toLocModel == null || string.IsNullOrEmpty(toLocModel.LOC))
            {
                throw new BusinessException(C.R("VAS_000352"));
            }
            // The putaway location is checked against the whole order's quantity, not just this
            // confirmation, so a location that fits this line alone can still be refused.
            unity.Resolve<ILocationService>().LocValidateCheck(orderModel.VAS_PUTAWAY_LOC, LocStrategyOperationType.Putaway, LocStrategyBusinessType.VasPutaway, new LocStrategyData() { Qty = orderModel.TOTAL_VAS_QTY });

            var toModel = item.MapData<vas_pick_detail, vas_finish_detail>(new vas_finish_detail());       //进行数据映射

            toModel.VAS_FINISH_GUID = Guid.NewGuid().ToString("N");
            toModel.PT_STATUS_SC = PutawayStatus.New;
            toModel.VASED_QTY = item.PICKED_QTY;
            toModel.LOC = ptModel.TO_LOC;
            toModel.CASE_ID = ptModel.TO_CASE_ID;
            toModel.LPN_ID = ptModel.TO_LPN_ID;
            toModel.TO_LOC = orderModel.VAS_PUTAWAY_LOC;
            toModel.TO_LPN_ID = ptModel.TO_LPN_ID;
            toModel.TO_CASE_ID = ptModel.TO_CASE_ID;

            // The SKU owner takes priority over the order owner when the lot template is looked
            // up; the same rule is used when lines are imported.
            var ownerId = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
            var lotTemplateResult = GetLotTemplateDetail(ownerId, item.SKU_ID,unity);
            if (lotTemplateResult == null || lotTemplateResult.Count <= 0)
            {
                throw new BusinessException(string.Format(C.R("VAS_000353"), item.OWNER_ID, item.SKU_ID));
            }
            // Only template attributes of type 40 or 50 are remapped; each one whose field name
            // matches a property of the finished record gets the class type's target lot attribute
            // for its group.
            var from = lotTemplateResult.Where(p => p.LOT_ATTR_TYPE.IsIn("40", "50")).ToList();
            var classDatas = classRepo.GetByQuery(p => p.VAS_ORDER_ID == item.VAS_ORDER_ID);
            if (classDatas == null || classDatas.Count <= 0)
            {
                throw new BusinessException(C.R("VAS_000354"));
            }

            // Properties with no matching template field or class group keep the values mapped
            // from the pick line.
            foreach (PropertyInfo prop in typeof(vas_finish_detail).GetProperties())
            {
                var lotTemp = from.FirstOrDefault(f => f.LOT_ATTR_FIELD == prop.Name);
                if (lotTemp != null)
                {
                    var classData = classDatas.FirstOrDefault(p => p.GROUP_ID == lotTemp.LOT_ATTR_VALUE);
                    if (classData != null)
                    {
                        prop.SetValue(toModel, classData.TO_LOT_ATTRIBUTE);
                    }
                }
            }

            #region 虚拟拆解和装配，特殊处理
            // Virtual disassembly clears LOT_ATTR01 and virtual assembly sets it from VAS_UDF2;
            // disassembly is checked first and wins if both types are on the order.
            if (!string.IsNullOrEmpty(VituralDisassemblyVasType) && VituralDisassemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
            {
                toModel.LOT_ATTR01 = null;
            }
            else if (!string.IsNullOrEmpty(VituralAssemblyVasType) && VituralAssemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
            {
                toModel.LOT_ATTR01 = orderModel.VAS_UDF2;
            }
            #endregion

            // The lot and key lot are worked out from the attributes set above, so every attribute
            // change must happen before this call.
            var toLotModel = toModel.GetCheckLotAndKeyLot<vas_finish_detail>(TransType.VAS);
            toModel.TO_LOT = toLotModel.LOT;
            toModel.TO_KEY_LOT = toLotModel.KEY_LOT;
            if (string.IsNullOrEmpty(toModel.TO_LOT) || string.IsNullOrEmpty(toModel.TO_KEY_LOT))
            {
                throw new BusinessException(C.R("VAS_000355"));
            }
            // ConvertNULL runs only after the lot check, so it cannot affect the lot values just
            // stored.
            toModel.ConvertNULL();

            AutoFillModelData(toModel);

            fsRepo.Insert(toModel);

            //修改增值明细的状态
            odModel.VAS_STATUS_SC = GetVasOrderDetailStatus(item.VAS_ORDER_ID, item.LINE_ID.ToString(), unity, odModel);

            CacheManager.GetCache();
            var warehouseInfo = CommonHelper.GetWarehouseFromSession();
            var outboundService = unity.Resolve<IOutboundSql>(warehouseInfo.WH_DATABASE_TYPE.ToUpper());
            // The line update must touch exactly one row; zero or several rows stops the
            // confirmation before any inventory is posted.
            if (outboundService.VasFinishConfirmUpdateVasOrderDetail(odModel, qty) != 1)
            {
                throw new BusinessException(C.R("VAS_000356"));
            }

            // The inventory transaction is recorded before the stored inventory procedure runs,
            // and both use the finished record and lot built above.
            invTransRecord.SaveVasFinishConfirmInvTrans(unity, _unitOfWork, toModel, toLotModel);
            invTransRecord.ExecuteSpInventory(_unitOfWork, toModel, "vas_finish_detail", "Y", InvOperationType.TransferPickConfirm, toModel.VASED_QTY.GetDecValue());

            return toModel;
        }

        /// <summary>
        /// 根据数量判断并设置状态
        /// </summary>
        public int GetDetailStatus(vas_order_detail DetailModel)
        {
            // Checks run from the furthest stage back: finished, picked, allocated. A line with
            // some finished quantity reports PartVas even when its picked quantity covers the
            // rest; the picked and allocated checks apply only when nothing is finished yet.
            if (DetailModel.VASED_QTY > 0 && DetailModel.VASED_QTY == DetailModel.VAS_QTY)
            {
                return VasStatus.Vas;
            }
            else if (DetailModel.VASED_QTY > 0 && DetailModel.VASED_QTY < DetailModel.VAS_QTY)
            {
                return VasStatus.PartVas;
            }
            else if (DetailModel.VAS_PICKED_QTY > 0 && DetailModel.VAS_PICKED_QTY == DetailModel.VAS_QTY)
            {
                return VasStatus.Picked;
            }
            else if (DetailModel.VAS_PICKED_QTY > 0M && DetailModel.VAS_PICKED_QTY < DetailModel.VAS_QTY)
            {
                return VasStatus.PartPicked;
            }
            else if (DetailModel.VAS_ALLOCATED_QTY > 0 && DetailModel.VAS_ALLOCATED_QTY == DetailModel.VAS_QTY)
            {
                return VasStatus.Allocated;
            }
            else if (DetailModel.VAS_ALLOCATED_QTY > 0 && DetailModel.VAS_ALLOCATED_QTY < DetailModel.VAS_QTY)
            {
                return VasStatus.PartAllocated;
            }
            else if (DetailModel.VAS_ALLOCATED_QTY == 0 && DetailModel.VAS_PICKED_QTY == 0 && DetailModel.VASED_QTY == 0)
            {
                return InvMoveStatus.New;
            }
            return VasStatus.New;
        }


        /// <summary>
        /// 批量保存增值单明细
        /// </summary>
        /// <param name="id">增值单号</param>
        public List<object> SaveImportVasOrderDetailInfo(string id, string operation, List<object> vasDetailList)
        {
            var result = new List<object>();

            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("VAS_ORDER_ID") + C.R("VAS_000357"));
            }

            // Each line is saved on its own; a failing line is caught and reported, and the lines
            // after it are still processed.
            foreach (var o in vasDetailList)
            {
                try
                {
                    // An element that is not a VasOrderDetailEditDTO throws on the next line and
                    // is reported as a failure like any other.
                    var detailDTO = (o as VasOrderDetailEditDTO);
                    detailDTO.VAS_ORDER_ID = id;
                    var orderModel = GetVasOrderById(detailDTO.VAS_ORDER_ID);

                    // A line without its own SKU owner takes the order's SKU owner before it is
                    // checked.
                    if (string.IsNullOrEmpty(detailDTO.SKU_OWNER_ID))
                    {
                        detailDTO.SKU_OWNER_ID = orderModel.SKU_OWNER_ID;
                    }

                    CheckVasOrderDetail(orderModel, detailDTO);
                    var ownerId = string.IsNullOrEmpty(detailDTO.SKU_OWNER_ID) ? detailDTO.OWNER_ID : detailDTO.SKU_OWNER_ID;
                    var lotTemplateResult = GetLotTemplateDetail(ownerId, detailDTO.SKU_ID);
                    var from = lotTemplateResult.Where(p => p.LOT_ATTR_TYPE.IsIn("40", "50")).ToList();
                    var classDatas = _repo.GetByQuery<vas_class_type>(p => p.VAS_ORDER_ID == detailDTO.VAS_ORDER_ID);

                    foreach (PropertyInfo prop in typeof(VasOrderDetailEditDTO).GetProperties())
                    {
                        var lotTemp = from.FirstOrDefault(f => f.LOT_ATTR_FIELD == prop.Name);
                        if (lotTemp != null)
                        {
                            var classData = classDatas.FirstOrDefault(p => p.GROUP_ID == lotTemp.LOT_ATTR_VALUE);
                            if (classData != null)
                            {
                                // Imported lines get the class type's source lot attribute, while
                                // finishing uses the target one.
                                prop.SetValue(detailDTO, classData.FROM_LOT_ATTRIBUTE);
                            }
                        }
                    }

                    SaveVasOrderDetail(detailDTO);
                }
                catch (Exception ex)
                {
                    // Each failure is added as a two-item list of the original element and the
                    // error message; an empty result means every line was saved.
                    result.Add(new List<object> { o, ex.Message });
                }
            }
            return result;
        }
    }
}
