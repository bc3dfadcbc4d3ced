using AutoMapper;
using DotNetCore.CAP;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using MySqlConnector;
using Quantum.DbAssistant;
using Quantum.DbAssistant.Enums;
using Quantum.Framework;
using Quantum.FrameWork.WCF;
using Quantum.FrameWorkCore.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.Extend.EFEx.BatchOperation;
using Quantum.FrameWorkCore.Extend.EFEx.BatchOperation.Common;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Serializer;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.Cloud.DTO;
using SCM.Configration.DTO;
using SCM.Contract;
using SCM.Contract.Log;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Method.Import;
using SCM.ConvertValue.Object.Extension;
using SCM.Log.DTO;
using SCM.Message.DTO;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.RoleManage.Extension.Enum;
using SCM.TMS7.DTO;
using SCM.WMS7.DTO.DataImport;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.MethodResult;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Result;
using SCM.WMS7.DTO.Summary;
using SCM.WMS7.Extension.Enum;
using SCM.WMS7.Method.Import;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Client;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.CompositeService.CommandService;
using SCM.WMS7.Service.Components;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using TMS7_Model = SCM.TMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService,IAppService
    {
        #region 发送费用消息
        /// <summary>
        /// 发送费用消息
        /// </summary>
        /// <param name="messageTool"></param>
        /// <param name="messages"></param>
        private void SaveMessage(MessageTool messageTool, List<InventoryHistoryToInvoiceMessageDTO> messages)
        {
            // Each message is sent on its own, so one failure is logged and the loop goes on with
            // the next message. Errors are never rethrown, so the caller cannot tell that a
            // message was not recorded.
            foreach (var message in messages)
            {
                try
                {
                    messageTool.SaveStandardPostEventLog(message, message.BILLING_ID,null,null,true);
                }
                catch (Exception ex)
                {
                    LogEx.LogError("Message-消息发送失败", ex);
                }
            }
        }

        /// <summary>
        /// 更新费用表标记和单据能耗标记
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="updateSqls"></param>
        private void SyncBillingMark(IWmsWorkContext unity, List<string> updateSqls)
        {
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Each statement runs by itself through ExecuteSqlRaw. A failing statement is logged
            // with its SQL text and skipped. Statements that already ran stay applied, and the
            // caller sees no error.
            foreach (var sql in updateSqls)
            {
                try
                {
                    unitOfWork.DataContext.Database.ExecuteSqlRaw(sql);
                }
                catch (Exception ex)
                {
                    LogEx.LogError("标记修改失败:" + sql, ex);
                    continue;
                }
            }
        }
        #endregion
        #region 删除应收/应付单(页面删除)
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除-->returns可以删除的应收/应付ID)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucherCheck(SearchParameters delsearchParameters, string whid)
        {
            var wh = CommonMethod.GetWHConfigByWHGID(whid);
            return DeleteVoucherCheck(delsearchParameters, wh);
        }
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除-->returns可以删除的应收/应付ID)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucherCheck(SearchParameters delsearchParameters, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);

            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            // This call only reads, so automatic change detection is switched off for the shared
            // context.
            unity.Resolve<UnitOfWork<scmwmsContext>>().DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            //应收字段
            List<string> receivableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_receivable)).Select(s => s.Name).ToList();
            //应付字段
            List<string> payableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_payable)).Select(s => s.Name).ToList();

            //应收
            SearchParameters receivablesearchParameters = new SearchParameters();
            // Only the page selected by the caller's PageInfo is checked. Vouchers beyond that
            // page are neither read nor reported.
            receivablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            // Only conditions whose Field names a billing_receivable property are kept. A field
            // that exists on both entity types goes to both searches. For example, a STATUS
            // condition filters receivables and payables alike.
            receivablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => receivableprops.Contains(f.Field)).ToList());

            // With no matching condition the receivable side is skipped rather than queried
            // without a filter. An empty result then means nothing to check, not a failure.
            if (receivablesearchParameters.QueryModel.Items.Count > 0)
            {
                var receivableVouchers = crudRepository.GetByPage<billing_receivable>(receivablesearchParameters).ToList();
                if (receivableVouchers.Count > 0)
                {
                    // Any voucher that is not New blocks the whole request. Its IDs are listed
                    // once each in the error text.
                    List<billing_receivable> exceptionsReceivableVouchers = receivableVouchers.Where(w => w.STATUS != (int)CommonStatus.New).ToList();
                    if (exceptionsReceivableVouchers.Count > 0)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format("BillingService_000083".R(), string.Join(",", exceptionsReceivableVouchers.Select(s => s.RECEIVABLE_ID).Distinct().ToArray())).R()
                        };
                    }
                }
            }
            //应付
            SearchParameters payablesearchParameters = new SearchParameters();
            payablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            payablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => payableprops.Contains(f.Field)).ToList());

            // Payables are checked only after every receivable on the page has passed. A request
            // that fails on receivables never reports payable problems.
            if (payablesearchParameters.QueryModel.Items.Count > 0)
            {
                var payableVouchers = crudRepository.GetByPage<billing_payable>(payablesearchParameters).ToList();
                if (payableVouchers.Count > 0)
                {
                    List<billing_payable> exceptionsPayableVouchers = payableVouchers.Where(w => w.STATUS != (int)CommonStatus.New).ToList();
                    if (exceptionsPayableVouchers.Count > 0)
                    {
                        return new WebApiResult
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = string.Format("BillingService_000084".R(), string.Join(",", exceptionsPayableVouchers.Select(s => s.PAYABLE_ID).Distinct().ToArray())).R()
                        };
                    }
                }
            }
            // "Y" is also returned when neither search had a usable condition.
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
            };
        }
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucher(SearchParameters delsearchParameters, string whid)
        {
            var wh = CommonMethod.GetWHConfigByWHGID(whid);
            return DeleteVoucher(delsearchParameters, wh);
        }
        /// <summary>
        /// 删除应收、应付单(页面操作，状态不为新建不允许删除)
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucher(SearchParameters delsearchParameters, WHConfigQueryDTO wh)
        {
            var unity = UnityTool.GetUnityContainer(ref wh);

            var crudRepository = unity.Resolve<CrudRepositoryBase>();
            UnitOfWork<scmwmsContext> unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitOfWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;

            //应收字段
            List<string> receivableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_receivable)).Select(s => s.Name).ToList();
            //应付字段
            List<string> payableprops = ReflectionTool.GetPropertyInfosFromCache(typeof(billing_payable)).Select(s => s.Name).ToList();

            //应收
            SearchParameters receivablesearchParameters = new SearchParameters();
            // The same page and field filtering as DeleteVoucherCheck is applied here. The two
            // methods select the same vouchers for the same input.
            receivablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            receivablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => receivableprops.Contains(f.Field)).ToList());

            if (receivablesearchParameters.QueryModel.Items.Count > 0)
            {
                var receivableVouchers = crudRepository.GetByPage<billing_receivable>(receivablesearchParameters).ToList();
                if (receivableVouchers.Count > 0)
                {
                    foreach (var item in receivableVouchers)
                    {
                        // Vouchers that are not New are skipped silently here. The check method is
                        // what reports them.
                        if (item.STATUS == (int)CommonStatus.New)
                        {
                            // Detail rows are removed before their voucher header, keyed by the
                            // voucher ID.
                            crudRepository.Delete<billing_receivable_detail>(d => d.RECEIVABLE_ID == item.RECEIVABLE_ID);
                            crudRepository.Delete<billing_receivable>(item);
                        }
                    }
                }
            }
            //应付
            SearchParameters payablesearchParameters = new SearchParameters();
            payablesearchParameters.PageInfo = delsearchParameters.PageInfo;
            payablesearchParameters.QueryModel.Items.AddRange(
                delsearchParameters.QueryModel.Items.Where(f => payableprops.Contains(f.Field)).ToList());

            if (payablesearchParameters.QueryModel.Items.Count > 0)
            {
                var payableVouchers = crudRepository.GetByPage<billing_payable>(payablesearchParameters).ToList();
                if (payableVouchers.Count > 0)
                {
                    foreach (var item in payableVouchers)
                    {
                        if (item.STATUS == (int)CommonStatus.New)
                        {
                            crudRepository.Delete<billing_payable_detail>(d => d.PAYABLE_ID == item.PAYABLE_ID);
                            crudRepository.Delete<billing_payable>(item);
                        }
                    }
                }
            }
            // A single commit covers receivable and payable deletions together. Nothing is
            // committed before this point.
            unitOfWork.Commit(true);

            // "Y" is returned even when nothing was deleted, because no voucher was New or no
            // condition matched.
            return new WebApiResult
            {
                EXEC_RESULT = "Y",
            };
        }
        #endregion
        /// <summary>
        /// The receipt is charged to CHARGE_OBJECT_ID, or to OWNER_ID when that is null or empty.
        /// For example, CHARGE_OBJECT_ID "" with OWNER_ID "O1" gives "O1". A value of only spaces
        /// counts as set.
        /// </summary>
        public string BuiltBillingChargeObjectID(ReceiptEditDTO receiptDto)
        {
            string result = "";
            if (!string.IsNullOrEmpty(receiptDto.CHARGE_OBJECT_ID))
            {
                result = receiptDto.CHARGE_OBJECT_ID;
            }
            else
            {
                result = receiptDto.OWNER_ID;
            }
            return result;
        }
        /// <summary>
        /// The same fallback applies to RATE_OBJECT_ID, which falls back to OWNER_ID when null or
        /// empty.
        /// </summary>
        public string BuiltMarchRantChargeObjectID(ReceiptEditDTO receiptDto)
        {
            string result = "";
            if (!string.IsNullOrEmpty(receiptDto.RATE_OBJECT_ID))
            {
                result = receiptDto.RATE_OBJECT_ID;
            }
            else
            {
                result = receiptDto.OWNER_ID;
            }
            return result;
        }

        #region 同步提交事务和发送EQueue消息
        /// <summary>
        /// 同步提交事务和消息
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="tran"></param>
        private void TranCommitAndSendMessage(IWmsWorkContext unity, IDbContextTransaction tran)
        {
            // Committing and sending the transaction's messages happen in this one call on the
            // transaction.
            tran.CommitAndSendMessage();
        }
        #endregion
    }
}
