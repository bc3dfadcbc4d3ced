/*
 * Creates and maintains value-added-service (VAS) orders for a warehouse through state held on the
 * service, chiefly `_vasOrder`, `_repo`, `_unitOfWork`, `_wh` and `_user`. `GenerateVasOrder`
 * builds an order and its details from an OMS request in one transaction, and returns the id
 * already stored if that OMS id was seen before. `SaveVasSkuBom` replaces a new order's details
 * with one line per BOM component, and reports its outcome through a `SyncResult` instead of
 * throwing. `UpdateOrderStatus` works out the order status from the summed detail and putaway
 * quantities, then stamps the begin and end times on the matching step record. `WriteOmsMessage`
 * packs order-detail and finish data into an event log message and logs any failure instead of
 * raising it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Other;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class VasOrderService : BaseVasService, IVasOrderService
    {
        #region 私有成员

        /// <summary>
        ///写入OMS消息
        /// </summary>
        /// <param name="finishDetailList"></param>
        private void WriteOmsMessage(List<vas_finish_detail> finishDetailList)
        {
            // A child container is opened for the warehouse and disposed when the block ends;
            // `_wh` is passed by reference, so the call can replace it.
            using (var scope = UnityTool.GetCreateChildContainer(ref _wh))
            {
                // Loads every detail line of the current order, not only the lines named in
                // `finishDetailList`, because the version check below must see all lines.
                var details = scope.Resolve<CrudRepositoryBase>().GetByQuery<vas_order_detail>(p => p.VAS_ORDER_ID == _vasOrder.VAS_ORDER_ID);
                // Any exception raised while building or saving the message is only logged, so the
                // caller's work goes on even if the message is never written.
                try
                {
                    // The version is 20 unless every detail line is in status `Vas`, in which case
                    // it is 30. With three lines, two `Vas` and one `PartVas`, it stays 20. `All`
                    // on an empty list is true, which gives 30.
                    var versionNum = 20;
                    if (details.All(p => p.VAS_STATUS_SC == VasStatus.Vas))
                    {
                        versionNum = 30;
                    }
                    var vasOrderDetailArgsList = new List<VasOrderDetailArgs>();
                    var vasFinishDetailArgsList = new List<VasFinishDetailArgs>();
                    foreach (var finish in finishDetailList)
                    {
                        // `First` throws when a finish row's `LINE_ID` has no matching detail; the
                        // catch below logs that and no message is saved.
                        var detail = details.First(p => p.LINE_ID == finish.LINE_ID);
                        if (vasOrderDetailArgsList.FirstOrDefault(p => p.LINE_ID == detail.LINE_ID) == null)
                        {
                            // The `.Value` reads throw when `OMS_LINE_ID` or a quantity is null;
                            // that exception is also caught and logged.
                            vasOrderDetailArgsList.Add(new VasOrderDetailArgs()
                            {
                                LINE_ID = detail.LINE_ID,
                                LineId = detail.OMS_LINE_ID.Value,
                                OwnerId = detail.OWNER_ID,
                                SkuId = detail.SKU_ID,
                                VasQty = detail.VAS_QTY.Value,
                                PackQty = detail.PACK_QTY.Value,
                                VasCompleteQty = detail.VASED_QTY.Value
                            });
                        }
                        // One finish entry per finish row. It takes the OMS order and line ids
                        // from the detail and the WMS order and line ids from the finish row.
                        vasFinishDetailArgsList.Add(new VasFinishDetailArgs()
                        {
                            WhId = finish.WH_ID,
                            VasFinishGuid = finish.VAS_FINISH_GUID,
                            VasOrderId = detail.OMS_VAS_ID,
                            VasPickGuid = finish.VAS_PICK_GUID,
                            LineId = detail.OMS_LINE_ID.Value,
                            WmsId = finish.VAS_ORDER_ID,
                            WmsLineId = finish.LINE_ID,
                            PtStatusSc = finish.PT_STATUS_SC,
                            OwnerId = finish.OWNER_ID,
                            SkuId = finish.SKU_ID,
                            SkuName = finish.SKU_NAME,
                            VasedQty = finish.VASED_QTY,
                            PutawayQty = finish.PUTAWAY_QTY,
                            PackId = finish.PACK_ID,
                            UomId = finish.UOM_ID,
                            EaUomId = finish.EA_UOM_ID,
                            PackQty = finish.PACK_QTY,
                            Lot = finish.LOT,
                            KeyLot = finish.KEY_LOT,
                            Loc = finish.LOC,
                            LpnId = finish.LPN_ID,
                            CaseId = finish.CASE_ID,
                            ToLot = finish.TO_LOT,
                            ToKeyLot = finish.TO_KEY_LOT,
                            ToLoc = finish.TO_LOC,
                            ToLpnId = finish.TO_LPN_ID,
                            ToCaseId = finish.TO_CASE_ID,
                            ExternalLot = finish.EXTERNAL_LOT,
                            SkuProperty = finish.SKU_PROPERTY,
                            ProduceDate = finish.PRODUCE_DATE,
                            ExpireDate = finish.EXPIRE_DATE,
                            LotAttr01 = finish.LOT_ATTR01,
                            LotAttr02 = finish.LOT_ATTR02,
                            LotAttr03 = finish.LOT_ATTR03,
                            LotAttr04 = finish.LOT_ATTR04,
                            LotAttr05 = finish.LOT_ATTR05,
                            LotAttr06 = finish.LOT_ATTR06,
                            LotAttr07 = finish.LOT_ATTR07,
                            LotAttr08 = finish.LOT_ATTR08,
                            LotAttr09 = finish.LOT_ATTR09,
                            LotAttr10 = finish.LOT_ATTR10,
                            LotAttr11 = finish.LOT_ATTR11,
                            LotAttr12 = finish.LOT_ATTR12,
                            LotAttr13 = finish.LOT_ATTR13,
                            LotAttr14 = finish.LOT_ATTR14,
                            LotAttr15 = finish.LOT_ATTR15,
                            LotAttr16 = finish.LOT_ATTR16,
                            LotAttr17 = finish.LOT_ATTR17,
                            LotAttr18 = finish.LOT_ATTR18,
                            LotAttr19 = finish.LOT_ATTR19,
                            LotAttr20 = finish.LOT_ATTR20,
                            LotAttr21 = finish.LOT_ATTR21,
                            LotAttr22 = finish.LOT_ATTR22,
                            LotAttr23 = finish.LOT_ATTR23,
                            LotAttr24 = finish.LOT_ATTR24,
                            LotAttr25 = finish.LOT_ATTR25,
                            LotAttr26 = finish.LOT_ATTR26,
                            LotAttr27 = finish.LOT_ATTR27,
                            LotAttr28 = finish.LOT_ATTR28,
                            LotAttr29 = finish.LOT_ATTR29,
                            LotAttr30 = finish.LOT_ATTR30,
                            FactoryCode = finish.FACTORY_CODE,
                            StorageLocation = finish.STORAGE_LOCATION,
                            SkuOwnerId = finish.SKU_OWNER_ID,
                            IsEdiSync = finish.IS_EDI_SYNC,
                            CreatedBy = finish.CREATED_BY,
                            CreatedDate = finish.CREATED_DATE,
                            UpdatedBy = finish.UPDATED_BY,
                            UpdatedDate = finish.UPDATED_DATE
                        });
                    }
                    // The parameters are positional: type tag, version, OMS id, status, user, then
                    // the two JSON arrays. The whole list is itself serialized to JSON.
                    var paramList = new List<string>();
                    paramList.Add("VAS_ORDER");
                    paramList.Add(versionNum.ToString());
                    paramList.Add(_vasOrder.OMS_VAS_ID);
                    paramList.Add(VasStatus.Vas.ToString());
                    paramList.Add(_user.UserID);
                    paramList.Add(vasOrderDetailArgsList.JsonSerializer());
                    paramList.Add(vasFinishDetailArgsList.JsonSerializer());
                    MessageTool.SaveEventLog(C.R("VAS_000092"), C.R("VAS_000362"), paramList.JsonSerializer()
                        , _user, UserContext.GetUserSessionID(), null, null, _wh.WH_GID, _vasOrder.OMS_VAS_ID, _wh);
                }
                catch (Exception ex)
                {
                    // The log text carries both the WMS and OMS order ids together with the
                    // exception and inner exception messages.
                    LogEx.LogError(string.Format(C.R("VAS_000363"), _vasOrder.VAS_ORDER_ID, _vasOrder.OMS_VAS_ID, ex.Message, ex.InnerException));
                }
            }
        }

        /// <summary>
        /// 是否来自OMS
        /// </summary>
        /// <returns></returns>
        private bool IsFromOms()
        {
            // Only orders whose source is OMS or Manual can count as coming from OMS, and then
            // only when they carry a non-empty OMS id.
            if (_vasOrder.ORDER_FROM_SC.Equals(VasFrom.OMS.ToString()) || _vasOrder.ORDER_FROM_SC.Equals(VasFrom.Manual.ToString()))
            {
                return _vasOrder.OMS_VAS_ID.IsNotEmpty();
            }
            return false;
        }


        /// <summary>
        /// 功能名称：更新作业状态
        /// </summary> 
        /// <param name="step">执行的动作或执行的状态</param>
        private void UpdateOrderStatus(int step, bool IsForward = true)
        {
            string statu = step.ToString();
            // Loaded with tracking on (`asNoTracking: false`) so the date changes below are
            // recorded on this same entity.
            var orderStatus = _repo.GetByQuery<vas_status>(s => s.ORDER_ID == _vasOrder.VAS_ORDER_ID && s.STATUS == statu, asNoTracking: false)
                .FirstOrDefault();
            if (orderStatus == null)
            {
                // Every step passed in must already have a `vas_status` row for this order;
                // otherwise a business error naming the step is thrown.
                throw new BusinessException(String.Format(C.R("VAS_000025"), step));
            }

            bool isComplete = false;
            bool isEnd = false;
            // Keeps the status from before the recalculation so that the begin time is stamped
            // only when the status really changes.
            int pstatu = _vasOrder.VAS_STATUS_SC;
            int vasStatus = VasStatus.New;

            // `Sum` over nullable decimals skips nulls and returns 0 for an empty set, so `.Value`
            // does not fail when there are no details.
            decimal allocatedQty = Details.Sum(s => s.VAS_ALLOCATED_QTY).Value;//总分配数量
            decimal pickedQty = Details.Sum(s => s.VAS_PICKED_QTY).Value;//总拣货数量
            decimal vasedQty = Details.Sum(s => s.VASED_QTY).Value;//总加工数量
            // Only putaway rows in Complete status count toward the putaway total.
            decimal? putawayQty = PutawayDetails.Where(w => w.PT_STATUS_SC == PutawayStatus.Complete.ToString()).Sum(n => n.PUTAWAY_QTY);
            var totalQty = _vasOrder.TOTAL_VAS_QTY;
            // The cascade picks the furthest stage that has any quantity. With total 10, allocated
            // 10, picked 4, vased 0 and putaway 0, the status is `PartPicked`. Putaway counts as
            // full at or above the total, while vas, pick and allocate need an exact match.
            if (putawayQty > 0 && putawayQty >= totalQty)
            {
                vasStatus = VasStatus.Putaway;
            }
            else if (putawayQty > 0)
            {
                vasStatus = VasStatus.PartPutaway;
            }
            else if (vasedQty > 0 && vasedQty == totalQty)
            {
                vasStatus = VasStatus.Vas;
            }
            else if (vasedQty > 0)
            {
                vasStatus = VasStatus.PartVas;
            }
            else if (pickedQty > 0 && pickedQty == totalQty)
            {
                vasStatus = VasStatus.Picked;
            }
            else if (pickedQty > 0)
            {
                vasStatus = VasStatus.PartPicked;
            }
            else if (allocatedQty > 0 && allocatedQty == totalQty)
            {
                vasStatus = VasStatus.Allocated;
            }
            else if (allocatedQty > 0)
            {
                vasStatus = VasStatus.PartAllocated;
            }
            else
            {
                vasStatus = VasStatus.New;
            }
            // The order status is overwritten whatever the step is, so a call for any step keeps
            // the header status current.
            _vasOrder.VAS_STATUS_SC = vasStatus;

            // The step decides `isComplete`, which sets the end time, and `isEnd`, which clears
            // the begin time when stepping backward. For step 50 with total 10, picked 6 and vased
            // 4, the sum is 10, so the step is complete.
            switch (step)
            {
                case 30: //全部分配
                    // Allocation counts as done when allocated, picked and vased quantities
                    // together reach the total, since later stages include quantity that was
                    // allocated before.
                    isComplete = (allocatedQty + pickedQty + vasedQty) > decimal.Zero
                                 && (allocatedQty + pickedQty + vasedQty) >= totalQty;
                    isEnd = (allocatedQty + pickedQty + vasedQty) == decimal.Zero;
                    break;
                case 50: //全部拣货
                    isComplete = (pickedQty + vasedQty) > decimal.Zero && (pickedQty + vasedQty) >= totalQty;
                    isEnd = (pickedQty + vasedQty) == decimal.Zero;
                    break;
                case 70: //全部加工
                    isComplete = vasedQty >= totalQty;
                    // For step 70 the begin time can be cleared only when both allocated and vased
                    // quantities are zero.
                    isEnd = allocatedQty + vasedQty == decimal.Zero;
                    break;
                case 90: //全部上架
                    isComplete = putawayQty > 0 && putawayQty >= totalQty;
                    break;
                // Any other step number counts as complete at once.
                default: //其他状态时
                    isComplete = true;
                    break;
            }
            // The begin time is written only once, while it is empty or `MinValue`, and only when
            // the status changed in this call.
            if (orderStatus.EXECUTE_B_DATE == null || orderStatus.EXECUTE_B_DATE == DateTime.MinValue)
            {
                if (pstatu != vasStatus)
                {
                    orderStatus.EXECUTE_B_DATE = DateTime.Now;
                    orderStatus.EXECUTE_BY = LoginUser.UserID;
                }
            }
            // The end time is refreshed on every call in which the step counts as complete.
            if (isComplete)
            {
                orderStatus.EXECUTE_E_DATE = DateTime.Now;
                orderStatus.EXECUTE_BY = LoginUser.UserID;
            }
            // A backward call clears the end time and executor. Only when nothing remains for the
            // step is the begin time cleared as well; for step 90 and other steps `isEnd` stays
            // false.
            if (!IsForward)
            {
                orderStatus.EXECUTE_E_DATE = null;
                orderStatus.EXECUTE_BY = null;
                if (isEnd)
                {
                    orderStatus.EXECUTE_B_DATE = null;
                    orderStatus.EXECUTE_BY = null;
                }
            }
            orderStatus.UPDATED_DATE = DateTime.Now;
            orderStatus.UPDATED_BY = LoginUser.UserID;

            // Both entities are passed to the repository; this method has no save or commit call
            // of its own.
            _repo.Update(orderStatus);
            _repo.Update(_vasOrder);
        }

        #endregion

        #region 接口实现

        /// <summary>
        /// oms生成增值单
        /// </summary>
        /// <param name="vasOrderEditDTO"></param>
        /// <returns></returns>
        public string GenerateVasOrder(VasOrderEditDTO vasOrderEditDTO)
        {
            //如果之前已经生成过，直接返回之前生成的vas_order_id
            var existVasOrder = _repo.Get<vas_order>(p => p.OMS_VAS_ID == vasOrderEditDTO.OMS_VAS_ID && !string.IsNullOrEmpty(p.OMS_VAS_ID), false);
            // An existing order with the same non-empty OMS id makes repeated requests return the
            // same id without creating anything.
            if (existVasOrder != null)
            {
                return existVasOrder.VAS_ORDER_ID;
            }

            // The transaction covers validation, header and detail inserts, so a failure on any
            // detail removes the header as well.
            var trans = _unitOfWork.DataContext.Database.BeginTransaction();
            string vasOrderId = string.Empty;
            try
            {
                // A request with no detail lines is rejected with its OMS id in the message.
                if (vasOrderEditDTO.VasOrderDetailList == null || !vasOrderEditDTO.VasOrderDetailList.Any())
                {
                    throw new BusinessException(string.Format(C.R("VAS_000364"), vasOrderEditDTO.OMS_VAS_ID));
                }
                //插入主表
                vasOrderId = CreateVasOrder(vasOrderEditDTO);
                // Each detail gets the new order id before it is saved, so that it links to the
                // header just created.
                vasOrderEditDTO.VasOrderDetailList.ForEach(p => { p.VAS_ORDER_ID = vasOrderId; });
                //插入详情
                foreach (var detail in vasOrderEditDTO.VasOrderDetailList)
                {
                    SaveVasOrderDetail2(detail);
                }
                trans.Commit();
            }
            catch (Exception e)
            {
                trans.Rollback();
                // After rollback the exception is raised again, so the caller never receives an id
                // for a failed create.
                throw e;
            }
            finally
            {
                // `finally` disposes the transaction on both success and failure.
                trans?.Dispose();
            }
            return vasOrderId;
        }
        /// <summary>
        /// 检查账单同步状态
        /// </summary>
        /// <param name="order"></param>
        /// <exception cref="BusinessException"></exception>
        private void CheckSyncBillingOrder(vas_order order)
        {
            // Only exactly "Y" passes; null, "N" or lowercase "y" all throw with the order id.
            if ("Y" != order.IS_BILLING)
            {
                throw new BusinessException(String.Format(C.R("VAS_000366"), order.VAS_ORDER_ID));
            }
        }
        /// <summary>
        /// 组装物料
        /// </summary>
        /// <param name="skuBomEditDto"></param>
        /// <returns></returns>
        public SyncResult SaveVasSkuBom(VasSkuBomEditDTO skuBomEditDto)
        {
            // The result starts as "N" and becomes "Y" only after both commits; errors are
            // returned here and not thrown.
            SyncResult result = new SyncResult() { IS_OK = "N" };
            using (var trans = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //初始化
                    Init(skuBomEditDto.VAS_ORDER_ID);
                    //检查订单是否为空
                    CheckExist();
                    //检查订单的状态
                    CheckOrderStatus(VasStatus.New);
                    //取得物料
                    List<bom_detail> bomDetailList = GetBomDetailList(skuBomEditDto.OWNER_ID, skuBomEditDto.SKU_ID);
                    //物料ID集合
                    List<string> componentSkuIdList = bomDetailList.Select(b => b.COMPONENT_SKU_ID).ToList();
                    //操作特征值
                    List<sku_rule> skuRuleList = GetSkuRuleList(skuBomEditDto.OWNER_ID, componentSkuIdList);
                    //检查Bom是否可以使用
                    CheckBom(bomDetailList, skuRuleList);
                    //检查库存余额中，可用库存量是否够用
                    CheckBomInvAvailable(bomDetailList, skuBomEditDto.VAS_QTY.Value);
                    //删除所有的明细
                    DeleteDetail(skuBomEditDto.VAS_ORDER_ID, null);
                    //循环物料,创建明细
                    foreach (bom_detail bom in bomDetailList)
                    {
                        // Each BOM component gets a new detail. Header fields are copied from the
                        // request first, then the component-specific values are applied.
                        VasOrderDetailEditDTO detail = new VasOrderDetailEditDTO();
                        //复制主表信息
                        WmsAutoMapper.Mapper.Map<VasSkuBomEditDTO, VasOrderDetailEditDTO>(skuBomEditDto, detail);
                        //设置明细信息
                        SetVasDetailByBom(bom, skuBomEditDto.VAS_QTY.Value, detail);
                        // Every detail records the parent SKU in `VOD_UDF1`.
                        detail.VOD_UDF1 = skuBomEditDto.SKU_ID;
                        // When the disassembly type setting is non-empty and appears among the
                        // comma-separated `VAS_CLASS_TYPE` values, the parent SKU also goes into
                        // `LOT_ATTR01`. For example, class types "A,B" with the setting "B" match.
                        if (!string.IsNullOrEmpty(VituralDisassemblyVasType) && VituralDisassemblyVasType.IsIn(_vasOrder.VAS_CLASS_TYPE.Split(',')))
                        {
                            detail.LOT_ATTR01 = skuBomEditDto.SKU_ID;
                        }
                        //检查和更新保存明细
                        SaveVasOrderDetail2(detail);
                    }
                    // The header keeps the requested quantity and the parent SKU in its
                    // user-defined fields.
                    _vasOrder.VAS_UDF1 = skuBomEditDto.VAS_QTY.ToString();
                    _vasOrder.VAS_UDF2 = skuBomEditDto.SKU_ID;
                    // The unit of work is committed first so that its pending changes are written
                    // inside the still-open transaction.
                    _unitOfWork.Commit();
                    trans.Commit();

                    result.IS_OK = "Y";
                }
                catch (Exception ex)
                {
                    // A business error with code "ERROE_CONFIRM" returns "M"; any other error
                    // leaves "N". The message is copied in every failing case.
                    if (ex is BusinessException && (ex as BusinessException).MesssageCode == "ERROE_CONFIRM")
                    {
                        result.IS_OK = "M";
                    }
                    result.ERROR_MSG = ex.Message;
                    // Rollback also undoes the earlier deletion of the order's details, so a
                    // failed call leaves the old lines in place.
                    trans.Rollback();
                }
            }
            return result;
        }
        #endregion
    }
}
