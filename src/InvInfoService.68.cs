/*
 * Posts the step flow of inventory transfer orders. SaveInvTransferProcess splits a
 * comma-separated id list, pairs each id with the same step selection, and hands the work to a
 * task helper that calls SaveFlowInfo. SaveFlowInfo sets the logical login user, then handles each
 * order in its own child container. For each order it rebuilds the status rows as New, the steps
 * flagged "Y" and Closed, and rejects changes that drop or insert a step at or before a step
 * already begun. It then replaces the stored rows and commits. Each order's outcome comes back as
 * a SyncResult row, and the caller folds these rows into one message string.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Service.Tools;
using SCM.RoleManage.RoleConst;
using SCM.WMS7.Service.Cache;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.WebApp;
using SCM.Contract.Common;
using SCM.WMS7.DTO.Confirm;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.INV;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.PBasic;
using SCM.WMS7.DTO.TMS;
using SCM.WMS7.DTO.WMS;
using SCM.WMS7.DTO.WebApi;
using SCM.WMS7.DTO.WorkOrder;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Invent;
using SCM.WMS7.Service.Tools.Plugins;
using SCM.WMS7.Service.Common.Thread;
using System.Linq.Expressions;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Written;
using static SCM.WMS7.Service.Common.CommonMethod;
using System.Transactions;
using FluentFTP;
using System.ServiceModel.Channels;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// Inventory事务出入库作业
    /// 功能：WMS订单进行执行作业
    /// </summary>
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {
        #region 盘点调拨过账
        /// <summary>
        /// 保存盘点异动(盘点过账)
        /// </summary>
        /// <param name="InvStatusList"></param>
        /// <param name="invtransferids"></param>
        /// <returns></returns>
        public string SaveInvTransferProcess(List<StatusBar> InvStatusList, string invtransferids)
        {
            List<SyncResult> Resultlist = new List<SyncResult>();
            // RemoveEmptyEntries means an input such as "A,,B," yields just the two ids A and B.
            List<string> invtransferidlist = invtransferids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {


                var methodList = new List<SaveDelegate>();
                var execlimit = new List<object>();//从下位开始执行入参
                var ires = new List<IAsyncResult>();
                foreach (var item in invtransferidlist)
                {
                    var delegaten = new SaveDelegate(SaveFlowInfo);
                    // Every order id is paired with the same full status list, so each order gets
                    // the same step selection.
                    execlimit.Add(new Dictionary<string, List<StatusBar>>() { { item, InvStatusList } });
                    methodList.Add(delegaten);
                }
                // The callback passes the login user and session id into SaveFlowInfo, which sets
                // them as the logical login user before any data access.
                Resultlist = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<Dictionary<string, List<StatusBar>>>(execlimit, false), (item, index) =>
                {
                    return SaveFlowInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                });
            }
            catch (Exception ex)
            {
                // A failure here belongs to no single order, so it carries all ids and an empty
                // DATA_LINE_ID; the checks below use that empty line id to tell it apart from
                // per-order rows, which use "1".
                Resultlist.Add(new SyncResult() { WH_ID = "", DATA_ID = invtransferids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000043") + ":" + ex.Message });
            }
            // fres collects failed per-order rows, and fres2 collects the setup-level failures.
            var fres = Resultlist.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            var fres2 = Resultlist.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            if (fres.Count > 0)
            {
                var resm = Resultlist.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // Example: three ids with one failing order give Resultlist.Count 3, fres2 0, resm
                // 2 and fres 1, so the message is formatted with 3, 2, 1 and that error text; any
                // setup-level messages follow the per-order ones.
                return string.Format(C.R("InvInfoService_000462"), Resultlist.Count - fres2.Count, resm.Count, fres.Count, string.Join(";", fres.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", fres2.Select(s => s.ERROR_MSG).ToArray()));

            }
            else if (fres2.Count > 0)
                return string.Join(";", fres2.Select(s => s.ERROR_MSG).ToArray());//不为空，意味刚传进来的有问题
            else
                return "";

        }

        /// <summary>
        /// 批量保存流水信息
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> SaveFlowInfo(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            // obj must be a list of single-entry dictionaries keyed by order id; any other type
            // makes the cast null and the foreach below throw.
            var instanceList = obj as List<Dictionary<string, List<StatusBar>>>;
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var cache = global::Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            // The session warehouse is read once and is only the fallback for WH_ID when wh is
            // null.
            var paramwh = CommonHelper.GetWarehouseFromSession();

            foreach (var item in instanceList)
            {
                // wh is passed by reference, so this call can fill it for the WH_ID below; each
                // order gets its own scope, so repositories and the unit of work are not shared
                // between orders.
                using (var workContextScope = UnityTool.GetCreateChildContainer(ref wh))//事务隔离
                {
                    var _WorkContext = (workContextScope.WorkContext as IWmsWorkContext);
                    var repositoryinvtransfer = _WorkContext.Resolve<CrudRepository<inv_transfer>>();
                    var repositoryinvtransferstatus = _WorkContext.Resolve<CrudRepository<inv_transfer_status>>();
                    var unitOfWork = _WorkContext.Resolve<UnitOfWork<scmwmsContext>>();
                    var orderFunction = _WorkContext.Resolve<OutboundFunction>();
                    // Only the first entry is read, which matches the one-entry dictionaries the
                    // caller builds.
                    var invtransferid = item.FirstOrDefault().Key;
                    var StatusList = item.FirstOrDefault().Value;
                    try
                    {
                        //获取订单明细
                        var currinvtransfer = repositoryinvtransfer.GetByID(invtransferid);

                        //获取订单相关流水
                        var currorderflows = repositoryinvtransferstatus.GetByQuery(q => q.ORDER_ID == invtransferid);

                        List<inv_transfer_status> modellisttoadd = new List<inv_transfer_status>();
                        // Numbering starts at 10 and becomes 11 after the New row, so selected
                        // steps get 11, 21, 31 and so on, and Closed takes the next value.
                        // Example: two selected steps get 11 and 21, and Closed gets 31; the New
                        // row keeps its stored SEQ_NO.
                        int count = 10;
                        //插入执行流水信息
                        var statusmodels = currorderflows.FirstOrDefault(f => f.STATUS == InvTransferStatus.New);
                        // The New row is taken from the stored rows rather than created, and it is
                        // the only row filled with the true flag.
                        AutoFillModelData(statusmodels, true);
                        modellisttoadd.Add(statusmodels);
                        count++;
                        foreach (var status in StatusList)
                        {
                            // Only steps flagged "Y" are kept, so a stored step that is no longer
                            // selected disappears when the stored rows are deleted below.
                            if (status.StatusValue != "Y")
                                continue;
                            // idxName must hold the numeric status code; a non-numeric value
                            // throws, and the catch below reports it as this order's failure.
                            var statusid = int.Parse(status.idxName);
                            var statusmodel = currorderflows.FirstOrDefault(f => f.STATUS == statusid);

                            // A reused row keeps its GUID, name and execution dates and only takes
                            // the new SEQ_NO.
                            if (statusmodel != null)
                            {
                                statusmodel.SEQ_NO = count;
                            }
                            else
                            {
                                statusmodel = new inv_transfer_status();
                                statusmodel.GUID = Guid.NewGuid().ToString("N");
                                statusmodel.ORDER_ID = currinvtransfer.TRANSFER_ID;
                                statusmodel.SEQ_NO = count;
                                statusmodel.STATUS = statusid;
                                statusmodel.STATUS_NAME = status.StatusName;
                                statusmodel.WH_ID = currinvtransfer.WH_ID;
                            }

                            AutoFillModelData(statusmodel);
                            modellisttoadd.Add(statusmodel);
                            count = count + 10;
                        }
                        // A new Closed row is always appended last; any stored Closed row is not
                        // reused and goes away with the delete below.
                        var statusboclose = new inv_transfer_status();
                        statusboclose.GUID = Guid.NewGuid().ToString("N");
                        statusboclose.ORDER_ID = currinvtransfer.TRANSFER_ID;
                        statusboclose.SEQ_NO = count;
                        statusboclose.STATUS = InvTransferStatus.Closed;
                        statusboclose.STATUS_NAME = C.R("CLOSE");
                        statusboclose.WH_ID = currinvtransfer.WH_ID;
                        AutoFillModelData(statusboclose);
                        modellisttoadd.Add(statusboclose);

                        //插入流水顺序判断再插入
                        var datalist = currorderflows.Where(w => !(new int[] { InvTransferStatus.New, InvTransferStatus.Closed }.Contains(w.STATUS))).ToList();
                        List<int> steplist = modellisttoadd.Select(s => s.STATUS).ToList();
                        // The highest SEQ_NO among stored steps that have a begin date. Max over
                        // nullable values gives null when none has begun, so the value becomes 0
                        // and no removal is blocked.
                        decimal maxstatus = datalist.Where(w => w.EXECUTE_B_DATE != null).Max(m => m.SEQ_NO) ?? 0;
                        var prestatuslist = datalist.Where(w => !steplist.Contains(w.STATUS)).ToList();
                        if (prestatuslist != null && prestatuslist.Count > 0)
                        {
                            foreach (var pres in prestatuslist)
                            {
                                // Example: stored steps at 11 and 21 have begun and 31 has not, so
                                // maxstatus is 21; removing 11 fails, while removing 31 succeeds
                                // unless it has a begin date of its own.
                                if (pres.SEQ_NO <= maxstatus)
                                {
                                    var flow = datalist.FirstOrDefault(f => f.SEQ_NO == maxstatus);
                                    throw new BusinessException(string.Format(C.R("InvInfoService_000463"), flow.STATUS_NAME, flow.STATUS_NAME));
                                }
                                else if (pres.EXECUTE_B_DATE != null)
                                {
                                    throw new BusinessException(string.Format(C.R("InvInfoService_000464"), pres.STATUS_NAME));
                                }

                            }

                        }
                        List<int> addsteplist = datalist.Select(s => s.STATUS).ToList();
                        decimal addmaxstatus = datalist.Where(w => w.EXECUTE_B_DATE != null).Max(m => m.SEQ_NO) ?? 0;
                        // These are steps the order did not have before, and they are checked by
                        // their new SEQ_NO against the same begun-step limit. Example: with a
                        // limit of 21, a new step numbered 21 is rejected and one numbered 31 is
                        // accepted.
                        var addprestatuslist = modellisttoadd.Where(w => !(new int[] { InvTransferStatus.New, InvTransferStatus.Closed }.Contains(w.STATUS)) && !addsteplist.Contains(w.STATUS)).ToList();
                        if (addprestatuslist != null && addprestatuslist.Count > 0)
                        {
                            foreach (var pres in addprestatuslist)
                            {
                                if (pres.SEQ_NO <= addmaxstatus)
                                {
                                    var flow = datalist.FirstOrDefault(f => f.SEQ_NO == addmaxstatus);
                                    throw new BusinessException(string.Format(C.R("InvInfoService_000465"), flow.STATUS_NAME, pres.STATUS_NAME));
                                }

                            }

                        }

                        //删除历史流水
                        CommonMethod.ExecuteDeleteSqlCommand(unitOfWork, "INV_TRANSFER_STATUS", "ORDER_ID", invtransferid);
                        // The order's flow summary is recomputed from the rebuilt row list before
                        // the order is saved.
                        currinvtransfer.INV_TRANSFER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(invtransferid, currinvtransfer.INV_TRANSFER_OPERATION_FLOW, modellisttoadd, "INVTRANSFER", true);

                        unitOfWork.DataContext.inv_transfer_status.AddRange(modellisttoadd);
                        repositoryinvtransfer.Update(currinvtransfer);
                        // Commit is reached only after every check passes; a BusinessException
                        // jumps to the catch before it.
                        unitOfWork.Commit();
                        // DATA_LINE_ID "1" marks a per-order row. WH_ID comes from wh, else from
                        // the session warehouse, else it is empty.
                        result.Add(new SyncResult() { DATA_ID = invtransferid, DATA_LINE_ID = "1", IS_OK = "Y", ERROR_MSG = "", WH_ID = wh != null ? wh.WH_GID : paramwh != null ? paramwh.WH_GID : string.Empty });

                    }
                    catch (Exception ex)
                    {

                        // The failure is recorded with the order id as a prefix, and the loop goes
                        // on with the next order, so one bad order does not stop the rest.
                        result.Add(new SyncResult() { DATA_ID = invtransferid, DATA_LINE_ID = "1", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("InboundInfoService_000043") + ":{1}!", invtransferid, ex.Message), WH_ID = wh != null ? wh.WH_GID : paramwh != null ? paramwh.WH_GID : string.Empty });
                    }
                }
            }

            return result;
        }
        #endregion




    }
}
