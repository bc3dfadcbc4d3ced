/*
 * Manages billing contracts and their rates: paged searches, saves, single-rate reads and copies.
 * New contract and rate headers get ids from NextNumService, keyed by warehouse configuration, and
 * are inserted through a Sync method that opens its own unit of work and writes inside
 * GlobalWhRepository.OperationDataInOpenSqlMode for a given company and warehouse. Edits of
 * existing headers go straight through the caller's unit of work. Child rows (payment modes, rate
 * details, constraints, filters, data filters) are kept by deleting every row for the parent id
 * and inserting the submitted set, while copies read child rows by the old RATE_ID, re-key them to
 * a freshly generated one and write them with InsertOrUpdateForTenant. GetBillingTimeFrameConfig
 * supplies GetContractRateCharge with a time frame header and its active detail rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;

using SCM.Common.CommonDTO.Query;
using SCM.Common.InjunctionDTO;
using SCM.Common.MVCCommon;
using SCM.Other.Common.Utils;
using SCM.Other.Common.Utils.RequestEntity;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Query.QueryDto;
using SCM.WMS7.DTO.Query.QueryDto.BillingCharge;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.BillingProcessor;
using SCM.TMS.DTO.Query;
using SCM.TMS.DTO.Query.QueryDto;
using SCM.TMS.Service.Common;
using SCM.TMS.Service.Common.Configuration;
using SCM.TMS.Service.Common.Configuration.Common;
using SCM.TMS.Service.Common.Configuration.Sqls;
using SCM.TMS.Service.Common.Validations;
using SCM.WMS7.Service.Common.Configuration;
using SCM.Configration.DTO.Query;
using SCM.Configration.DTO.Query.QueryDto;
using SCM.TMS.DTO.Edit;
using SCM.WMS7.Repository;
using Quantum.Framework.Core.NetCore.LogicPage;
using SCM.Common.Utils.NpoiExpand;
using SCM.WMS7.DTO.Query.QueryDto.Master;
using SCM.Other.Common.Utils.Configurations;

namespace SCM.WMS7.Service
{
    public partial class BillingService : BaseService, IAppService
    {
        /// <summary>
        /// Runs a paged SQL query built from the filter DTO and projects the listed
        /// BILLING_CONTRACT columns into BillingContractMasterDTO rows, passing CONTRACT_ID and
        /// false as the remaining arguments; the page is wrapped in a success message.
        /// </summary>
        public JsonResultMessage SearchContractMaster(BillingContractQueryDTO contractQuery)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                // GetContractMasterQueryParam turns the filter DTO into the SQL text and the
                // parameter set used by the paged query below.
                var query = GetContractMasterQueryParam(contractQuery);
                var data = unity.UnitOfWork.GetDatasPageBySql<BillingContractMasterDTO>(query.Sql, query.SqlParams, i => new
                {
                    i.BILLING_CONTRACT.CONTRACT_ID,
                    i.BILLING_CONTRACT.CONTRACT_NAME,
                    i.BILLING_CONTRACT.COMPANY_ID,
                    i.BILLING_CONTRACT.CURRENCY_ID,
                    i.BILLING_CONTRACT.LAST_UPDATED_BY,
                    i.BILLING_CONTRACT.LAST_UPDATED_DTTM,
                    i.BILLING_CONTRACT.REMARK,
                    i.BILLING_CONTRACT.START_DATE,
                    i.BILLING_CONTRACT.START_TIME,
                    i.BILLING_CONTRACT.END_DATE,
                    i.BILLING_CONTRACT.END_TIME,
                    i.BILLING_CONTRACT.STATUS
                }, null, "CONTRACT_ID", false);

                return Common.MVCCommon.JsonResultMessageExtension.Success(data);
            }
        }
        /// <summary>
        /// Saves a contract header and, when any are given, replaces its payment modes. An empty
        /// CONTRACT_ID means a new contract: an id is generated and the header is inserted through
        /// SyncContract. Otherwise the header is updated, keyed on CONTRACT_ID. A null or empty
        /// payment mode list leaves the stored modes as they are.
        /// </summary>
        public JsonResultMessage SaveContractMaster(BillingContractEditDTO contractDTO, List<BillingContractPaymentMode> paymentmode)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                if (string.IsNullOrEmpty(contractDTO.CONTRACT_ID))
                {
                    // The warehouse configuration for the DTO's warehouse and company drives id
                    // generation here and also supplies the company and warehouse that
                    // SyncContract writes under.
                    var item = RoleManageExpandApi.GetWHConfigInfo(contractDTO.WH_ID, contractDTO.COMPANY_ID, null);
                    // The id is set on the DTO before the insert, so the header row, the payment
                    // mode rows below and the returned payload all carry the same generated id.
                    contractDTO.CONTRACT_ID = unity.NextNumService.GenNextNumStr("BILLING_CONTRACT", item);
                    // The insert runs in a separate unit of work opened by SyncContract, not in
                    // unity, with unity.User as the acting user.
                    SyncContract(contractDTO, paymentmode, item, unity.User, SSIDKey);
                }
                else
                {
                    unity.UnitOfWork.InsertUpdateData(contractDTO, SSIDKey, "Update", "CONTRACT_ID");
                }
                // Replacement rule: every stored mode for the contract is deleted first and each
                // submitted mode is then inserted. The delete only runs when at least one mode is
                // submitted.
                if (paymentmode != null && paymentmode.Count > 0)
                {
                    unity.UnitOfWork.DeleteData<BillingContractPaymentModeQueryDTO>(new BillingContractPaymentModeQueryDTO()
                    {
                        CONTRACT_ID = contractDTO.CONTRACT_ID
                    }, SSIDKey, "CONTRACT_ID");
                    foreach (var pd in paymentmode)
                    {
                        // A mode without PAYMENT_MODE aborts the loop with an exception. By that
                        // point the delete and the inserts for earlier modes in the list have
                        // already been issued.
                        if (string.IsNullOrEmpty(pd.PAYMENT_MODE))
                        {
                            throw new Exception("Please select the payment mode!");
                        }
                        // CONTRACT_ID is overwritten on each mode, so any contract id sent with
                        // the mode is replaced by the one being saved.
                        pd.CONTRACT_ID = contractDTO.CONTRACT_ID;
                        // Each payment mode is inserted keyed on the pair PAYMENT_MODE and
                        // CONTRACT_ID.
                        unity.UnitOfWork.InsertUpdateData(pd, SSIDKey, "Insert", "PAYMENT_MODE,CONTRACT_ID");
                    }
                }
                // The payload echoes the id, status and last-updated fields from the DTO object as
                // it stands after the writes.
                var data = new
                {
                    CONTRACT_ID = contractDTO.CONTRACT_ID,
                    STATUS = contractDTO.STATUS,
                    LAST_UPDATED_BY = contractDTO.LAST_UPDATED_BY,
                    LAST_UPDATED_DTTM = contractDTO.LAST_UPDATED_DTTM
                };
                return Common.MVCCommon.JsonResultMessageExtension.Success(data);
            }
        }

        /// <summary>
        /// Inserts a contract header under the company and warehouse of the configuration item. It
        /// opens its own unit of work and performs the insert inside the callback given to
        /// OperationDataInOpenSqlMode, using the unit of work that callback receives; the user and
        /// ssid are passed through. The header must already carry its CONTRACT_ID.
        /// </summary>
        public void SyncContract(BillingContractEditDTO contractDTO, List<BillingContractPaymentMode> paymentmode, RoleManage.DTO.WHConfigQueryDTO item, DTO_LOGIN_USER_INFO user, string userssid, bool isGlobalWh = false)
        {
            using (IWmsWorkContext unitywork = GetUnitWork())
            {
                GlobalWhRepository repo = new GlobalWhRepository();
                repo.OperationDataInOpenSqlMode(unitywork.UnitOfWork, userssid, true, item.COMPANY_ID, item.WH_ID, (myUsyOfWk) =>
                                                                                {
                                                                                    myUsyOfWk.UnitOfWork.InsertUpdateData(contractDTO, userssid, "Insert", "CONTRACT_ID");
                                                                                }, user);
            }
        }
        /// <summary>
        /// Same pattern as the contract search, over BILLING_RATE. GetBillingRateQueryParam builds
        /// the SQL, and the listed rate columns are projected into BillingContractDetailDTO rows.
        /// RATE_ID is passed in the place where the contract search passes CONTRACT_ID.
        /// </summary>
        public JsonResultMessage SearchContractRateCharge(BillingRateChargeQueryDTO rateCharge)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                var query = GetBillingRateQueryParam(rateCharge);
                var data = unity.UnitOfWork.GetDatasPageBySql<BillingContractDetailDTO>(query.Sql, query.SqlParams, i => new
                {
                    i.BILLING_RATE.CONTRACT_ID,
                    i.BILLING_RATE.RATE_ID,
                    i.BILLING_RATE.RATE_NAME,
                    i.BILLING_RATE.REMARK,
                    i.BILLING_RATE.BILLING_TYPE,
                    i.BILLING_RATE.BILLING_UOM,
                    i.BILLING_RATE.START_DATE,
                    i.BILLING_RATE.START_TIME,
                    i.BILLING_RATE.END_DATE,
                    i.BILLING_RATE.END_TIME,

                }, null, "RATE_ID", false);
                return Common.MVCCommon.JsonResultMessageExtension.Success(data);
            }
        }
        /// <summary>
        /// Loads a time frame header and its active detail rows for one TIME_FRAME_ID, each mapped
        /// to T. They are returned in a dictionary under the keys "timeFrame" and
        /// "timeFrameDetail". GetContractRateCharge calls this with v_TimeFrameData and puts the
        /// dictionary in its response, so those key names become part of that response.
        /// </summary>
        public Dictionary<string, IEnumerable<T>> GetBillingTimeFrameConfig<T>(string timeFrameId)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                // The header condition starts from a query object that carries only the id. The
                // name, remark and audit fields are passed to ClearFields and TIME_FRAME_ID to
                // ReplaceFields, so the id is the field mapped onto its column.
                TimeFrameMasterQueryDTO timeFrameQuery = new TimeFrameMasterQueryDTO() { TIME_FRAME_ID = timeFrameId };
                IExpCondition<TimeFrameMasterQueryDTO> exp = new ExpConditionImpl<TimeFrameMasterQueryDTO>(timeFrameQuery);
                exp.ClearFields(f => f.TIME_FRAME_NAME);
                exp.ClearFields(f => f.REMARK);
                exp.ClearFields(f => f.LAST_UPDATED_BY);
                exp.ClearFields(f => f.LAST_UPDATED_DTTM);
                exp.ReplaceFields((f => f.TIME_FRAME_ID, "TIME_FRAME_ID"));
                // Take<T>(1) asks for a single header row as T. The detail query below runs
                // whether or not a header was found.
                var timeFrame = unity.UnitOfWork.GetDatas(exp, ModelQuery.Java).Take<T>(1);
                // Detail rows are filtered on the same id plus IS_ACTIVE = "Y", so inactive rows
                // are left out. Day, time, description and audit fields are cleared from the
                // condition, and the three filter fields are kept through ReplaceFields.
                TimeFrameDetailQueryDTO timeFrameDetailQuery = new TimeFrameDetailQueryDTO() { TIME_FRAME_ID = timeFrameId, IS_ACTIVE = "Y" };
                IExpCondition<TimeFrameDetailQueryDTO> expDetail = new ExpConditionImpl<TimeFrameDetailQueryDTO>(timeFrameDetailQuery);
                expDetail.ClearFields(f => f.DAY_OF_WEEK);
                expDetail.ClearFields(f => f.LAST_UPDATED_BY);
                expDetail.ClearFields(f => f.LAST_UPDATED_DTTM);
                expDetail.ClearFields(f => f.TIME_FRAME_DETAIL_ID);
                expDetail.ClearFields(f => f.FROM_TIME);
                expDetail.ClearFields(f => f.TO_TIME);
                expDetail.ClearFields(f => f.REMARK);
                expDetail.ClearFields(f => f.TIME_DESC);
                expDetail.ReplaceFields((f => f.TIME_FRAME_ID, "TIME_FRAME_ID"), (f => f.TIME_FRAME, "TIME_FRAME"), (f => f.IS_ACTIVE, "IS_ACTIVE"));
                var timeFrameDetail = unity.UnitOfWork.GetDatas(expDetail, ModelQuery.Java).Take<T>(7);
                var config = new Dictionary<string, IEnumerable<T>>()
                {
                    { "timeFrame",timeFrame },
                    { "timeFrameDetail",timeFrameDetail }
                };
                return config;
            }
        }
        /// <summary>
        /// Returns one rate with its constraint and, when the constraint names a time frame, that
        /// frame's configuration. Both reads query the v_contract_rate_charge view filtered on
        /// RATE_ID = id. The first clears the twenty attribute fields and the charge and department
        /// columns. The second clears the descriptive columns instead and so supplies the attribute
        /// fields and the time frame.
        /// </summary>
        public JsonResultMessage GetContractRateCharge(string id)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                EntityQuery ContractRateChargeQuery = new EntityQuery();
                ContractRateChargeQuery.Wheres.Add(new Where()
                {
                    Key = "RATE_ID",
                    SPType = ServiceProcessType.And,
                    Compare = CompareType.Equal,
                    Value = id
                });
                IExpCondition<v_contract_rate_charge> expRCharge = new ExpConditionImpl<v_contract_rate_charge>(ContractRateChargeQuery);
                expRCharge.ClearFields(
                        s => s.ATTRIBUTE_FIELD1, s => s.ATTRIBUTE_FIELD2, s => s.ATTRIBUTE_FIELD3,
                        s => s.ATTRIBUTE_FIELD4, s => s.ATTRIBUTE_FIELD5, s => s.ATTRIBUTE_FIELD6,
                        s => s.ATTRIBUTE_FIELD7, s => s.ATTRIBUTE_FIELD8, s => s.ATTRIBUTE_FIELD9,
                        s => s.ATTRIBUTE_FIELD10, s => s.ATTRIBUTE_FIELD11, s => s.ATTRIBUTE_FIELD12,
                        s => s.ATTRIBUTE_FIELD13, s => s.ATTRIBUTE_FIELD14, s => s.ATTRIBUTE_FIELD15,
                        s => s.ATTRIBUTE_FIELD16, s => s.ATTRIBUTE_FIELD17, s => s.ATTRIBUTE_FIELD18,
                        s => s.ATTRIBUTE_FIELD19, s => s.ATTRIBUTE_FIELD20,
                        s => s.CHARGE_ID, s => s.CHARGE_NAME, s => s.DEPARTMENT, s => s.DEPT_NAME 
                        );
                // FirstOrDefault gives null when no view row matches the rate id; that skips the
                // whole block and leads to the "Failed" result at the end.
                var data = unity.UnitOfWork.GetDatas(expRCharge, ModelQuery.Java).Take<BillingContractRateQueryDTO>(1).FirstOrDefault();
                if (data != null)
                {
                    EntityQuery RateChargeQuery = new EntityQuery();
                    RateChargeQuery.Wheres.Add(new Where()
                    {
                        Key = "RATE_ID",
                        SPType = ServiceProcessType.And,
                        Compare = CompareType.Equal,
                        Value = id
                    });
                    // The second condition limits the constraint read to rows whose TIME_FRAME_ID
                    // is not the empty string. A rate without a time frame therefore gets no
                    // constraint row here, even if it has attribute values.
                    RateChargeQuery.Wheres.Add(new Where()
                    {
                        Key = "TIME_FRAME_ID",
                        SPType = ServiceProcessType.And,
                        Compare = CompareType.NotEqual,
                        Value = ""
                    });
                    IExpCondition<v_contract_rate_charge> expRateCharge = new ExpConditionImpl<v_contract_rate_charge>(RateChargeQuery);
                    expRateCharge.ClearFields(
                          s => s.CHARGE_ID, s => s.CHARGE_NAME, s => s.CONTRACT_ID, s => s.COST_ID, s => s.COST_NAME,
                          s => s.CURRENCY_ID, s => s.CURRENCY_NAME, s => s.DEPARTMENT, s => s.DEPARTMENT_NAME,
                          s => s.DEPT_NAME, s => s.LAST_UPDATED_BY, s => s.LAST_UPDATED_DTTM, s => s.LOCATION_ID, s => s.LOCATION_NAME,
                          s => s.LOCATION_TYPE_ID, s => s.LOCATION_TYPE_NAME, s => s.CUSTOMER_NAME, s => s.REMARK, s => s.SHIPMENT_TYPE,
                          s => s.TRAFFIC_MODE, s => s.TRANSPORT_MODE, s => s.TRANSPORT_MODE_NAME, s => s.VHC_TYPE_DESCRIPTION, s => s.VHC_TYPE_ID                        );
                    // This read brings back the attribute fields and TIME_FRAME_ID that the first
                    // read cleared, so data and constraint together describe the rate.
                    var constraint = unity.UnitOfWork.GetDatas(expRateCharge, ModelQuery.Java).Take<BillingContractRateQueryDTO>(1).FirstOrDefault();
                    // The C# test compares only against the empty string, so a null TIME_FRAME_ID
                    // on a returned row would still reach GetBillingTimeFrameConfig.
                    if (constraint != null && constraint.TIME_FRAME_ID != "")
                    {
                        // Example: rate R1 whose view row has TIME_FRAME_ID TF1 returns
                        // RateCharge, constraint and TimeFrame, where TimeFrame holds the TF1
                        // header and its active details under the two dictionary keys.
                        var timeFrameConfig = GetBillingTimeFrameConfig<v_TimeFrameData>(constraint.TIME_FRAME_ID);
                        var resultData = new
                        {
                            RateCharge = data,
                            constraint,
                            TimeFrame = timeFrameConfig
                        };
                        return Common.MVCCommon.JsonResultMessageExtension.Success(resultData);
                    }
                    else
                    {
                        // When no time-framed constraint exists, callers still receive a
                        // constraint property: a new, empty BillingContractRateQueryDTO. The
                        // response differs from the other branch only by lacking TimeFrame.
                        return Common.MVCCommon.JsonResultMessageExtension.Success(new
                        {
                            RateCharge = data,
                            constraint = new BillingContractRateQueryDTO()
                        });
                    }
                }
                // Reached only when the first read found no row for the id.
                return false.ToJsonResultMessage("Failed");
            }
        }
        /// <summary>
        /// Saves a rate header and replaces its child rows. An empty RATE_ID means a new rate: an
        /// id is generated and the header is inserted through SyncContractRateCharge. Otherwise the
        /// header is updated, keyed on RATE_ID. Detail rows and the constraint row are always
        /// deleted and rebuilt. Filters and data filters are replaced only when
        /// billingrateconstraint is not null; otherwise they stay as stored.
        /// </summary>
        public JsonResultMessage SaveContractDetail(string id, string rateids, List<BillingRateDetail> ratedetaildatas,
            BillingRateConstraint billingrateconstraint,
            List<BillingRateFilter> ratefilterdatas,
            List<BillingRateDataFilter> ratedatafilterdatas,
            BillingRate ratedatas, BillingRateData RelatedContractId)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                if (string.IsNullOrEmpty(ratedatas.RATE_ID))
                {
                    var item = RoleManageExpandApi.GetWHConfigInfo(ratedatas.WH_ID, ratedatas.COMPANY_ID, null);
                    ratedatas.RATE_ID = unity.NextNumService.GenNextNumStr("BILLING_RATE", item);
                    // The new RATE_ID is already on ratedatas when it is passed here, and every
                    // child row below is stamped with that same id.
                    SyncContractRateCharge(id, rateids, ratedatas, unity.User, SSIDKey);
                }
                else
                {
                    unity.UnitOfWork.InsertUpdateData(ratedatas, SSIDKey, "Update", "RATE_ID");
                }

                // Unlike payment modes in SaveContractMaster, this delete runs unconditionally, so
                // a null or empty ratedetaildatas removes every detail row of the rate.
                unity.UnitOfWork.DeleteData<billing_rate_detail>(new billing_rate_detail()
                {
                    RATE_ID = ratedatas.RATE_ID
                }, SSIDKey, "RATE_ID");
                if (ratedetaildatas != null && ratedetaildatas.Count > 0)
                {
                    foreach (var pd in ratedetaildatas)
                    {
                        // A detail without CHARGE_ID stops the save with an exception after the
                        // delete and any earlier inserts have been issued.
                        if (string.IsNullOrEmpty(pd.CHARGE_ID))
                        {
                            throw new Exception("Please select the charge id!");
                        }
                        pd.RATE_ID = ratedatas.RATE_ID;
                        // Detail rows are written keyed on CHARGE_ID and RATE_ID. RATE_ID was
                        // overwritten just above, so each row attaches to the rate being saved.
                        unity.UnitOfWork.InsertUpdateData(pd, SSIDKey, "Insert", "CHARGE_ID,RATE_ID");
                    }
                }

                // The constraint row is also deleted unconditionally. With a null
                // billingrateconstraint the rate ends up with no constraint row, and the filter
                // tables below are not touched.
                unity.UnitOfWork.DeleteData<billing_rate_constraint>(new billing_rate_constraint()
                {
                    RATE_ID = ratedatas.RATE_ID
                }, SSIDKey, "RATE_ID");
                if (billingrateconstraint != null)
                {
                    billingrateconstraint.RATE_ID = ratedatas.RATE_ID;
                    // The constraint is round-tripped through JSON so each attribute field can be
                    // read by property name, and a key absent from the serialized object becomes
                    // an empty string. Only RATE_ID and the twenty attribute fields are set on the
                    // new billing_rate_constraint, so other properties of the submitted constraint
                    // are not written.
                    JObject jobject = JObject.Parse(JsonConvert.SerializeObject(billingrateconstraint));
                    //组装数据
                    List<billing_rate_constraint> lrc = new List<billing_rate_constraint>()
                    {
                        new billing_rate_constraint()
                        {
                            RATE_ID = ratedatas.RATE_ID,
                            ATTRIBUTE_FIELD1 = jobject.GetValue("ATTRIBUTE_FIELD1") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD1").ToString(),
                            ATTRIBUTE_FIELD2 = jobject.GetValue("ATTRIBUTE_FIELD2") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD2").ToString(),
                            ATTRIBUTE_FIELD3 = jobject.GetValue("ATTRIBUTE_FIELD3") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD3").ToString(),
                            ATTRIBUTE_FIELD4 = jobject.GetValue("ATTRIBUTE_FIELD4") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD4").ToString(),
                            ATTRIBUTE_FIELD5 = jobject.GetValue("ATTRIBUTE_FIELD5") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD5").ToString(),
                            ATTRIBUTE_FIELD6 = jobject.GetValue("ATTRIBUTE_FIELD6") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD6").ToString(),
                            ATTRIBUTE_FIELD7 = jobject.GetValue("ATTRIBUTE_FIELD7") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD7").ToString(),
                            ATTRIBUTE_FIELD8 = jobject.GetValue("ATTRIBUTE_FIELD8") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD8").ToString(),
                            ATTRIBUTE_FIELD9 = jobject.GetValue("ATTRIBUTE_FIELD9") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD9").ToString(),
                            ATTRIBUTE_FIELD10 = jobject.GetValue("ATTRIBUTE_FIELD10") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD10").ToString(),
                            ATTRIBUTE_FIELD11 = jobject.GetValue("ATTRIBUTE_FIELD11") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD11").ToString(),
                            ATTRIBUTE_FIELD12 = jobject.GetValue("ATTRIBUTE_FIELD12") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD12").ToString(),
                            ATTRIBUTE_FIELD13 = jobject.GetValue("ATTRIBUTE_FIELD13") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD13").ToString(),
                            ATTRIBUTE_FIELD14 = jobject.GetValue("ATTRIBUTE_FIELD14") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD14").ToString(),
                            ATTRIBUTE_FIELD15 = jobject.GetValue("ATTRIBUTE_FIELD15") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD15").ToString(),
                            ATTRIBUTE_FIELD16 = jobject.GetValue("ATTRIBUTE_FIELD16") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD16").ToString(),
                            ATTRIBUTE_FIELD17 = jobject.GetValue("ATTRIBUTE_FIELD17") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD17").ToString(),
                            ATTRIBUTE_FIELD18 = jobject.GetValue("ATTRIBUTE_FIELD18") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD18").ToString(),
                            ATTRIBUTE_FIELD19 = jobject.GetValue("ATTRIBUTE_FIELD19") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD19").ToString(),
                            ATTRIBUTE_FIELD20 = jobject.GetValue("ATTRIBUTE_FIELD20") == null ? "" : jobject.GetValue("ATTRIBUTE_FIELD20").ToString()
                        }
                    };
                    // The single-row list is written through InsertUpdateDatas in Insert mode,
                    // keyed on RATE_ID.
                    unity.UnitOfWork.InsertUpdateDatas(lrc, SSIDKey, "Insert", "RATE_ID");

                    // Filter rows are cleared and re-inserted inside the constraint branch, so
                    // they are replaced only when a constraint is submitted. In that case a null
                    // or empty filter list leaves the rate with no filters.
                    unity.UnitOfWork.DeleteData<billing_rate_filter>(new billing_rate_filter()
                    {
                        RATE_ID = ratedatas.RATE_ID
                    }, SSIDKey, "RATE_ID");
                    if (ratefilterdatas != null && ratefilterdatas.Count > 0)
                    {
                        foreach (var pd in ratefilterdatas)
                        {
                            // A filter without FILED_ID aborts the save with an exception.
                            if (string.IsNullOrEmpty(pd.FILED_ID))
                            {
                                throw new Exception("Please select the field id!");
                            }
                            // When a filter names a time frame, TimeFrameService.GetTimeFrameInfo
                            // must find it or the save throws, and the found TIME_FRAME value is
                            // copied into TIME_FRAME_NAME. Only null skips the lookup, so an
                            // empty-string id is still looked up.
                            if (pd.TIME_FRAME_ID != null)
                            {
                                var itf = TimeFrameService.GetTimeFrameInfo(pd.TIME_FRAME_ID);
                                if (itf == null)
                                {
                                    throw new Exception("时间框架不存在");
                                }
                                pd.TIME_FRAME_NAME = itf.TIME_FRAME;
                            }
                            pd.RATE_ID = ratedatas.RATE_ID;
                            // Filters are written keyed on FILED_ID and RATE_ID, with RATE_ID
                            // forced to the rate being saved.
                            unity.UnitOfWork.InsertUpdateData(pd, SSIDKey, "Insert", "FILED_ID,RATE_ID");
                        }
                    }

                    // Data filter rows follow the same delete-then-insert rule, also only when a
                    // constraint was submitted. Each one needs a CONTRACT_ID and is keyed on
                    // CONTRACT_ID and RATE_ID.
                    unity.UnitOfWork.DeleteData<billing_rate_data_filter>(new billing_rate_data_filter()
                    {
                        RATE_ID = ratedatas.RATE_ID
                    }, SSIDKey, "RATE_ID");
                    if (ratedatafilterdatas != null && ratedatafilterdatas.Count > 0)
                    {
                        foreach (var pd in ratedatafilterdatas)
                        {
                            if (string.IsNullOrEmpty(pd.CONTRACT_ID))
                            {
                                throw new Exception("Please select the related contract id!");
                            }
                            pd.RATE_ID = ratedatas.RATE_ID;
                            unity.UnitOfWork.InsertUpdateData(pd, SSIDKey, "Insert", "CONTRACT_ID,RATE_ID");
                        }
                    }
                }

                // Returns the rate id (newly generated if the rate was new) with the status and
                // audit fields read from ratedatas after the writes.
                var data = new
                {
                    RATE_ID = ratedatas.RATE_ID,
                    STATUS = ratedatas.STATUS,
                    LAST_UPDATED_BY = ratedatas.LAST_UPDATED_BY,
                    LAST_UPDATED_DTTM = ratedatas.LAST_UPDATED_DTTM
                };
                return Common.MVCCommon.JsonResultMessageExtension.Success(data);
            }
        }
        /// <summary>
        /// Copies a contract under a new id and, for the selected rates of the old contract, copies
        /// each rate and its child rows under new rate ids. The incoming DTO supplies the header
        /// values; its CONTRACT_ID is read as the source id and then replaced. The payload is the
        /// selection list when the old contract has rates and rateids is non-empty, and null
        /// otherwise.
        /// </summary>
        public JsonResultMessage CopyContractMaster(BillingContractEditDTO contractDTO, List<string> rateids)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                var item = RoleManageExpandApi.GetWHConfigInfo(contractDTO.WH_ID, contractDTO.COMPANY_ID, null);
                // The source id must be captured before the DTO is overwritten, because the rate
                // lookup below searches by it.
                string oldCodeId = contractDTO.CONTRACT_ID;
                string newContractId = unity.NextNumService.GenNextNumStr("BILLING_CONTRACT", item);
                contractDTO.CONTRACT_ID = newContractId;
                string id = contractDTO.CONTRACT_ID;
                // The copied header is inserted through SyncContractCopy in its own unit of work,
                // before any rate is read.
                SyncContractCopy(contractDTO, item, unity.User, SSIDKey);
                // Every billing_rate row of the old contract is fetched by table name, with
                // CONTRACT_ID as the only filter.
                var find = unity.UnitOfWork.GetDataPageByTableName("billing_rate", new HandyTypedef(), true, new Dictionary<string, object>()
                {
                    {"CONTRACT_ID", oldCodeId },
                }, null);
                List<string> notAddContractIds = null;
                if (find != null && find.rows.Length > 0)
                {
                    notAddContractIds = rateids == null ? (new string[] { "0" }).ToList() : rateids;
                    // A rate row is copied only when its RATE_ID is in this list. The rows
                    // were fetched by CONTRACT_ID equal to the old contract id. With null rateids
                    // the list is ["0"], so a rate is copied only if its rate id is itself
                    // "0".
                    var queryLoop = find.rows.Where(a => notAddContractIds.Contains(a.RATE_ID)).ToList();
                    // Example: old contract C1 has rates R1 and R2, and rateids is ["R1"]. Only R1
                    // is copied: it gets a new id from the BILLING_RATE sequence, its children are
                    // re-keyed to that id, and the response carries ["R1"]. R2 remains only on C1.
                    queryLoop.ForEach(a =>
                    {
                        // The old rate id is saved before RATE_ID is overwritten on the row,
                        // because the four child lookups must search by the old id; reading
                        // a.RATE_ID there would search by the freshly generated id instead.
                        string rateId = a.RATE_ID;
                        a.RATE_ID = unity.NextNumService.GenNextNumStr("BILLING_RATE", item);
                        var ratedetaildatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_detail", new HandyTypedef(),
       true, new Dictionary<string, object>()
       {
           { "RATE_ID",rateId }
       }, null);
                        if (ratedetaildatas != null && ratedetaildatas.rows.Length > 0)
                        {
                            // Only RATE_ID is changed on each child row here. AutoFillModelData
                            // then runs before InsertOrUpdateForTenant writes the row to the named
                            // table, and the same steps repeat below for constraints, filters and
                            // data filters.
                            ratedetaildatas.rows.ToList().ForEach(detail =>
                            {
                                detail.RATE_ID = a.RATE_ID;
                                SCM.WMS7.Model.Models.billing_rate_detail realdetail = detail;
                                this.AutoFillModelData<billing_rate_detail>(detail);
                                this.InsertOrUpdateForTenant(realdetail, SSIDKey, "billing_rate_detail");
                            });
                        }
                        var rateconstraintdatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_constraint", new HandyTypedef(),
       true, new Dictionary<string, object>()
       {
           { "RATE_ID",rateId }
       }, null);
                        if (rateconstraintdatas != null && rateconstraintdatas.rows.Length > 0)
                        {
                            rateconstraintdatas.rows.ToList().ForEach(constraint =>
                            {
                                constraint.RATE_ID = a.RATE_ID;
                                SCM.WMS7.Model.Models.billing_rate_constraint realmodel = constraint;
                                this.AutoFillModelData<billing_rate_constraint>(constraint);
                                this.InsertOrUpdateForTenant(realmodel, SSIDKey, "billing_rate_constraint");
                            });
                        }
                        var ratefilterdatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_filter", new HandyTypedef(),
      true, new Dictionary<string, object>()
      {
           { "RATE_ID",rateId }
      }, null);
                        if (ratefilterdatas != null && ratefilterdatas.rows.Length > 0)
                        {
                            ratefilterdatas.rows.ToList().ForEach(filter =>
                            {
                                filter.RATE_ID = a.RATE_ID;
                                SCM.WMS7.Model.Models.billing_rate_filter realmodel = filter;
                                this.AutoFillModelData<billing_rate_filter>(realmodel);
                                this.InsertOrUpdateForTenant(realmodel, SSIDKey, "billing_rate_filter");
                            });
                        }
                        var ratedatafilterdatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_data_filter", new HandyTypedef(),
      true, new Dictionary<string, object>()
      {
          { "RATE_ID",rateId }
      }, null);
                        if (ratedatafilterdatas != null && ratedatafilterdatas.rows.Length > 0)
                        {
                            ratedatafilterdatas.rows.ToList().ForEach(filter =>
                            {
                                filter.RATE_ID = a.RATE_ID;
                                SCM.WMS7.Model.Models.billing_rate_data_filter realmodel = filter;
                                this.AutoFillModelData<billing_rate_data_filter>(realmodel);
                                this.InsertOrUpdateForTenant(realmodel, SSIDKey, "billing_rate_data_filter");
                            });
                        }
                        // The rate row itself is written last, with CONTRACT_ID pointing at the
                        // new contract and no table name passed to InsertOrUpdateForTenant.
                        SCM.WMS7.Model.Models.billing_rate model = a;
                        model.CONTRACT_ID = id;
                        this.AutoFillModelData(model);
                        this.InsertOrUpdateForTenant(model, SSIDKey);
                    });
                    // A null or empty selection is reported back as null, even though the list
                    // used for matching was ["0"] or empty.
                    if (rateids == null || rateids.Count == 0)
                    {
                        notAddContractIds = null;
                    }
                }
                return Common.MVCCommon.JsonResultMessageExtension.Success(notAddContractIds);
            }
        }
        /// <summary>
        /// Inserts the copied contract header the same way SyncContract inserts a new one: in a
        /// separate unit of work, through a callback run by OperationDataInOpenSqlMode under the
        /// configuration item's company and warehouse.
        /// </summary>
        public void SyncContractCopy(BillingContractEditDTO contractDTO, RoleManage.DTO.WHConfigQueryDTO item, DTO_LOGIN_USER_INFO user, string userssid, bool isGlobalWh = false)
        {
            using (IWmsWorkContext unitywork = GetUnitWork())
            {
                GlobalWhRepository repo = new GlobalWhRepository();
                repo.OperationDataInOpenSqlMode(unitywork.UnitOfWork, userssid, true, item.COMPANY_ID, item.WH_ID, (myUsyOfWk) =>
                {
                    myUsyOfWk.UnitOfWork.InsertUpdateData(contractDTO, userssid, "Insert", "CONTRACT_ID");
                }, user);
            }
        }
        /// <summary>
        /// Copies one rate. rateids holds the single source RATE_ID, and RelatedContractId holds
        /// the header values for the copy, including its company, warehouse and CONTRACT_ID. The
        /// header gets a new RATE_ID and is inserted through SyncContractCopyRateCharge. Then the
        /// detail, constraint, filter and data filter rows of the source rate are re-keyed to the
        /// new id and written with InsertOrUpdateForTenant.
        /// </summary>
        public JsonResultMessage CopyContractRateCharge(string id, string rateids, BillingRateData RelatedContractId)
        {
            using (IWmsWorkContext unity = GetUnitWork())
            {
                // Unlike the contract copy, no header is read from the stored source rate;
                // whatever RelatedContractId carries is what gets inserted.
                var item = RoleManageExpandApi.GetWHConfigInfo(RelatedContractId.WH_ID, RelatedContractId.COMPANY_ID, null);
                string oldrateId = rateids;
                // The new id overwrites RATE_ID on RelatedContractId before the insert, so the
                // header row, the copied children and the response all use it. The source id
                // survives only in oldrateId.
                string newrateId = unity.NextNumService.GenNextNumStr("BILLING_RATE", item);
                RelatedContractId.RATE_ID = newrateId;
                SyncContractCopyRateCharge(id, rateids, RelatedContractId, unity.User, SSIDKey);

                // Child rows are looked up by the source id. Example: copying rate R5 to new id R9
                // reads R5's detail rows, sets RATE_ID to R9 on each and writes them through
                // InsertOrUpdateForTenant.
                var ratedetaildatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_detail", new HandyTypedef(),
       true, new Dictionary<string, object>()
       {
           { "RATE_ID",oldrateId }
       }, null);
                if (ratedetaildatas != null && ratedetaildatas.rows.Length > 0)
                {
                    ratedetaildatas.rows.ToList().ForEach(detail =>
                    {
                        detail.RATE_ID = RelatedContractId.RATE_ID;
                        SCM.WMS7.Model.Models.billing_rate_detail realdetail = detail;
                        this.AutoFillModelData<billing_rate_detail>(detail);
                        this.InsertOrUpdateForTenant(realdetail, SSIDKey, "billing_rate_detail");
                    });
                }
                var rateconstraintdatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_constraint", new HandyTypedef(),
       true, new Dictionary<string, object>()
       {
           { "RATE_ID",oldrateId }
       }, null);
                if (rateconstraintdatas != null && rateconstraintdatas.rows.Length > 0)
                {
                    rateconstraintdatas.rows.ToList().ForEach(constraint =>
                    {
                        constraint.RATE_ID = RelatedContractId.RATE_ID;
                        SCM.WMS7.Model.Models.billing_rate_constraint realmodel = constraint;
                        this.AutoFillModelData<billing_rate_constraint>(constraint);
                        this.InsertOrUpdateForTenant(realmodel, SSIDKey, "billing_rate_constraint");
                    });
                }
                var ratefilterdatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_filter", new HandyTypedef(),
       true, new Dictionary<string, object>()
       {
           { "RATE_ID",oldrateId }
       }, null);
                if (ratefilterdatas != null && ratefilterdatas.rows.Length > 0)
                {
                    ratefilterdatas.rows.ToList().ForEach(filter =>
                    {
                        filter.RATE_ID = RelatedContractId.RATE_ID;
                        SCM.WMS7.Model.Models.billing_rate_filter realmodel = filter;
                        this.AutoFillModelData<billing_rate_filter>(realmodel);
                        this.InsertOrUpdateForTenant(realmodel, SSIDKey, "billing_rate_filter");
                    });
                }
                var ratedatafilterdatas = unity.UnitOfWork.GetDataPageByTableName("billing_rate_data_filter", new HandyTypedef(),
       true, new Dictionary<string, object>()
       {
           { "RATE_ID",oldrateId }
       }, null);
                if (ratedatafilterdatas != null && ratedatafilterdatas.rows.Length > 0)
                {
                    ratedatafilterdatas.rows.ToList().ForEach(filter =>
                    {
                        filter.RATE_ID = RelatedContractId.RATE_ID;
                        SCM.WMS7.Model.Models.billing_rate_data_filter realmodel = filter;
                        this.AutoFillModelData<billing_rate_data_filter>(realmodel);
                        this.InsertOrUpdateForTenant(realmodel, SSIDKey, "billing_rate_data_filter");
                    });
                }
                // The payload returns the new rate id, the contract it was attached to and the
                // status and audit fields, all taken from RelatedContractId.
                var data = new
                {
                    RATE_ID = RelatedContractId.RATE_ID,
                    CONTRACT_ID = RelatedContractId.CONTRACT_ID,
                    STATUS = RelatedContractId.STATUS,
                    LAST_UPDATED_BY = RelatedContractId.LAST_UPDATED_BY,
                    LAST_UPDATED_DTTM = RelatedContractId.LAST_UPDATED_DTTM
                };
                return Common.MVCCommon.JsonResultMessageExtension.Success(data);
            }
        }
        /// <summary>
        /// Inserts the rate header held in RelatedContractId, keyed on RATE_ID, under that object's
        /// own company and warehouse. It uses a separate unit of work and the callback run by
        /// OperationDataInOpenSqlMode, as the other Sync methods do.
        /// </summary>
        public void SyncContractCopyRateCharge(string id, string rateids, BillingRateData RelatedContractId, DTO_LOGIN_USER_INFO user, string userssid, bool isGlobalWh = false)
        {
            using (IWmsWorkContext unitywork = GetUnitWork())
            {
                GlobalWhRepository repo = new GlobalWhRepository();
                repo.OperationDataInOpenSqlMode(unitywork.UnitOfWork, userssid, true, RelatedContractId.COMPANY_ID, RelatedContractId.WH_ID, (myUsyOfWk) =>
                                                {
                                                    myUsyOfWk.UnitOfWork.InsertUpdateData(RelatedContractId, userssid, "Insert", "RATE_ID");
                                                }, user);
            }
        }
    }
}
