/*
 * Rebuilds the configured status flow of outbound transfer orders from the step selections sent by
 * the front end, and saves it order by order. For each order it loads the order and its current
 * status rows. It builds a new ordered list: the existing New row, each selected step, then a
 * fresh Closed row. It rejects the change when a step being removed or inserted sits at or before
 * the furthest step already executed. Otherwise it replaces the stored rows, refreshes the order's
 * operation-flow field, commits, and records one SyncResult per order, success or failure.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExtensionClass;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework.Server;
using Quantum.FrameWorkCore.Cache;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.APITransData;
using System;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using Quantum.Framework;
using SCM.Contract.Common;
using SCM.WMS7.Service.Tools;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// obj must be a List&lt;Dictionary&lt;string, List&lt;StatusBar&gt;&gt;&gt;, since the
        /// as-cast gives null for any other type. The login user and cache are set up once before
        /// the loop. The session warehouse is only a fallback for WH_ID in the results.
        /// </summary>
        public List<SyncResult> SaveInvOtransfrtFlowInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            var result = new List<SyncResult>();

            //解析参数
            var lOtransfers = obj as List<Dictionary<string, List<StatusBar>>>;
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            CacheManager.GetCache();

            var basewarehouse = CommonHelper.GetWarehouseFromSession();

            foreach (var item in lOtransfers)
            {
                // Each order gets its own child container, repositories and unit of work, so one
                // order's commit or failure does not carry into the next. wh is passed by ref, so
                // this call may assign it, and the result rows read it later.
                using (var c = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var wmsWorkContext = c.WorkContext as IWmsWorkContext;
                    //实例化仓储类
                    var otransferRepository = wmsWorkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_otransfer>>();
                    var otransferStatusRepository = wmsWorkContext.Resolve<CrudRepository<SCM.WMS7.Model.Models.inv_otransfer_status>>();
                    //定义事务
                    var unitOfWork = wmsWorkContext.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                    //定义类
                    var funs = wmsWorkContext.Resolve<Outbound.OutboundFunction>();
                    // Only the first entry of each dictionary is read: its key is the order id and
                    // its value is the list of step selections.
                    var invotransferid = item.FirstOrDefault().Key;
                    var statusbars = item.FirstOrDefault().Value;
                    try
                    {
                        //外部单
                        var invott = otransferRepository.GetByID(invotransferid);

                        // The current rows are loaded before anything is deleted. They are used
                        // both to reuse existing rows and to check which steps have already run.
                        var statopes = otransferStatusRepository.GetByQuery(q => q.ORDER_ID == invotransferid, true, false);

                        var addstatusList = new List<SCM.WMS7.Model.Models.inv_otransfer_status>();
                        //增加一个状态为新增的状态，并按照前端的步骤依次的增加状态；
                        int newstaus = 10;
                        // The existing New row is reused as the first entry and keeps its own
                        // SEQ_NO. The counter then moves from 10 to 11 for the first selected
                        // step.
                        var news = statopes.FirstOrDefault(f => f.STATUS == InvOtransferStatus.New);
                        AutoFillModelData(news, true);
                        addstatusList.Add(news);
                        newstaus += 1;
                        foreach (var sb in statusbars)
                        {
                            // Only steps marked "Y" are kept, in the order given. idxName must
                            // parse as an int, or int.Parse throws and the order is reported as
                            // failed. A current row with that status is reused with a new SEQ_NO;
                            // otherwise a new row is built. For example, selections 20 and 30 get
                            // SEQ_NO 11 and 21, and the Closed row then gets 31.
                            if (sb.StatusValue == "Y")
                            {
                                var statusVal = int.Parse(sb.idxName);
                                var st = statopes.FirstOrDefault(f => f.STATUS == statusVal);
                                if (st != null)
                                {
                                    st.SEQ_NO = newstaus;
                                }
                                else
                                {
                                    st = new inv_otransfer_status()
                                    {
                                        GUID = Guid.NewGuid().ToString("N"),
                                        ORDER_ID = invott.OTRANSFER_ID,
                                        SEQ_NO = newstaus,
                                        STATUS = statusVal,
                                        STATUS_NAME = sb.StatusName,
                                        WH_ID = invott.WH_ID
                                    };

                                }
                                AutoFillModelData(st, true);
                                addstatusList.Add(st);
                                newstaus += 10;
                            }
                        }
                        //增加一个状态为关闭的状态
                        var closeFlow = new inv_otransfer_status()
                        {
                            GUID = Guid.NewGuid().ToString("N"),
                            ORDER_ID = invott.OTRANSFER_ID,
                            SEQ_NO = newstaus,
                            STATUS = SCM.WMS7.DTO.Enum.InvTransferStatus.Closed,
                            STATUS_NAME = "CLOSE".R(),
                            WH_ID = invott.WH_ID
                        };
                        AutoFillModelData(closeFlow, true);
                        addstatusList.Add(closeFlow);

                        // lisinvots holds the current middle steps, leaving out New and Closed.
                        // steplist holds the statuses of the new flow.
                        var lisinvots = statopes.Where(w => !new int[] { InvOtransferStatus.New, InvOtransferStatus.Closed }.Contains(w.STATUS)).ToList();
                        var steplist = addstatusList.Select(s => s.STATUS).ToList();
                        //获取执行的最大状态;
                        var maxToValues = lisinvots.Where(w => w.EXECUTE_B_DATE != null).Max(m => m.SEQ_NO);
                        var usemaxstatus = 0m;
                        if (maxToValues.HasValue)
                        {
                            usemaxstatus = maxToValues.Value;
                        }
                        // These are steps dropped from the flow. A dropped step at or before the
                        // furthest executed step, or one with its own EXECUTE_B_DATE, aborts this
                        // order with a BusinessException. For example, with an executed maximum of
                        // 21, dropping a step at 11 fails, while dropping an unexecuted step at 31
                        // passes.
                        var msfl = lisinvots.Where(w => !steplist.Contains(w.STATUS)).ToList();
                        if (msfl != null && msfl.Count > 0)
                        {
                            foreach (var fl in msfl)
                            {
                                if (fl.SEQ_NO <= usemaxstatus)
                                {
                                    var stt = lisinvots.FirstOrDefault(f => f.SEQ_NO == usemaxstatus);
                                    throw new BusinessException(string.Format("InvInfoService_000538".R(), stt.STATUS_NAME, stt.STATUS_NAME));
                                }
                                if (fl.EXECUTE_B_DATE != null)
                                {
                                    throw new BusinessException(string.Format("InvInfoService_000539".R(), fl.STATUS_NAME));//已有操作记录，不能删除;
                                }
                            }
                        }

                        var addsteplist = lisinvots.Select(s => s.STATUS).ToList();
                        //获取执行的最大状态;
                        var maxToValues2 = lisinvots.Where(w => w.EXECUTE_B_DATE != null).Max(m => m.SEQ_NO);
                        var addmaxstatus = 0m;
                        if (maxToValues2.HasValue)
                        {
                            addmaxstatus = maxToValues2.Value;
                        }
                        // These are steps that are new to the order (neither New, Closed nor
                        // already present). Each one's new SEQ_NO is compared with the old
                        // executed maximum. For example, with an executed maximum of 21, a new
                        // step placed at 11 is rejected.
                        var msfl2 = addstatusList.Where(w => !new int[] { InvOtransferStatus.New, InvOtransferStatus.Closed }.Contains(w.STATUS) && !addsteplist.Contains(w.STATUS)).ToList();
                        if (msfl2 != null && msfl2.Count > 0)
                        {
                            foreach (var fl in msfl2)
                            {
                                if (fl.SEQ_NO <= addmaxstatus)
                                {
                                    var stt = lisinvots.FirstOrDefault(f => f.SEQ_NO == addmaxstatus);
                                    throw new BusinessException(string.Format("InvInfoService_000540".R(), stt.STATUS_NAME, fl.STATUS_NAME));
                                }
                            }
                        }

                        //先删除存在的流程
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "INV_OTRANSFER_STATUS", "ORDER_ID", invotransferid, null);

                        // The old rows were just deleted by ORDER_ID through unitOfWork, so reused
                        // rows from statopes are written again as part of addstatusList. The
                        // operation-flow field is recomputed from the new list before the order is
                        // updated.
                        invott.INV_OTRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(invotransferid, invott.INV_OTRANSFER_OPERATION_FLOW, addstatusList, "INVOTRANSFER", true);

                        unitOfWork.DataContext.inv_otransfer_status.AddRange(addstatusList);

                        otransferRepository.Update(invott);

                        // The success result is added only after the commit returns.
                        unitOfWork.Commit(true);//提交事务
                        result.Add(new SyncResult() { DATA_ID = invotransferid, DATA_LINE_ID = "1", IS_OK = "Y", ERROR_MSG = "", WH_ID = wh != null ? wh.WH_GID : basewarehouse != null ? basewarehouse.WH_GID : string.Empty });
                    }
                    catch (Exception ex)
                    {
                        // Every exception in this order's processing, including the
                        // BusinessException checks, lands here, so the commit is never reached for
                        // this order. The order is reported with IS_OK "N" and the message, and
                        // the loop goes on to the next order.
                        result.Add(new SyncResult() { DATA_ID = invotransferid, DATA_LINE_ID = "1", IS_OK = "N", ERROR_MSG = string.Format("{0}," + "InboundInfoService_000043".R() + ":{1}!", invotransferid, ex.Message), WH_ID = wh != null ? wh.WH_GID : basewarehouse != null ? basewarehouse.WH_GID : string.Empty });
                    }
                }
            }

            // The list holds one entry per order, in input order.
            return result;
        }
    }
}
