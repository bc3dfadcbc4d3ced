/*
 * Generates inbound receipt billing charges and holds a few small billing helpers.
 * BuildReceiptCharge locks on the receipt and rejects a receipt that is already billed. Inside one
 * database transaction it asks the inbound parameter builder for billing subjects. For each
 * subject it selects rate contracts, drops contracts whose date window excludes the bill date, and
 * passes each remaining contract's items to CalculationBillCharge, while a StringBuilder collects
 * a text trace. On success the receipt is flagged as billed, an operation log is written and the
 * transaction commits; on any exception it resets, rolls back and rethrows. The void wrappers look
 * up warehouse configuration by warehouse id, and the object id helpers fall back to the owner id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Linq.Expressions;

using Quantum.FrameWorkCore;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Caching;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ResourceEx;
using Quantum.FrameWorkCore.Reflection;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.View;
using SCM.WMS7.DTO.PDA;
using SCM.WMS7.DTO.Add;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.BillingCharge;
using SCM.WMS7.Service.BaseInfo;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.FunctionStatus;
using FunctionStatusProxyService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.RoleQueryExtension;
using SCM.Cloud.DTO;
using SCM.RoleManage.DTO;
using Autofac.Core;
using Autofac;
using Nest;
using SCM.Message.DTO.WMSDTO;
using Microsoft.EntityFrameworkCore.Storage;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// BillingService
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        #region 消息相关

        /// <summary>
        /// 发送消息统一操作，去掉重复方法
        /// </summary>
        /// <param name="messageTool"></param>
        /// <param name="messages"></param>
        private void SaveMessage(MessageTool messageTool, List<InventoryHistoryToInvoiceMessageDTO> messages)
        {
            // Each message is saved on its own, so one failed save does not stop the rest;
            // BILLING_ID is passed alongside the DTO.
            foreach (var item in messages)
            {
                try
                {
                    messageTool.SaveStandardPostEventLog(item, item.BILLING_ID);
                }
                catch (Exception ex)
                {
                    // The exception is logged and swallowed, so callers never see a save failure
                    // from this method.
                    LogEx.LogError("Message-消息发送失败", ex);
                }
            }
        }

        #endregion


        #region 作废计费单据
        /// <summary>
        /// 作废
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucherCheck(SearchParameters delsearchParameters, string whid)
        {
            // The warehouse configuration is resolved from the id here, then the overload that
            // takes the configuration does the work.
            var config = CommonMethod.GetWHConfigByWHGID(whid);
            return DeleteVoucherCheck(delsearchParameters, config);
        }

        /// <summary>
        /// 作废
        /// </summary>
        /// <param name="delsearchParameters"></param>
        /// <param name="whid"></param>
        /// <returns></returns>
        public WebApiResult DeleteVoucher(SearchParameters delsearchParameters, string whid)
        {
            // Same pattern as the check: resolve the configuration by warehouse id, then delegate.
            var config = CommonMethod.GetWHConfigByWHGID(whid);
            return DeleteVoucher(delsearchParameters, config);
        }
        #endregion

        /// <summary>
        /// 业务类型为入库，出库的对象Id
        /// </summary>

        public string BuiltBillingChargeObjectID(ReceiptEditDTO receiptDto)
        {
            string objectId = "";
            // An empty string counts as missing. For example, CHARGE_OBJECT_ID "" with OWNER_ID
            // "O1" returns "O1".
            if (!string.IsNullOrEmpty(receiptDto.CHARGE_OBJECT_ID))//直接使用入库计费对象ID
            {
                objectId = receiptDto.CHARGE_OBJECT_ID;
            }
            else
            {
                objectId = receiptDto.OWNER_ID;
            }
            return objectId;
        }

        /// <summary>
        /// 业务类型为入库，出库的RantChargeObjectID
        /// </summary>

        public string BuiltMarchRantChargeObjectID(ReceiptEditDTO receiptDto)
        {
            string objectId = "";
            // Same fallback rule as the charge object id, but applied to RATE_OBJECT_ID.
            if (!string.IsNullOrEmpty(receiptDto.RATE_OBJECT_ID))//直接使用入库计费对象ID
            {
                objectId = receiptDto.RATE_OBJECT_ID;
            }
            else
            {
                objectId = receiptDto.OWNER_ID;
            }
            return objectId;
        }

        #region 计费单生成
        /// <summary>
        /// 消息的提交
        /// </summary>
        private void TranCommitAndSendMessage(IWmsWorkContext unity, IDbContextTransaction tran)
        {
            // The commit is delegated to the transaction's CommitAndSendMessage extension.
            tran.CommitAndSendMessage();
        }

        /// <summary>
        /// 入库单计费单生成
        /// </summary>
        /// <param name="editDTO">入库单编辑DTO</param>
        /// <param name="bcParam">相关参数
        ///                     1.InReceivableId：入库签收ID 应收计费单使用,用于记录所有费用属于哪个签收计费对象ID
        ///                     2.WriteOffIds：已冲销应收计费单ID，作为已冲销应收计费单条件,搜索合同合同计费条目
        /// </param>
        public string BuildReceiptCharge(IWmsWorkContext unity, ReceiptEditDTO editDTO, BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            // When the caller passes no context, the one from UnityTool is used, and every later
            // Resolve call goes through it.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            // The lock key is the receipt id, so concurrent billing of the same receipt is
            // serialized. A receipt without an id gets a fresh GUID key that matches no other
            // call. The lock lasts until the using block disposes it.
            using (var qlp = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("BillingReceiptCharge", string.IsNullOrEmpty(editDTO.RECEIPT_ID) ? Guid.NewGuid().ToString("N") : editDTO.RECEIPT_ID))
            {
                // The warehouse is attached to the lock before Lock is called.
                qlp.SetWhId(CommonMethod.GetWhGid(unity));
                qlp.Lock();

                //参数初始化
                if (bcParam == null)
                    bcParam = new BillingChargeParameters();
                // The nested charge and line list are created when missing, so later code can add
                // lines without null checks.
                if (bcParam.bCharge == null)
                    bcParam.bCharge = new BillingCharge();
                if (bcParam.bCharge.BillingChargeLines == null)
                    bcParam.bCharge.BillingChargeLines = new System.Collections.Generic.List<BillingChargeLine>();

                var uow = unity.Resolve<UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext>>();
                CrudRepository<receipt> drp = unity.Resolve<CrudRepository<Model.Models.receipt>>();
                //已经计费的单据不能再次计费
                Model.Models.receipt receiptModel = null;
                // The already-billed check runs only when InReceivableId is empty and the receipt
                // has an id. Otherwise receiptModel stays null, and the IS_BILLING update near the
                // end is skipped too.
                if (string.IsNullOrEmpty(bcParam.InReceivableId) && !string.IsNullOrEmpty(editDTO.RECEIPT_ID))
                {
                    receiptModel = drp.GetByID(editDTO.RECEIPT_ID);
                    if (receiptModel != null && receiptModel.IS_BILLING == "Y")
                    {
                        throw new BusinessException(C.R("BillingService_000063"));
                    }
                }

                StringBuilder sb = new StringBuilder();
                List<string> contractids = new List<string>();
                List<string> serviceTypes = new List<string>();
                //开启事物
                using (var tran = uow.DataContext.Database.BeginTransaction())
                {
                    try
                    {
                        var recbillingRep = unity.Resolve<CrudRepository<billing_service>>();
                        //获取计费所需数据 serviceTypes传参,只计算该种计费服务类型的
                        if (!string.IsNullOrEmpty(editDTO.SERVICE_TYPE))
                        {
                            // SERVICE_TYPE is a comma-separated list of service ids.
                            serviceTypes.AddRange(editDTO.SERVICE_TYPE.Split(',').ToList());
                        }
                        // Only services that carry a non-empty CHARGE_TYPE_PSC are considered.
                        List<billing_service> addbilling_services = recbillingRep.GetByQuery(st => st.CHARGE_TYPE_PSC != null && st.CHARGE_TYPE_PSC != string.Empty);
                        if (addbilling_services != null && addbilling_services.Any())
                        {
                            // serviceTypes is replaced by the distinct CHARGE_TYPE_PSC values of
                            // services whose id is not in the requested list. For example, a
                            // request of "S1" with services S1(A) and S2(B) yields ["B"]. When no
                            // such services exist, the split ids stay as they are.
                            serviceTypes = addbilling_services.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID)).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
                        }
                        //正式开启计费

                        //计费对象ObjectId
                        bcParam.ObjectId = this.BuiltBillingChargeObjectID(editDTO);

                        Dictionary<string, List<string>> rateDic = new Dictionary<string, List<string>>();
                        // Initialize must receive the DTO before Build produces the billing
                        // subjects.
                        BillingChargeParaBuildAbstact bcPBA = BillingChargeParaBuildFactory.CreateInstance(SCM.WMS7.DTO.Enum.BillBusinessType.Inbound);
                        bcPBA.Initialize(editDTO);
                        List<BillingChargePara> bcParas = bcPBA.Build(bcParam);//生成计费主体 计费对象为入库单所属货主
                        foreach (var bcPara in bcParas)
                        {
                            // Rates are fetched with the newest contracts first.
                            List<v_contract_rate_charge> contractQuery = this.GetRateByQueryString(unity, bcPara.RateType, editDTO, isOrderByContractDateDesc: true, bcParam);//帅选合同
                            if (contractQuery != null && contractQuery.Count > 0)
                            {
                                // contractids is reassigned for each subject, so it holds only the
                                // current subject's contracts.
                                contractids = contractQuery.Select(q => q.CONTRACT_ID).Distinct().ToList();
                                // The trace records the primary field, rate type and number of
                                // contracts found for this subject.
                                sb.AppendLine(C.R(bcPBA.PrimaryField) + ":" + bcPBA.PrimaryValue + "," + C.R("BillingService_000064") + C.R(bcPara.RateType.TypeSC) + "[" + bcPara.RateType.ObjectId + "]" + C.R("BillingService_000065") + contractids.Count + C.R("BillingService_000066") + C.R("BaseInfoService_000303") + ".");
                                //遍历所有合同,获取计费条目生成计费明细
                                foreach (var contractId in contractids)
                                {
                                    var paraBill = bcPara.PriceMethod;
                                    //优先取标准流程单据自身的业务时间获取，不取计费参数中的时间
                                    if (string.IsNullOrEmpty(paraBill.BILL_DATE))
                                    {
                                        this.GetPaymentID(unity, paraBill.TypeSC, paraBill.ObjectId, bcPara.RateType.BusinessType, ref paraBill, contractId);

                                        //WMSTEL-832【功能修改】计费单中入库时间如果入库时间是空，应取入库完成时间
                                        var receiptProperty = typeof(ReceiptEditDTO).GetPropertyInfosFromCache().FirstOrDefault(f => f.Name == paraBill.BILL_DATE_FIELD);
                                        if (receiptProperty != null)
                                        {
                                            // The property value is read by reflection from the
                                            // receipt DTO.
                                            var propertyValue = receiptProperty.GetValue(editDTO);

                                            // Only DateTime and nullable DateTime properties are
                                            // used; any other type leaves BILL_DATE empty.
                                            if (
                                               receiptProperty.PropertyType == typeof(DateTime) || //yyyy-MM-dd
                                               receiptProperty.PropertyType == typeof(DateTime?) //yyyy-MM-dd
                                               )
                                            {
                                                // A null value or DateTime.MinValue is treated as
                                                // unset, so BILL_DATE stays empty.
                                                if (propertyValue != null && ((DateTime)propertyValue) != DateTime.MinValue)
                                                {
                                                    paraBill.BILL_DATE = ((DateTime)propertyValue).ToString("yyyy-MM-dd HH:mm:ss");
                                                }
                                            }
                                        }
                                    }

                                    // Only the rate rows belonging to the current contract are
                                    // passed on.
                                    var contractItems = contractQuery.Where(q => q.CONTRACT_ID == contractId).ToList();

                                    // The date window is checked only when a bill date exists and
                                    // the first item's business type is neither Storage nor
                                    // Rental. The effective and expiration dates come from that
                                    // first item.
                                    if (!string.IsNullOrEmpty(paraBill.BILL_DATE)
                                        && contractItems.Count > 0
                                        && !new List<string> { "Storage", "Rental" }.Contains(contractItems.FirstOrDefault().BILLING_BUSINESS_TYPE_SC)
                                        )
                                    {
                                        var contract = contractItems.FirstOrDefault();
                                        if (contract.EFFECTIVE_DATE != null && contract.EFFECTIVE_DATE != DateTime.MinValue)
                                        {
                                            // A bill date earlier than EFFECTIVE_DATE skips this
                                            // contract. A BILL_DATE string that Convert cannot
                                            // parse throws, which rolls the whole transaction
                                            // back.
                                            if (Convert.ToDateTime(paraBill.BILL_DATE) < contract.EFFECTIVE_DATE)
                                                continue;
                                        }

                                        if (contract.EXPIRATION_DATE != null && contract.EXPIRATION_DATE != DateTime.MinValue)
                                        {
                                            // A bill date later than EXPIRATION_DATE also skips
                                            // the contract.
                                            if (Convert.ToDateTime(paraBill.BILL_DATE) > contract.EXPIRATION_DATE)
                                                continue;
                                        }
                                    }

                                    // The charge lines for this contract are calculated here,
                                    // using the filtered service types, the external receipt id
                                    // and the shared bcParam.
                                    CalculationBillCharge(sb, unity, bcPBA.BusinessType, contractItems, serviceTypes, paraBill, editDTO.EXTERNAL_RECEIPT_ID, bcParam, whconfig);
                                }
                            }

                            // Rate ids are grouped under "TypeSC,ObjectId". Subjects sharing a key
                            // have their ids appended, and the dictionary is only written into the
                            // failure trace.
                            if (!rateDic.ContainsKey(bcPara.RateType.TypeSC + "," + bcPara.RateType.ObjectId))
                            {
                                rateDic.Add(bcPara.RateType.TypeSC + "," + bcPara.RateType.ObjectId,
                                            contractQuery.Select(n => n.RATE_ID).ToList());
                            }
                            else
                            {
                                rateDic[bcPara.RateType.TypeSC + "," + bcPara.RateType.ObjectId].AddRange(contractQuery.Select(n => n.RATE_ID).ToList());
                            }

                        }

                        //自动计费中的计费参数为false 提示信息无意义
                        if (!bcParam.IsBuildRate)
                        {
                            // When IsBuildRate is false after the loop, the rate map and the DTO
                            // are logged as JSON. The exception that follows lands in the catch
                            // block and rolls everything back.
                            sb.AppendLine(C.R("BillingService_000067:") + JsonConvert.JsonSerializer(rateDic, false));
                            sb.AppendLine(C.R("BillingService_000068:") + JsonConvert.JsonSerializer(editDTO, false));
                            LogEx.LogInfo(sb.ToString());
                            throw new BusinessException(C.R("BillingService_000069"));
                        }
                        // The IS_BILLING flag and the operation log are saved through the unit of
                        // work before the transaction itself commits.
                        if (!string.IsNullOrEmpty(editDTO.RECEIPT_ID) && receiptModel != null)
                        {
                            //更新生成应收 标识 
                            receiptModel.IS_BILLING = "Y";
                            //添加日志
                            var inboundService = unity.Resolve<InboundCommonMethod>();
                            //新版单据操作日志
                            inboundService.ReceiptOperationNew(editDTO.RECEIPT_ID, "", "InboundInfoService_000333", "", "BillingService_000086", unity, uow);
                            uow.Commit(true);
                        }

                        //消息的提交
                        this.TranCommitAndSendMessage(unity, tran);
                        //提交成功，将所有的消息发送出去
                        return sb.ToString();
                    }
                    catch (System.Exception ex)
                    {
                        try
                        {
                            // The unit of work is reset before the rollback. A failure during
                            // cleanup is only logged at debug level, and the bare throw rethrows
                            // the original exception with its stack trace.
                            uow.Reset();
                            tran.Rollback();
                        }
                        catch (System.Exception reex)
                        {
                            LogEx.LogDebug(reex.Message);
                        }
                        throw;
                    }
                    finally
                    {
                        // The transaction is disposed whether the method returned or threw.
                        if (tran != null)
                            tran.Dispose();
                    }
                }
            }
        }

        #endregion
    }
}
