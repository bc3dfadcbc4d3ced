/*
 * Works out the status code of a value-added-service order line from its quantities, and
 * bulk-imports order lines. GetVasOrderDetailStatus checks put-away quantities first and falls
 * back to GetDetailStatus. SaveImportVasOrderDetailInfo fills each imported line's owner and lot
 * attributes from the order, then saves it. Failures are collected per line instead of stopping
 * the batch.
 */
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
            #region 虚拟拆解和装配，特殊处理
            #endregion

        /// <summary>
        /// 根据数量判断并设置状态
        /// </summary>
        public int GetDetailStatus(vas_order_detail DetailModel)
        {
            // Checks run from the most advanced stage down: processed, then picked, then
            // allocated. With VAS_QTY 10, VASED_QTY 4 and VAS_PICKED_QTY 10 the result is PartVas.
            // A quantity above VAS_QTY matches neither branch of its stage and falls through to
            // the next stage.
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
                // Reached only when no stage matched; all three quantities exactly zero gives
                // InvMoveStatus.New.
                return InvMoveStatus.New;
            }
            return VasStatus.New;
        }

        /// <summary>
        /// The status of the order line lineId of vasOrderId: PartPutaway or Putaway once its
        /// finished goods are (partly) put away, otherwise the status its quantities give
        /// (GetDetailStatus).
        /// </summary>
        public int GetVasOrderDetailStatus(string vasOrderId, string lineId, IWmsWorkContext unity, vas_order_detail detail)
        {
            // LINE_ID is compared as a decimal, so a non-numeric lineId throws here.
            var line = decimal.Parse(lineId);
            // Sums put-away quantity over every finish row of this line, counting a null
            // PUTAWAY_QTY as 0.
            var putawayQty = unity.Resolve<CrudRepositoryBase>().GetByQuery<vas_finish_detail>(f => f.VAS_ORDER_ID == vasOrderId && f.LINE_ID == line).Sum(f => f.PUTAWAY_QTY.GetValueOrDefault());
            // With VAS_QTY 10, a sum of 10 or 12 gives Putaway and a sum of 6 gives PartPutaway.
            if (putawayQty > 0 && putawayQty >= detail.VAS_QTY)
            {
                return VasStatus.Putaway;
            }
            if (putawayQty > 0)
            {
                return VasStatus.PartPutaway;
            }
            return GetDetailStatus(detail);
        }


        /// <summary>
        /// 批量保存增值单明细
        /// </summary>
        /// <param name="id">增值单号</param>
        public List<object> SaveImportVasOrderDetailInfo(string id, string operation, List<object> vasDetailList)
        {
            var result = new List<object>();

            // A missing order id rejects the whole batch before any line is processed.
            if (string.IsNullOrEmpty(id))
            {
                throw new BusinessException(C.R("VAS_ORDER_ID") + C.R("VAS_000357"));
            }

            foreach (var o in vasDetailList)
            {
                // Each line gets its own try. A failure adds an [item, message] pair to the result
                // and the loop continues, so an empty result means every line was saved.
                try
                {
                    // An item that is not a VasOrderDetailEditDTO becomes null and fails on the
                    // next line, which records it as an error.
                    var detailDTO = (o as VasOrderDetailEditDTO);
                    detailDTO.VAS_ORDER_ID = id;
                    var orderModel = GetVasOrderById(detailDTO.VAS_ORDER_ID);

                    if (string.IsNullOrEmpty(detailDTO.SKU_OWNER_ID))
                    {
                        detailDTO.SKU_OWNER_ID = orderModel.SKU_OWNER_ID;
                    }

                    CheckVasOrderDetail(orderModel, detailDTO);
                    var ownerId = string.IsNullOrEmpty(detailDTO.SKU_OWNER_ID) ? detailDTO.OWNER_ID : detailDTO.SKU_OWNER_ID;
                    var lotTemplateResult = GetLotTemplateDetail(ownerId, detailDTO.SKU_ID);
                    // Only lot attributes of type "40" or "50" are taken from the owner's
                    // template.
                    var from = lotTemplateResult.Where(p => p.LOT_ATTR_TYPE.IsIn("40", "50")).ToList();
                    var classDatas = _repo.GetByQuery<vas_class_type>(p => p.VAS_ORDER_ID == detailDTO.VAS_ORDER_ID);

                    // Any DTO property named like one of those attributes is overwritten with
                    // FROM_LOT_ATTRIBUTE. The value comes from the order's class type whose
                    // GROUP_ID equals the attribute's LOT_ATTR_VALUE. This happens after
                    // CheckVasOrderDetail, so the check sees the imported values.
                    foreach (PropertyInfo prop in typeof(VasOrderDetailEditDTO).GetProperties())
                    {
                        var lotTemp = from.FirstOrDefault(f => f.LOT_ATTR_FIELD == prop.Name);
                        if (lotTemp != null)
                        {
                            var classData = classDatas.FirstOrDefault(p => p.GROUP_ID == lotTemp.LOT_ATTR_VALUE);
                            if (classData != null)
                            {
                                prop.SetValue(detailDTO, classData.FROM_LOT_ATTRIBUTE);
                            }
                        }
                    }

                    SaveVasOrderDetail(detailDTO);
                }
                catch (Exception ex)
                {
                    result.Add(new List<object> { o, ex.Message });
                }
            }
            return result;
        }
    }
}
