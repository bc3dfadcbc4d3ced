/*
 * Moves receipt and shipping orders through the process steps configured for each owner, and
 * provides paging, reflection and product-code lookup helpers. ExecuteStep and CancelExecuteStep
 * handle each order id in its own child container. For each id they find the owner's step setting
 * bound to the clicked button and mark the matching process-list row complete or reset it. They
 * then recompute the order's operation flow with GetOperationFlowStatus and commit. Results are
 * collected per id; the first failure is rethrown, otherwise the first success message is
 * returned. The GetSkuIDBySkuBarcode overloads turn a scanned code into the owner's product codes,
 * optionally narrowed by an order.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.UserSession.Sessions;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Basedata.Model.Models;
using SCM.Basedata.Service.Service;
using SCM.Common.DTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.SingleTon;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common
{
    /// <summary>
    /// 通用方法
    /// </summary>
    public partial class CommonMethod
    {
        /// <summary>
        /// Appends a condition to a key that is already present, joining with OR; a key missing
        /// from the dictionary is ignored and no entry is created. Example: "" plus "A=1" gives
        /// "A=1", then plus "B=2" gives "A=1 OR B=2".
        /// </summary>
        private static void AddOrGrp(Dictionary<string, string> grpdic, string key, string value)
        {
            if (grpdic.ContainsKey(key))
            {
                if (string.IsNullOrEmpty(grpdic[key]))
                    grpdic[key] = value;
                else
                    grpdic[key] += string.Format(" OR {0}", value);
            }
        }

        /// <summary>
        /// 执行步骤
        /// </summary>
        /// <param name="listObject">object数组</param>
        /// <param name="buttonId">按钮ID</param>
        public static string ExecuteStep(WHConfigQueryDTO whModel, List<string> listObject, string buttonId, bool isAstep = true)
        {
            // Read once before the loop and handed to CheckFunction for every id.
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();

            // An empty list is rejected before any container is created.
            if (listObject.Count == 0)
                throw new Exception(C.R("Common_000022"));

            List<SyncResult> listSyncResult = new List<SyncResult>();
            //更新出货排程步骤
            foreach (var item in listObject)
            {
                var gid = item;
                // Only the part before the first pipe is used as the id, so "G1|x" becomes "G1".
                if (gid.IndexOf("|") > -1)
                {
                    gid = gid.Split('|')[0];
                }

                // Each id gets its own scope, so the repositories and unit of work hold only that
                // id's changes when Commit runs.
                using (var scope = UnityTool.GetCreateChildContainer(whModel))
                {
                    #region 定义服务

                    // CheckFunction is passed this typed context together with the unit of work.
                    var unity = scope.WorkContext as IWmsWorkContext;

                    var _grepo = unity.Resolve<CrudRepository<receipt_process>>();
                    var _gRPLis = unity.Resolve<CrudRepository<receipt_process_list>>();
                    var _grprepo = unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
                    var _orepo = unity.Resolve<CrudRepository<shipping_process>>();
                    var _gOPLis = unity.Resolve<CrudRepository<shipping_process_list>>();
                    var _gorepo = unity.Resolve<CrudRepository<owner_op_setting_udf>>();
                    var _uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

                    #endregion 定义服务

                    try
                    {
                        //入库、库存异常、退货处理，和其它处理相似，分两阶段进行
                        var recpenmodel = _grepo.GetByID(gid);

                        // The id is tried as a receipt first; if it is not one, or no setting or
                        // step matches, control falls through to the shipping lookup with the same
                        // id.
                        if (recpenmodel != null)
                        {
                            // The setting is chosen by the receipt's process-setting GUID and the
                            // button name; only the first match is used.
                            var spudf = _grprepo.GetByQuery(q => q.ORPS_GUID == recpenmodel.ORPS_GUID && q.BUTTON_NAME == buttonId).FirstOrDefault();

                            if (spudf != null)
                            {
                                //检验功能
                                if (!string.IsNullOrEmpty(spudf.CHECK_FUNCTION))
                                {
                                    // Runs before the status check; any exception it throws is
                                    // caught below and recorded as this id's failure.
                                    CheckFunction(unity, _uow, userInfo, spudf.CHECK_FUNCTION, gid);
                                }

                                if (isAstep)
                                {
                                    // Skipped when isAstep is false. The step code string is
                                    // parsed here, so a non-numeric code throws and is recorded as
                                    // a failure. The third argument is false here and true in
                                    // CancelExecuteStep.
                                    CheckReceiptStatus(gid, int.Parse(spudf.EXECUTE_STEP_CODE), false, true, whModel == null ? string.Empty : whModel.WH_GID);
                                }

                                // The full list, ordered by SEQ_NO, is kept because
                                // GetOperationFlowStatus needs every step, not only the matched
                                // one.
                                var rplist = _gRPLis.GetByQuery(q => q.RECEIPT_ID == gid).OrderBy(o => o.SEQ_NO).ToList();
                                // The row is matched by comparing the step code's string form with
                                // the setting's code string. Because it comes from rplist, the
                                // status change below is visible in the list passed to
                                // GetOperationFlowStatus.
                                var rpmodel = rplist.FirstOrDefault(q => q.RECEIPT_ID == gid && q.EXECUTE_RPSTEP_SC.ToString() == spudf.EXECUTE_STEP_CODE);
                                if (rpmodel != null)
                                {
                                    rpmodel.PROCESS_STATUS = ProcessStatus.Complete;
                                    rpmodel.EXECUTE_E_DATE = DateTime.Now;
                                    // An existing begin time is kept; a step never started gets
                                    // both begin and end stamped with the current time.
                                    rpmodel.EXECUTE_B_DATE = rpmodel.EXECUTE_B_DATE == null ? DateTime.Now : rpmodel.EXECUTE_B_DATE;
                                    _gRPLis.Update(rpmodel);

                                    // The flow must be recomputed after the row's status change,
                                    // or it would reflect the old state.
                                    recpenmodel.RECEIPT_OPERATION_FLOW = GetOperationFlowStatus(gid, recpenmodel.RECEIPT_OPERATION_FLOW, rplist, "IN");
                                    _grepo.Update(recpenmodel);

                                    // The commit happens per id, so ids already committed stay
                                    // saved even if a later id fails.
                                    _uow.Commit(true);

                                    listSyncResult.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = string.Format(C.R("Common_000023"), rpmodel.EXECUTE_RPSTEP_DESCR) });
                                    // Skips the shipping lookup once the receipt step has been
                                    // handled.
                                    continue;
                                }
                            }
                        }

                        // Reached when the id is not a receipt or no receipt setting or step
                        // matched.
                        var openmodel = _orepo.GetByID(gid);

                        if (openmodel != null)
                        {
                            var spudf = _gorepo.GetByQuery(q => q.OOPS_GUID == openmodel.OOPS_GUID && q.BUTTON_NAME == buttonId).FirstOrDefault();

                            if (spudf != null)
                            {
                                //检验功能
                                if (!string.IsNullOrEmpty(spudf.CHECK_FUNCTION))
                                {
                                    CheckFunction(unity, _uow, userInfo, spudf.CHECK_FUNCTION, gid);
                                }

                                if (isAstep)
                                {
                                    CheckShippingOrderStatus(gid, int.Parse(spudf.EXECUTE_STEP_CODE), false, true, whModel == null ? string.Empty : whModel.WH_GID);
                                }

                                var oplist = _gOPLis.GetByQuery(q => q.ORDER_ID == gid).OrderBy(o => o.SEQ_NO).ToList();
                                var opmodel = oplist.FirstOrDefault(q => q.ORDER_ID == gid && q.EXECUTE_OPSTEP_SC.ToString() == spudf.EXECUTE_STEP_CODE);
                                if (opmodel != null)
                                {
                                    opmodel.PROCESS_STATUS = ProcessStatus.Complete;
                                    opmodel.EXECUTE_E_DATE = DateTime.Now;
                                    opmodel.EXECUTE_B_DATE = opmodel.EXECUTE_B_DATE == null ? DateTime.Now : opmodel.EXECUTE_B_DATE;
                                    _gOPLis.Update(opmodel);

                                    openmodel.ORDER_OPERATION_FLOW = GetOperationFlowStatus(gid, openmodel.ORDER_OPERATION_FLOW, oplist, "OT");
                                    _orepo.Update(openmodel);

                                    // Committed per id, as in the receipt branch.
                                    _uow.Commit(true);

                                    listSyncResult.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = string.Format(C.R("Common_000023"), opmodel.EXECUTE_OPSTEP_DESCR) });
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The message is stored and the loop moves on to the next id.
                        listSyncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                        continue;
                    }
                }
            }

            // No id matched any setting or step, so there is nothing to report.
            if (listSyncResult.Count == 0)
            {
                throw new Exception(C.R("Processor_BillingPayStatement_000008"));
            }

            // Any failure is rethrown with the first failure's message, although ids that
            // succeeded earlier have already been committed.
            if (listSyncResult.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                throw new Exception(listSyncResult.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
            }

            // With several ids only the first success message is returned.
            return listSyncResult.FirstOrDefault(f => f.IS_OK == "Y").ERROR_MSG;
        }

        /// <summary>
        /// 分页查询 SQL拼接
        /// </summary>
        /// <param name="execsql">执行sql</param>
        /// <param name="Database">数据库类型</param>
        /// <param name="skipcount">开始行数</param>
        /// <param name="pagesize">每页显示数</param>
        public static string AllocatePage(string execsql, Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade Database, int skipcount, int pagesize)
        {
            // MySQL uses LIMIT offset,count; for example skip 20 and size 10 give "LIMIT 20,10".
            if (Database.IsMySql())
            {
                return string.Format("{0} LIMIT {1},{2}", execsql, skipcount, pagesize);
            }
            else if (Database.IsSqlServer())
            {
                // For SQL Server only a numbered temp table #temp is built; skipcount and pagesize
                // are not applied in this string.
                return string.Format("SELECT IDENTITY(INT, 1, 1) as RowNum,a.* INTO #temp FROM ({0}) a ", execsql);
            }
            else if (Database.IsOracle())
            {
                // Rows are numbered and the window is rowno > skip and <= skip+size; skip 20 and
                // size 10 select rows 21 to 30.
                return string.Format("SELECT * FROM (SELECT ROWNUM AS rowno,a.* FROM ({0}) a) a WHERE rowno > {1} AND rowno <= {2} ORDER BY rowno"
                    , execsql, skipcount, (pagesize + skipcount));
            }
            // Any other provider gets an empty string.
            return string.Empty;
        }
        /// <summary>
        /// 取消步骤
        /// </summary>
        /// <param name="listObject">object数组</param>
        /// <param name="buttonId">按钮ID</param>
        public static string CancelExecuteStep(WHConfigQueryDTO whModel, List<string> listObject, string buttonId, bool isAstep = true)
        {
            DTO_LOGIN_USER_INFO userInfo = UserContext.GetLoginUser();

            if (listObject.Count == 0)
                throw new Exception(C.R("Common_000022"));

            List<SyncResult> listSyncResult = new List<SyncResult>();
            //更新出货排程步骤
            foreach (var item in listObject)
            {
                var gid = item;
                if (gid.IndexOf("|") > -1)
                {
                    gid = gid.Split('|')[0];
                }

                using (var scope = UnityTool.GetCreateChildContainer(whModel))
                {
                    #region 定义服务

                    // Repositories are resolved directly from the scope here; unlike ExecuteStep,
                    // no work context is needed because no check function is run.
                    var _grepo = scope.Resolve<CrudRepository<receipt_process>>();
                    var _gRPLis = scope.Resolve<CrudRepository<receipt_process_list>>();
                    var _grprepo = scope.Resolve<CrudRepository<owner_rp_setting_udf>>();
                    var _orepo = scope.Resolve<CrudRepository<shipping_process>>();
                    var _gOPLis = scope.Resolve<CrudRepository<shipping_process_list>>();
                    var _gorepo = scope.Resolve<CrudRepository<owner_op_setting_udf>>();
                    var _uow = scope.Resolve<UnitOfWork<scmwmsContext>>();

                    #endregion 定义服务

                    try
                    {
                        //入库、库存异常、退货处理，和其它处理相似，分两阶段进行
                        var recpenmodel = _grepo.GetByID(gid);

                        if (recpenmodel != null)
                        {
                            // Cancel buttons are matched on REV_BUTTON_NAME rather than
                            // BUTTON_NAME.
                            var spudf = _grprepo.GetByQuery(q => q.ORPS_GUID == recpenmodel.ORPS_GUID && q.REV_BUTTON_NAME == buttonId).FirstOrDefault();

                            if (spudf != null)
                            {
                                if (isAstep)
                                {
                                    // Same status check as ExecuteStep, but with true in the third
                                    // argument.
                                    CheckReceiptStatus(gid, int.Parse(spudf.EXECUTE_STEP_CODE), true, true, whModel == null ? string.Empty : whModel.WH_GID);
                                }

                                var rplist = _gRPLis.GetByQuery(q => q.RECEIPT_ID == gid).OrderBy(o => o.SEQ_NO).ToList();
                                var rpmodel = rplist.FirstOrDefault(q => q.RECEIPT_ID == gid && q.EXECUTE_RPSTEP_SC.ToString() == spudf.EXECUTE_STEP_CODE);
                                if (rpmodel != null)
                                {
                                    // The step returns to New and both timestamps are cleared.
                                    rpmodel.PROCESS_STATUS = ProcessStatus.New;
                                    rpmodel.EXECUTE_E_DATE = null;
                                    rpmodel.EXECUTE_B_DATE = null;
                                    _gRPLis.Update(rpmodel);

                                    recpenmodel.RECEIPT_OPERATION_FLOW = GetOperationFlowStatus(gid, recpenmodel.RECEIPT_OPERATION_FLOW, rplist, "IN");
                                    _grepo.Update(recpenmodel);

                                    _uow.Commit(true);

                                    // Unlike ExecuteStep, there is no continue here, so the same
                                    // id is also looked up as a shipping order afterwards.
                                    listSyncResult.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = string.Format(C.R("Common_000024"), rpmodel.EXECUTE_RPSTEP_DESCR) });
                                }
                            }
                        }

                        var openmodel = _orepo.GetByID(gid);

                        if (openmodel != null)
                        {
                            var spudf = _gorepo.GetByQuery(q => q.OOPS_GUID == openmodel.OOPS_GUID && q.REV_BUTTON_NAME == buttonId).FirstOrDefault();

                            if (spudf != null)
                            {
                                if (isAstep)
                                {
                                    CheckShippingOrderStatus(gid, int.Parse(spudf.EXECUTE_STEP_CODE), true, true, whModel == null ? string.Empty : whModel.WH_GID);
                                }

                                var oplist = _gOPLis.GetByQuery(q => q.ORDER_ID == gid).OrderBy(o => o.SEQ_NO).ToList();
                                var opmodel = oplist.FirstOrDefault(q => q.ORDER_ID == gid && q.EXECUTE_OPSTEP_SC.ToString() == spudf.EXECUTE_STEP_CODE);
                                if (opmodel != null)
                                {
                                    opmodel.PROCESS_STATUS = ProcessStatus.New;
                                    opmodel.EXECUTE_E_DATE = null;
                                    opmodel.EXECUTE_B_DATE = null;
                                    _gOPLis.Update(opmodel);

                                    openmodel.ORDER_OPERATION_FLOW = GetOperationFlowStatus(gid, openmodel.ORDER_OPERATION_FLOW, oplist, "OT");
                                    _orepo.Update(openmodel);

                                    _uow.Commit(true);

                                    listSyncResult.Add(new SyncResult { IS_OK = "Y", ERROR_MSG = string.Format(C.R("Common_000024"), opmodel.EXECUTE_OPSTEP_DESCR) });
                                    continue;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // No continue is needed because the loop body ends here.
                        listSyncResult.Add(new SyncResult { IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                }
            }

            if (listSyncResult.Count == 0)
            {
                throw new Exception(C.R("Processor_BillingPayStatement_000008"));
            }

            if (listSyncResult.FirstOrDefault(f => f.IS_OK == "N") != null)
            {
                throw new Exception(listSyncResult.FirstOrDefault(f => f.IS_OK == "N").ERROR_MSG);
            }

            return listSyncResult.FirstOrDefault(f => f.IS_OK == "Y").ERROR_MSG;
        }

        /// <summary>
        /// 反射 获取相应的属性值
        /// </summary>
        public static string GetModelFieldValue(object model, string FieldName, bool IsNumber = false)
        {
            // Only public instance properties of the runtime type are searched.
            PropertyInfo[] propertyInfos = model.GetType().GetProperties();
            // The name match is exact and case-sensitive.
            if (propertyInfos.FirstOrDefault(f => f.Name == FieldName) != null)
            {
                if (IsNumber)
                {
                    string Value = propertyInfos.FirstOrDefault(f => f.Name == FieldName).GetValue(model, null)?.ToString();
                    // A null value or a value converting to zero returns an empty string, so
                    // "0.00" becomes "". A non-numeric value makes Convert.ToDecimal throw.
                    if (Value == null || Convert.ToDecimal(Value) == 0M)
                        return string.Empty;
                    else
                        return Value;
                }
                else
                {
                    // A null value becomes an empty string; any other value is returned through
                    // ToString.
                    return propertyInfos.FirstOrDefault(f => f.Name == FieldName).GetValue(model, null) == null ? string.Empty : propertyInfos
                                                                                                                                .FirstOrDefault(f => f.Name == FieldName).GetValue(model, null).ToString();
                }
            }
            else
            {
                // A missing property is retried once with a "FROM_" prefix; the prefixed name
                // contains "FROM_", which stops the recursion. Example: "QTY" is missing, so
                // "FROM_QTY" is tried, and "" is returned if that is missing too.
                if (!FieldName.Contains("FROM_"))
                    return GetModelFieldValue(model, "FROM_" + FieldName, IsNumber);
                else
                    return string.Empty;
            }
        }

        /// <summary>
        /// 获取真实商品ID
        /// </summary>
        /// <param name="ownerid">货主ID</param>
        /// <param name="skuid">商品ID</param>
        public static List<string> GetSkuIDBySkuBarcode(string ownerid, string skuid, WHConfigQueryDTO wh = null)
        {
            // Obtains a container from the optional warehouse config and delegates to the
            // container overload.
            var unity = UnityTool.GetUnityContainer(ref wh);
            return GetSkuIDBySkuBarcode(ownerid, skuid, unity);
        }

        /// <summary>
        /// The owner's product codes that the scanned code stands for: the code itself when it is
        /// a product code, and every product whose barcode it is.
        /// </summary>
        public static List<string> GetSkuIDBySkuBarcode(string ownerid, string skuid, IWmsWorkContext unity)
        {
            var crud = unity.Resolve<CrudRepository>();
            // Collects distinct product codes of the owner's barcode rows where the scanned code
            // equals either the barcode or the product code, read without tracking.
            var skuids = crud.GetByQuery<sku_barcode_list>(n => n.OWNER_ID == ownerid && (n.BARCODE == skuid || n.SKU_ID == skuid), isNoTracking: true)
                .Select(n => n.SKU_ID).Distinct().ToList();
            // A code that is itself a product of the owner but absent from the barcode rows is put
            // first. Example: "A1" is a product and also a barcode of "B2", giving ["A1","B2"].
            if (!skuids.Contains(skuid) && crud.GetByQuery<sku>(n => n.OWNER_ID == ownerid && n.SKU_ID == skuid, isNoTracking: true).Any())
                skuids.Insert(0, skuid);
            return skuids;
        }

        /// <summary>
        /// 获取真实商品ID
        /// </summary>
        /// <param name="ownerid">货主ID</param>
        /// <param name="skuid">商品ID</param>
        public static string GetSkuIDBySkuBarcode(string ordertype, string id, string ownerid, string skuid, IWmsWorkContext unity = null, WHConfigQueryDTO wh = null)
        {
            // With an order id, the candidate codes are passed to GetSkuDataByOrderID with the
            // order type and id, and its result is returned.
            if (!string.IsNullOrEmpty(id))
            {
                // An empty code is rejected before any container is obtained.
                if (string.IsNullOrEmpty(skuid))
                    throw new BusinessException(C.R("Common_000029"));
                // A container is created only when the caller did not supply one.
                if (unity == null) { unity = UnityTool.GetUnityContainer(ref wh); }
                var sskuid = GetSkuIDBySkuBarcode(ownerid, skuid, unity);
                return GetSkuDataByOrderID(ordertype, id, sskuid, unity);
            }
            else
            {
                if (string.IsNullOrEmpty(skuid))
                    throw new BusinessException(C.R("Common_000029"));
                if (unity == null) { unity = UnityTool.GetUnityContainer(ref wh); }
                var barcodes = GetSkuIDBySkuBarcode(ownerid, skuid, unity);
                // Without an order, the first candidate is returned, which is the scanned code
                // itself when it was inserted at the front. No candidates raises a
                // BusinessException.
                if (barcodes != null && barcodes.Count > 0)
                    return barcodes.FirstOrDefault();
                else
                    throw new BusinessException(C.R("Common_000031"));
            }
        }
    }
}
