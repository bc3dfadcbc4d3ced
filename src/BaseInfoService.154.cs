/*
 * Runs warehouse-scoped billing, sync-flag and stock-transfer operations, each tied to the
 * warehouse named by a WHConfigQueryDTO. Nearly every method first gets a container for that
 * warehouse, then calls RegWHConfig so the database context points at the warehouse, and only then
 * resolves a BillingService, IIInvOtransferService, IInvTransferService or IInvMoveService to do
 * the work. The payable query reads billing_payable rows not yet synced to OMS and builds DTOs
 * with their details and invoice statuses. The two OMS sync methods set IS_EDI_SYNC_OMS to "Y" and
 * log each row. The sync-flag methods build SQL SET and WHERE text with quoted values for an
 * UpdateSyncFlag overload.
 */
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx;
using System.IO.Compression;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.WebUI;
using System.Transactions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Other;
using SCM.Contract.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.DTO.Query.Authorize;
using SCM.WMS7.DTO.Enum;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using System.Data.SqlClient;
using System.Data;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.OperationLog;
using AutoMapper;
using SCM.WMS7.Service.Log;
using Quantum.Framework;
using SCM.WMS7.Service.IService.Inventory;
using SCM.WMS7.Service.Common.Search;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Common.DTOEntityConvert;
using SCM.WMS7.Service.Common.AbstractWork;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        ///     查询应开票账单
        /// </summary>
        /// <param name="whconfig">当前库</param>
        /// <param name="status">账单状态</param>
        /// <param name="pageInfo">分页信息</param>
        /// <returns></returns>
        public List<BillingPayableDTO> GetBillingPayable(WHConfigQueryDTO whconfig, string[] status, PageInfo pageInfo = null)
        {
            // whconfig is passed by ref, so the WH_ID, WH_NAME and DOMAIN_NAME stamped onto the
            // DTOs later are whatever it holds after this call.
            var _unity = UnityTool.GetUnityContainer(ref whconfig);

            // Charge-type code lookup, used below to turn each detail's ChargeTypeSc code into its
            // display name.
            var chargeTypeSysSetting = new SysCodeSetting(SysCodeSetting.CHARGETYPE, _unity);

            var repository = _unity.CR<CrudRepository<billing_payable>>();

            SearchMap searchMap = new SearchMap
            {
                From = NamedMethod.From,
                To = NamedMethod.To
            };

            List<billing_payable> payableList = null;

            // Both branches select only rows whose IS_EDI_SYNC_OMS is "N". Without paging, the
            // status strings are parsed to decimals to match STATUS, so "10" becomes 10m and a
            // non-numeric entry makes Convert.ToDecimal throw. With paging, the raw strings go
            // into an In condition instead.
            if (pageInfo == null)
            {
                var statusValues = status.Select(m => Convert.ToDecimal(m)).ToArray();
                payableList = repository.GetByQuery(n => statusValues.Contains(n.STATUS) && n.IS_EDI_SYNC_OMS == "N");
            }
            else
            {
                List<ConditionItem> items = new List<ConditionItem> {
                    new ConditionItem("STATUS",QueryMethod.In, status),
                    new ConditionItem("IS_EDI_SYNC_OMS", QueryMethod.Equal, "N")
                };

                SearchParameters searchParameters = new SearchParameters {
                    PageInfo = pageInfo,
                    QueryModel = new QueryModel { Items = items }
                };

                payableList = repository.GetByPage(searchParameters).ToList();
            }

            // Search is keyed on PAYABLE_ID over the rows already loaded. The Includes below
            // attach detail rows, plus status rows linked through INVOICE_ID and filtered to
            // InvoiceType.Payable.
            var search = new SubquerySearch<billing_payable, BillingPayableDTO>(_unity, payableList, "PAYABLE_ID", searchMap);

            List<BillingPayableDTO> payableDtoList = null;

            // With no rows the includes are skipped and an empty list is returned, never null.
            if (payableList.Count > 0)
            {
                payableDtoList = search
                    .Include<billing_payable_detail, BillingPayableDetailDTO>(null, null)
                    .Include<billing_invoice_status, BillingPayableStatusDTO>("INVOICE_ID", n => n.INVOICE_TYPE == InvoiceType.Payable)
                    .Dtos;

                // Each DTO is stamped with the warehouse identity and the source "WMS", because
                // none of these come from the entity.
                payableDtoList.ForEach(n =>
                {
                    n.WhId = whconfig.WH_ID;
                    n.WhName = whconfig.WH_NAME;
                    n.DomainName = whconfig.DOMAIN_NAME;
                    n.PayableFrom = "WMS";

                    if (n.DetailList != null && n.DetailList.Count > 0)
                    {
                        n.DetailList.ForEach(d =>
                        {
                            d.ChargeTypeName = chargeTypeSysSetting.GetDetailName(d.ChargeTypeSc);
                        });
                    }

                    if (n.StatusList != null && n.StatusList.Count > 0)
                    {
                        n.StatusList.ForEach(s =>
                        {
                            // A status with an ExecuteDate counts as Complete. One without it
                            // counts as New.
                            s.ProcessStatus = s.ExecuteDate.HasValue
                                                        ? ProcessStatus.Complete
                                                        : ProcessStatus.New;
                        });
                    }
                });
            }
            else
            {
                payableDtoList = new List<BillingPayableDTO>();
            }


            return payableDtoList;
        }
        /// <summary>
        /// 同步OMS账单应收
        /// </summary>
        /// <param name="data"></param>
        public void SyncOMSBillingReceivable(WHConfigQueryDTO whconfig, List<BatchDealResultDTO> data)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig);

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var billingService = unity.Resolve<BillingService>();

            // For null or empty input the method returns before touching the database, so nothing
            // is changed or committed.
            if (data == null || data.Count == 0)
                return;

            var repository = unity.CR<CrudRepository<billing_receivable>>();

            var ids = data.Select(n => n.Id).ToArray();

            // Ids that match no receivable are skipped without any error.
            var billableInvoiceList = repository.GetByQuery(n => ids.Contains(n.RECEIVABLE_ID));

            // Automatic change detection is off during the loop. The explicit DetectChanges before
            // Commit is what makes the tracker see the flag edits; without it they would not be
            // saved.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();

            foreach (var bi in billableInvoiceList)
            {
                bi.IS_EDI_SYNC_OMS = "Y";

                AutoFillModelData(bi);

                // One operation-log entry per receivable, keyed by its RECEIVABLE_ID.
                operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = bi.RECEIVABLE_ID,
                    OperationModule = OperationModule.RECEIVABLE,
                    OperationLog = "#MessageService_000046#"
                });

            }

            // Must run before Commit while automatic detection is off.
            uow.DataContext.ChangeTracker.DetectChanges();
            uow.Commit();

        }


        /// <summary>
        /// 同步OMS账单应付
        /// </summary>
        /// <param name="data"></param>
        public void SyncOMSBillingPayable(WHConfigQueryDTO whconfig, List<BatchDealResultDTO> data)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig);

            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();

            var billingService = unity.Resolve<BillingService>();

            // Same flow as the receivable sync, but it works on billing_payable rows matched by
            // PAYABLE_ID and logs under the PAYABLE module.
            if (data == null || data.Count == 0)
                return;

            var repository = unity.CR<CrudRepository<billing_payable>>();

            var ids = data.Select(n => n.Id).ToArray();

            var billableInvoiceList = repository.GetByQuery(n => ids.Contains(n.PAYABLE_ID));

            // Turned off for the loop. DetectChanges at the end is required before Commit.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            var operationLogProcessor = unity.Resolve<IOperationLogProcessor>();

            foreach (var bi in billableInvoiceList)
            {
                bi.IS_EDI_SYNC_OMS = "Y";

                AutoFillModelData(bi);

                operationLogProcessor.UdfLog(new UdfOperationInfo()
                {
                    BussnessId = bi.PAYABLE_ID,
                    OperationModule = OperationModule.PAYABLE,
                    OperationLog = Quantum.FrameWorkCore.WebUI.C.R("MessageService_000047")
                });
            }

            uow.DataContext.ChangeTracker.DetectChanges();
            uow.Commit();
        }



        #region 库内调拨

        /// <summary>
        /// 调拨单确认
        /// </summary>
        /// <param name="otransferId"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> InvOtransferConfirm(string otransferId, WHConfigQueryDTO wh)
        {
            // The child container is disposed when the using block ends, so the resolved transfer
            // service only lives for this call.
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);

                var service = unity.Resolve<IIInvOtransferService>();

                // SetData loads the transfer id into the service, and Confirm then works on that
                // state, so the two calls must stay in this order.
                service.SetData(otransferId,0);

                return service.Confirm();
            }
        }

        #endregion

        #region 应收账单确认


        /// <summary>
        /// 应收账单确认
        /// </summary>
        /// <param name="conditions"></param>
        /// <param name="batchCount"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public BatchSyncResult ConfirmReceivable(List<ConditionItem> conditions, int batchCount, WHConfigQueryDTO whconfig)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref whconfig))
            {
                // The work context is cast with as; if it is not an IWmsWorkContext, unity is null
                // and RegWHConfig throws.
                IWmsWorkContext unity = scope.WorkContext as IWmsWorkContext;

                RegWHConfig(unity, whconfig);

                var billingService = unity.Resolve<BillingService>();

                // batchCount and the conditions are packed into SearchParameters; a null
                // conditions list throws at ToArray.
                return billingService.ConfirmReceivable(CommonMethod.BuildSearchParameters(batchCount, conditions.ToArray()));
            }
        }


        #endregion

        #region 应付账单确认


        /// <summary>
        /// 应付账单确认
        /// </summary>
        /// <param name="conditions"></param>
        /// <param name="batchCount"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public BatchSyncResult ConfirmPayable(List<ConditionItem> conditions, int batchCount, WHConfigQueryDTO whconfig)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref whconfig))
            {
                IWmsWorkContext unity = scope.WorkContext as IWmsWorkContext;

                RegWHConfig(unity, whconfig);

                var billingService = unity.Resolve<BillingService>();

                // Mirror of ConfirmReceivable, handing off to BillingService.ConfirmPayable.
                return billingService.ConfirmPayable(CommonMethod.BuildSearchParameters(batchCount, conditions.ToArray()));
            }
        }


        #endregion

        #region 同步标志更新


        /// <summary>
        /// 更新同步标志
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="flagFields"></param>
        /// <param name="keyField"></param>
        /// <param name="keyValues"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public bool UpdateSyncFlag(string tableName, List<string> flagFields, string keyField, List<string> keyValues, WHConfigQueryDTO whconfig)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig); 

            RegWHConfig(unity, whconfig);

            var billingService = unity.Resolve<BillingService>();

            // Each flag field becomes an assignment to 'Y'. For example, ["SYNC_A","SYNC_B"] gives
            // "SYNC_A='Y'" and "SYNC_B='Y'".
            var updateSetStr = flagFields.Select(n => string.Format("{0}='Y'", n)).ToList();

            // Values are quoted through ToSqlLiteral. For example, keyField "ID" with ["a","b'c"]
            // gives "ID IN ('a','b''c')".
            var whereSqlStr = string.Format("{0} IN ({1})", keyField, string.Join(",", keyValues.Select(n => ToSqlLiteral(n))));

            // The overload runs the statement on this container and returns the affected row
            // count. The result is true only when at least one row changed.
            var row = UpdateSyncFlag(tableName, updateSetStr, whereSqlStr, unity);

            return row > 0;
        }

        public bool UpdateSyncFlagMulWhere(string tableName, List<string> flagFields, Dictionary<string, List<string>> keyFieldsValues,WHConfigQueryDTO whconfig)
        {
            var unity = UnityTool.GetUnityContainer(ref whconfig);

            RegWHConfig(unity, whconfig);

            var billingService = unity.Resolve<BillingService>();

            var updateSetStr = flagFields.Select(n => string.Format("{0}='Y'", n)).ToList();

            var whereSqlStr = string.Empty;

            var first = true;

            // Each key field adds its own IN clause, and the clauses are joined with AND in
            // dictionary order. For example, {A:["1"], B:["x","y"]} gives " A IN ('1')  AND B IN
            // ('x','y') ".
            foreach (var kv in keyFieldsValues)
            {
                if (first)
                {
                    whereSqlStr += $@" {kv.Key} IN ({string.Join(",", kv.Value.Select(n => ToSqlLiteral(n)))}) ";
                    first = false;
                }
                else
                {
                    whereSqlStr += $" AND {kv.Key} IN ({string.Join(",", kv.Value.Select(n => ToSqlLiteral(n)))}) ";
                }
            }

            var row = UpdateSyncFlag(tableName, updateSetStr, whereSqlStr, unity);

            return row > 0;
        }

        private static string ToSqlLiteral(string value)
        {
            // A null value becomes the empty literal ''. Backslashes and single quotes are
            // doubled, so O'Brien becomes 'O''Brien'.
            var escaped = (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");

            return string.Format("'{0}'", escaped);
        }

        private void RegWHConfig(IWmsWorkContext unity, WHConfigQueryDTO wh)
        {
            // Reads the warehouse config already registered in the container. The context is
            // switched to wh only when WH_GID or WH_DATABASE is empty there, so a container
            // already set for a warehouse is left as it is.
            var whConfig = unity.Resolve<WHConfigQueryDTO>(); 

            if (string.IsNullOrEmpty(whConfig.WH_GID) || string.IsNullOrEmpty(whConfig.WH_DATABASE))
            {
                unity.Resolve<ISwitchDbContextFactory>().Switch(wh);
            }
        }

        #endregion

        #region 库内调拨


        /// <summary>
        /// 调拨单分配
        /// </summary>
        /// <param name="otransferId"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SyncResult InvOtransferAllocate(string otransferId, WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);

                var service = unity.Resolve<IIInvOtransferService>();

                // The id must be set before Allocate, which acts on it.
                service.SetData(otransferId,0);

                return service.Allocate();
            }
        }


        public SyncResult InvOtransferCostCheck(string otransferId, WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);

                var service = unity.Resolve<IIInvOtransferService>();

                // The id must be set before CostCheck, which acts on it.
                service.SetData(otransferId, 0);

                return service.CostCheck();
            }
        }

        public SyncResult InvOtransferAllocateToConfirm(List<string> otransferIds, WHConfigQueryDTO wh)
        {
            var execResult = new List<SyncResult>();

            // A separate container is obtained and registered for each id, and each id is handled
            // inside its own try block. One failing transfer does not stop the loop.
            foreach (var otransferId in otransferIds)
            {
                var _unity = UnityTool.GetUnityContainer(ref wh);

                RegWHConfig(_unity, wh);

                try
                {
                    var service = _unity.Resolve<IIInvOtransferService>();

                    service.SetData(otransferId, 0);

                    var reuslt = service.AllocateToConfirm();

                    // Only failed results are kept; successful ones are dropped.
                    if (reuslt.IS_OK == "N")
                    {
                        execResult.Add(reuslt);
                    }
                }
                catch (Exception ex)
                {
                    // An exception becomes a failed result whose message includes the transfer id
                    // and the exception serialized to JSON.
                    execResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ERROR_MSG = string.Format(C.R("WcfBaseInfoController_000001"), otransferId, JsonConvert.JsonSerializer(ex))
                    });
                }
            }

            // Any failure yields one "N" result with all messages joined by ";". For example, two
            // failures give "msg1;msg2". An empty id list returns "Y".
            if (execResult.Count > 0)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.Join(";", execResult.Select(s => s.ERROR_MSG).ToArray())
                };
            }
            return new SyncResult()
            {
                IS_OK = "Y"
            };
        }



        #endregion


        #region 订单系统设置

        /// <summary>
        /// 获取订单系统设置
        /// </summary>
        /// <param name="syssettingid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SysSettingEditDTO GetSysSetting(string syssettingid, WHConfigQueryDTO wh)
        {
            // An empty id, or no matching row, returns null rather than a DTO.
            if (!string.IsNullOrEmpty(syssettingid))
            {
                var unity = UnityTool.GetUnityContainer(ref wh);

                RegWHConfig(unity, wh);

                var repos = unity.Resolve<CrudRepositoryBase>();
                // Takes the first row with that id and maps it to the edit DTO through
                // WmsAutoMapper.
                var model = repos.GetQueryableByQuery<sys_setting>(q => q.SYS_SETTING_ID == syssettingid).FirstOrDefault();
                if (model != null)
                {
                    return WmsAutoMapper.Mapper.Map<sys_setting, SysSettingEditDTO>(model);
                }
            }
            return null;
        }

        #endregion


        #region 合同设置相关

        /// <summary>
        /// 获取合同列表
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<BillingContractQueryDTO> GetContractList(SearchParameters searchParameters, WHConfigQueryDTO wh)
        {
            var _unity = UnityTool.GetUnityContainer(ref wh);

            RegWHConfig(_unity, wh);

            var billingService = _unity.Resolve<BillingService>();
            
            // The same container is passed on, so BillingService uses the database selected by
            // RegWHConfig.
            return billingService.GetContractList(searchParameters, wh,_unity);
        }

        /// <summary>
        /// 更新合同状态-无效
        /// </summary>
        /// <param name="contractid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public SyncResult UpdateContractInvalid(string contractid, WHConfigQueryDTO wh)
        {
            var _unity = UnityTool.GetUnityContainer(ref wh);

            RegWHConfig(_unity, wh);

            var billingService = _unity.Resolve<BillingService>();

            // Passes the same registered container to BillingService, as GetContractList does.
            return billingService.UpdateContractInvalid(contractid, wh, _unity);
        }

        #endregion

        #region 库间调拨
        /// <summary>
        /// 库间调拨分配
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> InvTransferAllocate(string transferId, WHConfigQueryDTO wh, IWmsWorkContext _unity = null)
        {
            // The optional _unity goes straight to ExecuteWhMethodInternal with a lambda, and the
            // lambda resolves the transfer service from the context it is given.
            return WhOperationExtensions.ExecuteWhMethodInternal(ref wh, _unity, (unity) =>
            {
                var service = unity.Resolve<IInvTransferService>();

                service.SetData(transferId, 0);

                return service.Allocate();
            });

        }

        #endregion

        #region 移动单手工分配
        public List<SyncResult> InvMoveManualAllocate(string moveId, string lineid, List<ShippingPickDetailQueryDTO> pickList, WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);
                var service = unity.Resolve<IInvMoveService>();

                // The move id is set on the service before ManualAllocate. The id is also passed
                // again as an argument.
                service.SetData(moveId);

                var execSyncResults = service.ManualAllocate(pickList, moveId, lineid);

                // The post-event log and the commit happen only if at least one pick result
                // succeeded. If every result failed, the results are returned and this unit of
                // work is not committed.
                if (execSyncResults.Any(n => n.IS_OK == "Y"))
                {
                    var whGid = wh.WH_GID;

                    // The logged payload carries the move id and the warehouse GID, and the move
                    // id is used for both id arguments.
                    unity.Resolve<MessageTool>().SaveUdfPostEventLog("移动单分配", JsonConvert.JsonSerializer(new { MOVE_ID = moveId, WH_ID = whGid }), moveId, moveId, null, false);
                    unity.Resolve<UnitOfWorkWrap<scmwmsContext>>().Commit();
                }
                return execSyncResults;

            }
        }
        #endregion

        #region 库间调拨手工分配
        public List<SyncResult> InvTransferManualAllocate(string transferId, string lineid, List<ShippingPickDetailQueryDTO> pickList, WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);

                var service = unity.Resolve<IInvTransferService>();

                service.SetData(transferId, 0);

                // Unlike the move version, nothing is logged or committed here; the results are
                // returned as the service produced them.
                return service.ManualAllocate(pickList, transferId, lineid);
            }
        }
        #endregion

        public List<ShippingWhDetailQueryDTO> GetInvTransferAllocateInventory(SearchParameters searchParameters, WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);

                // The SearchParameters go unchanged to the transfer service, which reads from the
                // warehouse database that RegWHConfig selected.
                return unity.Resolve<IInvTransferService>().GetAllocateInventory(searchParameters);

            }
        }

        public List<ShippingWhDetailQueryDTO> GetInvMoveAllocateInventory(SearchParameters searchParameters, WHConfigQueryDTO wh)
        {
            using (var scope = UnityTool.GetCreateChildContainer(ref wh))
            {
                var unity = scope.GetWorkContext<IWmsWorkContext>();

                RegWHConfig(unity, wh);

                return unity.Resolve<IInvMoveService>().GetInvMoveAllocateInventory(searchParameters);


            }
        }


        #region 库间调拨
        /// <summary>
        /// 库间调拨确认
        /// </summary>
        /// <param name="transferId"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> InvTransferConfirm(string transferId, WHConfigQueryDTO wh, IWmsWorkContext _unity = null)
        {
            // Same pattern as InvTransferAllocate, but after SetData it calls Confirm.
            return WhOperationExtensions.ExecuteWhMethodInternal(ref wh, _unity, (unity) =>
            {
                var service = unity.Resolve<IInvTransferService>();

                service.SetData(transferId, 0);

                return service.Confirm();
            });
        }

        #endregion


        /// <summary>
        /// Read-only access to the execResult2nd list. The getter returns the list itself, not a
        /// copy.
        /// </summary>
        public List<SyncResult> ExecResult2nd
        {
            get
            {
                return this.execResult2nd;
            }
        }

    }
}
