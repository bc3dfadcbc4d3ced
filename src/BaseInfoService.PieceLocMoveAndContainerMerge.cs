/*
 * Implements piece-pick location move steps for the same owner and SKU, plus merging shipping
 * containers into one target container. Putdown builds move data from order detail IDs and
 * confirms it through InvMoveAppService. Scanning an LPN then checks that the whole putdown move
 * is confirmed before its details are returned for putaway. A location can be suggested, and
 * putaway allocates and confirms the move into an empty-LPN case. Each of these methods plugs its
 * own processor objects into a freshly resolved service, and those must be set up before the
 * service call runs. The container merge runs inside one database transaction that covers checks,
 * detail moves, status closing and total recalculation.
 */
using SCM.Contract.Common.Interface;
using SCM.Contract.WMS7.IService.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Inv.InvMove;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.Common.DataPrepare;
using SCM.WMS7.Service.Common.DataProcessor;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor.InvMove.GenerateData;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common.Processor.InvMove.AdditionalProcess;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 相同货主SKU线拣位的移动上架扫描事件
        /// </summary>
        /// <param name="lpnId"></param>
        /// <returns></returns>
        public List<v_inv_move_pick_detail> PieceLocMovePutawaySacn(string lpnId)
        {
            // Takes the most recently created confirmed putdown detail that targets this LPN. Its
            // EXTERNAL_MOVE_ID decides which move the rest of the method looks at, so older moves
            // that reused the same LPN are ignored.
            var detail = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<v_inv_move_pick_detail>(i => i.TO_LPN_ID == lpnId
                   && i.MOVE_STATUS_SC == InvMoveStatus.Confirmed
                    && i.MOVE_TYPE_SC == AnalysisOptimize.Enum.AdjMoveType.PiecePickLocOptimizePutdown.Code())
                .OrderByDescending(m => m.CREATED_DATE)
                .FirstOrDefault();

            // No confirmed putdown means nothing has been moved onto this LPN yet, so there is
            // nothing to put away.
            if (detail == null)
            {
                throw new BusinessException(string.Format(C.R("{0}没有此托盘对应的移动上架任务,请检查"), lpnId));
            }

            // Putaway is blocked while any putdown detail of the same external move, on any LPN,
            // is still not confirmed.
            if (unity.Resolve<CrudRepositoryBase>()
                .GetQueryableByQuery<v_inv_move_pick_detail>(i => i.EXTERNAL_MOVE_ID == detail.EXTERNAL_MOVE_ID
                   && i.MOVE_STATUS_SC != InvMoveStatus.Confirmed
                   && i.MOVE_TYPE_SC == AnalysisOptimize.Enum.AdjMoveType.PiecePickLocOptimizePutdown.Code())
                .Any())
            {
                throw new BusinessException(C.R("零拣位移动下架完成后，才能执行移动上架操作"));
            }

            // No status filter is needed here, because the check above has already shown that
            // every putdown detail of this move is confirmed. The result holds only the rows for
            // this LPN.
            var res = unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery<v_inv_move_pick_detail>(i => i.TO_LPN_ID == lpnId
            && i.MOVE_TYPE_SC == AnalysisOptimize.Enum.AdjMoveType.PiecePickLocOptimizePutdown.Code()
                && i.EXTERNAL_MOVE_ID == detail.EXTERNAL_MOVE_ID).ToList();
            return res;
        }

        /// <summary>
        /// 相同货主SKU线拣位的移动上架建议库位
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="skuId"></param>
        /// <param name="lpnId"></param>
        /// <param name="referenceLoc">建议库位的参考库位</param>
        /// <returns>建议库位</returns>
        public string PieceLocPutawaySuggestLoc(string moveId, string skuId, string lpnId, string referenceLoc)
        {
            // The process keeps the arguments as state, so Init must be called on this resolved
            // instance before SuggestLoc.
            var proc = unity.Resolve<PieceLocMoveSuggestLocProcess>();
            proc.Init(moveId, skuId, lpnId, referenceLoc);
            return proc.SuggestLoc();
        }

        /// <summary>
        /// PieceLocMove移动上架
        /// </summary>
        /// <param name="moveId">外部移动单号<see cref="v_inv_move_pick_detail.EXTERNAL_MOVE_ID"/></param>
        /// <param name="skuId"></param>
        /// <param name="lpnId">外部托盘号<see cref="v_inv_move_pick_detail.LPN_ID"/></param>
        /// <param name="toLoc">目库位</param>
        public void PieceLocMovePutAway(string moveId, string skuId, string lpnId, string toLoc)
        {
            // The pre-process and the additional process must be attached, and the pre-process
            // initialised, before AllocateAndConfirm runs. Otherwise the move service runs without
            // the putaway-specific inputs and steps.
            var mp = unity.Resolve<InvMoveAppService>();
            var pp = unity.Resolve<PieceLocMovePutAwayPreProcess>();
            var ap = unity.Resolve<PieceLocMovePutAwayAdditionalProcess>();
            mp.SetInvMovePreProcess(pp);
            mp.SetAdditionalProcess(ap);
            pp.Init(moveId, skuId, lpnId, toLoc);
            // Only one move ID is processed. IsMoveToEmptyLpnCase switches the service into its
            // move-to-empty-LPN handling.
            mp.AllocateAndConfirm(new List<string>() { moveId }, skuId, new InvMoveOptions() { IsMoveToEmptyLpnCase = true });
        }

        /// <summary>
        /// 相同货主SKU线拣位的移动下架
        /// </summary>
        /// <param name="OrderDetailIdInfos">按原出货任务类型进行归类后的出库单号/运单号明细id</param>
        /// <param name="toInvKey"></param>
        public void PieceLocMovePutDown(List<OrderDetailIdInfo> OrderDetailIdInfos, InvKeyDTO toInvKey)
        {
            // Distinct order IDs are passed to Confirm, while the full detail list goes to the
            // generate-data process. Example: details for orders A, A and B give [A, B].
            var OrderIDs = OrderDetailIdInfos.Select(x => x.ORDER_ID).Distinct().ToList();

            var pp = unity.Resolve<InvMoveAppService>();
            var gdp = unity.Resolve<PieceLocMovePutDownGenerateDataProcess>();
            var ap = unity.Resolve<PieceLocMovePutDownAdditionalProcess>();
            // The generate process must be initialised with the details before Confirm, which uses
            // it to produce the move data.
            gdp.Init(OrderDetailIdInfos);
            pp.SetGenerateProcess(gdp);
            pp.SetAdditionalProcess(ap);
            pp.Confirm(OrderIDs, toInvKey);
        }

        /// <summary>
        /// 托盘合并
        /// </summary>
        /// <param name="ShippingContainerID">合并至与托盘号</param>
        /// <param name="ConBindType">托盘绑定类型(PO、SO、CU)</param>
        /// <param name="CustomerID">指定货主</param>
        /// <param name="editdata">汇总表托盘数据</param>
        public WebApiResult ShippingContainerMerge(string ShippingContainerID, string ConBindType, string CustomerID, List<ShippingContainerDetailDTO> editdata)
        {
            var _shippingContainerService = unity.Resolve<IShippingContainerService>();
            var _workContext = unity.Resolve<CrudRepositoryBase>();
            var userInfo = UserContext.GetLoginUser();
            // Every early return below leaves the transaction uncommitted, so disposing it rolls
            // back any work already done.
            using (IDbContextTransaction tran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var _to_containermode = _workContext.Get<shipping_container>(n => n.SHIPPING_CONTAINER_ID == ShippingContainerID, false);
                    // i is the next LINE_ID to give to the merged detail rows on the target
                    // container.
                    int i = 0;

                    // A missing target container is created for the given owner. Its binding type
                    // is set only here; an existing container keeps its own.
                    if (_to_containermode == null)
                    {
                        var _customermodel = _customerCrud.GetByID(CustomerID);
                        if (_customermodel == null)
                        {
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000079"), CustomerID) };
                        }
                        var addmodel = new shipping_container
                        {
                            WH_ID = _customermodel.WH_ID,
                            SHIPPING_CONTAINER_ID = ShippingContainerID,
                            CUSTOMER_ID = CustomerID,
                            CUSTOMER_NAME = _customermodel.CUSTOMER_NAME,
                            CONTAINER_CREATION_MODE = "10",
                            CONTAINER_BINDING_TYPE = ConBindType,
                            STATUS = (int)ShippingContainerStatus.New
                        };
                        AutoFillModelData(addmodel);
                        var editDTO = WmsAutoMapper.Mapper.Map<shipping_container, ShippingContainerEditDTO>(addmodel);
                        _shippingContainerService.Create(editDTO, true);
                        // The new header is saved through the unit of work, but it still sits
                        // inside the outer transaction and is undone if the merge fails later.
                        _unitofWork.Commit();
                        _to_containermode = addmodel;
                        // A new container has no detail lines, so numbering starts at 1.
                        i = 1;
                    }
                    else
                    {
                        // A target that has reached PartReview or any later status no longer
                        // accepts merges. The error message shows the status description taken
                        // from the system code setting.
                        if (_to_containermode.STATUS >= (int)ShippingContainerStatus.PartReview)
                        {
                            var containersetting = new SysCodeSetting(SysCodeSetting.SHIPPING_CONTAINER_STATUS);
                            var statusstr = containersetting.Details.Where(q => q.SYS_CODE == _to_containermode.STATUS.ToString()).FirstOrDefault().SYS_CODE_DESCR_CH;
                            return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000080"), ShippingContainerID, statusstr) };
                        }
                        else
                        {
                            if (_to_containermode.CUSTOMER_ID.Trim() != CustomerID.Trim())//货主不一致，不支持合并
                            {
                                return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000081 "), CustomerID, _to_containermode.CUSTOMER_ID) };
                            }
                            // Numbering continues after the highest existing line. Example:
                            // existing LINE_IDs 1 to 5 give i = 6.
                            i = Convert.ToInt32(_workContext.GetByQuery<shipping_container_detail>(s => s.SHIPPING_CONTAINER_ID == _to_containermode.SHIPPING_CONTAINER_ID).Max(m => m.LINE_ID)) + 1;
                        }
                    }
                    // Source containers are only allowed in the New, PartPick or Pick status.
                    var cstatus = new List<decimal>()
                        {
                            (decimal) Convert.ToInt32(ShippingContainerStatus.New),
                            (decimal) Convert.ToInt32(ShippingContainerStatus.PartPick),
                            (decimal) Convert.ToInt32(ShippingContainerStatus.Pick)
                        };
                    // editdata only supplies the source container IDs. All detail rows of those
                    // containers are moved, not just the rows that were passed in.
                    var contIDs = editdata.Select(s => s.SHIPPING_FROM_CONTAINER_ID).Distinct().ToList();//托盘ID
                    var fromcontainermode = _workContext.GetByQuery<shipping_container>(q => contIDs.Contains(q.SHIPPING_CONTAINER_ID));
                    var unsatisfactmode = fromcontainermode.Where(s => !cstatus.Contains(Convert.ToInt32(s.STATUS))).ToList();//状态不为New PARPICK PICK的托盘
                    if (unsatisfactmode != null && unsatisfactmode.Count > 0)
                    {
                        var ids = unsatisfactmode.Select(s => s.SHIPPING_CONTAINER_ID).ToList();
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = string.Format(C.R("CustomizationWebApiService_000082 "), string.Join(",", ids.ToArray())) };
                    }
                    var containerdetails = _workContext.GetByQuery<shipping_container_detail>(s => contIDs.Contains(s.SHIPPING_CONTAINER_ID));
                    // If the source containers have no detail rows at all, the merge is rejected.
                    if (containerdetails == null || containerdetails.Count < 1)
                    {
                        return new WebApiResult { EXEC_RESULT = "N", ERROR_MSG = C.R("CustomizationWebApiService_000083") };
                    }
                    var updatedetails = new List<shipping_container_detail>();

                    foreach (var item in containerdetails)
                    {
                        // Each row is copied instead of edited in place, because the originals are
                        // deleted later. SHIPPING_FROM_CONTAINER_ID keeps the container each line
                        // came from. Example: i = 6 and three rows give LINE_IDs 6, 7 and 8.
                        var editmodel = WmsAutoMapper.Mapper.Map<shipping_container_detail, shipping_container_detail>(item);
                        editmodel.LINE_ID = i;
                        editmodel.SHIPPING_FROM_CONTAINER_ID = item.SHIPPING_CONTAINER_ID;
                        updatedetails.Add(editmodel);
                        i++;
                    }
                    // The copies are moved onto the target container and inserted as new rows.
                    foreach (var item in updatedetails)
                    {
                        item.SHIPPING_CONTAINER_ID = _to_containermode.SHIPPING_CONTAINER_ID;
                        _workContext.Insert(item);
                    }
                    // Each source container is marked with a fixed text and the target ID in its
                    // UDF fields, so it shows where its contents went.
                    foreach (var item in fromcontainermode)
                    {
                        item.SCONTAINER_UDF1 = C.R("CustomizationWebApiService_000084");
                        item.SCONTAINER_UDF2 = _to_containermode.SHIPPING_CONTAINER_ID;
                        _workContext.Update(item);
                    }
                    foreach (var item in fromcontainermode)
                    {
                        // Picks the Closed-status row with the lowest SEQ_NO from the source
                        // container's status history. It fills the executor and begin time only if
                        // they are empty, and always stamps the end time.
                        var s = _workContext.GetQueryableByQuery<shipping_container_status>(n => n.ORDER_ID == item.SHIPPING_CONTAINER_ID).ToList().OrderBy(n => n.SEQ_NO).FirstOrDefault(n => n.STATUS == (int)CommonStatus.Closed);
                        if (string.IsNullOrEmpty(s.EXECUTE_BY))
                        {
                            s.EXECUTE_BY = userInfo.UserID;
                        }
                        if (!s.EXECUTE_B_DATE.HasValue)
                        {
                            s.EXECUTE_B_DATE = DateTime.Now;
                        }
                        s.EXECUTE_E_DATE = DateTime.Now;
                        // This change to the container status is saved by the Update in the totals
                        // loop below.
                        item.STATUS = (int)CommonStatus.Closed;
                    }
                    // The original detail rows are removed only after their copies have been
                    // inserted on the target.
                    foreach (var item in containerdetails)
                    {
                        _workContext.Delete(item);
                    }
                    foreach (var item in fromcontainermode)
                    {
                        // The emptied source containers get zero totals, since all their lines now
                        // belong to the target.
                        item.TOTAL_QTY = 0;
                        item.TOTAL_NET_WGT = 0;
                        item.TOTAL_GROSS_WGT = 0;
                        item.TOTAL_VOLUME = 0;
                        _workContext.Update(item);
                    }
                    // Pending changes are saved first so that UpdateOrderTotalQty can recompute
                    // the target totals from the merged rows. Only then is the transaction
                    // committed.
                    _unitofWork.Commit();
                    UpdateOrderTotalQty(new List<string>() { _to_containermode.SHIPPING_CONTAINER_ID }, _workContext);
                    tran.Commit();
                }
                catch (Exception ex)
                {
                    // Any failure undoes the whole merge, including a container created above, and
                    // the exception is thrown again to the caller.
                    tran.Rollback();
                    throw ex;
                }
            }
            return new WebApiResult { EXEC_RESULT = "Y" };
        }
    }
}
