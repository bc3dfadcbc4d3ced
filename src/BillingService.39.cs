/*
 * Links billing contracts to payment modes, either from a list of edits or from an import.
 * AddBillingContractPaymentMode groups the rows by contract and runs a fixed chain of checks on
 * each contract, using repositories built on the shared WorkContext. The contract must exist, be
 * Open and not carry clause code "10". Its new modes must be distinct, exist, be standard, match
 * the contract type and not be linked already, and no billing business type may repeat, either
 * among the new modes or against modes already linked. Only then are insert rows queued, and one
 * Commit follows the whole loop; SaveImportBillContractPayMode calls it one contract at a time and
 * collects each failing contract's rows as error pairs instead of stopping.
 */
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Frame.Util;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using System.Linq.Expressions;
using Quantum.Frame.Util.Serialization;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using Quantum.FrameWorkCore.ResultModels;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Common.TemporaryTableExtend;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.Common.TemporaryTable;
using Quantum.FrameWorkCore.ExceptionEx;
using Mapster;
using System.Linq.Dynamic.Core;
using SCM.RoleManage.Service.IServices;
using SCM.RoleManage.DTO;
using SCM.Contract.RoleManage.IService;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.RoleManage;
using System.Security.Cryptography;
using SCM.Contract.WMS7.RFC.Models;
using SCM.WMS7.RFC;
using SCM.CloudInterface.Baidu;
using SCM.WMS7.Service.Common.Statistics;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.DTO.Statistics;
using SCM.WMS7.DTO.Common.HandleModel;
using System.Transactions;
using Microsoft.AspNetCore.Mvc;
using SCM.WMS7.Service.Common.Query;
using Quantum.Framework.Core.LogHelper;
using Any = System.Linq.Enumerable;
using Quantum.FrameWorkCore.Models.Base;
using SCM.WMS7.Service.Common.Report;
using SCM.CloudInterface.Tms7;
using SCM.WMS7.CloudService;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.DTO.OnlyUpdateModel.Edit;
using SCM.Contract.Configration;
using SCM.Contract.Messages;
using Quantum.FrameWorkCore.Log;
using SCM.CloudInterface.Tms7.DTO;
using SCM.Contract.Cloud;
using SCM.Contract.WMS7.IService;
using JSF = Quantum.FrameWorkCore.WebUI.C;
using Quantum.FrameWorkCore.Excel;
using SCM.Contract.Common;
using SCM.WMS7.Model;
using SCM.CloudInterface.Tms7.DTO.Mall;
using SCM.WMS7.DTO.Views;
using ExcelDataReader;
using SCM.CloudInterface.V1.Models.Request;
using SCM.WMS7.Interface.Model;
using SCM.CloudInterface.Tms7.DTO.Transport;
using SCM.BaseData.Service.IServices;
using SCM.Contract.Mobile;
using SCM.Contract.Common.IService;
using SCM.BaseData.DTO.Query;
using SCM.Tms.Interface.OpenApi.DataModels.Request.Inbound;
using SCM.WMS7.Service.Common.Report.Excel;
using SCM.WMS7.Service.Common.QiTaChuKuDan;
using System.Data.Common;
using Microsoft.AspNetCore.Http;
using SCM.Mall.WMS7.InterfaceLog.RedisKey;
using SCM.WMS7.Service.Common.EndToEnd;
using SCM.WMS7.Service.Common.Query.JiShiQuery;
using SCM.WMS7.Service.Common.Query.DeliveryReceiptQuery;
using Quantum.FrameWorkCore.Models.Views;
using SCM.WMS7.Service.Common.DefaultFormConfig;
using SCM.WMS7.Service.Common.DianShang;
using SCM.WMS7.Service.Common.ZhuanHuanGuanXi;
using Nest;
using SCM.Contract.WMS7.Enums;
using SCM.WMS7.DTO.CommandParamModel;
using SCM.WMS7.CloudService.Model;
using SCM.WMS7.Service.Common.MeiTuan;
using SCM.WMS7.Service.Common.Job.JingDong;
using Quantum.Framework.Core.HttpEx;
using SCM.WMS7.Common;
using SCM.WMSWave.Service;
using SCM.Contract.Common.ViewModel;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common.SOLogin;
using SCM.WMS7.Service.Common.DataFilter.XItemFilter;
using SCM.WMS7.Service.Common.Job.ScaleJob;
using SCM.WMS7.Service.Common.ResultCause;
using SCM.WMS7.Common.Models;
using SCM.WMS7.Service.Common.ALDETOR.FillInAmount;
using SCM.WMS7.Service.Common.Job.ALDETOR.IService;
using SCM.WMS7.Service.Common.OnlyInsert;
using SCM.WMS7.Service.Common.SOAI;
using SCM.OpenAPI.WMS7.RequestModels.IService.Bulk;
using SCM.WMS7.Service.Common.DataFilter.XCommandFilter;
using SCM.WMS7.Service.Common.OnlyUpdate;
using SCM.WMS7.Service.Common.Job.RalvoVioDirect;
using SCM.WMS7.Service.Common.Query.ServiceManageQuery;
using SCM.WMS7.Service.Common.Job.ALDETOR;
using SCM.WMS7.Service.Common.TeldeVanLogPrint;
using SCM.OpenAPI.WMS7.RequestModels.IService.Closeout;
using SCM.WMS7.Service.IService.NormalFlow;
using SCM.WMS7.Common.XFunc;
using SCM.WMS7.Service.Common.NormalFlowCargoProcess;
using SCM.WMS7.Service.Common.AutoSelectAreaAndLocation;
using SCM.WMS7.Service.Common.BgRuKu;
using SCM.WMS7.Service.Common.BgChuKu;
using SCM.WMSOTDS.Services.Common;
using SCM.WMS7.Service.Common.Exceptional;
using SCM.WMS7.Service.Common.EndToEnd.Update;
using SCM.WMS7.Service.Common.CombineOrder;
using SCM.WMS7.Service.Common.Fuzzy.Processor;
using SCM.WMS7.Service.Common.Fuzzy.QueryFilter;
using SCM.WMS7.Service.Common.Fuzzy.OrderBy;
using SCM.OpenAPI.WMS7.RequestModels.IService;
using SCM.WMS7.Event.Model;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Quantum.FrameWorkCore.Cache.Redis;
using SCM.WMS7.Service.Common.MobileClientService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 计费
    /// </summary>
    public partial class BillingService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IAppService
    {
        /// <summary>The service's work context: its warehouse, user and tenant.</summary>
        private IWmsWorkContext WorkContext => _unity;

        /// <summary>
        /// 添加计费合同结算方式
        /// </summary>
        /// <param name="contractPayModes"></param>
        /// <returns></returns>
        public ModelWebResult AddBillingContractPaymentMode(List<BillingContractPaymentModeEditDTO> contractPayModes)
        {
            ModelWebResult mwr = new ModelWebResult();

            // All three repositories are built on the same WorkContext whose Commit is called
            // after the loop, so the inserts queued through billingPaymentModeCrud are handed to
            // that Commit rather than written one by one.
            var billingContractCrud = new CrudRepository<billing_contract>(WorkContext);
            var paymentModeCrud = new CrudRepository<payment_mode>(WorkContext);
            var billingPaymentModeCrud = new CrudRepository<billing_contract_payment_mode>(WorkContext);

            // Each contract's rows are checked as one group, and the first failed check throws a
            // BusinessException that ends the whole call before Commit, so the contracts after it
            // are not checked at all.
            contractPayModes.GroupBy(r => r.CONTRACT_ID).ToList().ForEach(r =>
            {
                //判断合同状态
                var contractModel = billingContractCrud.GetByID(r.Key);
                // GetByID yields null for an unknown contract id, and the message names that id.
                if (contractModel == null)
                {
                    throw new BusinessException(r.Key + "," + JSF.R("CONTRACT_ID") + JSF.R("不存在") + "!");
                }
                // STATUS is stored as a number, so the Open enum member is converted to its
                // numeric value for the comparison; the message shows Open's display name from the
                // CONTRACT_STATUS code setting.
                if (contractModel.STATUS != Convert.ToDecimal(ContractStatus.Open))
                {
                    var statusSetting = new SysCodeSetting(SysCodeSetting.CONTRACT_STATUS);
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("当前状态不是") + "[" + statusSetting.GetDetailName(ContractStatus.Open.ToString()) + "]"));
                }

                // A contract whose clause code is "10" is refused, and the message shows that
                // clause's display name from the CONTRACT_CLAUSE setting.
                if (contractModel.CONTRACT_CLAUSSE_SC == "10")
                {
                    var clauseSetting = new SysCodeSetting(SysCodeSetting.CONTRACT_CLAUSE);
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("当前合同条款是") + "[" + clauseSetting.GetDetailName("10") + "]"));
                }

                // Duplicates in the input are caught by comparing counts: ids [P1, P2, P1] give 2
                // distinct against 3 in total, so the call throws.
                var payModeIds = r.Select(t => t.PAYMENT_MODE_ID).ToList();
                //判断页面是否有重复数据
                if (payModeIds.Distinct().ToList().Count != payModeIds.Count)
                {
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式重复")));
                }
                var paymentModeModels = paymentModeCrud.GetByQuery(t => payModeIds.Contains(t.PAYMENT_MODE_ID));
                // Except yields each missing id once: with input [P1, P2, P9] and only P1 and P2
                // found in payment_mode, the message lists [P9].
                var notExistPayModeIds = payModeIds.Except(paymentModeModels.Select(n => n.PAYMENT_MODE_ID));
                if (Any.Any(notExistPayModeIds))
                {
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式") + "[" + string.Join(",", notExistPayModeIds) + "]" + JSF.R("不存在")));
                }
                //判断结算方式有没有不是标准结算方式的
                var noStandardPaymentMode = Any.FirstOrDefault(paymentModeModels, n => n.STANDARD_PAYMENT != "Y");
                // Because the existence check passed, paymentModeModels covers every requested id
                // here; FirstOrDefault stops at the first non-standard mode, so only that one is
                // named.
                if (noStandardPaymentMode != null)
                {
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式") + "[" + noStandardPaymentMode.PAYMENT_MODE_ID + "]" + JSF.R("必须是标准结算方式")));
                }
                //结算方式合同类型与合同类型必须一致的验证
                var noContractTypePaymentMode = Any.FirstOrDefault(paymentModeModels, t => t.CONTRACT_TYPE_SC != contractModel.CONTRACT_TYPE_SC);
                // Every mode's CONTRACT_TYPE_SC must equal the contract's own, and only the first
                // mismatch is reported.
                if (noContractTypePaymentMode != null)
                {
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式") + "[" + noContractTypePaymentMode.PAYMENT_MODE_ID + "]" + JSF.R("的合同类型必须与合同一致")));
                }

                // The contract's current links are used twice below, once for the id overlap and
                // once for the business type overlap.
                var billPaymentModeModels = billingPaymentModeCrud.GetByQuery(t => t.CONTRACT_ID == r.Key);

                var billPayModeIds = billPaymentModeModels.Select(t => t.PAYMENT_MODE_ID).ToList();
                // Intersect reports each shared id once: if the contract already has P1 and P3 and
                // the input is P1 and P2, the message lists [P1].
                var repeatPayModeIds = Any.Intersect(payModeIds, billPayModeIds);
                if (Any.Any(repeatPayModeIds))
                {
                    throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式") + "[" + string.Join(",", repeatPayModeIds) + "]" + JSF.R("已存在")));
                }
                //计费业务类型重复验证
                var groupPayModes = paymentModeModels.GroupBy(n => n.BILLING_BUSINESS_TYPE_SC).ToList();
                //系统设置
                var setting = new SysCodeSetting(SysCodeSetting.BILLING_BUSINESS_TYPE);
                // Within the new modes each billing business type may appear only once: P1 and P2
                // both of type X form a group X of count 2, which throws and lists both ids with
                // X's display name.
                groupPayModes.ForEach(g =>
                {
                    if (g.Count() > 1)
                    {
                        throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式") + "[" + string.Join(",", g.Select(n => n.PAYMENT_MODE_ID)) + "]" + JSF.R("计费业务") + "[" + setting.GetDetailName(g.Key) + "]" + JSF.R("重复")));
                    }
                });

                // The business types of modes already linked are compared with those of the new
                // modes: if the contract has P3 of type Y and P4 of type Y is added, this throws
                // naming P3. When the contract has no links yet, billPayModeIds is empty and no
                // rows come back.
                paymentModeCrud.GetByQuery(t => billPayModeIds.Contains(t.PAYMENT_MODE_ID)).ToList().ForEach(t =>
                {
                    if (Any.Contains(groupPayModes.Select(c => c.Key), t.BILLING_BUSINESS_TYPE_SC))
                    {
                        throw new BusinessException(JSF.R(JSF.R("合同") + r.Key + "," + JSF.R("结算方式") + "[" + t.PAYMENT_MODE_ID + "]的计费业务[" + setting.GetDetailName(t.BILLING_BUSINESS_TYPE_SC) + "]" + JSF.R("已存在")));
                    }
                });
                // Inserts are queued only after every check for this contract passes; they are
                // committed together once every contract has passed (a refusal stores none).
                r.ToList().ForEach(t =>
                {
                    // CREATED_BY and CLIENT_ID come from the current user and are null when
                    // WorkContext.User is null; WH_ID is the work context's warehouse.
                    billingPaymentModeCrud.Insert(new billing_contract_payment_mode
                    {
                        CONTRACT_ID = t.CONTRACT_ID,
                        PAYMENT_MODE_ID = t.PAYMENT_MODE_ID,
                        CREATED_BY = WorkContext.User?.UserName,
                        CLIENT_ID = WorkContext.User?.TTID,
                        WH_ID = WorkContext.WHID
                    });
                });
            });
            // Reached only when no contract threw, so the queued rows of all the groups are
            // committed together.
            WorkContext.Commit();

            // Any validation failure throws a BusinessException instead of returning a result. So
            // a value of 1 here means every group passed and was stored.
            mwr.OperationResult = 1;
            return mwr;
        }

        /// <summary>
        /// Imports contract payment modes (BillingContractPaymentModeEditDTO rows): each contract's
        /// rows are checked and added by AddBillingContractPaymentMode and committed; the rows of a
        /// contract that fails come back as [model, message] pairs, as the other imports report
        /// their failures.
        /// </summary>
        public List<object> SaveImportBillContractPayMode(List<object> objectList)
        {
            var range = new List<object>();
            // Each element is cast with as, which yields null for an element of any other type,
            // and is then passed through ToConvertValue.
            var dtos = objectList.Select(o => (o as BillingContractPaymentModeEditDTO).ToConvertValue<BillingContractPaymentModeEditDTO>()).ToList();
            // Grouping here hands AddBillingContractPaymentMode one contract per call, so its own
            // grouping sees a single group and one contract's failure does not stop the contracts
            // after it.
            foreach (var contractRows in dtos.GroupBy(d => d.CONTRACT_ID))
            {
                try
                {
                    AddBillingContractPaymentMode(contractRows.ToList());
                    WorkContext.Commit();
                }
                catch (Exception ex)
                {
                    // Every row of the failing contract is reported as a two-item list holding the
                    // DTO and the exception message, so a contract with three rows yields three
                    // entries with the same message; the catch takes any exception, not only
                    // BusinessException.
                    contractRows.ToList().ForEach(d => range.Add(new List<object> { d, ex.Message }));
                }
            }
            // An empty list means no contract raised an exception during its check or commit.
            return range;
        }
    }
}
