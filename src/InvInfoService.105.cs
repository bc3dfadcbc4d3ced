/*
 * Cancels allocation and confirms shipment for an outbound transfer order and its pick detail
 * rows, reporting every outcome as a SyncResult with IS_OK "Y" or "N". Each public entry point
 * resolves its services from the Unity container chosen by the warehouse config. It then checks
 * the order status and loads the pick detail rows, either for the whole order or for a
 * comma-separated list of GUIDs. After processing the rows it calls
 * InvFunction.UpdateInvOtransferStatus and adds any status problem as one more failure.
 * OtransferSaveCancelAllocate works in the SaveDelegate shape and commits each row in its own
 * child container and transaction.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DAO;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.Framework;
using SCM.WMS7.DTO.Inv;
using System.Linq.Expressions;
using SCM.WMS7.DTO.basic;
using SCM.WMS7.DTO.ExecPara;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.DTO.Other.Factory;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using static SCM.WMS7.Service.Inv.InvCommonMethod;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.PageConfigurationData;
using SCM.WMS7.Service.Common.UserFieldInformation;
using SCM.WMS7.Service.Inv.InvFunctionParameter.InvSearchParameter;
using static SCM.WMS7.Service.Inv.InvCommonMethod;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using System.Data;
using SCM.WMS7.Model.Bundle;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        ///出库单-取消分配
        public List<SyncResult> OtransferCancelAllocate(string otransferid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();
            // GetUnityContainer takes wh by ref, so it may assign wh, and any assigned value is
            // what later calls in this method receive.
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_otransfer_opick_detail> invotransferdetailDao = unityContainer.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var invFunction = unityContainer.Resolve<InvFunction>();
            var invCommonMethod = unityContainer.Resolve<InvCommonMethod>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            try
            {
                //检查单据状态
                invCommonMethod.CheckInvOTransferStatus(unityContainer, otransferid, InvOtransferStatus.Allocated);
                //根据出库单和订单行号查询数据
                List<inv_otransfer_opick_detail> invOtransferOpickDetailList = invotransferdetailDao.GetByQuery(q => q.OTRANSFER_ID == otransferid && q.OTRANSFER_QTY > 0, true);

                // Only rows with OTRANSFER_QTY > 0 are loaded. Each distinct SKU becomes one
                // group, so two lines carrying the same SKU fall into one queryObj entry.
                var allocationSuItemList = invOtransferOpickDetailList.Select(s => s.SKU_ID).Distinct().ToList();

                var saveAction = new List<SaveDelegate>();
                var queryObj = new List<object>();
                var tasks = new List<IAsyncResult>();

                #region 取消分配
                foreach (string item in allocationSuItemList)
                {
                    var info = invOtransferOpickDetailList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.OTRANSFER_ID + o.LINE_ID.ToString()).ToList();

                    SaveDelegate save = OtransferSaveCancelAllocate;
                    queryObj.Add(info);
                    saveAction.Add(save);
                }
                // This assignment replaces syncResultList with the runner's results. The second
                // lambda casts each task's result to IEnumerable<SyncResult> so the results can be
                // gathered into one list.
                syncResultList = MultiTaskFactory.GetResult(Common.CommonMethod.ThreadExecLimit<inv_otransfer_opick_detail>(queryObj, true),
                    (sync, ss) => sync as IEnumerable<SyncResult>);
                #endregion

                // No rows, or no results from the runner, still produce exactly one order-level
                // failure (VAS_000283). This also forces the status update below to receive false.
                if (syncResultList.Count == 0)
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });//未查询到数据
                }
                //查询子表状态是否需要更改
                string statusNumEx = invFunction.UpdateInvOtransferStatus(otransferid, InvOtransferStatus.Allocated, true, syncResultList.FirstOrDefault(f => f.IS_OK == "N") == null);
                // The last argument of UpdateInvOtransferStatus is true only when no result has
                // IS_OK "N". For example, results Y, Y give true, while Y, N give false. A
                // non-empty return string is appended as an extra failure together with VAS_000273
                // and VAS_000274.
                if (!string.IsNullOrEmpty(statusNumEx))
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + statusNumEx });//执行未取初期
                }
            }
            catch (Exception se)
            {
                // Any exception from the status check, query, runner or status update becomes one
                // order-level failure with VAS_000285 and the message. Results already assigned to
                // syncResultList are kept.
                syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000285") + ":" + se.Message });//运行异常
            }
            return syncResultList;
        }

        ///出库单 明细-取消分配
        public List<SyncResult> OtransferCancelDetailAllocate(string otransferid, string lineids, string guids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_otransfer_opick_detail> invotransferdetailDao = unityContainer.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var invFunction = unityContainer.Resolve<InvFunction>();
            var invCommonMethod = unityContainer.Resolve<InvCommonMethod>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            // The split runs before the try, so a null guids argument throws to the caller instead
            // of becoming a SyncResult. An empty string gives an empty listKey, loads no rows and
            // ends in the VAS_000283 failure.
            List<string> listKey = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                //检查单据状态
                invCommonMethod.CheckInvOTransferStatus(unityContainer, otransferid, InvOtransferStatus.Allocated);
                //根据出库单和订单行号查询数据
                List<inv_otransfer_opick_detail> invOtransferOpickDetailList = invotransferdetailDao.GetByQuery(q => listKey.Contains(q.GUID) && q.OTRANSFER_QTY > 0, true);

                // Rows are selected only by GUID in listKey and by positive OTRANSFER_QTY.
                // otransferid is used for the status check, the status update and the order-level
                // results. Grouping by SKU then follows the whole-order cancel.
                var allocationSuItemList = invOtransferOpickDetailList.Select(s => s.SKU_ID).Distinct().ToList();

                var saveAction = new List<SaveDelegate>();
                var queryObj = new List<object>();
                var tasks = new List<IAsyncResult>();

                #region 取消分配
                foreach (string item in allocationSuItemList)
                {
                    var info = invOtransferOpickDetailList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.OTRANSFER_ID + o.LINE_ID.ToString()).ToList();

                    SaveDelegate save = OtransferSaveCancelAllocate;
                    queryObj.Add(info);
                    saveAction.Add(save);
                }
                // Differs from the whole-order cancel only by the extra argument 5 passed to
                // ThreadExecLimit.
                var threadLimit = Common.CommonMethod.ThreadExecLimit<inv_otransfer_opick_detail>(queryObj, true, 5);
                syncResultList = MultiTaskFactory.GetResult(threadLimit,
                    (sync, ss) => sync as IEnumerable<SyncResult>);
                #endregion

                if (syncResultList.Count == 0)
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });//未查询到数据
                }
                //查询子表状态是否需要更改
                string statusNumEx = invFunction.UpdateInvOtransferStatus(otransferid, InvOtransferStatus.Allocated, true, syncResultList.FirstOrDefault(f => f.IS_OK == "N") == null);
                if (!string.IsNullOrEmpty(statusNumEx))
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + statusNumEx });//执行未取初期
                }
            }
            catch (Exception se)
            {
                syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000285") + ":" + se.Message });//运行异常
            }
            return syncResultList;
        }

        ///出库单-保存取消分配
        public List<SyncResult> OtransferSaveCancelAllocate(object obj, DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();

            // The cast uses as, so an argument of any other type becomes null. The foreach below
            // then throws outside any try, and the exception reaches the caller.
            List<inv_otransfer_opick_detail> invOtransferOpickDetailList = obj as List<inv_otransfer_opick_detail>;

            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            foreach (inv_otransfer_opick_detail item in invOtransferOpickDetailList)
            {
                // Each row gets its own child container, unit of work and database transaction. If
                // the third row fails, only that row is rolled back: rows one and two stay
                // committed and the rows after it still run.
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {

                    var container = scope.WorkContext as IWmsWorkContext;
                    var invFunction = container.Resolve<InvFunction>();
                    var unitOfWork = container.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                    var trans = unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        invFunction.ExecuteOtransferCancelAllocate(container, unitOfWork, item, loginUser.UserID);
                        // unitOfWork.Commit(true) writes inside the transaction opened on the same
                        // DataContext. Those writes only become final at trans.Commit on the next
                        // line.
                        unitOfWork.Commit(true);
                        trans.Commit();
                        syncResultList.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.OTRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception se)
                    {
                        // A failure during rollback or reset is only logged. This way the original
                        // exception message still becomes the row's failure result.
                        try
                        {
                            trans.Rollback();
                            unitOfWork.Reset();
                        }
                        catch (Exception e)
                        {
                            LogEx.LogDebug(e.Message);
                        }
                        syncResultList.Add(new SyncResult() { WH_ID = item.WH_ID, DATA_ID = item.OTRANSFER_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = se.Message });//'.DATA_LINE_ID执行失败，错误信息：'
                    }
                    finally
                    {
                        // Disposing in finally releases the transaction on both the success path
                        // and the failure path.
                        trans.Dispose();
                    }
                }
            }
            return syncResultList;
        }

        /// <summary>
        /// 确认发货
        /// </summary>
        /// <param name="otransferid"></param>
        /// <returns></returns>
        public List<SyncResult> OtransferConfirm(string otransferid, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_otransfer_opick_detail> invOtransferOpickDetailDao = unityContainer.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var invFunction = unityContainer.Resolve<InvFunction>();
            var invCommonMethod = unityContainer.Resolve<InvCommonMethod>();
            var unitOfWork = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            try
            {
                //检查单据状态
                invCommonMethod.CheckInvOTransferStatus(unityContainer, otransferid, InvOtransferStatus.Confirmed, false);
                List<inv_otransfer_opick_detail> invOtransferOpickDetailList = invOtransferOpickDetailDao.GetByQuery(q => q.OTRANSFER_ID == otransferid && q.OTRANSFER_STATUS_SC == 10, true);

                // Only rows whose OTRANSFER_STATUS_SC equals 10 are loaded. They are passed with
                // wh to OtransferSaveConfirm, whose per-row results are appended.
                syncResultList.AddRange(OtransferSaveConfirm(invOtransferOpickDetailList, wh));
                // An empty selection still yields one VAS_000283 failure, which makes the status
                // update below receive false.
                if (syncResultList.Count == 0)
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });//未查询到数据
                }
                //查询子表状态是否需要更改
                string statusNumEx = invFunction.UpdateInvOtransferStatus(otransferid, InvOtransferStatus.Confirmed, false, syncResultList.FirstOrDefault(f => f.IS_OK == "N") == null, wh);
                // Same rule as in cancellation: a non-empty status string becomes an extra
                // failure. Here the third argument to UpdateInvOtransferStatus is false and wh is
                // passed along.
                if (!string.IsNullOrEmpty(statusNumEx))
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + statusNumEx });//执行未取初期
                }
            }
            catch (Exception se)
            {
                // Confirmation exceptions are reported with VAS_000288, while cancellation uses
                // VAS_000285.
                syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + se.Message });//运行异常
            }
            return syncResultList;
        }

        /// <summary>
        /// 出库单明细确认
        /// </summary>
        /// <param name="otransferid"></param>
        /// <param name="lineids"></param>
        /// <param name="guids"></param>
        /// <returns></returns>
        public List<SyncResult> OtransferDetailConfirm(string otransferid, string lineids, string guids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();
            var unityContainer = UnityTool.GetUnityContainer(ref wh);
            CrudRepository<inv_otransfer_opick_detail> invotransferdetailDao = unityContainer.Resolve<CrudRepository<inv_otransfer_opick_detail>>();
            var invFunction = unityContainer.Resolve<InvFunction>();
            var invCommonMethod = unityContainer.Resolve<InvCommonMethod>();
            var interceptionManager = unityContainer.Resolve<Common.OrderInterception.IOrderInterceptionManager>();
            var otransferProcessProvide = unityContainer.Resolve<Common.OrderInterception.Provide.IInvOtransferProcessDataProvide>();
            // The interception manager is set up for Module.OutboundConfirm and given the
            // process-data provider before the try. Exceptions at this stage reach the caller
            // directly.
            interceptionManager.Init(Module.OutboundConfirm);
            interceptionManager.SetProvide(otransferProcessProvide);
            var unitOfWork = unityContainer.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            List<string> listKey = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            try
            {
                // Steps run in a fixed order: wave pick check, status check, row load,
                // interception, save. An exception in any step before OtransferSaveConfirm means
                // no row is confirmed, and the method returns a single VAS_000288 failure.
                CheckWavePickTaskDoing(unityContainer);
                //检查单据状态
                invCommonMethod.CheckInvOTransferStatus(unityContainer, otransferid, InvOtransferStatus.Confirmed, false);

                // Rows are chosen by GUID alone, with no status or quantity filter, unlike the
                // status 10 filter in OtransferConfirm.
                List<inv_otransfer_opick_detail> invOtransferOpickDetailList = invotransferdetailDao.GetByQuery(q =>listKey.Contains(q.GUID), true);
                // The provider receives the loaded rows before Intercept runs. So the provider
                // holds the same list that is then passed to OtransferSaveConfirm.
                otransferProcessProvide.SetProcessData(invOtransferOpickDetailList);
                interceptionManager.Intercept(otransferid);
                syncResultList.AddRange(OtransferSaveConfirm(invOtransferOpickDetailList));
                if (syncResultList.Count == 0)
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });//未查询到数据
                }
                //查询子表状态是否需要更改
                string statusNumEx = invFunction.UpdateInvOtransferStatus(otransferid, InvOtransferStatus.Confirmed, false, syncResultList.FirstOrDefault(f => f.IS_OK == "N") == null);
                // A non-empty status string from UpdateInvOtransferStatus is added as one more
                // order-level failure, using the same messages as the other entry points.
                if (!string.IsNullOrEmpty(statusNumEx))
                {
                    syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + statusNumEx });//执行未取初期
                }
            }
            catch (Exception se)
            {
                syncResultList.Add(new SyncResult() { WH_ID = "", DATA_ID = otransferid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + se.Message });//运行异常
            }
            return syncResultList;
        }

    }
}
