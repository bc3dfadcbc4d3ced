/*
 * Builds and records billing charges for the part of BillingService shown here. BuildBillCharge
 * matches contract rate rules against an edit DTO, works out the billing date once into the shared
 * PriceMethodPara, drops contracts whose validity window excludes that date, and passes each
 * remaining contract to CalculationBillCharge, collecting a text log. GetInventoryHistorieDatas
 * reads a SQL query page by page. SendInvHistoryToInvoiceMessage turns inventory-history GUIDs
 * plus a charge's payable and receivable IDs into batched invoice messages, either returned to the
 * caller or saved as post events.
 */
using Autofac;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Caches;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Filter;
using Quantum.FrameWorkCore.JsonExtention;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Security;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Query;
using Quantum.Framework.STD.Compatible;
using Quantum.Framework.WebApp;
using SCM.Contract.ConvertValue;
using SCM.Message.DTO;
using SCM.Message.DTO.WMSDTO;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Infrastructure;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 計費服務
    /// </summary>
    public partial class BillingService : BaseService, IAppService
    {
        #region 生成費用
        /// <summary>
        /// 生成費用
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="rateType"></param>
        /// <param name="pricepara"></param>
        /// <param name="editDto"></param>
        /// <param name="extId"></param>
        /// <param name="servicetype"></param>
        /// <param name="bcParam"></param>
        /// <param name="whconfig"></param>
        /// <returns></returns>
        public string BuildBillCharge<T>(IWmsWorkContext unity, RateContractType rateType, PriceMethodPara pricepara, T editDto, string extId = "", string servicetype = "", BillingChargeParameters bcParam = null, WHConfigQueryDTO whconfig = null)
        {
            #region 参数初始化
            // A null context falls back to the global container, so callers may pass null.
            if (unity == null) unity = UnityTool.GetUnityContainer();
            #endregion 参数初始化

            var sbLog = new StringBuilder();
            List<string> contractids = new List<string>(); //用于控制只生成一个合同的费用，多了就报错
            var serviceTypes = new List<string>();

            var repoBillingService = unity.Resolve<CrudRepository<billing_service>>();

            if (!string.IsNullOrEmpty(servicetype))
            {
                // The caller's comma list holds billing service IDs; whether they end up used
                // depends on the next lookup.
                serviceTypes.AddRange(servicetype.Split(',').ToList());
            }
            
            // 取得配置里面所有生成费用的记录：重点关注psc不为空的记录
            var lstBillingServices = repoBillingService.GetByQuery(st => !string.IsNullOrEmpty(st.CHARGE_TYPE_PSC));
            if (lstBillingServices != null && lstBillingServices.Any())
            {
                // When billing_service rows with a PSC exist, the caller's IDs act as exclusions:
                // the list is rebuilt from the PSC codes of every other row, de-duplicated. Only
                // when no such rows exist does the raw ID list pass through unchanged.
                serviceTypes = lstBillingServices.FindAll(st => !serviceTypes.Contains(st.BILLING_SERVICE_ID)).Select(st => st.CHARGE_TYPE_PSC).Distinct().ToList();
            }
            #region 查询合同定价信息
            // 依据当前条件获取所有的相关合同费用
            List<v_contract_rate_charge> dblCharges = GetRateByQueryString<T>(unity, rateType, editDto, true, bcParam);
            if (dblCharges != null && dblCharges.Count > 0)
            {
                // Charges are grouped by contract, so each contract is calculated once with all of
                // its own rate rows.
                contractids = dblCharges.Select(q => q.CONTRACT_ID).Distinct().ToList();
                sbLog.AppendLine(pricepara.PrimaryName.R() + ":" + pricepara.PrimaryValue + "," + pricepara.TypeSC.R() + "[" + pricepara.ObjectId + "]" + "BillingService_000065".R() + contractids.Count + "BillingService_000066".R() + "BaseInfoService_000303".R() + "."); //笔费用定价规则符合当前条件。

                #region 遍历每个合同，以合同为维度
                foreach (var contractId in contractids)
                {
                    // pricepara is shared across iterations, so the date is resolved only on the
                    // first pass that finds it empty; once set, every later contract reuses it.
                    if (string.IsNullOrEmpty(pricepara.BILL_DATE))
                    {
                        // 通过费用杂项获取费用计费所需要的时间参数
                        GetPaymentID(unity, pricepara.TypeSC, pricepara.ObjectId, rateType.BusinessType, ref pricepara);
                        // 获取计费日期
                        var prGetBillingDate = typeof(T).GetPropertyInfosFromCache().FirstOrDefault(f => f.Name == pricepara.BILL_DATE_FIELD);
                        // The property named by BILL_DATE_FIELD is read through reflection. A
                        // missing property, a non-date type, null or DateTime.MinValue leaves
                        // BILL_DATE empty, and the contract is then charged without any validity
                        // check.
                        if (prGetBillingDate != null)
                        {
                            var dtGetBillingDateVal = prGetBillingDate.GetValue(editDto, null);
                            if(prGetBillingDate.PropertyType == typeof(DateTime) || prGetBillingDate.PropertyType == typeof(DateTime?))
                            {
                                if (dtGetBillingDateVal != null && (DateTime)dtGetBillingDateVal != DateTime.MinValue)
                                {
                                    // 有传输单据的时间
                                    pricepara.BILL_DATE = ((DateTime)dtGetBillingDateVal).ToString("yyyy-MM-dd HH:mm:ss");
                                }
                            }
                        }
                    }
                    var dblContracts = dblCharges.Where(q => q.CONTRACT_ID == contractId).ToList();
                    if (!string.IsNullOrEmpty(pricepara.BILL_DATE) && dblContracts.Count > 0)
                    {
                        // The validity dates are taken from the first rate row, on the assumption
                        // that all rows of one contract carry the same dates.
                        var tempContracts = dblContracts.FirstOrDefault();
                        //合同的有效期在单据的处理时间段内
                        List<string> notCheckBillingBizType = new List<string>() { "Storage", "Rental" };
                        if (!notCheckBillingBizType.Contains(tempContracts.BILLING_BUSINESS_TYPE_SC))  //仓储租金操作时间 跨计费周期流水时间，将不再受合同有效期约束校验
                        {
                            // A bill date before the effective date skips this contract, and the
                            // same happens after the expiration date. For example, a contract
                            // valid from day 10 to day 20 skips a document dated day 5 or day 25.
                            // Null or MinValue bounds are treated as open.
                            if (tempContracts.EFFECTIVE_DATE != null && tempContracts.EFFECTIVE_DATE != DateTime.MinValue && DateTime.Parse(pricepara.BILL_DATE) < (DateTime)tempContracts.EFFECTIVE_DATE)
                            {
                                continue;
                            }
                            if (tempContracts.EXPIRATION_DATE != null && tempContracts.EXPIRATION_DATE != DateTime.MinValue && DateTime.Parse(pricepara.BILL_DATE) > (DateTime)tempContracts.EXPIRATION_DATE)
                            {
                                continue;
                            }
                        }
                    }

                    // This runs for every contract that was not skipped, appending its progress to
                    // sbLog.
                    CalculationBillCharge(sbLog, unity, rateType.BusinessType, dblContracts, serviceTypes, pricepara, extId, bcParam, whconfig);
                }

                #endregion

                // When IsBuildRate is false, the log is written and a BusinessException is raised
                // only after all contracts have been calculated.
                if (!bcParam.IsBuildRate)
                {
                    LogEx.LogInfo(sbLog.ToString());
                    throw new BusinessException("BillingService_000074".R());
                }
            }
            else
            {
                // When no rate rule matches at all, the log is kept for diagnosis before the
                // exception ends the call.
                LogEx.LogInfo(sbLog.ToString());
                throw new BusinessException("BillingService_000069".R());//未找到匹配的合同费用定价规则
            }
            #endregion

            // The text returned is the same log that is recorded on the failure paths.
            return sbLog.ToString();
        }
        #endregion

        private List<InventoryHistoryQueryDTO> GetInventoryHistorieDatas(CrudRepositoryBase repo, string searchSql)
        {
            // Rows are fetched in fixed pages of 10000 until a page comes back short or empty.
            int PageSize = 10000;
            int PageIndex = 1;

            List<InventoryHistoryQueryDTO> ivhistoryList = new List<InventoryHistoryQueryDTO>();

            while (true)
            {
                // This uses MySQL LIMIT offset,count syntax, so searchSql must not already end in
                // a LIMIT clause. For example, PageIndex 3 gives LIMIT 20000,10000.
                string sql = string.Format("{0} LIMIT {1},{2}", searchSql, (PageIndex - 1) * PageSize, PageSize);
                List<InventoryHistoryQueryDTO> lsIvh = repo.SqlQuery<InventoryHistoryQueryDTO>(sql);
                if (lsIvh == null || lsIvh.Count == 0)
                {
                    break;
                }
                ivhistoryList.AddRange(lsIvh);
                // A full page means more rows may remain. If the total is an exact multiple of
                // 10000, one extra query returns nothing and ends the loop.
                if (lsIvh.Count < PageSize) { 
                    break; 
                } else 
                { 
                    PageIndex++; 
                }
            }

            return ivhistoryList; 
        }
        public void SetIsGenerateStorageChargeByFilterCondition(bool isFilterBySearchCondition)
        {
            // Stores the flag on this service instance.
            this.isGenerateStorageChargeByFilterCondition = isFilterBySearchCondition;
        }

        public void SendInvHistoryToInvoiceMessage(MessageTool messageTool, BillingCharge billingCharge, List<string> guids, WHConfigQueryDTO whModel, List<InventoryHistoryToInvoiceMessageDTO> messages = null)
        {
            // The event code is registered before the early returns, so it is set even when
            // nothing is sent.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.BILLING_INV_HISTORY_TO_INVOICE);

            if (guids == null || !guids.Any())
            {
                return;
            }
            // Without any payable or receivable IDs there is no billing reference to attach, so no
            // message is produced.
            if ((billingCharge.PAYABLE_IDS == null || !billingCharge.PAYABLE_IDS.Any()) && (billingCharge.RECEIVABLE_IDS == null || !billingCharge.RECEIVABLE_IDS.Any()))
            {
                return;
            }
            // Payable IDs come first, then receivable IDs, all comma-joined. For example, payables
            // P1,P2 and receivable R1 give "P1,P2,R1".
            string billingId = string.Empty;
            if (billingCharge.PAYABLE_IDS != null && billingCharge.PAYABLE_IDS.Any())
            {
                billingId += string.Join(",", billingCharge.PAYABLE_IDS);
            }
            if (billingCharge.RECEIVABLE_IDS != null && billingCharge.RECEIVABLE_IDS.Any())
            {
                if (!string.IsNullOrEmpty(billingId))
                {
                    billingId += ",";
                }
                billingId += string.Join(",", billingCharge.RECEIVABLE_IDS);
            }

            // GUIDs are processed in batches with 3000 passed as the batch size. Each batch
            // returned by GetProcessData becomes one message, and every message shares the same
            // BILLING_ID.
            BatchProcess<string> bp = new BatchProcess<string>(guids, 3000);
            while (!bp.IsProcessEnd)
            {
                List<string> processedGuids = bp.GetProcessData();

                var invoiceMessageDTO = new InventoryHistoryToInvoiceMessageDTO()
                {
                    WH_ID = whModel?.WH_GID,
                    RECEIVABLE_TYPE_SC = billingCharge.RECEIVABLE_TYPE_SC,
                    INVENTORY_HISTORY_GUIDS = string.Join(",", processedGuids),
                    BILLING_ID = billingId
                };

                // A supplied list lets the caller collect the messages and send them itself.
                // Otherwise each one is saved right away as a standard post event keyed by
                // billingId.
                if (messages != null)
                {
                    messages.Add(invoiceMessageDTO);
                }
                else
                {
                    messageTool.SaveStandardPostEventLog(invoiceMessageDTO, billingId, null, null, true);
                }
            }
        }
    }
}
