/*
 * Computes the storage charge for one inventory-history record by looking up contract rates for
 * each billing party on the record and summing what the rate calculator returns. One BillingCharge
 * collects the totals, rate lines and receivable or payable IDs. One RateContractType and one
 * PriceMethodPara are reused and pointed at each party in turn: owner, then customer, then vendor,
 * then billing entity. For each party the rates are grouped by contract, a billing date is
 * resolved from the record, and each contract group goes through CalculationBillCharge. The
 * BillingChargeParameters object is changed in place, and its IsBuildRate flag decides at the end
 * whether the result is returned or a BusinessException is thrown.
 */
using Dapper;
using FluentFTP;
using Jint.Parser;
using Jint.Parser.Ast;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Serialization;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Quantum.EventBus.MessageQueue;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Unity;
using Quantum.FrameWorkCore.CacheEx;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.ConfigEx;
using Quantum.FrameWorkCore.Configuration.EnvName;
using Quantum.FrameWorkCore.DBEx.DBConnectionManage;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Framework.NetCore.ManageProvider;
using Quantum.FrameWorkCore.JqAdmin;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Web;
using Quantum.Framework;
using Quantum.Framework.Utility;
using SCM.Common.DataPermissions;
using SCM.Common.DataPermissions.ExecutePermission;
using SCM.Common.DataPermissions.ExecutePermission.Context;
using SCM.Common.Log;
using SCM.Common.NoSql;
using SCM.Common.Payload;
using SCM.Common.Payload.EnumType;
using SCM.Common.PrintLable;
using SCM.Common.Util.RpcConsts.Configration;
using SCM.Common.Util.RpcConsts.Message;
using SCM.Common.Utility;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log.IService;
using SCM.Contract.Message.IService;
using SCM.Contract.Shared;
using SCM.Contract.Shared.AppSetting;
using SCM.Contract.Shared.Entity;
using SCM.Contract.Shared.EnumEx;
using SCM.Contract.StateTransition.IService;
using SCM.Contract.WebAppSetting;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Modules;
using SCM.WMS7.Service.Base;
using SCM.WMS7.Service.Common.Calculation;
using SCM.WMS7.Service.Common.OrderTransform;
using SCM.WMS7.Service.Common.VasOccupy;
using SCM.WMS7.Service.Common.WH;
using SCM.WMS7.Service.FeeConfig;
using SCM.WMS7.Service.Report;
using ServiceStack.Redis;
using ServiceStack.Text;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Transactions;
using SCM.Common.XLSX;
using SCM.Contract.Mobile;
using SCM.WMS7.DTO.WebBusiness.Mobile;
using System.Net.Http.Headers;
using SCM.Common.DataPermissions.Common;
using MySqlConnector;
using Common;
using SCM.Common.Rsa;
using SCM.Contract.Cloud;
using SCM.Contract.WEBWORK;
using SCM.WMS7.DTO.Rsp;
using SCM.Contract.RoleManage;
using SCM.Contract.ConvertValue.IService;
using Autofac;
using SCM.Contract.Share.Util.RpcConsts;
using SCM.Contract.Common;
using SCM.Contract.WebWork;
using Dapper.Contrib.Extensions;
using SCM.Contract.Common.IService;
using SCM.WMS7.Model.BusinessModel;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service
{
	/// <summary>
	/// 计费
	/// </summary>
	public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// 生成库存计费/实操VAS
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="editDTO"></param>
        /// <param name="isTrackReceipt">是否追踪入库单计算例如有些费用跟随入库单计算</param>
        /// <param name="ratetype">费用类型</param>
        /// <param name="whModel">仓库信息(追踪仓库设置/实操VAS使用) </param>
        /// <param name="bcParam">计算参数，扩展用</param>
        /// <returns></returns>
        public BillingCharge BuildInventoryCharge(IWmsWorkContext unity, InventoryHistoryQueryDTO editDTO, bool isTrackReceipt = false, string ratetype = "", WHConfigQueryDTO whModel = null, BillingChargeParameters bcParam = null, List<v_contract_rate_charge> contractRateCharges = null)
        {
            // A missing parameter object is replaced so the flag writes and reads below have an
            // object to work on; a caller-supplied object is modified in place, so the caller sees
            // IsSearchCheck set to false afterwards.
            if (bcParam == null)
            {
                bcParam = new BillingChargeParameters();
            }

            // Accumulator for every party and contract; it receives values only inside the
            // contract loops below.
            BillingCharge bc = new BillingCharge();
            // Collects trace lines: the per-party contract summaries appended below, plus whatever
            // CalculationBillCharge appends, since the same builder is passed into every call.
            StringBuilder infoBuilder = new StringBuilder();

            #region 查询参数
            // Rate lookup key; the business type stays Storage for every party, while TypeSC and
            // ObjectId are overwritten by each party block.
            RateContractType rctype = new RateContractType();
            rctype.BusinessType = BillBusinessType.Storage;

            // Pricing input shared by all contract calculations; the record's INV_DAY value is
            // handed to CalculationBillCharge as the primary name/value pair under the name
            // INV_DAY.
            PriceMethodPara priceMethodPara = new PriceMethodPara();
            priceMethodPara.PrimaryName = "INV_DAY";
            priceMethodPara.PrimaryValue = editDTO.INV_DAY;
            priceMethodPara.StorageMode = editDTO.STORAGE_GEN_MODE;
            // With receipt tracking, the record's RECEIPT_ID is attached as the special field name
            // and value; without it, SpecField stays unset.
            if (isTrackReceipt)
            {
                priceMethodPara.SpecField = "RECEIPT_ID";
                priceMethodPara.SpecFieldValue = editDTO.RECEIPT_ID;
            }
            #endregion

            #region 查费率
            // Reassigned inside each party block, so it holds only the distinct contract IDs of
            // the block currently running.
            List<string> contractIDs = new List<string>();
            // One error list is handed to every CalculationBillCharge call, so errors from all
            // parties and contracts collect in the same list.
            List<string> errors = new List<string>();

            // Storage mode falls back from the record to the owner master record. If the record
            // already has a mode, or there is no owner ID, no lookup happens; an owner that is not
            // found leaves the mode empty.
            if (string.IsNullOrEmpty(priceMethodPara.StorageMode) && !string.IsNullOrEmpty(editDTO.OWNER_ID))
            {
                var ownerModel = unity.Resolve<CrudRepositoryBase>().GetByID<owner>(editDTO.OWNER_ID);
                if (ownerModel != null)
                    priceMethodPara.StorageMode = ownerModel.STORAGE_GEN_MODE;
            }
            // Set before any rate lookup, so every GetRateByQueryString and CalculationBillCharge
            // call below sees the flag off.
            bcParam.IsSearchCheck = false;

            // The owner block runs only when the record has an owner and ratetype is empty
            // (meaning all parties) or names the owner type; ratetype = Customer skips this block
            // even when OWNER_ID is set.
            if (!string.IsNullOrEmpty(editDTO.OWNER_ID))
            {
                if (string.IsNullOrEmpty(ratetype) || ratetype == BillObjectType.Owner)
                {

                    if (!string.IsNullOrEmpty(editDTO.OWNER_ID))
                    {
                        // The lookup key and the pricing input are both pointed at the owner
                        // before rates are fetched, because GetPaymentID and CalculationBillCharge
                        // read TypeSC and ObjectId from priceMethodPara.
                        rctype.TypeSC = BillObjectType.Owner;
                        rctype.ObjectId = editDTO.OWNER_ID;
                        priceMethodPara.TypeSC = BillObjectType.Owner;
                        priceMethodPara.ObjectId = editDTO.OWNER_ID;
                        // Rates are fetched only while the list is null, so a list passed by the
                        // caller is used as is; the same variable serves all four party blocks, so
                        // a list fetched here is the one the later blocks see.
                        if (contractRateCharges == null)
                        {
                            contractRateCharges = GetRateByQueryString(unity, rctype, editDTO, true, bcParam);
                        }
                    }

                    // A null or empty list means no contract applies, and the block adds nothing.
                    if (contractRateCharges != null && contractRateCharges.Count > 0)
                    {
                        // Distinct contract IDs; for example, rates R1/C1, R2/C1 and R3/C2 give C1
                        // and C2, so the loop below runs twice.
                        contractIDs = contractRateCharges.Select(q => q.CONTRACT_ID).Distinct().ToList();
                        // The same summary goes to the trace builder and to the log: the record's
                        // INV_DAY, the owner ID, the contract count and the joined contract IDs.
                        infoBuilder.AppendLine($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000088")}[{editDTO.OWNER_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");
                        LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000088")}[{editDTO.OWNER_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");

                        // Each contract is priced separately, using only its own rate rows.
                        foreach (var contractId in contractIDs)
                        {
                            // The billing date is resolved only while BILL_DATE is empty. Once one
                            // contract sets it, later contracts and later party blocks reuse it;
                            // while it stays empty, each contract repeats the lookup.
                            if (string.IsNullOrEmpty(priceMethodPara.BILL_DATE))
                            {
                                // priceMethodPara is passed by ref, and the lines after this call
                                // read its BILL_DATE_FIELD, which names the record property that
                                // holds the billing date.
                                GetPaymentID(unity, priceMethodPara.TypeSC, priceMethodPara.ObjectId, rctype.BusinessType, ref priceMethodPara, contractId);
                                //从领域对象中获取计费日期
                                PropertyInfo pi = ReflectionTool.GetPropertyInfosFromCache(typeof(InventoryHistoryQueryDTO)).FirstOrDefault(f => f.Name == priceMethodPara.BILL_DATE_FIELD);
                                // The field name is matched against the cached properties of
                                // InventoryHistoryQueryDTO; a name with no match leaves BILL_DATE
                                // empty.
                                if (pi != default(PropertyInfo))
                                {
                                    object date = pi.GetValue(editDTO, null);
                                    // Only DateTime and nullable DateTime properties qualify; a
                                    // property of any other type is ignored.
                                    if (pi.PropertyType == typeof(DateTime) || pi.PropertyType == typeof(DateTime?))
                                    {
                                        // A boxed nullable arrives either as null or as a plain
                                        // DateTime, so the null test must come before the cast;
                                        // DateTime.MinValue is treated as unset.
                                        if (date != null && (DateTime)date != DateTime.MinValue)
                                        {
                                            // Stored as text in 24-hour yyyy-MM-dd HH:mm:ss form,
                                            // with seconds and no time-zone part.
                                            priceMethodPara.BILL_DATE = ((DateTime)date).ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }
                                }
                            }
                            // For C1 in the example above, this keeps R1 and R2.
                            var itemContractRateCharges = contractRateCharges.Where(q => q.CONTRACT_ID == contractId).ToList();
                            // Per-contract log line listing the rate IDs about to be priced.
                            LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000088")}[{editDTO.OWNER_ID}]{WebUI.C.R("BillingService_000065")}{itemContractRateCharges.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("费率")}，费率信息：{string.Join(",", itemContractRateCharges.Select(s => s.RATE_ID).ToArray())}");

                            // Each call gets the shared trace builder, error list, pricing input
                            // and parameters, so anything it changes on priceMethodPara or bcParam
                            // carries over into the next contract and the next party.
                            BillingCharge bcTemp = CalculationBillCharge(infoBuilder, unity, BillBusinessType.Storage, itemContractRateCharges, errors, priceMethodPara, "", bcParam, whModel);
                            // A null result is skipped, so a contract that yields nothing leaves
                            // the totals untouched.
                            if (bcTemp != null)
                            {
                                // Totals add up across contracts and parties; for example, 10 from
                                // C1 and 5 from C2 give 15.
                                bc.TOTAL_CHARGE += bcTemp.TOTAL_CHARGE;
                                bc.BillingRates.AddRange(bcTemp.BillingRates);
                                // Each partial result is sorted by its own type. Anything not
                                // marked Receivable counts as payable, so the combined result can
                                // hold receivable IDs from one contract and payable IDs from
                                // another.
                                if (bcTemp.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                                {
                                    bc.RECEIVABLE_IDS.AddRange(bcTemp.RECEIVABLE_IDS);
                                }
                                else
                                {
                                    bc.PAYABLE_IDS.AddRange(bcTemp.PAYABLE_IDS);
                                }
                            }
                        }
                    }
                }
            }

            // The customer block takes the same steps as the owner block, keyed by CUSTOMER_ID and
            // run when ratetype is empty or names the customer type.
            if (!string.IsNullOrEmpty(editDTO.CUSTOMER_ID))
            {
                if (string.IsNullOrEmpty(ratetype) || ratetype == BillObjectType.Customer)
                {

                    if (!string.IsNullOrEmpty(editDTO.CUSTOMER_ID))
                    {
                        // The shared key and pricing input are switched from the owner to the
                        // customer, overwriting the values the owner block left there.
                        rctype.TypeSC = BillObjectType.Customer;
                        rctype.ObjectId = editDTO.CUSTOMER_ID;
                        priceMethodPara.TypeSC = BillObjectType.Customer;
                        priceMethodPara.ObjectId = editDTO.CUSTOMER_ID;
                        // Null here only when no list was passed in and no earlier block fetched
                        // one.
                        if (contractRateCharges == null)
                        {
                            contractRateCharges = GetRateByQueryString(unity, rctype, editDTO, true, bcParam);
                        }
                    }

                    if (contractRateCharges != null && contractRateCharges.Count > 0)
                    {
                        // Recomputed from the current list, replacing the contract IDs held by the
                        // owner block.
                        contractIDs = contractRateCharges.Select(q => q.CONTRACT_ID).Distinct().ToList();
                        // This trace line uses the customer label key in place of the owner one.
                        infoBuilder.AppendLine($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000114")}[{editDTO.CUSTOMER_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");
                        LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000114")}[{editDTO.CUSTOMER_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");
                        foreach (var contractId in contractIDs)
                        {
                            // Already filled when the owner block resolved a date; in that case
                            // GetPaymentID is not called again for the customer.
                            if (string.IsNullOrEmpty(priceMethodPara.BILL_DATE))
                            {
                                GetPaymentID(unity, priceMethodPara.TypeSC, priceMethodPara.ObjectId, rctype.BusinessType, ref priceMethodPara, contractId);
                                //从领域对象中获取计费日期
                                PropertyInfo pi = ReflectionTool.GetPropertyInfosFromCache(typeof(InventoryHistoryQueryDTO)).FirstOrDefault(f => f.Name == priceMethodPara.BILL_DATE_FIELD);
                                if (pi != default(PropertyInfo))
                                {
                                    object date = pi.GetValue(editDTO, null);
                                    if (pi.PropertyType == typeof(DateTime) || pi.PropertyType == typeof(DateTime?))
                                    {
                                        if (date != null && (DateTime)date != DateTime.MinValue)
                                        {
                                            priceMethodPara.BILL_DATE = ((DateTime)date).ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }
                                }
                            }
                            var itemContractRateCharges = contractRateCharges.Where(q => q.CONTRACT_ID == contractId).ToList();
                            LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000114")}[{editDTO.CUSTOMER_ID}]{WebUI.C.R("BillingService_000065")}{itemContractRateCharges.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("费率")}，费率信息：{string.Join(",", itemContractRateCharges.Select(s => s.RATE_ID).ToArray())}");
                            // Priced under the customer TypeSC and ObjectId now held in
                            // priceMethodPara.
                            BillingCharge bcTemp = CalculationBillCharge(infoBuilder, unity, BillBusinessType.Storage, itemContractRateCharges, errors, priceMethodPara, "", bcParam, whModel);
                            if (bcTemp != null)
                            {
                                // Added to whatever the owner block has already accumulated.
                                bc.TOTAL_CHARGE += bcTemp.TOTAL_CHARGE;
                                bc.BillingRates.AddRange(bcTemp.BillingRates);
                                if (bcTemp.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                                {
                                    bc.RECEIVABLE_IDS.AddRange(bcTemp.RECEIVABLE_IDS);
                                }
                                else
                                {
                                    bc.PAYABLE_IDS.AddRange(bcTemp.PAYABLE_IDS);
                                }
                            }
                        }
                    }
                }
            }

            // The vendor block is keyed by VENDOR_ID and runs when ratetype is empty or names the
            // vendor type.
            if (!string.IsNullOrEmpty(editDTO.VENDOR_ID))
            {
                if (string.IsNullOrEmpty(ratetype) || ratetype == BillObjectType.Vendor)
                {

                    if (!string.IsNullOrEmpty(editDTO.VENDOR_ID))
                    {
                        // Overwrites the customer or owner values still held in the shared key and
                        // pricing input.
                        rctype.TypeSC = BillObjectType.Vendor;
                        rctype.ObjectId = editDTO.VENDOR_ID;
                        priceMethodPara.TypeSC = BillObjectType.Vendor;
                        priceMethodPara.ObjectId = editDTO.VENDOR_ID;
                        if (contractRateCharges == null)
                        {
                            contractRateCharges = GetRateByQueryString(unity, rctype, editDTO, true, bcParam);
                        }
                    }

                    if (contractRateCharges != null && contractRateCharges.Count > 0)
                    {
                        // Contract IDs are recomputed from the list currently held, replacing
                        // those of the previous block.
                        contractIDs = contractRateCharges.Select(q => q.CONTRACT_ID).Distinct().ToList();
                        infoBuilder.AppendLine($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000115")}[{editDTO.VENDOR_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");
                        LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000115")}[{editDTO.VENDOR_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");

                        foreach (var contractId in contractIDs)
                        {
                            // Skipped when an earlier party already set BILL_DATE, so the vendor
                            // is priced with that date.
                            if (string.IsNullOrEmpty(priceMethodPara.BILL_DATE))
                            {
                                GetPaymentID(unity, priceMethodPara.TypeSC, priceMethodPara.ObjectId, rctype.BusinessType, ref priceMethodPara, contractId);

                                //从领域对象中获取计费日期
                                PropertyInfo pi = ReflectionTool.GetPropertyInfosFromCache(typeof(InventoryHistoryQueryDTO)).FirstOrDefault(f => f.Name == priceMethodPara.BILL_DATE_FIELD);
                                if (pi != default(PropertyInfo))
                                {
                                    object date = pi.GetValue(editDTO, null);
                                    if (pi.PropertyType == typeof(DateTime) || pi.PropertyType == typeof(DateTime?))
                                    {
                                        if (date != null && (DateTime)date != DateTime.MinValue)
                                        {
                                            priceMethodPara.BILL_DATE = ((DateTime)date).ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }
                                }
                            }

                            var itemContractRateCharges = contractRateCharges.Where(q => q.CONTRACT_ID == contractId).ToList();
                            LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000115")}[{editDTO.VENDOR_ID}]{WebUI.C.R("BillingService_000065")}{itemContractRateCharges.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("费率")}，费率信息：{string.Join(",", itemContractRateCharges.Select(s => s.RATE_ID).ToArray())}");
                            // Priced under the vendor TypeSC and ObjectId, with the same shared
                            // builder, error list and parameters.
                            BillingCharge bcTemp = CalculationBillCharge(infoBuilder, unity, BillBusinessType.Storage, itemContractRateCharges, errors, priceMethodPara, "", bcParam, whModel);

                            if (bcTemp != null)
                            {
                                // Added to the running totals from the owner and customer blocks.
                                bc.TOTAL_CHARGE += bcTemp.TOTAL_CHARGE;
                                bc.BillingRates.AddRange(bcTemp.BillingRates);
                                if (bcTemp.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                                {
                                    bc.RECEIVABLE_IDS.AddRange(bcTemp.RECEIVABLE_IDS);
                                }
                                else
                                {
                                    bc.PAYABLE_IDS.AddRange(bcTemp.PAYABLE_IDS);
                                }
                            }
                        }
                    }
                }
            }

            // The billing-entity block is the last party considered; it uses BILLING_ENTITY_ID and
            // runs when ratetype is empty or names the entity type.
            if (!string.IsNullOrEmpty(editDTO.BILLING_ENTITY_ID))
            {
                if (string.IsNullOrEmpty(ratetype) || ratetype == BillObjectType.Entity)
                {

                    if (!string.IsNullOrEmpty(editDTO.BILLING_ENTITY_ID))
                    {
                        // After this block, rctype keeps the entity key, and that is the key
                        // logged below if the final check fails.
                        rctype.TypeSC = BillObjectType.Entity;
                        rctype.ObjectId = editDTO.BILLING_ENTITY_ID;
                        priceMethodPara.TypeSC = BillObjectType.Entity;
                        priceMethodPara.ObjectId = editDTO.BILLING_ENTITY_ID;
                        if (contractRateCharges == null)
                        {
                            contractRateCharges = GetRateByQueryString(unity, rctype, editDTO, true, bcParam);
                        }
                    }

                    if (contractRateCharges != null && contractRateCharges.Count > 0)
                    {
                        contractIDs = contractRateCharges.Select(q => q.CONTRACT_ID).Distinct().ToList();
                        infoBuilder.AppendLine($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000116")}[{editDTO.BILLING_ENTITY_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");
                        LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000116")}[{editDTO.BILLING_ENTITY_ID}]{WebUI.C.R("BillingService_000065")}{contractIDs.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("BaseInfoService_000303")},合同信息：{string.Join(",", contractIDs.ToArray())}");
                        foreach (var contractId in contractIDs)
                        {
                            // Reached only when no earlier contract or party produced a billing
                            // date.
                            if (string.IsNullOrEmpty(priceMethodPara.BILL_DATE))
                            {
                                GetPaymentID(unity, priceMethodPara.TypeSC, priceMethodPara.ObjectId, rctype.BusinessType, ref priceMethodPara, contractId);
                                //从领域对象中获取计费日期
                                PropertyInfo pi = ReflectionTool.GetPropertyInfosFromCache(typeof(InventoryHistoryQueryDTO)).FirstOrDefault(f => f.Name == priceMethodPara.BILL_DATE_FIELD);
                                if (pi != default(PropertyInfo))
                                {
                                    object date = pi.GetValue(editDTO, null);
                                    if (pi.PropertyType == typeof(DateTime) || pi.PropertyType == typeof(DateTime?))
                                    {
                                        if (date != null && (DateTime)date != DateTime.MinValue)
                                        {
                                            priceMethodPara.BILL_DATE = ((DateTime)date).ToString("yyyy-MM-dd HH:mm:ss");
                                        }
                                    }
                                }
                            }
                            var itemContractRateCharges = contractRateCharges.Where(q => q.CONTRACT_ID == contractId).ToList();
                            LogEx.LogInfo($"{WebUI.C.R("INV_DAY")}:{editDTO.INV_DAY},{WebUI.C.R("BillingService_000116")}[{editDTO.BILLING_ENTITY_ID}]{WebUI.C.R("BillingService_000065")}{itemContractRateCharges.Count.ToString()}{WebUI.C.R("BillingService_000066")}{WebUI.C.R("费率")}，费率信息：{string.Join(",", itemContractRateCharges.Select(s => s.RATE_ID).ToArray())}");

                            // Priced under the entity TypeSC and ObjectId.
                            BillingCharge bcTemp = CalculationBillCharge(infoBuilder, unity, BillBusinessType.Storage, itemContractRateCharges, errors, priceMethodPara, "", bcParam, whModel);

                            if (bcTemp != null)
                            {
                                // The last contribution to the combined totals before the final
                                // check.
                                bc.TOTAL_CHARGE += bcTemp.TOTAL_CHARGE;
                                bc.BillingRates.AddRange(bcTemp.BillingRates);
                                if (bcTemp.RECEIVABLE_TYPE_SC == ReceivableType.Receivable)
                                {
                                    bc.RECEIVABLE_IDS.AddRange(bcTemp.RECEIVABLE_IDS);
                                }
                                else
                                {
                                    bc.PAYABLE_IDS.AddRange(bcTemp.PAYABLE_IDS);
                                }
                            }
                        }
                    }
                }
            }

            // This method never sets IsBuildRate itself; it only reads the flag from bcParam,
            // which every rate lookup and calculation above received. If the flag is still false,
            // for example when no block reached a calculation and the caller's flag was false, the
            // method logs and throws instead of returning.
            if (!bcParam.IsBuildRate)
            {
                // rctype holds whichever party was set last, which is not necessarily the party
                // that produced no rates.
                LogEx.LogInfo($"{WebUI.C.R("BillingService_000117:")}{JsonConvert.JsonSerializer(rctype)}");
                LogEx.LogInfo($"{WebUI.C.R("BillingService_000080:")}{JsonConvert.JsonSerializer(editDTO)}");
                LogEx.LogInfo(WebUI.C.R("BillingService_000069"));
                // Throwing here discards the partial totals already gathered in bc.
                throw new BusinessException(WebUI.C.R("BillingService_000069"));
            }
            #endregion
            // Returned only when IsBuildRate is true; it carries the summed total, all rate lines
            // and the receivable or payable IDs from every party and contract that was priced.
            return bc;
        }
    }
}
