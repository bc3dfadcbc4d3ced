/*
 * Toggles the EDI sync flag on a confirmed inventory move, and allocates stock to the open lines
 * of a move one SKU at a time. Neither method throws to its caller: each catches exceptions and
 * returns them as SyncResult rows with IS_OK "N". Allocate first checks the wave pick tasks. It
 * then groups the open detail lines by SKU and passes the groups through
 * CommonMethod.ThreadExecLimit to MultiTaskFactory.GetResult, whose callback allocates one group
 * and returns its rows. After that it writes an operation log and moves the header to Allocated.
 * Each call resolves its repositories, unit of work and helpers from a Unity container.
 */
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.IOutboundInfoService
    {
        #region 分配
        /// <summary>
        /// 切换EDI同步标志
        /// </summary>
        /// <param name="moveid"></param>
        /// <returns></returns>
        public DTO.Other.SyncResult UpdateInvMoveIsEdiSyncFlag(string moveid)
        {
            var wc = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer();
            var repo = wc.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_move>>();
            var UnitOfWork = wc.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
            String msg = "";
            try
            {
                // A missing move and a status other than Confirmed both throw BusinessException,
                // which the catch below turns into a failed result carrying the move id and the
                // localized message.
                var orderInfo = repo.GetByID(moveid);
                if (orderInfo == null)
                { throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(moveid + Quantum.FrameWorkCore.WebUI.C.R("VAS_000348")); }
                if (orderInfo.MOVE_STATUS_SC != SCM.WMS7.DTO.Enum.InvMoveStatus.Confirmed)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(moveid + Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000391"));
                }
                // Any value other than "Y", including null or an empty string, is switched to "Y",
                // and "Y" is switched to "N".
                if (orderInfo.IS_EDI_SYNC_FLG == "Y")
                {
                    orderInfo.IS_EDI_SYNC_FLG = "N";
                    msg = moveid + Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000392");
                }
                else
                {
                    orderInfo.IS_EDI_SYNC_FLG = "Y";
                    msg = moveid + Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000393");
                }
               
                // The commit runs only after both checks have passed and the flag is set, so a
                // rejected move is never saved.
                UnitOfWork.Commit(true);
            }
            catch (Exception ex)
            {
                return new DTO.Other.SyncResult() { IS_OK = "N", DATA_ID = moveid, ERROR_MSG = ex.Message };
            }

            // On success the localized message goes into ERROR_MSG, so callers read it even when
            // IS_OK is "Y".
            return new DTO.Other.SyncResult() { IS_OK = "Y", DATA_ID = moveid, ERROR_MSG = msg };

        }
        #endregion

        #region 分配
        
        #region 整单分配
        /// <summary>
        /// 整单分配
        /// </summary>
        /// <param name="moveid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<DTO.Other.SyncResult> Allocate(string moveid,SCM.RoleManage.DTO.WHConfigQueryDTO wh =null)
        {
            List<DTO.Other.SyncResult> allResult = new List<DTO.Other.SyncResult>();
            // wh is passed by ref so the container call can fill it in, and the same wh is later
            // handed to UpdateInvMoveStatus.
            var wc = Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var repo = wc.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.inv_move_detail>>();
            var _InvFunction = wc.Resolve<SCM.WMS7.Service.Inv.InvFunction>();
            var UnitOfWork = wc.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
            try
            {
                #region 检验波次
                // This check runs before any line is read, and an exception from it ends up as the
                // single failure row added in the catch.
                CheckWavePickTaskDoing(wc);
                #endregion
                #region  处理
                // Only lines with quantity still open are selected: MOVE_QTY 10, allocated 3 and
                // confirmed 2 leaves 5 open, so the line is kept, while 10, 6 and 4 leaves none,
                // so it is dropped.
                List<Model.Models.inv_move_detail> orderDetailInfos = repo.GetByQuery(q => q.MOVE_ID == moveid && q.MOVE_ALLOCATED_QTY + q.MOVE_CONFIRM_QTY < q.MOVE_QTY).ToList();
                //按货品分组
                var skulist = orderDetailInfos.Select(s => s.SKU_ID).Distinct().ToList();

                List<SaveDelegate> handleMethod = new List<SaveDelegate>();
                List<object> PrefixList = new List<object>();

                foreach (var item in skulist)
                {
                    var categorySku = orderDetailInfos.Where(w => w.SKU_ID == item).OrderByDescending(o=> o.MOVE_ID+o.LINE_ID.ToString()).ToList();
                    

                    SaveDelegate saveDell = new SaveDelegate(SaveAllocate);

                    // Each SKU's list of lines becomes one work item, and the callback casts it
                    // back to that list type.
                    PrefixList.Add(categorySku);
                    handleMethod.Add(saveDell);
                }
                allResult = Common.MultiTaskFactory.GetResult(Common.CommonMethod.ThreadExecLimit<Model.Models.inv_move_detail>(PrefixList, true), (o, num) =>
                {
                    List<DTO.Other.SyncResult> list = new List<DTO.Other.SyncResult>();
                    #region 处理
                    var categorySku = (List<Model.Models.inv_move_detail>)o;
                    // Open quantities are summed across the group, so lines with 5 and 3 open ask
                    // for 8 in one inventory query.
                    var total = categorySku.Sum(s => s.MOVE_QTY-s.MOVE_ALLOCATED_QTY - s.MOVE_CONFIRM_QTY);
                    List<DTO.CustomClass.CoreModal.InvMoveAllocateQuery> allocateQueryCtp = new List<DTO.CustomClass.CoreModal.InvMoveAllocateQuery>();
                    // One query is built per SKU from the first line's warehouse and owner, with
                    // "*" for out channel, package and route.
                    allocateQueryCtp.Add(new DTO.CustomClass.CoreModal.InvMoveAllocateQuery
                    {
                        wh_id = categorySku[0].WH_ID,
                        allocate_result = total,
                        out_channel = "*",
                        package = "*",
                        sku_id = categorySku[0].SKU_ID,
                        owner = categorySku[0].SKU_OWNER,
                        route = "*",
                        mo_move_id = moveid,
                    });
                    var result = _InvFunction.GetInvDataPicKType(allocateQueryCtp);
                    // Each inventory row returned is offered to the lines in order from the first,
                    // and the loop goes on while UpdateInvMove reports success through isAllocate.
                    foreach (var q in result)
                    {
                        bool isAllocate = true;
                        for (int index = 0; index < categorySku.Count && isAllocate; index++)
                        {
                            DTO.CustomClass.CoreModal.MoveBeAllocated beAllocated = new DTO.CustomClass.CoreModal.MoveBeAllocated();
                            beAllocated.BussinessId = categorySku[index].MOVE_ID;
                            beAllocated.PassLineId = categorySku[index].LINE_ID;
                            beAllocated.TransNo = q.TRANS_NO;
                            beAllocated.TypeFlag = q.OPERATION;
                            beAllocated.PackageId = q.PACKAGE_ID;
                            beAllocated.LotNum = q.LOT_NUM;
                            beAllocated.Qty = q.QTY;
                            beAllocated.EqpId = q.EQP_ID;
                            beAllocated.LocId = q.LOC_ID;
                            beAllocated.IsZeroInvAllocate = categorySku[index].IS_ZERO_INV_ALLOCATE;
                            // Because the loop only runs while isAllocate is true, this is the
                            // line's open quantity, for example 10 - 3 - 2 = 5.
                            beAllocated.AllocateQty = isAllocate ? categorySku[index].MOVE_QTY - categorySku[index].MOVE_ALLOCATED_QTY - categorySku[index].MOVE_CONFIRM_QTY : 0;
                            //anc2.0新增分配打包属性
                            beAllocated.NeedPackage = "";
                            //anc2.0新增分配打包属性
                            _InvFunction.UpdateInvMove(beAllocated, out isAllocate);
                            // Every line that is tried adds one row, marked "Y" or "N" from the
                            // out value UpdateInvMove sets.
                            list.Add(new DTO.Other.SyncResult { WH_ID = categorySku[index].WH_ID, DATA_ID = categorySku[index].MOVE_ID, DATA_LINE_ID = categorySku[index].LINE_ID.ToString(), IS_OK = isAllocate ? "Y" : "N", ERROR_MSG = isAllocate ? "" : Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000394") });
                            // On failure the attempted quantity is written back into the query and
                            // the inner loop stops.
                            if (!isAllocate)
                            {
                                allocateQueryCtp[0].allocate_result = beAllocated.AllocateQty;
                                break;
                            }
                        }
                        // A failure also stops the outer loop, so the rest of the inventory rows
                        // for this SKU are not tried.
                        if (!isAllocate)
                        {
                            break;
                        }
                    }
                    #endregion

                    return list;
                }, null);

                // No rows means no line was tried, for example when every line was already fully
                // allocated or confirmed. One failure row is returned, and no log entry or status
                // change is made.
                if (allResult.Count == 0)
                {
                    allResult.Add(new DTO.Other.SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("InvInfoService_000394") });
                    return allResult;
                }
                #endregion

                // The log records how many rows succeeded and how many failed across all SKU
                // groups.
                wc.Resolve<SCM.WMS7.Service.OperationLog.IOperationLogProcessor>().UdfLog(
                    new SCM.WMS7.Service.OperationLog.UdfOperationInfo()
                    {
                        BussnessId = moveid,
                        Status = SCM.WMS7.Service.OperationLog.OperationStatus.Success,
                        OperationModule = SCM.WMS7.Service.OperationLog.OperationModule.MOVE,
                        OperationLog = string.Format("#整单分配#:#成功#:{0},#失败#:{1}", allResult.Where(w => w.IS_OK == "Y").Count(), allResult.Where(w => w.IS_OK == "N").Count()),
                        IsCommit = true
                    });

                //移动单主表
                var statusMsg = _InvFunction.UpdateInvMoveStatus(moveid, SCM.WMS7.DTO.Enum.InvMoveStatus.Allocated,false,wh,false);
                // A non-empty message from the header update is added as an extra failure row, and
                // the line results are kept.
                if (!String.IsNullOrEmpty(statusMsg))
                {

                    allResult.Add(new DTO.Other.SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000273") + "," + Quantum.FrameWorkCore.WebUI.C.R("VAS_000274") + ":" + statusMsg });
                }
            }
            catch (Exception ex)
            {
                // An exception adds one failure row to whatever results were already gathered, and
                // those rows are returned as well.
                allResult.Add(new DTO.Other.SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("VAS_000277") + ":" + ex.Message });
            }
            return allResult;
        }
        #endregion
        #endregion

    }
}
