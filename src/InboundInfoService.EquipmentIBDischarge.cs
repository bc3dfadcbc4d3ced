/*
 * Applies an equipment check-in or check-out to inbound receipt detail lines and rolls the change
 * up to the receipt's process step and status. Receipt ids and line ids are paired by index, and
 * each pair is handled in its own try block. Each pair validates the status transition, stamps the
 * equipment detail and its status row, and recomputes the step and receipt status from how many
 * equipment rows are checked in. Failures are appended to a message string and written to the
 * receipt operation log. The unit of work is committed only when no pair produced a message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using Quantum.Framework.ConvertValue;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Transaction.DTO;
using Quantum.FrameWorkCore.Constants;
using Dapper;
using SCM.WMS7.DTO.Base;
using SCM.WMS7.DTO.DBA;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Tools;
using Quantum.FrameWorkCore.Utils;
using SCM.RoleManage.DTO;
using SCM.RoleManageComponent.Service;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Layout;
using SCM.WMS7.Service.Logging;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using Quantum.Framework.Extensions;
using Quantum.Log4Net;
using SCM.WMS7.Service.Tools;
using Newtonsoft.Json;
using SCM.Contract.WMS7.IService;

namespace SCM.WMS7.Service
{
    public partial class InboundInfoService : BaseService, IInboundInfoService
    {   
        
        //detail设备进出场
        public string EquipmentIBDischarge(List<string> receiptIds, List<string> lineIds, string toStype, WHConfigQueryDTO wh = null)
        {
            // Accumulates one message per failed receipt; it stays empty on full success and also
            // decides whether the commit runs.
            string result = string.Empty;
            string receiptId;
            decimal? lineid;
            // Passed by ref, so the warehouse config used by the later ReceiptOperationNew calls
            // is whatever this call leaves in wh.
            var unity = UnityTool.GetUnityContainer(ref wh);
            DTO_LOGIN_USER_INFO UserInfo = UserContext.GetLoginUser();
            var receiptBll = unity.Resolve<CrudRepository<receipt>>();
            var receiptProcessBll = unity.Resolve<CrudRepository<receipt_process>>();
            var receiptProcessListBll = unity.Resolve<CrudRepository<receipt_process_list>>();
            var ownerRpSettingUdfBll = unity.Resolve<CrudRepository<owner_rp_setting_udf>>();
            var receiptEquipmentDetailBll = unity.Resolve<CrudRepository<receipt_equipment_detail>>();
            var receiptEquipmentStatusBll = unity.Resolve<CrudRepository<receipt_equipment_status>>();
            var crudRepositoryBase = unity.Resolve<CrudRepositoryBase>();
            var cmstservice = unity.Resolve<ITorbezaService>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Only "30" (check in) and "20" (check out) get transition checks and log entries. Any
            // other value is written through without validation or logging, and a null toStype
            // throws before the loop starts.
            string type = toStype.Trim();
            // lineIds[i] is paired with receiptIds[i]. A shorter lineIds list or an unparsable id
            // throws inside the try, so the pair is reported as a failure instead of aborting the
            // batch.
            for (int i = 0; i < receiptIds.Count; i++)
            {
                try
                {
                    receiptId = receiptIds[i].ToString();
                    lineid = Decimal.Parse(lineIds[i]);

                    // When the receipt has no process record, the pair is skipped silently: no
                    // message and no log entry.
                    var receiptProcessMode = receiptProcessBll.GetByID(receiptId);
                    if (receiptProcessMode != null)
                    {
                        // Finds the owner's process setting that ties the equipment status "30" to
                        // a process step. That setting supplies the step code and the PART_STATUS
                        // and COMPLETE_STATUS values used below.
                        var ownerRpSettingUdfDbDatas = ownerRpSettingUdfBll.GetByQuery(s => s.ORPS_GUID == receiptProcessMode.ORPS_GUID && s.CUST_STATUS_TYPE == "EquipmentStatus" && s.CUST_STATUS_ID == "30", true);
                        if (ownerRpSettingUdfDbDatas != null && ownerRpSettingUdfDbDatas.Count > 0)
                        {
                            // EXECUTE_STEP_CODE is stored as text and may hold a decimal form such
                            // as "30.0", hence parsing to decimal before converting to int.
                            var Rpstepcode = Convert.ToInt32(Decimal.Parse(ownerRpSettingUdfDbDatas[0].EXECUTE_STEP_CODE));
                            // Ordering by SEQ_NO matters because the previous step is found below
                            // by position in this list.
                            var receiptProcessListDbDatas = receiptProcessListBll.GetByQuery(s => s.RECEIPT_ID == receiptId, true).OrderBy(o => o.SEQ_NO).ToList();
                            // When the receipt's process has no step with this code, nothing is
                            // updated, but the success log entry after this block is still
                            // written.
                            var receiptProcessListDbDatasRpstepcode = receiptProcessListDbDatas.Where(s => s.EXECUTE_RPSTEP_SC == Rpstepcode).ToList();
                            if (receiptProcessListDbDatasRpstepcode != null && receiptProcessListDbDatasRpstepcode.Count > 0)
                            {
                                var receiptEquipmentDetailDbData = receiptEquipmentDetailBll.GetByID(receiptId, lineid);
                                if (receiptEquipmentDetailDbData != null)
                                {
                                    // Only two transitions are allowed: check in requires the line
                                    // to be at "20", and check out requires it to be at "30". Both
                                    // branches throw, so a mismatch lands in the catch with the
                                    // receipt and line in the message.
                                    if (receiptEquipmentDetailDbData.EQIPMENT_STATUS != ("20") && type == ("30"))
                                    {
                                        throw new Exception(string.Format(C.R("InboundInfoService_000133"), receiptId, lineid));
                                    }
                                    else if (receiptEquipmentDetailDbData.EQIPMENT_STATUS != ("30") && type == ("20"))
                                    {
                                        throw new Exception(string.Format(C.R("InboundInfoService_000134"), receiptId, lineid));
                                    }
                                    // Records the check-in time as formatted text and the acting
                                    // user on the detail row.
                                    receiptEquipmentDetailDbData.EQIPMENT_STATUS = type;
                                    receiptEquipmentDetailDbData.EQUIPMENT_UDF1 = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                    receiptEquipmentDetailDbData.EQUIPMENT_UDF6 = UserInfo.UserID;

                                    // Personnel ids are filled only for receipts that have a
                                    // transport record.
                                    var receiptTransPortbll = crudRepositoryBase.GetByID<receipt_transport>(receiptId);
                                    if (receiptTransPortbll != null)
                                    {
                                        var result1 = cmstservice.GetPersonnelManageDatas(UserInfo.UserID, "Y");
                                        if (result1 != null && result1.Any())
                                        {
                                            // Duplicate personnel ids are removed before joining
                                            // with commas.
                                            receiptEquipmentDetailDbData.EQUIPMENT_UDF7 = string.Join(",", result1.Select(s => s.PERSONNEL_ID).Distinct().ToArray());
                                            // The joined list is cut to its first 100 characters.
                                            // For example, 30 ids of 4 characters give 149
                                            // characters, and the last id is cut partway.
                                            if (receiptEquipmentDetailDbData.EQUIPMENT_UDF7.Length > 100)
                                            {
                                                receiptEquipmentDetailDbData.EQUIPMENT_UDF7 = receiptEquipmentDetailDbData.EQUIPMENT_UDF7.Substring(0, 100);
                                            }
                                        }
                                    }
                                    // A check-out clears the time, user and personnel fields
                                    // written just above, so the row no longer records a check-in.
                                    if (type == "20")
                                    {
                                        receiptEquipmentDetailDbData.EQUIPMENT_UDF1 = null;
                                        receiptEquipmentDetailDbData.EQUIPMENT_UDF6 = null;
                                        receiptEquipmentDetailDbData.EQUIPMENT_UDF7 = null;
                                    }

                                    // AutoFillModelData runs on each entity just before its Update
                                    // call.
                                    AutoFillModelData(receiptEquipmentDetailDbData);
                                    receiptEquipmentDetailBll.Update(receiptEquipmentDetailDbData);

                                    // Only the equipment status row with STATUS "30" for this line
                                    // is touched.
                                    var receiptEquipmentStatusDbData = receiptEquipmentStatusBll.GetByQuery(s => s.RECEIPT_ID == receiptId && s.LINE_ID == lineid && s.STATUS == "30", true);
                                    var receiptEquipmentStatusModel = new receipt_equipment_status();
                                    // Uses the first match. If there is no such row, indexing
                                    // throws and the catch reports the receipt as failed.
                                    receiptEquipmentStatusModel = receiptEquipmentStatusDbData[0];
                                    receiptEquipmentStatusModel.EXECUTE_B_DATE = DateTime.Now;
                                    receiptEquipmentStatusModel.EXECUTE_E_DATE = DateTime.Now;
                                    // Check-out nulls both execution dates but still records
                                    // EXECUTE_BY as the current user.
                                    if (type == "20")
                                    {
                                        receiptEquipmentStatusModel.EXECUTE_B_DATE = null;
                                        receiptEquipmentStatusModel.EXECUTE_E_DATE = null;
                                    }
                                    receiptEquipmentStatusModel.EXECUTE_BY = UserInfo.UserID;

                                    AutoFillModelData(receiptEquipmentStatusModel);
                                    receiptEquipmentStatusBll.Update(receiptEquipmentStatusModel);

                                    // The receipt is reread here so its status can be compared
                                    // against the owner settings.
                                    var receiptDbData = receiptBll.GetByID(receiptId);
                                    // Loads every equipment line of the receipt so the step can be
                                    // judged complete, partial or untouched.
                                    var receiptEquipmentDetailDbDatas = receiptEquipmentDetailBll.GetByQuery(s => s.RECEIPT_ID == receiptId, true).ToList();
                                    if (receiptEquipmentDetailDbDatas != null && receiptEquipmentDetailDbDatas.Count > 0)
                                    {
                                        // Finds the position of the matched step in the
                                        // SEQ_NO-ordered list. The decrement below moves to the
                                        // step before it. For example, with steps [10, 20, 30] and
                                        // matched step 30, the loop stops at 2, then 1, so
                                        // laststepcode is 20. If the matched step comes first, the
                                        // index becomes -1 and the exception goes to the catch.
                                        var flg = -1;
                                        foreach (var item in receiptProcessListDbDatas)
                                        {
                                            flg += 1;
                                            if (item.EXECUTE_RPSTEP_SC == receiptProcessListDbDatasRpstepcode[0].EXECUTE_RPSTEP_SC)
                                            {
                                                break;
                                            }
                                        }
                                        flg -= 1;
                                        var laststepcode = receiptProcessListDbDatas[flg].EXECUTE_RPSTEP_SC;
                                        var receiptProcessListLastStatus = receiptProcessListDbDatas[flg].PROCESS_STATUS;
                                        // Status "30" or "40" counts a line as checked in.
                                        var receiptEquipmentDetailDbDatasDetail = receiptEquipmentDetailDbDatas.Where(s => s.EQIPMENT_STATUS == ("30") || s.EQIPMENT_STATUS == ("40")).ToList();
                                        if (receiptEquipmentDetailDbDatasDetail != null && receiptEquipmentDetailDbDatasDetail.Count > 0)
                                        {
                                            // When every line is checked in, the step is
                                            // completed.
                                            if (receiptEquipmentDetailDbDatasDetail.Count == receiptEquipmentDetailDbDatas.Count)
                                            {
                                                // The prior receipt status is kept in LAST_STATUS.
                                                // The receipt status is only raised to
                                                // COMPLETE_STATUS, never lowered: at status 60 with
                                                // COMPLETE_STATUS 50, it stays 60.
                                                if (!string.IsNullOrEmpty(ownerRpSettingUdfDbDatas[0].COMPLETE_STATUS))
                                                {
                                                    receiptProcessMode.LAST_STATUS = receiptDbData.RECEIPT_STATUS_SC;
                                                    var receiptStatusSc = int.Parse(ownerRpSettingUdfDbDatas[0].COMPLETE_STATUS);
                                                    if (receiptDbData.RECEIPT_STATUS_SC < receiptStatusSc)
                                                    {
                                                        receiptDbData.RECEIPT_STATUS_SC = receiptStatusSc;
                                                    }
                                                    receiptBll.Update(receiptDbData);
                                                }
                                                // EXECUTE_B_DATE is set only when empty, so a step
                                                // that was already processing keeps its start time;
                                                // the end time is always now.
                                                receiptProcessListDbDatasRpstepcode[0].PROCESS_STATUS = ProcessStatus.Complete;
                                                receiptProcessListDbDatasRpstepcode[0].EXECUTE_B_DATE = receiptProcessListDbDatasRpstepcode[0].EXECUTE_B_DATE ?? DateTime.Now;
                                                receiptProcessListDbDatasRpstepcode[0].EXECUTE_E_DATE = DateTime.Now;

                                                AutoFillModelData(receiptProcessListDbDatasRpstepcode[0]);
                                                receiptProcessListBll.Update(receiptProcessListDbDatasRpstepcode[0]);
                                            }
                                            else
                                            {
                                                // Some lines are checked in, so the step becomes
                                                // Processing.
                                                var receiptProcessListDbDatasProcessStatus = receiptProcessListDbDatasRpstepcode[0];
                                                if (!string.IsNullOrEmpty(ownerRpSettingUdfDbDatas[0].PART_STATUS))
                                                {
                                                    // LAST_STATUS is saved only on the step's first move
                                                    // out of New, so repeated partial check-ins don't
                                                    // overwrite it.
                                                    if (receiptProcessListDbDatasProcessStatus.PROCESS_STATUS == ProcessStatus.New)
                                                    {
                                                        receiptProcessMode.LAST_STATUS = receiptDbData.RECEIPT_STATUS_SC;
                                                    }
                                                    // Raises the receipt to PART_STATUS when lower.
                                                    // Otherwise, if the receipt is at or below
                                                    // COMPLETE_STATUS, it is set back to PART_STATUS.
                                                    // For example, with PART 40 and COMPLETE 50, a
                                                    // receipt at 50 drops to 40, and one at 60 stays 60.
                                                    var receiptStatusSc = int.Parse(ownerRpSettingUdfDbDatas[0].PART_STATUS);
                                                    if (receiptDbData.RECEIPT_STATUS_SC < receiptStatusSc)
                                                    {
                                                        receiptDbData.RECEIPT_STATUS_SC = receiptStatusSc;
                                                    }
                                                    else
                                                    {
                                                        if (!string.IsNullOrEmpty(ownerRpSettingUdfDbDatas[0].COMPLETE_STATUS))
                                                        {
                                                            var receiptStatusScas = int.Parse(ownerRpSettingUdfDbDatas[0].COMPLETE_STATUS);
                                                            if (receiptDbData.RECEIPT_STATUS_SC <= receiptStatusScas)
                                                            {
                                                                receiptDbData.RECEIPT_STATUS_SC = receiptStatusSc;
                                                            }
                                                        }
                                                    }
                                                    receiptBll.Update(receiptDbData);
                                                }
                                                // EXECUTE_E_DATE is cleared because a partial step
                                                // has not finished.
                                                receiptProcessListDbDatasProcessStatus.PROCESS_STATUS = ProcessStatus.Processing;
                                                receiptProcessListDbDatasProcessStatus.EXECUTE_B_DATE = receiptProcessListDbDatasProcessStatus.EXECUTE_B_DATE ?? DateTime.Now;
                                                receiptProcessListDbDatasProcessStatus.EXECUTE_E_DATE = null;

                                                AutoFillModelData(receiptProcessListDbDatasProcessStatus);
                                                receiptProcessListBll.Update(receiptProcessListDbDatasProcessStatus);
                                            }
                                        }
                                        else
                                        {
                                            // No line is checked in, so the step is reset to New
                                            // and the receipt status is rolled back to what the
                                            // previous step implies.
                                            var receiptProcessListDbDatasDetail = receiptProcessListDbDatasRpstepcode[0];
                                            // The New and Arrival steps map directly to their
                                            // receipt statuses without consulting owner settings.
                                            if (laststepcode == ReceiptStep.New)
                                            {
                                                receiptDbData.RECEIPT_STATUS_SC = ReceiptStatus.New;
                                            }
                                            else if (laststepcode == ReceiptStep.Arrival)
                                            {
                                                receiptDbData.RECEIPT_STATUS_SC = ReceiptStatus.Arrival;
                                            }
                                            else
                                            {
                                                // For other steps, the owner setting of the previous
                                                // step is looked up by its numeric step code.
                                                var ownerRpSettingUdfDbDatasDetail = ownerRpSettingUdfBll.GetByQuery(d => d.ORPS_GUID == receiptProcessMode.ORPS_GUID, true).Where(w => Convert.ToInt32(Convert.ToDecimal(w.EXECUTE_STEP_CODE)) == laststepcode).ToList();
                                                if (ownerRpSettingUdfDbDatasDetail.Any())
                                                {
                                                    // A completed previous step yields its
                                                    // COMPLETE_STATUS and a processing one its
                                                    // PART_STATUS. If neither applies, or no setting
                                                    // matches, the receipt status is saved unchanged.
                                                    if (receiptProcessListLastStatus == ProcessStatus.Complete && !string.IsNullOrEmpty(ownerRpSettingUdfDbDatasDetail[0].COMPLETE_STATUS))
                                                    {
                                                        receiptDbData.RECEIPT_STATUS_SC = int.Parse(ownerRpSettingUdfDbDatasDetail[0].COMPLETE_STATUS);
                                                    }
                                                    else if (receiptProcessListLastStatus == ProcessStatus.Processing && !string.IsNullOrEmpty(ownerRpSettingUdfDbDatasDetail[0].PART_STATUS))
                                                    {
                                                        receiptDbData.RECEIPT_STATUS_SC = int.Parse(ownerRpSettingUdfDbDatasDetail[0].PART_STATUS);
                                                    }
                                                }
                                            }
                                            receiptBll.Update(receiptDbData);

                                            // Both execution dates are cleared with the reset.
                                            receiptProcessListDbDatasDetail.PROCESS_STATUS = ProcessStatus.New;
                                            receiptProcessListDbDatasDetail.EXECUTE_B_DATE = null;
                                            receiptProcessListDbDatasDetail.EXECUTE_E_DATE = null;

                                            AutoFillModelData(receiptProcessListDbDatasDetail);
                                            receiptProcessListBll.Update(receiptProcessListDbDatasDetail);
                                        }
                                    }
                                    // The operation flow is recalculated from the process list
                                    // loaded above, and the process record is saved whether or not
                                    // the status rollup ran.
                                    receiptProcessMode.RECEIPT_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(receiptId, receiptProcessMode.RECEIPT_OPERATION_FLOW, receiptProcessListDbDatas, "IN");
                                    receiptProcessBll.Update(receiptProcessMode);
                                }
                            }
                            // Logs success under the check-in or check-out text for every receipt
                            // that has the owner setting, including ones where no step or detail
                            // was found.
                            if (type == "30")
                            {
                                ReceiptOperationNew(receiptId, "InboundInfoService_000135", string.Empty, "InboundInfoService_000135", wh);
                            }
                            else if (type == "20")
                            {
                                ReceiptOperationNew(receiptId, "InboundInfoService_000135", string.Empty, "InboundInfoService_000136", wh);
                            }
                        }
                        else
                        {
                            // The owner has no equipment step setting, so a failure message is
                            // appended. Messages are joined without a separator, so two failures
                            // read as one run-on string.
                            result = result + receiptIds[i] + "," + C.R("InboundInfoService_000137") + ":" + C.R("InboundInfoService_000132");
                            if (type == "30")
                            {
                                ReceiptOperationNew(receiptId, "InboundInfoService_000135", "{1}:{2}", "InboundInfoService_000137,InboundInfoService_000132", wh);
                            }
                            else if (type == "20")
                            {
                                // The check-out log entry adds BaseInfoService_000066 as an extra
                                // message key ahead of the two used for check-in.
                                ReceiptOperationNew(receiptId, "InboundInfoService_000135", "{1}{2}:{3}", "BaseInfoService_000066,InboundInfoService_000137,InboundInfoService_000132", wh);
                            }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    // Any exception in this pair, including the transition checks and index
                    // failures, is recorded with its message. Because result is then non-empty,
                    // nothing from the whole batch is committed.
                    result = result + receiptIds[i] + "," + C.R("InboundInfoService_000137") + ":" + ex.Message;
                    if (type == "30")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000135", "{1}:" + ex.Message, "InboundInfoService_000137", wh);
                    }
                    else if (type == "20")
                    {
                        ReceiptOperationNew(receiptIds[i], "InboundInfoService_000135", "{1}{2}:" + ex.Message, "BaseInfoService_000066,InboundInfoService_000137", wh);
                    }
                }

            }
            // Committing only on an empty result makes the batch all-or-nothing for changes held
            // by this unit of work.
            if (string.IsNullOrEmpty(result))
            {
                unitOfWork.Commit(true);
            }
            // An empty string means every pair succeeded; otherwise the caller gets the
            // concatenated failure messages.
            return result;
        }

    }
}
