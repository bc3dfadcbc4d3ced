using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.CustomEntitysEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Pagination;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Outbound
{
    using AutoMapper = SCM.WMS7.DTO.AutoMapper;
    public partial class ShippingContainerService : BaseService, IShippingContainerService
    {
        #region method
        /// <summary>
        /// 计算箱号总箱数
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        public int CalcTotalPickCase(List<shipping_container_detail> details)
        {
            // Counts cases for this container: each distinct case id from picks already packed
            // into a named case counts as one, and the remaining lines are converted from quantity
            // to cases by their SKU's case pack.
            int result = 0;
            if (details == null)
            {
                // A null argument means "use the current container", so the details are loaded by
                // its id. An empty list returns 0.
                details = GetDetailsById(_order.SHIPPING_CONTAINER_ID);
            }
            if (details.Count > 0)
            {
                var pickIds = details.Select(n => n.PICK_ID).ToArray();
                // Pick lines whose TO_CASE_ID is blank or "N/A" are not treated as packed into a
                // case here.
                var pickMainInfos = _repo.GetQueryableByQuery<shipping_pick_detail>(n =>
                    pickIds.Contains(n.PICK_ID) && !string.IsNullOrEmpty(n.TO_CASE_ID) && n.TO_CASE_ID != "N/A", false)
                    .Select(n => new { PICK_ID = n.PICK_ID, CASE_ID = n.TO_CASE_ID }).ToList();
                if (pickMainInfos.Count > 0)
                {
                    pickIds = pickMainInfos.Select(n => n.PICK_ID).ToArray();
                }
                else
                {
                    // A null pickIds means no picks were found in a case, so every line that has a
                    // from-container stays a candidate in the next filter.
                    pickIds = null;
                }
                // Lines already counted through TO_CASE_ID are left out here, so a pick is never
                // counted through both routes.
                var fromContainers = details.Where(n => !string.IsNullOrEmpty(n.SHIPPING_FROM_CONTAINER_ID.GetRealString()) && (pickIds == null || !pickIds.Contains(n.PICK_ID)))
                    .Select(n => new { PICK_ID = n.PICK_ID, CASE_ID = n.SHIPPING_FROM_CONTAINER_ID }).ToList();
                if (fromContainers.Count > 0)
                {
                    var groupCasePickDatas = fromContainers.GroupBy(n => n.CASE_ID);
                    var frmContainerIds = groupCasePickDatas.Select(n => n.Key).ToList();
                    // Only from-containers bound as CARTON count as whole cases. Other
                    // from-containers fall through to the pack-quantity calculation.
                    var vaildBindType = new string[] { "CARTON" };
                    var frmContainerVaildIds = _repo.GetQueryableByQuery<shipping_container>(n =>
                       frmContainerIds.Contains(n.SHIPPING_CONTAINER_ID)
                       && vaildBindType.Contains(n.CONTAINER_BINDING_TYPE), false)
                       .Select(n => n.SHIPPING_CONTAINER_ID).ToList();
                    if (frmContainerVaildIds.Count > 0)
                    {
                        pickMainInfos.AddRange(fromContainers.Where(n => frmContainerVaildIds.Contains(n.CASE_ID)));
                    }
                }
                if (pickMainInfos.Count > 0)
                {
                    pickIds = pickMainInfos.Select(n => n.PICK_ID).ToArray();
                    // This removes the case-counted lines from the caller's list, so the list
                    // passed in is changed after the call.
                    details.RemoveAll(n => pickIds.Contains(n.PICK_ID));
                    // Several picks in one case count once. For example, three picks in case A and
                    // one in case B add 2.
                    result += pickMainInfos.Select(n => n.CASE_ID).Distinct().Count();
                }
                var skuPackService = _unity.Resolve<ISkuPackService>();
                foreach (var g in details.GroupBy(n => n.OWNER_ID))
                {
                    var skuids = g.Select(n => n.SKU_ID).ToList();
                    var skus = RegisterAndGetSku(g.Key, skuids, skuPackService);
                    foreach (var gSku in g.GroupBy(n => n.SKU_ID))
                    {
                        // A SKU with no record is skipped and adds nothing to the total.
                        var sku = skus.FirstOrDefault(n => n.OWNER_ID == g.Key && n.SKU_ID == gSku.Key);
                        if (sku != null)
                        {
                            skuPackService.Init(sku.PACK_ID);
                            var casePack = skuPackService.CasePack;
                            var totalPickQty = gSku.Sum(n => n.SCONTAINER_QTY ?? 0);
                            // A missing or non-positive case pack quantity falls back to 1, so
                            // each unit counts as one case and a division by zero cannot happen.
                            var casePackQty = (casePack != null && casePack.PACK_QTY is decimal casePackQtyTmp && casePackQtyTmp > 0) ? casePackQtyTmp : 1;
                            // Partial cases round up. For example, 25 units with a pack quantity
                            // of 12 give 25/12 = 2.08, which becomes 3.
                            result += Convert.ToInt32(Math.Ceiling(totalPickQty / casePackQty));
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// 重置拣货标志
        /// </summary>
        /// <param name="item"></param>
        /// <param name="containerDetails"></param>
        public void ResetPickFlag(shipping_pick_detail item, List<ShippingContainerDetailQueryDTO> containerDetails)
        {
            // Flags are reset only on a pick line that IsBind reports as bound. Unbound lines are
            // left as they are.
            if (IsBind(item))
            {
                item.CARTON_TYPE = null;
                item.IS_BIND_CONTAINER = CommonFlag.No;
                item.IS_LOAD = CommonFlag.No;
                foreach (var containerDetail in containerDetails)
                {
                    // Each container detail's quantity is taken off the sowing quantity. Once it
                    // reaches zero or below, it is clamped to 0 and the sower and date are
                    // cleared.
                    item.SOWING_QTY = CommonMethod.GetDecReduce(item.SOWING_QTY, containerDetail.SCONTAINER_QTY);
                    if (item.SOWING_QTY <= 0)
                    {
                        item.SOWING_QTY = 0;
                        item.SOWING_BY = null;
                        item.SOWING_DATE = null;
                    }
                }
            }
        }
        /// <summary>
        /// 附加拣货标志
        /// </summary>
        /// <param name="item"></param>
        public void AttachPickFlag(shipping_pick_detail item)
        {
            item.CARTON_TYPE = pickCartonType[ShippingContainerCreateMode.RFPick];
            item.IS_BIND_CONTAINER = CommonFlag.Yes;
        }
        /// <summary>
        /// 设置出货箱尺寸信息
        /// </summary>
        /// <param name="dimension"></param>
        internal void UpdateDimension(ShippingContainerDimensionDTO dimension)
        {
            CheckExist();
            // Status 15 is the status passed to UpdateOrderStatus for this dimension step.
            this._status = 15;
            //-------------------------------------------- 检查订单状态
            if (CurrentProcess == null)
                throw new BusinessException(C.R("Outbound_000360"));// 当前箱号不存在作业状态信息中的状态
            CheckOrderStatusForWeight();//检查订单状态 订单状态必须完成才能继续操作(确认加工重量)
            //  ----------------------------------------- 修改订单明细数据
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false; //about AutoDetectChanges
            AutoMapper.Extend(_order, dimension);
            //-------------------------------------------- 更新订单状态
            UpdateOrderStatus(_status, true);
            //----------------------------------------
            _repo.Update(_order); _repo.Update(CurrentProcess);
            // If Commit throws, the line that turns change detection back on is not reached, so it
            // stays off on this context.
            _unitofWork.Commit();
            _unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true; //about AutoDetectChanges
            OperationLog(new List<string> { _order.SHIPPING_CONTAINER_ID }, "OutboundInfoService_000420", "SHIPPING_CONTAINER");// 配货任务-装箱称重
        }
        /// <summary>
        /// 设置出库单状态
        /// </summary>
        /// <param name="ShippingContainer"></param>
        private void SetContainerStatus(shipping_container ShippingContainer)
        {
            // Part statuses are left out, so a status row is created only for each active full
            // status, taken in SEQ_NO order.
            var jumpStatus = new List<decimal>() {
                (decimal)ShippingContainerStatus.PartPick,
                (decimal)ShippingContainerStatus.PartReview,
                (decimal)ShippingContainerStatus.PartLoad
            };//出库单状态参数排除
            var setting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS);
            foreach (var item in setting.Details.OrderBy(n => n.SEQ_NO))
            {
                if (CommonFlag.Yes.Equals(item.IS_ACTIVE))
                {
                    var status = Convert.ToInt32(item.SYS_CODE);
                    if (!jumpStatus.Contains(status))
                    {
                        var procedure = new shipping_container_status
                        {
                            GUID = CommonMethod.GenerateGUID(),
                            ORDER_ID = ShippingContainer.SHIPPING_CONTAINER_ID,
                            SEQ_NO = item.SEQ_NO,
                            STATUS = status,
                            STATUS_NAME = item.SYS_CODE_DESCR_CH
                        };
                        // The New status is stamped as already done, with begin and end set to now
                        // and the executor set to the current user.
                        if (procedure.STATUS == ShippingContainerStatus.New)
                        {
                            procedure.EXECUTE_B_DATE = DateTime.Now;
                            procedure.EXECUTE_E_DATE = DateTime.Now;
                            procedure.EXECUTE_BY = User.UserID;
                        }
                        AutoFillModelData(procedure);
                        _repo.Insert(procedure);
                    }
                }
            }
        }

        /// <summary>
        /// 填充模型自动化数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="oraModel"></param>
        private void AutoFillModelData<T>(T oraModel)
        {
            // The common helper fills fields first and the base fill runs after it, so where both
            // set a field the base value is the one kept.
            CommonMethod.AutoFillModelData(oraModel, _unity);
            base.AutoFillModelData(oraModel);
        }
        #endregion
        #region interface 
        /// <summary>
        /// 关闭订单
        /// </summary>
        public void Close()
        {
            // _status is set before the checks because CheckOrderStatus and UpdateOrderStatus are
            // given this target status.
            _status = CommonStatus.Closed;
            CheckExist();
            CheckOrderStatus(_status);
            UpdateOrderStatus(_status, true);
            AutoFillModelData(Order);
            _unitofWork.Commit();
        }
        /// <summary>
        /// 拣货完成
        /// </summary>
        public void Picked()
        {
            _status = ShippingContainerStatus.Pick;
            CheckExist();
            CheckOrderStatus(_status);
            UpdateOrderStatus(_status, true);
            UpdateOrderByExtendInfo();
            AutoFillModelData(Order);
            Commit();
        }
        /// <summary>
        /// 部分拣货
        /// </summary>
        public void PartPick()
        {
            _status = ShippingContainerStatus.Pick;
            CheckExist();
            CheckOrderStatus(_status);
            // Same target status as Picked. The false argument is the only difference in the
            // status update, and it is what produces the partial state.
            UpdateOrderStatus(_status, false);
            UpdateOrderByExtendInfo();
            AutoFillModelData(Order);
            // Order is marked for update explicitly here, which Picked does not do before its
            // Commit.
            _repo.Update(Order);
            Commit();
        }
        /// <summary>
        /// 设置合并箱明细标志
        /// </summary>
        /// <param name="isMergeDetail"></param>
        public void MergeDetail(bool isMergeDetail)
        {
            _isMergeDetail = isMergeDetail;
        }
        public void SetOptions(ShippingOrderOptions options)
        {
            this.options = options;
        }
        /// <summary>
        /// 设置指定箱号标识
        /// </summary>
        /// <param name="flag"></param>
        public void AppointFlag(string flag)
        {
            _containerFlag = flag;
        }
        /// <summary>
        /// 设置转移确认标志
        /// </summary>
        /// <param name="isMove"></param>
        public void SetIsMove(bool isMove)
        {
            _isMove = isMove;
        }
        /// <summary>
        /// 添加箱内序列号
        /// </summary>
        /// <param name="serialNo"></param>
        public void AddInvSerialNo(string serialNo)
        {
            _serialNo = serialNo;
        }
        #endregion
        #region 同步接口用7.1 使用原来接口 7.2使用批量接口
#if CANNOT_COMPILE // nothing calls it (interface member wrapped too); it runs ContainerListStockupExec_old, which runs SQL nobody shows (BraritoSql.LOGIN_USER)
        /// <summary>
        /// 批量确认拣货完成 API用
        /// </summary>
        /// <param name="ids"></param>
        /// <returns></returns>
        public List<SyncResult> AllConfirmPick(List<string> ids)
        {
            var result = new List<SyncResult>();
            // Ids with no matching container produce no result entry at all.
            var ShippingContainerList = _unitofWork.DataContext.shipping_container.Where(q => ids.Contains(q.SHIPPING_CONTAINER_ID)).ToList();
            if (ShippingContainerList.Any())
            {
                try
                {
                    var addSCList = new List<shipping_container>();
                    foreach (var sh in ShippingContainerList)
                    {
                        // A container at status 12 or above is reported as already picked and
                        // skipped. Other containers in the batch are still processed.
                        if (sh.STATUS >= 12)
                        {
                            result.Add(new SyncResult { IS_OK = CommonFlag.No, DATA_ID = sh.SHIPPING_CONTAINER_ID, DATA_LINE_ID = sh.SHIPPING_CONTAINER_ID, ERROR_MSG = string.Format(C.R("Outbound_000361"), sh.SHIPPING_CONTAINER_ID) });//已拣货完成的箱号不能重复执行{0}
                            continue;
                        }
                        // Only PICK_MODE "10" is accepted here. Any other mode is reported per
                        // container as not a stock-up container.
                        if (sh.PICK_MODE != "10")
                        {
                            result.Add(new SyncResult { IS_OK = CommonFlag.No, DATA_ID = sh.SHIPPING_CONTAINER_ID, DATA_LINE_ID = sh.SHIPPING_CONTAINER_ID, ERROR_MSG = string.Format(C.R("Outbound_000362"), sh.SHIPPING_CONTAINER_ID) });//非备货箱号不可进行此操作{0}
                            continue;
                        }
                        addSCList.Add(sh);
                    }

                    // Results for the valid containers come from the batch executor. If it throws,
                    // a single failure without a DATA_ID is added and the per-container rejections
                    // already collected are kept.
                    result.AddRange(ContainerListStockupExec_old(addSCList));
                }
                catch (Exception e)
                {
                    result.Add(new SyncResult { IS_OK = CommonFlag.No, ERROR_MSG = e.Message});
                }
            }
            return result;
        }
#endif

        /// <summary>
        /// 批量确认拣货完成 WEBAPP用
        /// </summary>
        /// <param name="dtos"></param>
        /// <returns></returns>
        public List<SyncResult> BatchConfirmPick(List<ShippingContainerPickQueryDTO> dtos)
        {
            var result = new List<SyncResult>();
            try
            {
                // All DTOs are taken to belong to the first DTO's container. An empty list makes
                // First() throw, and that is returned as a failure result.
                var containerId = dtos.First().SHIPPING_CONTAINER_ID;
                var shippingContainer = _repo.GetByID<shipping_container>(containerId);
                ContainerStockupExec(shippingContainer, dtos);
                result.Add(new SyncResult { IS_OK = CommonFlag.Yes, ERROR_MSG = C.R("Outbound_000363")});//箱号备货拣货已核对完成
            }
            catch (Exception e)
            {
                result.Add(new SyncResult { IS_OK = CommonFlag.No, ERROR_MSG = e.Message });
            }
            return result;
        }
        #endregion
    }

}
