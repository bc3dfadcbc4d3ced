/*
 * Saves and deletes billing price methods and payment modes for the current warehouse, then, when
 * the sync setting is on, repeats the same write in other warehouses on background tasks. Each
 * public method resolves a unit of work and a repository, validates, either inserts a new row or
 * maps the DTO onto the existing one, commits, and removes the cached list for that entity type.
 * The private overloads take a warehouse config plus the login user and session id captured on the
 * calling thread. They set those as the logical user, resolve a context for that warehouse and
 * write with WH_ID forced to that warehouse's WH_GID. The duplicate and missing id checks, the OMS
 * source checks and the constraint field checks run only on the public path.
 */
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.EFEx;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.List;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Tools;
using Quantum.Framework;
using WmsAutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.DataMigrator;
using Dapper;
using Quantum.FrameWorkCore.Cache.Interface;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Common;
using System.Transactions;
using SCM.Contract.RoleManage;
using SCM.WMS7.Service.Common.Processor.BillingPriceMethodGroup;
using Quantum.FrameWorkCore.BaseClass.Service;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 保存计价方式
        /// </summary>
        /// <param name="priceMethodDTO"></param>
        public void SavePriceMethod(BillingPriceMethodEditDTO priceMethodDTO, bool? isNew = null, IWmsWorkContext unity2 = null, bool isCheckDataSource = true, List<string> whids = null)
        {
            IWmsWorkContext unity = null;
            // When a work context is passed in, its unit of work and repository are used, so the
            // commit below lands on that context; otherwise a container comes from UnityTool.
            if (unity2 != null)
            {
                unity = unity2;
            }
            else
            {
                unity = UnityTool.GetUnityContainer();
            }
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();

            var _repo = unity.Resolve<CrudRepositoryBase>();
            var cache = CacheManager.GetCache();
            // A null result here means the later branch inserts, and a found row means it updates
            // in place.
            var priceMethod = _repo.GetByID<Model.Models.billing_price_method>(priceMethodDTO.PRICE_METHOD_ID);
            // A null isNew skips both existence checks and all of the defaults below. True
            // requires that no row exists yet, and false requires that one does.
            if (isNew != null)
            {
                if (isNew.Value)
                {
                    if (priceMethod != null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("BaseInfoService_000305"), Quantum.FrameWorkCore.WebUI.C.R("PRICE_METHOD_ID"), priceMethodDTO.PRICE_METHOD_ID));
                    }
                }
                else
                {
                    if (priceMethod == null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("VAS_000045"), Quantum.FrameWorkCore.WebUI.C.R("PRICE_METHOD_ID"), priceMethodDTO.PRICE_METHOD_ID));
                    }
                }
                // WH_ID is always overwritten with the current warehouse GID on this path,
                // whatever the caller sent.
                priceMethodDTO.WH_ID = CommonMethod.GetWhGid(unity);
                priceMethodDTO.IS_ACTIVE = priceMethodDTO.IS_ACTIVE ?? "N";
                priceMethodDTO.IS_SYS_CREATED = priceMethodDTO.IS_SYS_CREATED ?? "N";
                if (string.IsNullOrEmpty(priceMethodDTO.STATISTICAL_MODE_SC))
                {
                    priceMethodDTO.STATISTICAL_MODE_SC = "SUM";
                }
            }
            DTO_WMS_WAREHOUSE_INFO wh;
            #region 计价方式与限制条件关联字段校验
            if (!string.IsNullOrEmpty(priceMethodDTO.RATE_CONSTRAINT_FIELD))
            {
                // The field list is split on commas without trimming, so "A, B" yields "A" and "
                // B"; the count check below applies only when there are at least two entries.
                string[] rateConstraintFields = priceMethodDTO.RATE_CONSTRAINT_FIELD.Split(',');
                if (rateConstraintFields.Length > 1)
                {
                    //检查是否超过现有分配组约束字段最大数量
                    var maxCount = typeof(PriceMethodGroup).GetProperties().Where(n => n.Name.StartsWith("Constraint")).Count();
                    // The limit is the number of properties on PriceMethodGroup whose names start
                    // with "Constraint". For example, with three such properties, four fields
                    // throw with 3 in the message.
                    if (rateConstraintFields.Length > maxCount)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("BillingContractService_Check5"), maxCount));
                    }
                }
                // The group field may not also be one of the constraint fields; matching is exact
                // element equality on the split entries.
                if (!string.IsNullOrEmpty(priceMethodDTO.GROUP_FILED) && rateConstraintFields.Contains(priceMethodDTO.GROUP_FILED))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("BillingService_000031"));
                }
            }
            #endregion
            // The insert path maps the DTO, lets AutoFillModelData fill the remaining columns and
            // queues the insert; the OMS check is not applied to new rows.
            if (priceMethod == null)
            {
                priceMethod = new Model.Models.billing_price_method();

                priceMethodDTO.Map<BillingPriceMethodEditDTO, Model.Models.billing_price_method>(priceMethod);
                this.AutoFillModelData<Model.Models.billing_price_method>(priceMethod);
                _repo.Insert<Model.Models.billing_price_method>(priceMethod);
            }
            else
            {
                if (isCheckDataSource)
                {
                    // The check uses the stored row's DATA_SOURCE_SC, before any DTO values are
                    // mapped onto it.
                    CheckIsOms(priceMethod.DATA_SOURCE_SC);
                }
                var oracelSql = @"SELECT DISTINCT C.TABLE_FIELD FROM BILLING_RATE  A JOIN BILLING_RATE_DETAIL  B ON A.RATE_ID= B.RATE_ID
                    JOIN CONSTRAINTS_DETAIL  C ON C.CONSTRAINT_ID = CONCAT('RateLevel', CONCAT(CONCAT(B.RATE_ID, '|'), B.LINE_ID))
                    WHERE A.PRICE_METHOD_ID = :PRICE_METHOD_ID";

                // The same query for MySQL, where CONCAT takes any number of arguments and
                // parameters use '@'.
                var mySqlsql= @"SELECT DISTINCT C.TABLE_FIELD FROM BILLING_RATE AS A JOIN BILLING_RATE_DETAIL AS B ON A.RATE_ID= B.RATE_ID
                JOIN CONSTRAINTS_DETAIL AS C ON C.CONSTRAINT_ID = CONCAT('RateLevel', B.RATE_ID, '|', B.LINE_ID)
                WHERE A.PRICE_METHOD_ID = @PRICE_METHOD_ID";
                var sql ="";
                //验证限制条件是否被占用
                if (uow.DataContext.Database.IsOracle())
                {
                    sql = oracelSql;
                }
                else {
                    sql = mySqlsql;
                }

                // Each row is read as dynamic to pull out its TABLE_FIELD column.
                var consList = _repo.SqlQuery<object>(sql, new { PRICE_METHOD_ID = priceMethodDTO.PRICE_METHOD_ID }).Select(s => ((dynamic)s).TABLE_FIELD).ToList();
                // Unlike the earlier split, empty entries are dropped and null becomes an empty
                // list. An empty constraint field therefore fails whenever any rate still uses a
                // field.
                List<string> constraintFields = (priceMethodDTO.RATE_CONSTRAINT_FIELD ?? "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                var notInFieid = consList.Where(w => !constraintFields.Contains(w)).ToList();
                // Example: the rates use {A, B} and the DTO now lists only "A", so notInFieid is
                // [B]. The save is rejected, and the message shows the localized name of B.
                if (notInFieid.Any())
                {
                    //已被费率限制条件占用,不允许移除当前字段
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("BillingContractService_Check6"), string.Join(",", notInFieid.Select(s => Quantum.FrameWorkCore.WebUI.C.R(s)).ToArray())));//已被费率限制条件占用,不允许移除当前字段
                }
                // Mapping happens only after every check has passed, so a rejected update leaves
                // the tracked entity unchanged.
                priceMethodDTO.Map<BillingPriceMethodEditDTO, Model.Models.billing_price_method>(priceMethod);
                this.AutoFillModelData<Model.Models.billing_price_method>(priceMethod);
            }

            uow.Commit(true);

            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            wh = Contract.Common.CommonHelper.GetWarehouseFromSession();
            // The cache key joins tenant id, "_WMS_", warehouse GID and the entity type name. For
            // example, TTID "T1" and WH_GID "T1.W1" give "T1_WMS_T1.W1billing_price_method".
            cache.Remove(loginUser.TTID + "_WMS_" + wh.WH_GID + typeof(Model.Models.billing_price_method).Name);

            // Propagation runs only when GetSyncSysSet is true. A non-empty whids narrows the list
            // to warehouses whose WH_ID or WH_GID appears in it; null or empty keeps every
            // warehouse from GetWhList(false).
            if (GetSyncSysSet())
            {
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                var whlist = GetWhList(false);
                if (whids != null && whids.Count > 0)
                {
                    whlist = whlist.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whlist)
                {
                    // Each warehouse gets its own ScopedTask, which is started and not awaited, so
                    // this method returns before the copies are written. All tasks share the same
                    // DTO instance, and the user and session id are captured first so each task
                    // can set them.
                    new ScopedTask(() =>
                    {
                        SavePriceMethod(priceMethodDTO, item, loginUser, userssid);
                    }).Start();
                }
            }
        }

        /// <summary>
        /// Writes one price method into a single target warehouse. It uses no isNew check and no
        /// validation; it only inserts when absent and otherwise updates.
        /// </summary>
        private void SavePriceMethod(BillingPriceMethodEditDTO priceMethodDTO, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // The child container and the work context resolved from it exist only for this using
            // block, so the unit of work is per warehouse.
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();
                var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                var _repo = unity.Resolve<CrudRepositoryBase>();
                var cache = CacheManager.GetCache();
                var priceMethod = _repo.GetByID<Model.Models.billing_price_method>(priceMethodDTO.PRICE_METHOD_ID);
                if (priceMethod == null)
                {
                    priceMethod = new Model.Models.billing_price_method();
                    priceMethodDTO.Map<BillingPriceMethodEditDTO, Model.Models.billing_price_method>(priceMethod);
                    this.AutoFillModelData<Model.Models.billing_price_method>(priceMethod);
                    // WH_ID is assigned after Map and AutoFillModelData so that the target
                    // warehouse GID is what gets stored, whatever those two wrote.
                    priceMethod.WH_ID = whModel.WH_GID;
                    _repo.Insert<Model.Models.billing_price_method>(priceMethod);
                }
                else
                {
                    priceMethodDTO.Map<BillingPriceMethodEditDTO, Model.Models.billing_price_method>(priceMethod);
                    this.AutoFillModelData<Model.Models.billing_price_method>(priceMethod);
                    priceMethod.WH_ID = whModel.WH_GID;
                }

                uow.Commit(true);

                // No tenant id is taken from a session here. The key prefix is the part of WH_GID
                // before the first dot, so "T1.W1" gives "T1_WMS_T1.W1billing_price_method".
                cache.Remove(whModel.WH_GID.Split('.').FirstOrDefault() + "_WMS_" + whModel.WH_GID + typeof(Model.Models.billing_price_method).Name);
            }

        }

        /// <summary>
        /// 删除计价方式
        /// </summary>
        /// <param name="Ids"></param>
        public void DeletePriceMethod(List<string> Ids, bool isCheckDataSource = true, List<string> whids = null)
        {
            var cache = CacheManager.GetCache();
            var uow = UnityTool.GetUnityContainer().Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            if (isCheckDataSource)
            {
                // All ids are checked before any row is deleted, so one OMS-sourced id stops the
                // whole batch.
                CheckDataIsCanDeletePriceMode(Ids);
            }
            // Each id becomes its own delete command on the same unit of work, and the single
            // commit below applies them together. An empty list deletes nothing but still commits
            // and clears the cache.
            foreach (var Id in Ids)
            {
                CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_PRICE_METHOD", "PRICE_METHOD_ID", Id);
            }
            uow.Commit(true);

            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var wh = Contract.Common.CommonHelper.GetWarehouseFromSession();
            cache.Remove(loginUser.TTID + "_WMS_" + wh.WH_GID + typeof(Model.Models.billing_price_method).Name);

            // Propagation works as in SavePriceMethod: a filtered warehouse list, then one
            // unawaited ScopedTask per warehouse with the same id list.
            if (GetSyncSysSet())
            {
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                var whlist = GetWhList(false);
                if (whids != null && whids.Count > 0)
                {
                    whlist = whlist.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whlist)
                {
                    new ScopedTask(() =>
                    {
                        DeletePriceMethod(Ids, item, loginUser, userssid);
                    }).Start();
                }
            }
        }
        /// <summary>
        ///判断数据（oms数据不允许删除）
        /// </summary>
        /// <param name="Ids"></param>
        private void CheckDataIsCanDeletePriceMode(List<string> Ids)
        {
            // Uses the class-level _repo rather than one resolved from a container, and selects
            // only the requested ids whose DATA_SOURCE_SC is "OMS".
            var datas = _repo.GetByQuery<Model.Models.billing_price_method>(d => Ids.Contains(d.PRICE_METHOD_ID) && d.DATA_SOURCE_SC == "OMS", true);
            if (datas != null && datas.Count > 0)
            {
                // The message lists every offending id joined by commas.
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("ID" + string.Join(",", datas.Select(d => d.PRICE_METHOD_ID)) + "数据来源为OMS,不允许编辑删除!"));
            }
        }
        /// <summary>
        /// Deletes the same ids in one target warehouse without the OMS check, after setting the
        /// captured user and session as the logical login.
        /// </summary>
        private void DeletePriceMethod(List<string> Ids, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            var cache = CacheManager.GetCache();
            // Unlike the save overloads, this gets the container through GetUnityContainer(ref
            // whModel) rather than a disposable child scope.
            var uow = UnityTool.GetUnityContainer(ref whModel).Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            foreach (var Id in Ids)
            {
                CommonMethod.ExecuteDeleteSqlCommand(uow, "BILLING_PRICE_METHOD", "PRICE_METHOD_ID", Id);
            }
            uow.Commit(true);
            // The cache key prefix comes from WH_GID, as in the save overload.
            cache.Remove(whModel.WH_GID.Split('.').FirstOrDefault() + "_WMS_" + whModel.WH_GID + typeof(Model.Models.billing_price_method).Name);
        }
        /// <summary>
        /// 保存付款方式
        /// </summary>
        /// <param name="paymentModeDTO"></param>
        public void SavePaymentMode(PaymentModeEditDTO paymentModeDTO, bool isCheckDataSource = true, List<string> whids = null)
        {
            // Follows the same flow as SavePriceMethod, but has no isNew handling, no defaults and
            // no constraint field checks.
            var unity = UnityTool.GetUnityContainer();
            var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            var _repo = unity.Resolve<CrudRepositoryBase>();
            var cache = CacheManager.GetCache();
            var paymentMode = _repo.GetByID<Model.Models.payment_mode>(paymentModeDTO.PAYMENT_MODE_ID);

            if (paymentMode == null)
            {
                paymentMode = new Model.Models.payment_mode();
                paymentModeDTO.Map<PaymentModeEditDTO, Model.Models.payment_mode>(paymentMode);
                this.AutoFillModelData<Model.Models.payment_mode>(paymentMode);
                _repo.Insert<Model.Models.payment_mode>(paymentMode);
            }
            else
            {
                // The OMS check applies only to existing rows and can be turned off by the caller.
                if (isCheckDataSource)
                {
                    CheckIsOms(paymentMode.DATA_SOURCE_SC);
                }
                paymentModeDTO.Map<PaymentModeEditDTO, Model.Models.payment_mode>(paymentMode);
                this.AutoFillModelData<Model.Models.payment_mode>(paymentMode);
            }
            uow.Commit(true);

            var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var wh = Contract.Common.CommonHelper.GetWarehouseFromSession();
            cache.Remove(loginUser.TTID + "_WMS_" + wh.WH_GID + typeof(Model.Models.payment_mode).Name);
            // Propagation is gated and filtered exactly as for price methods.
            if (GetSyncSysSet())
            {
                var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();
                var whlist = GetWhList(false);
                if (whids != null && whids.Count > 0)
                {
                    whlist = whlist.FindAll(d => whids.Contains(d.WH_ID) || whids.Contains(d.WH_GID));
                }
                foreach (var item in whlist)
                {
                    new ScopedTask(() =>
                    {
                        SavePaymentMode(paymentModeDTO, item, loginUser, userssid);
                    }).Start();
                }
            }

        }

        /// <summary>
        /// Despite the parameter name, the DTO here is a payment mode. It is inserted when absent
        /// and updated otherwise in the target warehouse, with no OMS check.
        /// </summary>
        private void SavePaymentMode(PaymentModeEditDTO priceMethodDTO, SCM.RoleManage.DTO.WHConfigQueryDTO whModel, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid)
        {
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            using (var scope = UnityTool.GetCreateChildContainer(ref whModel))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();
                var uow = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
                var _repo = unity.Resolve<CrudRepositoryBase>();
                var cache = CacheManager.GetCache();
                var paymentMode = _repo.GetByID<Model.Models.payment_mode>(priceMethodDTO.PAYMENT_MODE_ID);
                if (paymentMode == null)
                {
                    paymentMode = new Model.Models.payment_mode();
                    priceMethodDTO.Map<PaymentModeEditDTO, Model.Models.payment_mode>(paymentMode);
                    this.AutoFillModelData<Model.Models.payment_mode>(paymentMode);
                    paymentMode.WH_ID = whModel.WH_GID;
                    _repo.Insert<Model.Models.payment_mode>(paymentMode);
                }
                else
                {
                    priceMethodDTO.Map<PaymentModeEditDTO, Model.Models.payment_mode>(paymentMode);
                    this.AutoFillModelData<Model.Models.payment_mode>(paymentMode);
                    // Set after mapping so the stored WH_ID is always the target warehouse GID.
                    paymentMode.WH_ID = whModel.WH_GID;
                }

                uow.Commit(true);

                // The cache key prefix comes from WH_GID before its first dot, with payment_mode
                // as the type name.
                cache.Remove(whModel.WH_GID.Split('.').FirstOrDefault() + "_WMS_" + whModel.WH_GID + typeof(Model.Models.payment_mode).Name);
            }

        }
        /// <summary>
        ///判断数据（oms数据不允许删除）
        /// </summary>
        /// <param name="Ids"></param>
        private void CheckDataIsCanDeletePaymentMode(List<string> Ids)
        {
            // Selects requested payment modes whose source is "OMS" and throws listing their ids,
            // mirroring the price method check.
            var datas = _repo.GetByQuery<Model.Models.payment_mode>(d => Ids.Contains(d.PAYMENT_MODE_ID) && d.DATA_SOURCE_SC == "OMS", true);
            if (datas != null && datas.Count > 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("ID" + string.Join(",", datas.Select(d => d.PAYMENT_MODE_ID)) + "数据来源为OMS,不允许编辑删除!"));
            }
        }
    }
}
