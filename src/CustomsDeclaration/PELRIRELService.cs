/*
 * Posts an inventory count for one LPN. Under a lock keyed by count and LPN, it loads the count
 * header and that LPN's detail rows still in New status for the given type, and checks them
 * against the SKUs supplied. It spreads each SKU's counted quantity over the matching rows, then
 * saves every row with its difference and case-level adjustment; saves are held back and committed
 * together, and rolled back on error. After the commit it sends a "ReturnLoc" device task for the
 * LPN. When no status-10 "FST" rows remain for the count, it also publishes a submit message. Also
 * holds validation helpers and a converter from custom receipt lines to receipt-history DTOs.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.JsonEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api.PELRIREL;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Criteria;
using SCM.WMS7.Service.Common.DeviceInteractiveTask;
using SCM.WMS7.DTO.Other;
using System.Linq;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {

        /// <summary>
        /// Work context used as the resolver for every collaborator this service needs.
        /// </summary>
        IWmsWorkContext _unity;
        private CrudRepositoryBase _repo;
        UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> _unitofWork;
        private DTO_LOGIN_USER_INFO _user;
        /// <summary>
        /// Login user is fetched from the session on first read and cached for the lifetime of this
        /// service instance.
        /// </summary>
        DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_user == null)
                {
                    _user = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }

                return _user;
            }
        }
        public UnitOfWork<scmwmsContext> UnitOfWork
        {
            get
            {
                return _unitofWork;
            }

        }
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap
        {
            get
            {
                return unitOfWorkWrap;
            }
        }
        private CacheOwnerInfo cacheOwnerInfo;
        private ISkuPackService skuPackService;
        private InvInfoService invInfoService;

        private SCM.RoleManage.DTO.WHConfigQueryDTO _wh;
        private QueryModel _queryModel;

        /// <summary>
        /// All collaborators are resolved from the work context once, here; _wh supplies the
        /// warehouse id used in the submit message.
        /// </summary>
        public PELRIRELService(IWmsWorkContext unity)
        {
            _unity = unity;
            _repo = unity.Resolve<CrudRepositoryBase>();
            _unitofWork = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
            unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            skuPackService = unity.Resolve<ISkuPackService>();
            invInfoService = unity.Resolve<InvInfoService>();
            _wh = unity.Resolve<SCM.RoleManage.DTO.WHConfigQueryDTO>();
        }

        public void SetQueryModel(QueryModel queryModel)
        {
            _queryModel = queryModel;
        }

        /// <summary>
        /// 盘点过账
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="lpnId"></param>
        /// <param name="invCountDetailType"></param>
        /// <param name="skuInvCountList"></param>
        public void ExecInvCount(
            string invCountId,
            string lpnId,
            string invCountDetailType,
            List<InvCountDetailQueryDTO> skuInvCountList,
            string inboundPosition)
        {
            // Lock key joins count id and LPN id, so two posts for the same count and LPN are
            // serialized; the using block releases it even when an exception escapes.
            using (var l = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "WareHouseInvCount",
                invCountId + lpnId)
            )
            {
                // The lock is scoped to the current warehouse before it is taken.
                l.SetWhId(CommonMethod.GetWhGid(_unity));
                l.Lock();


                var invCount = _repo.GetByID<inv_count>(invCountId);
                // Must run before CheckInvCountStatus, which reads the header's status without a
                // null check.
                CheckInvCountExists(invCount);//判断盘点单是否存在
                CheckInvCountStatus(invCount);//判断盘点单是否已经提交

                //查询差异盘点的SKU
                int status = InvCountStatus.New;
                // Only rows of this LPN and detail type that are still New are posted, so rows
                // already counted are left out.
                var invCountDetailList = _repo.GetByQuery<inv_count_detail>(
                     p => p.INVCOUNT_ID == invCountId && p.LPN_ID == lpnId
                         && p.INVCOUNT_DETAIL_TYPE == invCountDetailType
                         && p.INVCOUNT_STATUS_SC == status,
                     true, false
                     );
                // An empty result stops the post, so the SKU check below always compares against
                // at least one row.
                CheckInvCountDetailExists(invCountDetailList);//检查是否存在
                // Every SKU in the request must appear among the loaded rows, otherwise the whole
                // post is rejected before anything is saved.
                CheckSkuParamExists(invCountDetailList, skuInvCountList.Select(p => p.SKU_ID).Distinct().ToList());

                List<InvCountDetailEditDTO> detailEditDtoList = new List<InvCountDetailEditDTO>();
                // The edit DTOs, not the entities, carry the allocated counts and are what gets
                // saved.
                WmsAutoMapper.Mapper.Map(invCountDetailList, detailEditDtoList);
                //循环分配盘点数量
                foreach (var skuCountItem in skuInvCountList)
                {
                    //差异需扣减的数量
                    var needCountQty = skuCountItem.COUNT_QTY;
                    // Rows for a SKU are filled in list order: each row takes at most its INV_QTY
                    // until the counted quantity is used up. Example: rows with INV_QTY 5 and 3
                    // and a count of 4: the first row gets 4, the remainder becomes 0 and the loop
                    // breaks, so the second row keeps the COUNT_QTY it was mapped with.
                    List<InvCountDetailEditDTO> skuADTList = detailEditDtoList
                        .Where(p => p.SKU_ID == skuCountItem.SKU_ID)
                        .ToList();

                    if (skuADTList != null && skuADTList.Any())
                    {
                        foreach (InvCountDetailEditDTO detail in skuADTList)
                        {
                            // Only a count larger than the row's stock moves on to the next row;
                            // an equal count is handled by the else branch and ends the loop.
                            if (needCountQty > detail.INV_QTY)
                            {
                                detail.COUNT_QTY = detail.INV_QTY;
                                needCountQty = CommonMethod.GetDecReduce(needCountQty, detail.INV_QTY);
                            }
                            else
                            {
                                detail.COUNT_QTY = needCountQty;
                                needCountQty = 0;
                            }
                            if (needCountQty == decimal.Zero)
                            {
                                break;
                            }
                        }

                        // A count larger than the combined INV_QTY of the SKU's rows leaves a
                        // remainder, which is added onto the last row so no counted quantity is
                        // lost.
                        if (needCountQty > 0)
                        {
                            skuADTList.Last().COUNT_QTY = CommonMethod.GetDecPlus(skuADTList.Last().COUNT_QTY, needCountQty);
                            needCountQty = 0;
                        }
                    }

                }
                // Caching the owner's SKUs here lets the per-row save look up a pack id for rows
                // that have none.
                List<string> skuIdList = detailEditDtoList.Select(p => p.SKU_ID).Distinct().ToList();
                cacheOwnerInfo.AddSkus(invCount.OWNER_ID, skuIdList.ToArray());

                try
                {
                    // Commits are held back while each row is saved, so the rows go through the
                    // single Commit below together.
                    UnitOfWorkWrap.ProhibitCommit();

                    ExecInvCount(invCountDetailType, detailEditDtoList);

                    UnitOfWorkWrap.ResetCommit();

                    this.Commit();
                }
                catch (Exception exc)
                {
                    // On failure the pending work is reset and the commit gate reopened before
                    // committing, so the next operation does not start with blocked commits; any
                    // error from this cleanup is only logged.
                    try
                    {
                        UnitOfWorkWrap.Reset();
                        UnitOfWorkWrap.ResetCommit();
                        this.Commit();
                    }
                    catch (Exception exce)
                    {
                        LogEx.LogDebug(exce.Message);
                    }
                    // The original exception is rethrown with its stack, so the device task and
                    // message below are skipped.
                    throw;
                }

                //写入上架任务
                WriteDeviceTask(invCountId, detailEditDtoList.FirstOrDefault(), lpnId, inboundPosition);

                //全部差异盘点完成后发送MQ消息
                bool check = _repo.GetByQuery<inv_count_detail>(
                    q => q.INVCOUNT_ID == invCountId
                        && q.INVCOUNT_STATUS_SC == 10
                        && q.INVCOUNT_DETAIL_TYPE == "FST",
                    true, true
                    ).Any();
                if (!check)
                {
                    // The key and message parameters both combine warehouse or count id with the
                    // LPN id, so each LPN post is identified separately.
                    this.SendMessage(C.R("盘点提交"), new { invCountId = invCountId, wareHouseId = _wh.WH_GID }.JsonSerializer(), $"{_wh.WH_GID}|{lpnId}", $"{invCountId}|{lpnId}", "ExecInvCount[盘点提交]");
                }

            }
        }

        /// <summary>
        /// 写入上架任务
        /// </summary>
        /// <param name="invCountId"></param>
        /// <param name="invCountDetailEditDTO"></param>
        /// <param name="lpnId"></param>
        /// <param name="inboundPosition"></param>
        private void WriteDeviceTask(string invCountId, InvCountDetailEditDTO invCountDetailEditDTO, string lpnId, string inboundPosition)
        {

            // Every task built here uses this fixed priority.
            int taskPriority = 1;//任务优先级

            //写入上架任务
            if (invCountDetailEditDTO == null)
            {
                return;
            }

            // The task handler is resolved by the warehouse-count module name.
            var taskManager = _unity.Resolve<DeviceInteractiveTaskBase>(Module.WarehouseInvCount.ToString());

            DeviceInteractiveTaskRequestDTO taskOptions = new DeviceInteractiveTaskRequestDTO()
            {
                Operation = "ReturnLoc"
                ,
                Options = new DeviceInteractiveTaskOptions()
            };
            taskOptions.Options.Priority = taskPriority;
            taskOptions.Options.OrderId = invCountId;
            taskOptions.Options.Udf = new UDFSettingDTO();
            // The inbound position travels both in the detail UDF1 of the options and in the
            // detail's DITD_UDF1.
            taskOptions.Options.DetailUdf = new UDFSettingDTO()
            {
                UDF1 = inboundPosition
            };
            taskOptions.Options.DataSource = "inv_count_detail";
            //任务明细
            List<DeviceLpnTaskDetailDTO> taskDetailDTOs = new List<DeviceLpnTaskDetailDTO>();
            DeviceLpnTaskDetailDTO taskDetail = new DeviceLpnTaskDetailDTO();
            taskDetail.SKU_ID = invCountDetailEditDTO.SKU_ID;
            taskDetail.OWNER_ID = invCountDetailEditDTO.OWNER_ID;
            taskDetail.SKU_NAME = invCountDetailEditDTO.SKU_NAME;
            taskDetail.LPN_ID = lpnId;
            // Source and target locations are left empty.
            taskDetail.LOC = "";
            taskDetail.TO_LOC = "";
            taskDetail.DITD_UDF1 = inboundPosition;
            taskDetailDTOs.Add(taskDetail);

            // Task info must be registered under the operation name before SendTask uses the same
            // name.
            taskManager.RegisterTaskInfo(taskOptions.Operation, taskOptions.Options);
            taskManager.SendTask<DeviceLpnTaskDTO, List<DeviceLpnTaskDetailDTO>>(taskOptions.Operation, new DeviceLpnTaskDTO() { ORDER_ID = invCountId }, taskDetailDTOs);
            // The task is committed by its own call, separate from the count commit.
            UnitOfWorkWrap.Commit();
        }

        /// <summary>
        /// 执行盘点单
        /// </summary>
        /// <param name="invCountDetailType"></param>
        /// <param name="detailEditDtoList"></param>
        private void ExecInvCount(string invCountDetailType, List<InvCountDetailEditDTO> detailEditDtoList)
        {
            foreach (var detail in detailEditDtoList)
            {
                // DIFF_QTY comes from the allocated COUNT_QTY and the book INV_QTY of the row.
                detail.DIFF_QTY = CommonMethod.GetDecReduce(detail.COUNT_QTY, detail.INV_QTY);


                string packId = detail.PACK_ID;
                // A row without its own pack id falls back to the SKU's cached pack, which relies
                // on the AddSkus call made before this method.
                if (string.IsNullOrEmpty(packId))
                {
                    var skuCache = cacheOwnerInfo.GetSku(detail.OWNER_ID, detail.SKU_ID);
                    packId = skuCache.PACK_ID;
                }
                // The pack service is reinitialized for every row, so CasePack always reflects the
                // current row's pack.
                skuPackService.Init(packId);
                // With no case pack the case quantity is 0, which also makes ADJ_CASE_QTY 0 and
                // avoids dividing by zero.
                detail.CASE_LEVEL_QTY = skuPackService.CasePack != null ? skuPackService.CasePack.PACK_QTY : decimal.Zero;
                // Whole cases only: the quotient is truncated toward zero, so a quotient of -2.33
                // gives -2 and 2.9 gives 2.
                detail.ADJ_CASE_QTY = detail.CASE_LEVEL_QTY != 0 ?
                    Math.Truncate(CommonMethod.GetDecDivide(detail.DIFF_QTY, detail.CASE_LEVEL_QTY)) : decimal.Zero;

                // Counter and time are stamped on each row just before it is saved; the time is
                // local server time.
                detail.COUNTED_BY = LoginUser.UserID;
                detail.COUNTED_DATE = DateTime.Now;
                invInfoService.SaveInvCountDetail(detail, invCountDetailType);

            }
        }

        /// <summary>
        /// 判断SKU是否含在盘点明细中
        /// </summary>
        /// <param name="invCountDetailList"></param>
        /// <param name="skuIds"></param>
        private void CheckSkuParamExists(List<inv_count_detail> invCountDetailList, List<string> skuIds)
        {
            // Except yields the distinct request SKUs missing from the rows; all of them are
            // listed in one error message.
            var checkExists = skuIds.Except(invCountDetailList.Select(p => p.SKU_ID).Distinct().ToList());
            if (checkExists != null && checkExists.Any())
            {
                throw new BusinessException(C.R("货品[" + string.Join(",", checkExists) + "]在盘点明细中不存在,请检查!"));
            }
        }

        /// <summary>
        /// 检查盘点单是否存在
        /// </summary>
        /// <param name="invCount"></param>
        private void CheckInvCountExists(inv_count invCount)
        {
            if (invCount == null)
            {
                throw new BusinessException(C.R("盘点单不存在或已删除,请检查!"));
            }
        }

        /// <summary>
        /// 检查盘点明细是否存在
        /// </summary>
        /// <param name="invCountDetailList"></param>
        private void CheckInvCountDetailExists(List<inv_count_detail> invCountDetailList)
        {
            if (invCountDetailList == null || !invCountDetailList.Any())
            {
                throw new BusinessException(C.R("未查询到符合条件的盘点明细,请检查!"));
            }
        }

        /// <summary>
        /// 检查盘点单状态
        /// </summary>
        /// <param name="invCount"></param>
        private void CheckInvCountStatus(inv_count invCount)
        {
            // Both Confirmed and Closed headers are rejected; any other status may be posted.
            if (invCount.INVCOUNT_STATUS_SC == InvCountStatus.Confirmed || invCount.INVCOUNT_STATUS_SC == InvCountStatus.Closed)
            {
                throw new BusinessException(C.R("盘点单是提交或关闭状态不能再次提交,请检查!"));
            }
        }

        /// <summary>
        /// 检查货位类型
        /// </summary>
        /// <param name="loc"></param>
        private void CheckLocType(location loc)
        {
            // Only locations whose category code is "02" or "03" pass.
            if (!new List<String>() { "02", "03" }.Contains(loc.LOC_CATEGORY_SC))
            {
                throw new BusinessException(C.R("当前货位类型不是平库,请检查!"));
            }
        }

        /// <summary>
        /// 检查明细
        /// </summary>
        /// <param name="details"></param>
        private void CheckDetails<T>(List<T> details)
        {
            // Null and empty lists both throw the same error.
            if (details == null || !details.Any())
            {
                throw new BusinessException(C.R("收货明细不能为空,请检查!"));
            }
        }

        /// <summary>
        /// 将自定义的收货明细转换为通用的收货明细
        /// </summary>
        /// <param name="loc"></param>
        /// <param name="details"></param>
        /// <returns></returns>
        private List<ReceiptDetailHistoryEditDTO> ConvertReceiptDetailHistory(string loc, List<CYReceiptDetail> details)
        {
            // Null or empty input returns an empty list instead of throwing.
            if (details == null || !details.Any())
            {
                return new List<ReceiptDetailHistoryEditDTO>();
            }
            List<ReceiptDetailHistoryEditDTO> details_new = new List<ReceiptDetailHistoryEditDTO>();
            foreach (var d in details)
            {
                ReceiptDetailHistoryEditDTO detail_new = new ReceiptDetailHistoryEditDTO();
                detail_new.RECEIPT_ID = d.RECEIPT_ID;
                detail_new.RECEIPT_LINE_ID = d.LINE_ID;
                detail_new.RECEIVED_QTY = d.Qty;

                if (d.LotAttribute != null)
                {
                    // Lot attributes are mapped onto the same DTO after the id, line and quantity
                    // fields are set.
                    WmsAutoMapper.Mapper.Map(d.LotAttribute, detail_new);
                }

                details_new.Add(detail_new);
            }
            return details_new;
        }

    }
}
