/*
 * Part of BaseInfoService holding the RFID confirmation of container transfer lines, the saving of
 * a receivable billing record, and two small helpers. The RFID method first reshapes the transfer
 * detail lines inside one database transaction: it splits them, assigns one scanned RFID per row
 * and renumbers the new rows. It then allocates each line and commits only if no allocation
 * failed, after which pick details are confirmed and the transfer status is set. The billing
 * method builds a receivable header, detail lines with tax computed under the contract's rounding
 * rule, and one status row per billing status, and commits them together. Failures come back as a
 * WebApiResult instead of an exception.
 */
using Panda.DynamicWebApi.Attributes;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Entity;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.HttpSVC;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.Framework;
using SCM.Configration.Service;
using SCM.Contract.TMS7.IService;
using SCM.Contract.Tms7.Service;
using SCM.Contract.Wms7.Service;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.Service;
using SCM.RolemanaGee.contract.RoleManage.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.AllocationRule;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RF;
using SCM.WMS7.DTO.Statistical;
using SCM.WMS7.DTO.ThreeD;
using SCM.WMS7.DTO.WAM;
using SCM.WMS7.DTO.WAT;
using SCM.WMS7.DTO.WebApi.ERP;
using SCM.WMS7.DTO.WebApi.Request;
using SCM.WMS7.DTO.WebApi.Response;
using SCM.WMS7.DTO.Web;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.Contract.Mobile;
using SCM.WMS7.DTO.Edit;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;
using SCM.Common.DTO.Web;
using SCM.Contract.Cloud;
using PagedList;
using SCM.Contract.Common.IService;
using IService = SCM.WMS7.Service.IService;
using BusinessException = Quantum.FrameWorkCore.ExceptionEx.BusinessException;
using System.Dynamic;
using System.Transactions;
using System.Linq.Dynamic;
using System.Reflection.Metadata.Ecma335;
using Nest;
using Quantum.Applications;
using SCM.Contract.Log;
using System.Runtime.CompilerServices;
using SCM.WMS7.DTO.WebApi.RF;
using System.Collections.Concurrent;
using Autofac;
using AutoMapper.QueryableExtensions;
using SCM.Contract.Common;
using SCM.Contract.Configration;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Xml.Serialization;
using AutoMapper.Execution;
using FluentFTP;
using Newtonsoft.Json;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using SCM.WMS7.Service.Exceptions;
using System.ServiceModel;
using AutoMapper.Internal;
using Microsoft.AspNetCore.Mvc;
using SCM.RolemanaGee.contract.RoleManage.Service;
using SCM.RolemanaGee.contract.RoleManage.DTO;
using MultiSelectKit.Contracts.Query;
using System.CodeDom.Compiler;
using SCM.WMS7.DTO.Web.SchedulingAllocation;
using MySqlConnector;
using System.Security.AccessControl;
using SCM.WMS7.DTO.CustomerHost;
using SCM.Contract.WebWork.IService;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息接口
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns one SyncResult for each line whose allocation failed, or an empty list when
        /// everything went through. The caller's rfIds list is changed: entries handed to New lines
        /// are removed from it. It must hold one RFID per New line plus one per row produced by
        /// splitting.
        /// </summary>
        private List<SyncResult> ConfirmContainerTransferDetailByRFID(string otransferId, string skuId, List<string> rfIds, List<inv_otransfer_detail> otransferDetailList)
        {
            //预期结果
            List<SyncResult> resultList = new List<SyncResult>();
            //以下操作需要处理事务，方式数据丢失
            //事务处理很重要            
            CrudRepository crud = unity.Resolve<CrudRepository>();
            // currLoginUser supplies the user ID passed to every allocation and confirmation call
            // below.
            InvFunction invFunc = unity.Resolve<InvFunction>();
            DTO_LOGIN_USER_INFO currLoginUser = UserContext.GetLoginUser();
            //使用ado.net方式管理事务
            var dbtran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                //定义容器转移拆单数据集合
                List<inv_otransfer_detail> invOtransferDetailSplits = new List<inv_otransfer_detail>();
                // Every detail line is split, re-quantified and updated before any split row is
                // inserted.
                foreach (var item in otransferDetailList)
                {
                    // The pick-detail navigation is cleared before splitting and updating the
                    // line.
                    item.inv_otransfer_opick_detail = null;
                    //拆单处理
                    var invOtransferDetails = SplitContainerTransferDetail(item);
                    invOtransferDetailSplits.AddRange(invOtransferDetails);
                    //根据单据明细当前状态处理分配数量
                    if (item.OTRANSFER_STATUS_SC == InvOtransferStatus.New)
                    {
                        // A New line is cut down to a single unit and takes the first remaining
                        // RFID. Removing it keeps the rest aligned by index with the split rows.
                        // Example: 3 RFIDs and one New line whose split yields 2 rows: the line
                        // takes RFID 0, and the 2 split rows take the other two.
                        item.ORIGINAL_QTY = 1;
                        item.OTRANSFER_QTY = 1;
                        item.TO_OTRANSFER_QTY = 1;
                        //获取RFID，替换当前行的RFID
                        var rfId = item.TO_LOT_ATTR06 = item.LOT_ATTR06 = rfIds[0];
                        rfIds.Remove(rfId);
                    }
                    else
                    {
                        // Lines already past New keep only their allocated quantity. PartAllocated
                        // moves to Allocated, and any other status moves to Confirmed.
                        var allocatedQty = item.OTRANSFER_ALLOCATED_QTY;
                        item.ORIGINAL_QTY = allocatedQty;
                        item.OTRANSFER_QTY = allocatedQty;
                        item.TO_OTRANSFER_QTY = allocatedQty;
                        item.OTRANSFER_STATUS_SC = item.OTRANSFER_STATUS_SC == InvOtransferStatus.PartAllocated
                            ? InvOtransferStatus.Allocated
                            : InvOtransferStatus.Confirmed;
                    }
                    crud.Update(item);
                }
                // After the removals, the number of RFIDs left must equal the number of split
                // rows. If it does not, the exception reaches the outer catch, which rolls back
                // and rethrows.
                if (rfIds.Count != invOtransferDetailSplits.Count)
                {
                    throw new BusinessException(C.R("RFID扫描条码个数与预期量不一致！"));
                }
                var sourceLineId =
                crud.GetByQuery<inv_otransfer_detail>(x => x.OTRANSFER_ID == otransferId)
                    .Max(x => x.LINE_ID);
                for (int i = 0; i < invOtransferDetailSplits.Count; i++)
                {
                    sourceLineId += 1;
                    invOtransferDetailSplits[i].LINE_ID = sourceLineId;
                    // The i-th remaining RFID is written to both lot attributes of the i-th split
                    // row.
                    var rfId = invOtransferDetailSplits[i].TO_LOT_ATTR06 = invOtransferDetailSplits[i].LOT_ATTR06 = rfIds[i];
                    invOtransferDetailSplits[i].inv_otransfer_opick_detail = null;
                    AutoFillModelData(invOtransferDetailSplits[i]);
                    crud.Insert(invOtransferDetailSplits[i]);
                }
                // Flushes updates and inserts so the query below sees the split rows. They stay
                // inside dbtran.
                _unitofWork.Commit(true);
                // Reads back the lines of this transfer and SKU that are still New, and allocates
                // each one.
                var invOtransferList = crud.GetByQuery<inv_otransfer_detail>(x => x.OTRANSFER_ID == otransferId &&
                x.SKU_ID == skuId && x.OTRANSFER_STATUS_SC == InvOtransferStatus.New);
              var itemIds =  otransferDetailList.Select(x => x.LINE_ID).ToList();
                foreach (var item in invOtransferList)
                {
                    // A failed allocation does not stop the loop. Its message is recorded against
                    // the line's RFID, so all failures are reported together.
                    try
                    {
                        invFunc.ExecuteOtransferAllocate(unity, _unitofWork, item, currLoginUser.UserID);
                    }
                    catch (Exception ex)
                    {
                        resultList.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = item.LOT_ATTR06,
                            ERROR_MSG = ex.Message
                        });
                    }

                }
                // A single failure rolls back the whole transaction: the quantity changes, status
                // changes, split inserts and successful allocations all go. The failures are then
                // returned.
                if (resultList.Any(x => x.IS_OK == "N"))
                {
                    dbtran.Rollback();
                    return resultList;
                }
                else
                {
                    // The unit of work is flushed before the database transaction is committed.
                    // Everything after this point runs outside dbtran.
                    _unitofWork.Commit(true);
                    dbtran.Commit();
                }
                //确认分配
                var needProcessDetailCOnfirm = crud.GetByQuery<inv_otransfer_opick_detail>(x => x.OTRANSFER_ID == otransferId &&
                x.SKU_ID == skuId && x.OTRANSFER_STATUS_SC == InvOtransferStatus.New);
                foreach (var item in needProcessDetailCOnfirm)
                {
                    invFunc.ExecuteOtransferConfirm(unity, _unitofWork, item, currLoginUser.UserID);
                }
                _unitofWork.Commit(true);
                invFunc.UpdateInvOtransferStatus(otransferId, InvOtransferStatus.Confirmed, false);
            }
            catch (Exception)
            {
                // Rolls back only a transaction still open: once it is committed above there is
                // nothing left to undo, and the original error is rethrown.
                crud.RollbackTransaction();
                throw;
            }
            // Reached only when allocation and confirmation both succeeded, so the list is empty.
            return resultList;
        }



        /// <summary>
        /// 计费单流水生成-应收
        /// </summary>
        /// <param name="billingReceivableDTO"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public WebApiResult SaveBillingReceivable(BillingReceivableEditDTO billingReceivableDTO, WHConfigQueryDTO wh)
        {
            var errorMsg = string.Empty;
            string receivable_id = string.Empty;

            // Any exception is turned into a result with EXEC_RESULT "N" and the exception
            // message. Nothing is thrown to the caller.
            try
            {
                UnitOfWork<scmwmsContext> u = unity.Resolve<UnitOfWork<scmwmsContext>>();
                NextNumGenService ngs = unity.Resolve<NextNumGenService>();
                CrudRepository<billing_receivable> arCR = unity.Resolve<CrudRepository<billing_receivable>>();
                CrudRepository<billing_invoice_status> crstatus = unity.Resolve<CrudRepository<billing_invoice_status>>();
                CrudRepository<billing_receivable_detail> dCR = unity.Resolve<CrudRepository<billing_receivable_detail>>();
                CrudRepositoryBase crb = unity.Resolve<CrudRepositoryBase>();
                // Because this constant is always "30", the payment check in the status loop
                // always holds. Only statuses in the fixed list are written, whatever PAYMENT_MODE
                // the DTO carries.
                const string strpaydefault = "30";  //费用支付方式
                billing_receivable receivable = new billing_receivable();
                var whId = CommonMethod.GetWhGid(wh);
                WmsAutoMapper.Mapper.Map(billingReceivableDTO, receivable);
                // The warehouse-scoped generated number becomes the key shared by the header,
                // every detail row and every status row.
                receivable.RECEIVABLE_ID = ngs.GenNextNumStr(GenNextNumEnum.BILLING_RECEIVABLE.ToString(), wh);//应收流水号
                receivable_id = receivable.RECEIVABLE_ID;
                receivable.INVOICE_TYPE = "10";//应收
                receivable.STATUS = (int)CommonStatus.New;
                receivable.RECEIVABLE_DATE = DateTime.Now;
                receivable.PAYMENT_MODE = string.IsNullOrWhiteSpace(billingReceivableDTO.PAYMENT_MODE) ? strpaydefault : billingReceivableDTO.PAYMENT_MODE;  //费用支付方式，如果没有传进来，才使用默认值
                receivable.IS_EDI_SYNC_OMS = IsYorNEnum.N.ToString();
                receivable.WH_ID = whId;
                var recDetail = new List<billing_receivable_detail>();
                //处理应收明细
                if (billingReceivableDTO.BillingReceivableDetailLists != null && billingReceivableDTO.BillingReceivableDetailLists.Any())
                {
                    // Detail line numbers start at 1 and follow the input order of the charge
                    // lines.
                    decimal lineId = 1;
                    // Rates, their price methods and rate details are loaded once for all charge
                    // lines. The contract is still fetched per line inside the loop.
                    var rateids = billingReceivableDTO.BillingReceivableDetailLists.Select(s => s.RATE_ID).Distinct().ToList();
                    var rates = crb.GetByQuery<billing_rate>(q => rateids.Contains(q.RATE_ID));
                    var pmids = rates.Select(s => s.PRICE_METHOD_ID).Distinct().ToList();
                    var priceMethods = crb.GetByQuery<billing_price_method>(q => pmids.Contains(q.PRICE_METHOD_ID));
                    var rateDetails = crb.GetByQuery<billing_rate_detail>(q => rateids.Contains(q.RATE_ID));
                    foreach (var chargeLine in billingReceivableDTO.BillingReceivableDetailLists)
                    {
                        billing_receivable_detail detailTemp = new billing_receivable_detail();
                        WmsAutoMapper.Mapper.Map(chargeLine, detailTemp);
                        detailTemp.RECEIVABLE_ID = receivable.RECEIVABLE_ID;
                        detailTemp.LINE_ID = lineId;
                        detailTemp.CONTRACT_PRICE = detailTemp.BILLING_PRICE;
                        detailTemp.RECEIVABLE_STATUS_SC = CommonStatus.New.ToString();
                        // A null billing quantity is stored as 0 in ORIGINAL_BILLING_QTY.
                        detailTemp.ORIGINAL_BILLING_QTY = detailTemp.BILLING_QTY ?? 0;
                        //相关计费约束值处理
                        var rateModel = rates.FirstOrDefault(f => f.RATE_ID == chargeLine.RATE_ID);
                        if (rateModel != null)
                        {
                            var priceModel = priceMethods.FirstOrDefault(f => f.PRICE_METHOD_ID == rateModel.PRICE_METHOD_ID);
                            if (priceModel != null)
                            {
                                detailTemp.BILLING_CONSTRAINT_FIELD = priceModel.RATE_CONSTRAINT_FIELD;
                            }
                            detailTemp.TAX_CATEGORY = rateModel.TAX_CATEGORY;
                            detailTemp.TAX_RATE = rateModel.TAX_RATE;
                            //计算税费
                            var contractModel = crb.Get<billing_contract>(r => r.CONTRACT_ID == rateModel.CONTRACT_ID, false);
                            if (contractModel != null)
                            {
                                //计入税费
                                var isTaxIncluded = contractModel.IS_TAX_INCLUDED;//计入税费 N：不计入，Y：计入
                                var decimalDisposeSC = contractModel.DECIMAL_DISPOSE_SC;
                                var _receivableCharge = chargeLine.RECEIVABLE_CHARGE;
                                var _taxRate = rateModel.TAX_RATE;
                                // TAX_CHARGE stays unset when the rate, the contract, the tax rate
                                // or the charge is missing.
                                if (_taxRate != null && _receivableCharge != null)
                                {
                                    if (isTaxIncluded == YorN.Y.ToString())
                                    {
                                        // With tax included, the tax part is taken out of the
                                        // gross charge: 113 at rate 0.13 gives 113/1.13*0.13 = 13.
                                        // Otherwise tax is added on top: 100*0.13 = 13. Both
                                        // results are rounded by the contract's decimal rule.
                                        var _charge = (_receivableCharge.Value / (1 + _taxRate.Value)) * _taxRate.Value;
                                        ConvertChargeByDecimalDispose(decimalDisposeSC, ref _charge);
                                        detailTemp.TAX_CHARGE = _charge;
                                    }
                                    else
                                    {
                                        var _charge = _receivableCharge.Value * _taxRate.Value;
                                        ConvertChargeByDecimalDispose(decimalDisposeSC, ref _charge);
                                        detailTemp.TAX_CHARGE = _charge;
                                    }
                                }
                            }
                        }


                        // The rate detail is matched on rate and LEVEL_LINE_ID. Its GROUP_VALUE_ID
                        // becomes the constraint value only when it is not empty.
                        var rateDetailModel =
                            rateDetails.FirstOrDefault(
                                f => f.RATE_ID == chargeLine.RATE_ID && f.LINE_ID == chargeLine.LEVEL_LINE_ID);
                        if (rateDetailModel != null && !string.IsNullOrEmpty(rateDetailModel.GROUP_VALUE_ID))
                        {
                            detailTemp.BILLING_CONSTRAINT_VALUE = rateDetailModel.GROUP_VALUE_ID;
                        }

                        detailTemp.IS_SYS = IsYorNEnum.Y.ToString();
                        detailTemp.WH_ID = whId;
                        AutoFillModelData(detailTemp);

                        recDetail.Add(detailTemp);
                        lineId++;
                    }
                }
                // Totals are summed over the detail rows. Nullable sums skip nulls, and an empty
                // list gives 0.
                receivable.TOTAL_TAX_CHARGE = recDetail.Sum(s => s.TAX_CHARGE);
                receivable.TOTAL_ORIGINAL_CHARGE = recDetail.Sum(s => s.ORIGINAL_CHARGE);
                AutoFillModelData(receivable);
                arCR.Insert(receivable);
                #region 保存子表数据
                // The header is inserted even when there are no detail rows. Details are
                // batch-inserted only if there are any.
                if (recDetail.Any())
                {
                    dCR.BatchInsert(recDetail.ToArray());
                }
                #endregion

                #region 计费状态流转
                DTO_LOGIN_USER_INFO currLoginUser = UserContext.GetLoginUser();
                // One status row is created per billing-status system code, keyed by the
                // receivable ID. Each key is parsed as an integer for STATUS and SEQ_NO, so a
                // non-numeric key throws and the method returns "N".
                var invoiceStatusDic = CommonMethod.GetSysCodeDictonary("BillingInvoiceStatus", unity);

                List<string> lstInvStatus = new List<string>() { "10", "20", "40", "150" };//因单据的状态没有全部回传给OMS，故固化OMS的状态

                foreach (var item in invoiceStatusDic)
                {
                    // Codes 16 and 15 are skipped. The remaining codes must also be in
                    // lstInvStatus, per the check on the next line.
                    if (item.Key == "16" || item.Key == "15") continue;//应付相关的状态跳过
                    if (strpaydefault == "30" && !lstInvStatus.Contains(item.Key)) continue;//第三方付款，只有部分状态
                    billing_invoice_status status = new billing_invoice_status
                    {
                        GUID = Guid.NewGuid().ToString("N"),
                        WH_ID = whId,
                        INVOICE_TYPE = InvoiceType.Receivable,
                        INVOICE_ID = receivable.RECEIVABLE_ID,
                        STATUS = int.Parse(item.Key),
                        STATUS_NAME = item.Value,
                        SEQ_NO = (decimal)int.Parse(item.Key)
                    };

                    // Only status 10 is stamped with the current user and time at creation.
                    if (status.STATUS == 10)
                    {
                        status.EXECUTE_BY = currLoginUser.UserID;
                        status.EXECUTE_DATE = DateTime.Now;
                    }
                    AutoFillModelData(status);
                    crstatus.Insert(status);
                }
                #endregion

                // The single commit for the header, details and status rows. An exception before
                // it returns "N" without reaching this call.
                u.Commit(true);

            }
            catch (Exception ex)
            {
                return new WebApiResult
                {
                    EXEC_RESULT = IsYorNEnum.N.ToString(),
                    ERROR_MSG = ex.Message
                };
            }
            // Reaching this point after the commit returns "Y" with the generated receivable ID.
            if (string.IsNullOrEmpty(errorMsg))
            {
                return new WebApiResult
                {
                    EXEC_RESULT = IsYorNEnum.Y.ToString(),
                    ID = receivable_id
                };
            }
            else
            {
                return new WebApiResult
                {
                    EXEC_RESULT = IsYorNEnum.N.ToString(),
                    ERROR_MSG = errorMsg
                };
            }
        }

        /// <summary>
        /// 换算后的费用小数点取舍方式
        /// </summary>
        private void ConvertChargeByDecimalDispose(string decimalDisposeSC, ref decimal charge, UserSetting ussetting = UserSetting.RECEIVABLE_DECIMAL)
        {
            // Logs the unrounded charge to six decimals before a rule is applied.
            LogEx.LogBusiness(C.R("BillingService_000172：") + charge.ToString("0.000000"));
            // The rule code chooses the rounding. "20": 12.3 becomes 13. "30": 12.7 becomes 12.
            // "15": 0.4 becomes 1 and 2.5 becomes 3. Any other code, including "10" and null,
            // rounds to the decimals held in the given user setting.
            switch (decimalDisposeSC)
            {
                case "20"://ROUND_UP  向上
                    charge = Math.Ceiling(charge);//向上取整
                    LogEx.LogBusiness(C.R("BillingService_000173"));
                    break;
                case "30"://ROUND_DOWN 向下
                    charge = Math.Floor(charge);//向下取整
                    LogEx.LogBusiness(C.R("BillingService_000174"));
                    break;
                case "15"://四舍五入，不足1按1计
                    LogEx.LogBusiness(C.R("BillingService_000175"));
                    // Only charges strictly between 0 and 1 are raised to 1. Zero and negative
                    // charges go through normal rounding to a whole number.
                    if (charge > 0 && charge < 1)
                    {
                        charge = 1;
                    }
                    else
                    {
                        charge = Math.Round(charge, 0, MidpointRounding.AwayFromZero);
                    }
                    break;
                case "10": // 四舍五入
                default:
                    LogEx.LogBusiness(C.R("BillingService_000176"));
                    // Decimal rounding away from zero, with places taken from the user setting.
                    // With 2 places, 1.005 becomes 1.01.
                    charge = Math.Round(charge, CommonMethod.GetSettingValue(ussetting), MidpointRounding.AwayFromZero);
                    break;
            }
            // Logs the rule code together with the rounded charge.
            LogEx.LogBusiness(string.Format(C.R("WebApiService_000336"), decimalDisposeSC, charge));
        }

        #region 分配状态
        /// <summary>
        /// 匹配出分配状态
        /// </summary>
        /// <param name="distributedQty"></param>
        /// <param name="orderQty"></param>
        /// <returns></returns>
        private static string GetDistributeStatus(decimal distributedQty, decimal orderQty)
        {
            // Returns one of three localized texts. The first is for nothing distributed, the
            // second for distribution at or above the ordered quantity (over-distribution
            // included), and the third for anything in between. With orderQty 10: 0 gives the
            // first, 10 or 12 the second, and 4 the third. When both values are 0, the first
            // branch wins.
            string outStatusstr = null;
            if (distributedQty == 0)
            {
                outStatusstr = C.R("VAS_000229");
            }
            else if (distributedQty >= orderQty)
            {
                outStatusstr = C.R("WebApiService_000183");
            }
            else
            {
                outStatusstr = C.R("WebApiService_000184");
            }
            return outStatusstr;
        }
        #endregion
    }
}
